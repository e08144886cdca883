/*
 * HUD panels that show per-player crate counts as a grid below a coloured title image. Update
 * copies visibility, the player count and the current player from the logic info. Draw shows the
 * current player's title, a grey backing sized to one column per player and one row per crate,
 * crates in the player's colour up to that player's count and dark crates after it. StartBar feeds
 * in the start-block total and per-player counts and labels the title "Available". LoadContent
 * must run before any bar is built, since the base constructor reads titleTextures[0].
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace BlockSlider.HUD
{
    class CrateBar : HUDBase
    {
        /// <summary>
        /// Static textures shared by every bar, loaded once by LoadContent.
        /// </summary>
        private static Texture2D crateBackground;
        private static Texture2D crateDarkTexture;
        /// <summary>
        /// Indexed by player number, for both crate and title images.
        /// </summary>
        private static Texture2D[] crateTextures;
        private static Texture2D[] titleTextures;

        int totalCrates = 0;
        public int TotalCrates
        {
            get { return totalCrates; }
            set { totalCrates = value; }
        }


        /// <summary>
        /// Lit crate count per player, four entries; set by subclasses.
        /// </summary>
        protected int[] crateCounts = new int[4];

        private int numberOfPlayers;
        private int currentPlayer;

        /// <summary>
        /// Pixel gap between cells and around the grid edge.
        /// </summary>
        int crateSpacing = 3;

        public CrateBar(Rectangle area) 
            : base(area, 2, HUDManager.Instance.SmallFont, Color.White, titleTextures[0], Color.White)
        {
            area.Width = titleTextures[0].Width;
            area.Height = titleTextures[0].Height;


        }

        public static void LoadContent(ContentManager content)
        {
            crateBackground = content.Load<Texture2D>(@"MaterialSrc/TransparentGrey_33");
            crateDarkTexture = content.Load<Texture2D>(@"MaterialSrc/Crates/CrateDark");
            crateTextures = new Texture2D[4];

            crateTextures[1] = content.Load<Texture2D>(@"MaterialSrc/Crates/Crate_Red");
            crateTextures[0] = content.Load<Texture2D>(@"MaterialSrc/Crates/Crate_Blue");
            crateTextures[2] = content.Load<Texture2D>(@"MaterialSrc/Crates/Crate_Yellow");
            crateTextures[3] = content.Load<Texture2D>(@"MaterialSrc/Crates/Crate_Green");

            titleTextures = new Texture2D[4];
            titleTextures[1] = content.Load<Texture2D>(@"MaterialSrc/crates_title_red");
            titleTextures[0] = content.Load<Texture2D>(@"MaterialSrc/crates_title_blue");
            titleTextures[2] = content.Load<Texture2D>(@"MaterialSrc/crates_title_yellow");
            titleTextures[3] = content.Load<Texture2D>(@"MaterialSrc/crates_title_green");
        }

        public override void Update(GameTime gameTime, GameLogic.GameLogicHUDUpdateInfo logicUpdate)
        {
            // Visibility follows the turn-timer flag.
            Show = logicUpdate.showTurnTimer;
            numberOfPlayers = logicUpdate.numberOfPlayers;
            currentPlayer = logicUpdate.playerNumber;
        }

        public override void Draw(GameTime gameTime)
        {
            if (Show == false) { return; }

            // Security check to make sure our player number is valid
            if (numberOfPlayers <= 0 || numberOfPlayers > 4) { return; }
            if (currentPlayer < 0 || currentPlayer >= 4) { return; }

            // The area is resized to the current player's title each frame before it is drawn.
            area.Width = titleTextures[currentPlayer].Width;
            area.Height = titleTextures[currentPlayer].Height;
            HUDManager.Instance.SpriteBatch.Draw(titleTextures[currentPlayer], area, Color.White);
            DrawDropShadowString(StringToDraw, stringPosition);

            Rectangle finalArea = area;
            // Three players give three crate widths plus four 3-pixel gaps, that is 12 pixels of
            // spacing; the height follows the same rule with TotalCrates.
            finalArea.Width = numberOfPlayers * crateTextures[0].Width + (numberOfPlayers + 1) * crateSpacing;
            finalArea.Height = totalCrates * crateTextures[0].Height + (totalCrates + 1) * crateSpacing;

            // The grid is centred under the title and starts one pixel above the title's bottom
            // edge.
            finalArea.X += (area.Width - finalArea.Width) / 2;
            finalArea.Y += area.Height - 1;

            HUDManager.Instance.SpriteBatch.Draw(crateBackground, finalArea, Color.White);

            // Cells are drawn at a fixed 20 by 20, although the backing size is measured from the
            // crate texture.
            Rectangle textureArea = new Rectangle(finalArea.X + crateSpacing, finalArea.Y + crateSpacing, 20, 20);

            for (int j = 0; j < numberOfPlayers; ++j)
            {
                for (int i = 0; i < totalCrates; ++i)
                {
                    // With a count of 2 and a TotalCrates of 5, rows 0 and 1 are lit and rows 2 to
                    // 4 are dark.
                    if (crateCounts[j] > i)
                    {
                        HUDManager.Instance.SpriteBatch.Draw(crateTextures[j], textureArea, Color.White);
                    }
                    else
                    {
                        HUDManager.Instance.SpriteBatch.Draw(crateDarkTexture, textureArea, Color.White);
                    }

                    textureArea.Y += textureArea.Height + crateSpacing;
                }

                textureArea.X += textureArea.Width + crateSpacing;
                // Back to the top row for the next player's column.
                textureArea.Y = finalArea.Y + crateSpacing;
            }
        }


      
    }

    /// <summary>
    /// Basically the same as the CrateBar class, but shows crates available
    /// and prints Available on the bar's title.
    /// </summary>
    class StartBar : CrateBar
    {
        /// <summary>
        /// The bar sits one twentieth of the screen width and height in from the top-left corner.
        /// </summary>
        public StartBar()
            : base(new Rectangle((int)HUDManager.Instance.ScreenSize.X / 20, (int)HUDManager.Instance.ScreenSize.Y / 20, 0, 0))
        {
            StringToDraw = "Available";
            // Centres "Available" on a point 48 pixels into the title, shifted 2 pixels right, and
            // 8 pixels down.
            stringPosition.X = area.X + 48 - font.MeasureString(StringToDraw).X / 2.0f + 2.0f;
            stringPosition.Y = area.Y + 8;

            // All counts start at zero, so the grid is dark until the first Update.
            for (int i = 0; i < 4; ++i)
            {
                crateCounts[i] = 0;
            }
        }
        
        public override void Update(GameTime gameTime, GameLogic.GameLogicHUDUpdateInfo logicUpdate)
        {
            // The base update runs first so that visibility and the player values are current.
            base.Update(gameTime, logicUpdate);

            // The start-block total sets the number of rows.
            TotalCrates = logicUpdate.startBlocks;

            // Copies all four entries, so playerStartBlocksCount needs at least four elements.
            for (int i = 0; i < 4; ++i)
            {
                crateCounts[i] = logicUpdate.playerStartBlocksCount[i];
            }
        }
    }
}
