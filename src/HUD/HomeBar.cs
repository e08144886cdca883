using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using static BlockSlider.GameLogic;

namespace BlockSlider
{
    namespace HUD
    {
        class HomeBar : CrateBar
        {
            /// <summary>
            /// Places the bar 1/20 of the screen width in from the right edge and 1/20 of the
            /// height down. On a 1280-wide screen X starts at 1216. The body relies on the base
            /// constructor having set background and font.
            /// </summary>
            public HomeBar()
                : base(new Rectangle((int)(HUDManager.Instance.ScreenSize.X) -
                (int)(HUDManager.Instance.ScreenSize.X) / 20,
                (int)(HUDManager.Instance.ScreenSize.Y) / 20, 0 ,0))
            {
                //move the bar so it's within the screen again
                area.X -= background.Width;

                //the string is drawn centered over the first box of the bar
                StringToDraw = "Delivered";
                // Centres the label over the first box: 45 px box plus 3 px margin, minus half the
                // text width, then 2 px right.
                stringPosition.X = (float)(area.X + (45 + 3) /*size of a box, plus margins*/) -
                    font.MeasureString(StringToDraw).X / 2 + 2;
                stringPosition.Y = area.Y + 8;

                //set the counters to 0
                for (int i = 0; i < 4; i++)
                {
                    crateCounts[i] = 0;
                }
            }

            public override void Update(GameTime gameTime, GameLogicHUDUpdateInfo logicUpdate)
            {
                base.Update(gameTime, logicUpdate);

                TotalCrates = logicUpdate.scoreTarget;
                // Copies one count per player; playerHomeBlocksCount must hold at least four
                // entries.
                for (int i = 0; i < 4; i++)
                {
                    crateCounts[i] = logicUpdate.playerHomeBlocksCount[i];
                }
            }
        }
    }
}
