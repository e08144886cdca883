/*
 * Shows six pages of how-to-play help inside a bordered panel, one page at a time. Initialise
 * builds every page's sub-heading, body text and image up front, indexed 0 to 5. It also builds a
 * page selector whose option tags hold those same indices. Update only advances the selector, and
 * Draw reads the selected option's tag to choose which page's three labels to draw. Cancelling
 * puts the selector back on the first page and returns to whichever screen previousScreen names,
 * first resuming the game when that name is "game".
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BlockSlider.FrontEnd
{
    /// <summary>
    /// Displays the how to play instructions over several pages
    /// </summary>
    class HowToPlayScreen : FrontEndScreen
    {
        Menu pageMenu;
        OptionLabel page;

        Label title;
        Label[] subHeadings;
        Label[] bodyText;
        Label[] bodyImages;
        private static Texture2D backgroundTexture;
        private static Texture2D[] htpTextures;

        bool useSmall = false;
        Rectangle drawingRectInner, drawingRectOuter;

        /// <summary>
        /// Screen to return to on cancel. Initialise sets it to "helpandoptions", but it is public,
        /// so a caller can change it before showing this screen.
        /// </summary>
        public string previousScreen;

        #region Constructor
        public HowToPlayScreen()
            : base()
        {
            
        }
        #endregion

        #region Initialisation
        public override void Initialise(string name, FrontEndController controller)
        {
            base.Initialise(name, controller);
            previousScreen = "helpandoptions";
            FrontEndController.ShowLeftRightFooterButton = true;
            
            // The small layout is used when the screen height is at or below the tiny-mode height.
            // It shrinks the panel and pulls the title 20 pixels closer to it.
            useSmall = false;
            if (controller.ScreenSize.Y <= FrontEndController.TINY_MODE_SCREEN_SIZE.Y)
            {
                useSmall = true;
            }

            // The small panel is 560x340 and centred on the screen centre. The large one is
            // 660x400, centred horizontally but running from 220 above the centre to 180 below it.
            if (useSmall)
            {
                drawingRectInner = new Rectangle((int)controller.CentreOfScreen.X - 280, (int)controller.CentreOfScreen.Y - 170, 560, 340);
            }
            else
            {
                drawingRectInner = new Rectangle((int)controller.CentreOfScreen.X - 330, (int)controller.CentreOfScreen.Y - 220, 660, 400);
            }

            // The outer rectangle is the inner one grown by 5 pixels on every side, so 660x400
            // becomes 670x410. Drawing both gives the panel its border.
            drawingRectOuter = drawingRectInner;
            drawingRectOuter.X -= 5;
            drawingRectOuter.Y -= 5;
            drawingRectOuter.Width += 10;
            drawingRectOuter.Height += 10;

            title = new Label("How to Play", null, new Vector2((int)controller.CentreOfScreen.X, drawingRectInner.Y - 70));
            if (useSmall)
            {
                title.Position = new Vector2((int)controller.CentreOfScreen.X, drawingRectInner.Y - 50);
            }
            title.Font = controller.MainHeadingFont;
            title.TextColour = Color.DeepSkyBlue;
            title.Align = Label.Alignment.Centered;

            // The page selector sits 40 pixels in from the panel's right edge and 10 pixels down
            // from its top.
            Vector2 labelPosition = new Vector2(drawingRectInner.X + drawingRectInner.Width - 40, drawingRectInner.Y + 10);
            pageMenu = new Menu(labelPosition, Color.White, Color.Red);
            // No title is passed, so OptionLabel centres each option's text. Each tag is the page
            // index Draw uses into subHeadings, bodyText and bodyImages, so every tag must stay
            // within 0 to 5.
            page = pageMenu.AddOptionLabel(null, null);
            page.AddOption("1/6", null).Tag = 0;
            page.AddOption("2/6", null).Tag = 1;
            page.AddOption("3/6", null).Tag = 2;
            page.AddOption("4/6", null).Tag = 3;
            page.AddOption("5/6", null).Tag = 4;
            page.AddOption("6/6", null).Tag = 5;
            // Without wrap-around, pressing right on 6/6 or left on 1/6 leaves the page unchanged
            // and only plays the menu sound.
            page.AllowWrapAround = false;
            // Highlighting the selector is what lets OptionLabel.Update react to left and right
            // input.
            pageMenu.HighlightFirstEnabled();

            subHeadings = new Label[6];
            bodyText = new Label[6];
            bodyImages = new Label[6];

            // The three arrays and this loop must have as many entries as the selector has pages.
            // htpTextures is indexed here, so the static LoadContent must run before Initialise.
            for (int i = 0; i < 6; i++)
            {
                subHeadings[i] = new Label("", null, new Vector2(drawingRectInner.X + 10, drawingRectInner.Y + 10));
                subHeadings[i].Align = Label.Alignment.Left;
                subHeadings[i].TextColour = Color.Red;

                bodyText[i] = new Label("", null, controller.CentreOfScreen);
                bodyText[i].Align = Label.Alignment.Left;
                bodyText[i].Position = new Vector2(drawingRectInner.X + 20, drawingRectInner.Y + 50);

                bodyImages[i] = new Label(null, htpTextures[i], controller.CentreOfScreen);
                bodyImages[i].Align = Label.Alignment.Centered;
            }

            subHeadings[0].Text = "Aim of the Game";
            // The runs of blank lines leave a gap between each page's two paragraphs. Each image
            // starts at the screen centre and is shifted by a per-layout offset; for example, page
            // 1 moves up 80 pixels in the large layout and 60 in the small one.
            bodyText[0].Text = "The aim of the game is to slide crates from your\nstart point to your delivery point.\n\n\n\n\nTo win you must meet the delivery quota shown\nin the top right of the screen before any of\nyour competitors can beat you to it!";
            if (useSmall)
            {
                bodyImages[0].Position += new Vector2(0, -60);
            }
            else
            {
                bodyImages[0].Position += new Vector2(0, -80);
            }

            subHeadings[1].Text = "Game Structure";
            bodyText[1].Text = "Play progresses in turns. During your turn you\nare able to carry out a number of actions. The\nnumber of actions remaining is displayed at the\ntop of the screen along with the turn timer.\n\n\n\nAfter using all these actions or the turn timer\nexpiring the next player takes their turn.";
            if (useSmall)
            {
                bodyImages[1].Position += new Vector2(0, 0);
            }
            else
            {
                bodyImages[1].Position += new Vector2(0, -15);
            }

            subHeadings[2].Text = "Spawning a Crate";
            bodyText[2].Text = "Before you can deliver a crate you must first\nbring it out onto the board. To do so you must\nhave a clear start point and crates remaining.\n\n\n\n\nUse LB or RB to select your start point, then\npress A to bring a crate onto the board.";
            if (useSmall)
            {
                bodyImages[2].Position += new Vector2(0, -30);
            }
            else
            {
                bodyImages[2].Position += new Vector2(0, -45);
            }

            subHeadings[3].Text = "Moving a Crate";
            bodyText[3].Text = "Crates can be slid over the ice in 4 directions\nand will slide until they hit another object. If\nthey collide with a crate it will be pushed!\n\n\n\nUse LB or RB to select the crate you wish to\nmove. Tilt left stick in the direction you want\nto slide it, then press A to carry out the move.";
            if (useSmall)
            {
                bodyImages[3].Position += new Vector2(0, -30);
            }
            else
            {
                bodyImages[3].Position += new Vector2(0, -50);
            }

            subHeadings[4].Text = "Placing an Ice Block";
            bodyText[4].Text = "Use ice blocks to make stopping points for your\ncrates or barriers for your rivals! Ice blocks\nmelt at the end of your subsequent turn. The\nsupply of ice blocks is shared between players.\n\n\n\nPress X to use an ice block. Select any empty\ntile using left stick, then press A to place it.";
            if (useSmall)
            {
                bodyImages[4].Position += new Vector2(0, 0);
            }
            else
            {
                bodyImages[4].Position += new Vector2(0, -15);
            }

            // The controls page has no body text and shows only its image, which the small layout
            // also scales to 0.8.
            subHeadings[5].Text = "Controls";
            bodyText[5].Text = "";
            bodyImages[5].Origin = new Vector2(bodyImages[5].Size.X / 2, bodyImages[5].Size.Y / 2);
            if (useSmall)
            {
                bodyImages[5].Scale = new Vector2(0.8f, 0.8f);
                bodyImages[5].Position += new Vector2(0, 25);
            }
            else
            {
                bodyImages[5].Position += new Vector2(0, 10);
            }
        }
        #endregion
        #region Load Content
        /// <summary>
        /// Loads the textures the how to play screen uses
        /// </summary>
        /// <param name="content"></param>
        public static void LoadContent(Microsoft.Xna.Framework.Content.ContentManager content)
        {
            backgroundTexture = content.Load<Texture2D>("MaterialSrc/TransparentGrey_33");
            htpTextures = new Texture2D[6];
            htpTextures[0] = content.Load<Texture2D>("MaterialSrc/HowToPlay/htp1");
            htpTextures[1] = content.Load<Texture2D>("MaterialSrc/HowToPlay/htp2");
            htpTextures[2] = content.Load<Texture2D>("MaterialSrc/HowToPlay/htp3");
            htpTextures[3] = content.Load<Texture2D>("MaterialSrc/HowToPlay/htp4");
            htpTextures[4] = content.Load<Texture2D>("MaterialSrc/HowToPlay/htp5");
            htpTextures[5] = content.Load<Texture2D>("MaterialSrc/HowToPlay/htp6");
        }
        #endregion

        #region Open
        /// <summary>
        /// Open does not reset the page; OnCancelSelected resets it on the way out.
        /// </summary>
        public override void Open()
        {
            base.Open();
        }
        #endregion

        #region Update
        public override void Update(GameTime gameTime)
        {
            // Only the selector reads input, and it changes which page Draw picks. The page labels
            // are never updated.
            pageMenu.Update(gameTime);
            base.Update(gameTime);
        }
        #endregion

        #region Draw
        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            // The same background is drawn over the outer rectangle and then the inner one. The
            // inner area is therefore covered twice, while the 5-pixel rim is covered once.
            spriteBatch.Draw(backgroundTexture, drawingRectOuter, Color.White);
            spriteBatch.Draw(backgroundTexture, drawingRectInner, Color.White);
            title.Draw(spriteBatch, gameTime);
            pageMenu.Draw(spriteBatch, gameTime);
            // The selected option's tag picks the page, and all three arrays are indexed with that
            // same value.
            subHeadings[(int)page.Selected.Tag].Draw(spriteBatch, gameTime);
            bodyText[(int)page.Selected.Tag].Draw(spriteBatch, gameTime);
            bodyImages[(int)page.Selected.Tag].Draw(spriteBatch, gameTime);

            base.Draw(spriteBatch, gameTime);
        }
        #endregion

        #region Input Handling
        public override void OnCancelSelected(MenuOption option)
        {
            // Moving back to option 0 before leaving means the next visit starts on page 1/6.
            page.HighLightOption(0);
            if (previousScreen == "game")
            {
                // When this screen was opened from the game, the game logic is resumed before
                // control switches back to it.
                controller.Logic.Resume();
            }
            controller.ShowScreen(previousScreen);
        }
        #endregion
    }
}
