/*
 * Draws a turn timer centred at the top of the screen, with the remaining seconds on a coloured
 * disc that marks the current player. LoadContent must run before construction, since the
 * constructor sizes and places the panel from the first texture. Update clamps the time into the
 * range of BlockSlider.NumbersAsStrings, picks that string, centres it on the panel and swaps the
 * background for valid players. Draw renders the background and the number itself instead of
 * calling base.Draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using static BlockSlider.GameLogic;

namespace BlockSlider
{
    namespace HUD
    {
        class TurnTimer : HUDBase
        {
            static private Texture2D[] timerTextures;

            public TurnTimer()
                : base(new Rectangle((int)HUDManager.Instance.ScreenSize.X / 2 - timerTextures[0].Width/2,
                (int)HUDManager.Instance.ScreenSize.Y / 20, timerTextures[0].Width, timerTextures[0].Height), 0,
                HUDManager.Instance.LargeFont, Color.White, timerTextures[0], Color.White)
            {
            }

            public override void Update(GameTime gameTime, GameLogic.GameLogicHUDUpdateInfo logicUpdate)
            {
                this.Show = logicUpdate.showTurnTimer;

                // Keeps the index inside NumbersAsStrings; if the table has 10 entries, a value of
                // 12 shows entry 9 and a negative value shows entry 0.
                if (logicUpdate.timeRemaining < 0)
                {
                    logicUpdate.timeRemaining = 0;
                }
                else if (logicUpdate.timeRemaining >= BlockSlider.NumbersAsStrings.Length)
                {
                    logicUpdate.timeRemaining = BlockSlider.NumbersAsStrings.Length - 1;
                }
                // The cast truncates, so 4.9 seconds still shows entry 4.
                StringToDraw = BlockSlider.NumbersAsStrings[(int)logicUpdate.timeRemaining];
                Vector2 textMeasure = font.MeasureString(StringToDraw);
                // Half the text size is truncated to whole pixels before it is subtracted; the
                // next two lines nudge the text 2 pixels down and 1 pixel left.
                stringPosition.X = (float)(area.X + area.Width / 2) - (int)(textMeasure.X / 2);
                stringPosition.Y = (float)(area.Y + area.Height / 2) - (int)(textMeasure.Y / 2);
                stringPosition.Y += 2;
                stringPosition.X -= 1;

                // Player indices 0..3 map to blue, red, yellow and green; any other value keeps
                // the previous background.
                if (logicUpdate.playerNumber >= 0 && logicUpdate.playerNumber < 4)
                    this.Background = timerTextures[logicUpdate.playerNumber];
            }

            static public void LoadContent(ContentManager content)
            {
                timerTextures = new Texture2D[4];
                timerTextures[1] = content.Load<Texture2D>(@"MaterialSrc/timer_red");
                timerTextures[0] = content.Load<Texture2D>(@"MaterialSrc/timer_blue");

                timerTextures[2] = content.Load<Texture2D>(@"MaterialSrc/timer_yellow");
                timerTextures[3] = content.Load<Texture2D>(@"MaterialSrc/timer_green");
            }

            public override void Draw(GameTime gameTime)
            {
                if (!Show)
                {
                    return;
                }
                
                HUDManager.Instance.SpriteBatch.Draw(background, area, backgroundColor);
                if (stringToDraw != null && stringToDraw.Length > 0)
                {
                    DrawDropShadowString(stringToDraw, stringPosition);
                }
            }
        }
    }
}
