/*
 * Shows the current player's remaining and total actions as "remaining/total" beside an "Actions:"
 * label. The panel is visible only while the turn timer is shown. LoadContent must run before any
 * instance is built, because the base constructor reads the static texture's width and height.
 * Update clamps both counts to 0..5. Draw then takes the matching string from a 6x6 table built
 * once, and right-aligns it against a fixed anchor.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using static BlockSlider.GameLogic;

namespace BlockSlider
{
    namespace HUD
    {
        class Actions : HUDBase
        {
            static private Texture2D actionTexture;
            private int currentPlayer;
            private int actionsRemaining;
            private int totalActions;
            private Vector2 actionsStringPosition;
            string[,] actionStrings;

            /// <summary>
            /// Sizes the panel to actionTexture, so constructing it while actionTexture is still
            /// null throws.
            /// </summary>
            public Actions()
                : base(new Rectangle((int)HUDManager.Instance.ScreenSize.X / 2 + 34,
                (int)HUDManager.Instance.ScreenSize.Y / 20, actionTexture.Width, actionTexture.Height), 0,
                HUDManager.Instance.SmallFont, Color.White, actionTexture, Color.White)
            {
                StringToDraw = "Actions:";
                stringPosition.X = (float)(area.X + 12);
                stringPosition.Y = (float)(area.Y + 9);
                // The count's anchor is the right end of the label plus a 44-pixel gap; Draw
                // measures the count and places it to the left of that point.
                actionsStringPosition = stringPosition;
                actionsStringPosition.X += font.MeasureString(StringToDraw).X;
                actionsStringPosition.X += 44;
                
                // Covers every clamped pair (0..5 by 0..5), so Draw can reuse a string instead of
                // formatting a new one each frame.
                actionStrings = new string[6, 6];
                for (int i = 0; i < 6; i++)
                {
                    for (int j = 0; j < 6; j++)
                    {
                        actionStrings[i, j] = String.Format("{0}/{1}", i, j);
                    }
                }
            }

            static public void LoadContent(ContentManager content)
            {
                actionTexture = content.Load<Texture2D>(@"MaterialSrc/actions");
            }

            public override void Update(GameTime gameTime, GameLogic.GameLogicHUDUpdateInfo logicUpdate)
            {
                this.Show = logicUpdate.showTurnTimer; //actions are shown when the turn timer is being updated

                currentPlayer = logicUpdate.playerNumber;
                // Out-of-range counts are clamped, so 7 shows as 5 and -1 as 0, which keeps both
                // indices inside the table.
                actionsRemaining = (int)MathHelper.Clamp((float)logicUpdate.actionsRemaining, 0, 5);
                totalActions = (int)MathHelper.Clamp((float)logicUpdate.totalActions, 0, 5);

                // Only player numbers 0..3 reassign the background, and all of them get the same
                // texture.
                if (currentPlayer >= 0 && currentPlayer < 4)
                    this.Background = actionTexture;
            }

            public override void Draw(GameTime gameTime)
            {
                if (!Show)
                {
                    return;
                }

                base.Draw(gameTime);
                string curActions = "";
                if (actionsRemaining < actionStrings.GetLength(0) && totalActions < actionStrings.GetLength(1))
                {
                    curActions = actionStrings[actionsRemaining, totalActions];
                }
                else
                {
                    // Formats a new string only when the counts fall outside the table.
                    curActions = String.Format("{0}/{1}", actionsRemaining, totalActions);
                }
                Vector2 position = actionsStringPosition;
                // For example, if "3/5" measures 30 pixels, it starts 30 pixels left of the
                // anchor, so its right edge stays fixed as the width changes.
                position.X -= font.MeasureString(curActions).X;
                DrawDropShadowString(curActions, position);
            }
        }
    }
}
