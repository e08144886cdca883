/*
 * Draws a HUD bar with one slot per ice block. Each slot shows a centred ice icon scaled by a
 * value Update derives from that block's age, plus a cross when the value is below one. Update
 * copies the visibility flag and ages from the logic's HUD info, and Draw spreads the slots evenly
 * across the bar after the base drawing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace BlockSlider.HUD
{
    class IceBar : HUDBase
    {
        private static Texture2D iceBarTexture;
        private static Texture2D iceBlock;
        private static Texture2D cross;

        private int iceBlocks = 4;
        private float[] iceScales;

        /// <summary>
        /// The base call reads iceBarTexture and HUDManager.Instance, so LoadContent and the HUD
        /// manager must exist first. The bar's right edge sits 34 pixels left of the screen centre,
        /// and its top sits at a twentieth of the screen height, for example 36 on a screen 720
        /// pixels high.
        /// </summary>
        public IceBar() :
            base(new Rectangle((int)HUDManager.Instance.ScreenSize.X / 2 - 34 - iceBarTexture.Width, (int)HUDManager.Instance.ScreenSize.Y / 20, iceBarTexture.Width, iceBarTexture.Height), 0,
            HUDManager.Instance.SmallFont, Color.White, iceBarTexture, Color.White)
        {
            iceScales = new float[iceBlocks];
            for (int i = 0; i < iceBlocks; ++i)
                iceScales[i] = 1.0f;
        }

        public static void LoadContent(ContentManager content)
        {
            iceBarTexture = content.Load<Texture2D>("MaterialSrc/actions");
            iceBlock = content.Load<Texture2D>("MaterialSrc/ice_hud");
            cross = content.Load<Texture2D>("MaterialSrc/cross");
        }

        public override void Update(GameTime gameTime, GameLogic.GameLogicHUDUpdateInfo logicUpdate)
        {
            Show = logicUpdate.showTurnTimer;
            // This count is used to write into iceScales, which the constructor sizes to four, so
            // the ages array must not be longer. With maxIceBlockAge 4, an age of 1 gives 0.75 and
            // an age of 4 gives 0.
            iceBlocks = logicUpdate.iceBlockAges.Length;
            for (int i = 0; i < iceBlocks; ++i)
                iceScales[i] = (float)(logicUpdate.maxIceBlockAge - logicUpdate.iceBlockAges[i]) / (float)logicUpdate.maxIceBlockAge;
        }

        public override void Draw(GameTime gameTime)
        {
            if (Show == false)
                return;

            base.Draw(gameTime);

            SpriteBatch spriteBatch = HUDManager.Instance.SpriteBatch;
            
            // draw the ice blocks
            Rectangle iceBlockCover = area;
            iceBlockCover.X += 6;
            iceBlockCover.Y += 11;
            iceBlockCover.Width = 20;
            iceBlockCover.Height = 20;
            for (int i = 0; i < iceBlocks; ++i)
            {
                // The gap uses integer division. With a bar 130 wide and four blocks, (130 - 10 -
                // 80) / 5 = 8, so slots start 14, 42, 70 and 98 pixels into the bar.
                iceBlockCover.X += (area.Width - 10 - iceBlocks * iceBlockCover.Width) / (iceBlocks + 1);
                if (iceScales[i] > 0.1f)
                {
                    Rectangle iceBlockRect = iceBlockCover;
                    // Insets by half the lost size, rounded, to keep the icon centred. Scale 0.5
                    // on a 20-pixel slot gives an offset of 5 and a size of 10.
                    iceBlockRect.X += (int)((float)iceBlockRect.Width * (1.0f - iceScales[i]) * 0.5f + 0.5f);
                    iceBlockRect.Y += (int)((float)iceBlockRect.Height * (1.0f - iceScales[i]) * 0.5f + 0.5f);
                    iceBlockRect.Width = (int)((float)iceBlockRect.Width * iceScales[i]);
                    iceBlockRect.Height = (int)((float)iceBlockRect.Height * iceScales[i]);
                    spriteBatch.Draw(iceBlock, iceBlockRect, backgroundColor);
                }
                // A scale of exactly 1 shows only the ice, 0.1 or below shows only the cross, and
                // anything between shows both.
                if (iceScales[i] < 1.0f)
                    spriteBatch.Draw(cross, iceBlockCover, backgroundColor);
                iceBlockCover.X += iceBlockCover.Width;
            }
        }
    }
}
