using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BlockSlider.FrontEnd
{
    /// <summary>
    /// Displays what people worked on the game to the player
    /// Credits can be updated here.
    /// </summary>
    class CreditsScreen : FrontEndScreen
    {
        /// <summary>
        /// The shared backgroundTexture is drawn twice in Draw: once over the outer rectangle, then
        /// over the inner one.
        /// </summary>
        private Label title;
        private static Texture2D backgroundTexture;

        private Label logo;
        private static Texture2D logoTex;

        private Label[] credits;

        bool useSmall = false;
        Rectangle drawingRectInner, drawingRectOuter;

        /// <summary>
        /// This is the height in pixels of the fade band at the top and bottom of the visible
        /// strip. It is also the divisor in the alpha formula in Update.
        /// </summary>
        int fadeBuffer = 50;
        /// <summary>
        /// This is the vertical gap between names. Update and Draw also cut the visible strip short
        /// by this amount at the bottom.
        /// </summary>
        int nameSpacing = 35;
        /// <summary>
        /// This extra gap is added before each section heading in ResetCredits, in place of
        /// nameSpacing.
        /// </summary>
        int titleSpacing = 60;

        /// <summary>
        /// Milliseconds left before scrolling starts. ResetCredits sets it to 3000.
        /// </summary>
        int initialDelay;

        /// <summary>
        /// Speed in pixels per millisecond. At -0.03, labels move up 30 pixels per second, about
        /// 0.5 pixels in a 16 ms frame.
        /// </summary>
        Vector2 scrollSpeed = new Vector2(0, -0.03f);
        

        #region Constructor
        public CreditsScreen(): base()
        {
        }
        #endregion

        #region Initialisation
        /// <summary>
        /// Initialise screen objects and state
        /// </summary>
        /// <param name="name"></param>
        /// <param name="controller"></param>
        public override void Initialise(string name, FrontEndController controller)
        {
            base.Initialise(name, controller);

            // This flag is static on the controller and every screen's footer reads it. Setting it
            // here shows the left-right picture in place of A on all screens, not only this one.
            FrontEndController.ShowLeftRightFooterButton = true;

            

            useSmall = false;
            // Screens at most 600 pixels high (the tiny-mode height) get the 420x340 panel. A
            // 720-high screen gets 500x400.
            if (controller.ScreenSize.Y <= FrontEndController.TINY_MODE_SCREEN_SIZE.Y)
            {
                useSmall = true;
            }

            if (useSmall)
            {
                drawingRectInner = new Rectangle((int)controller.CentreOfScreen.X-210, (int)controller.CentreOfScreen.Y-170, 420, 340);
            }
            else
            {
                drawingRectInner = new Rectangle((int)controller.CentreOfScreen.X - 250, (int)controller.CentreOfScreen.Y - 220, 500, 400);
            }
            
            // The outer rectangle is the inner one grown by 5 pixels on every side, so 500x400
            // becomes 510x410.
            drawingRectOuter = drawingRectInner;
            drawingRectOuter.X -= 5;
            drawingRectOuter.Y -= 5;
            drawingRectOuter.Width += 10;
            drawingRectOuter.Height += 10;

            // The title sits 70 pixels above the panel, or 50 pixels above it in small mode.
            title = new Label("Credits", null, new Vector2((int)controller.CentreOfScreen.X, drawingRectInner.Y - 70));
            if (useSmall)
            {
                title.Position = new Vector2((int)controller.CentreOfScreen.X, drawingRectInner.Y - 50);
            }
            title.Font = controller.MainHeadingFont;
            title.TextColour = Color.DeepSkyBlue;
            title.Align = Label.Alignment.Centered;
            
            // Draw draws the logo before the credits, so it stays behind them at alpha 64 of 255.
            logo = new Label(null, logoTex, controller.CentreOfScreen);
            logo.Align = Label.Alignment.Centered;
            logo.Scale = new Vector2(0.4f);
            logo.Position += new Vector2(0, -100);
            logo.Alpha = 64;

            // This must hold exactly the 18 entries ResetCredits fills, in top-to-bottom order.
            // Update restarts the roll when the last entry passes the panel top, so the last one
            // must stay the lowest. Adding a credit means growing this array as well.
            credits = new Label[18];

            for (int i = 0; i < credits.Length; i++)
            {
                // ResetCredits fills in the text and position on each Open.
                credits[i] = new Label("", null, controller.CentreOfScreen);
                credits[i].Align = Label.Alignment.Centered;
                credits[i].TextColour = Color.White;
            }
        }
        #endregion
        #region Load Content
        /// <summary>
        /// Loads the textures the credit screen uses
        /// </summary>
        /// <param name="content"></param>
        public static void LoadContent(Microsoft.Xna.Framework.Content.ContentManager content)
        {
            backgroundTexture = content.Load<Texture2D>("MaterialSrc/TransparentGrey_33");
            logoTex = content.Load<Texture2D>("MaterialSrc/ce_logo");
        }
        #endregion

        #region Open
        /// <summary>
        /// Show the credits
        /// </summary>
        public override void Open()
        {
            //Reset the scrolling of credits names
            ResetCredits();
            // ResetCredits runs before base.Open, so the first Update after opening sees the fresh
            // layout.
            base.Open();
        }
        /// <summary>
        /// Move the credits lables to their starting poisition off the screen and delay their appearance
        /// </summary>
        private void ResetCredits()
        {
            // This is a 3000 ms pause before scrolling, and Update fades the labels in during the
            // first part of it.
            initialDelay = 3000;
            for (int i = 0; i < credits.Length; i++)
            {
                // The offsets below are added to Position, so every label goes back to screen
                // centre first. Without this, each reset would stack on the previous offsets.
                credits[i].Position = controller.CentreOfScreen;
            }
            int index = 0;
            // The first two lines sit 50 and 15 pixels above centre, inside the visible strip, so
            // they show during the initial delay.
            Vector2 spacing = new Vector2(0, -50);
            credits[index].Text = "Crate Expectations";
            credits[index].TextColour = Color.Red;
            credits[index].Position += spacing;

            index++;
            spacing.Y += nameSpacing;
            credits[index].Text = "Developed By...";
            credits[index].Position += spacing;
            index++;

            
            // The rest start half a panel height below centre, at or past the panel's bottom edge.
            // For the large panel that is 200 below centre against a bottom edge at 180. These
            // labels stay hidden until they scroll in.
            spacing = new Vector2(0, drawingRectInner.Height/2);
            credits[index].Text = "Example Studios";
            credits[index].TextColour = Color.Red;
            credits[index].Position += spacing;
            index++;
            spacing.Y += nameSpacing;
            credits[index].Text = "Sam Carter";
            credits[index].Position += spacing;
            index++;
            spacing.Y += nameSpacing;
            credits[index].Text = "Lee Morgan";
            credits[index].Position += spacing;
            index++;
            spacing.Y += nameSpacing;
            credits[index].Text = "Robin Hale";
            credits[index].Position += spacing;
            index++;

            spacing.Y += titleSpacing;
            credits[index].Text = "With Artwork By";
            credits[index].TextColour = Color.Red;
            credits[index].Position += spacing;
            index++;
            spacing.Y += nameSpacing;
            credits[index].Text = "Jamie Ford";
            credits[index].Position += spacing;
            index++;
            spacing.Y += titleSpacing;
            credits[index].Text = "Sound and Music By";
            credits[index].TextColour = Color.Red;
            credits[index].Position += spacing;
            index++;
            spacing.Y += nameSpacing;
            credits[index].Text = "Avery Stone";
            credits[index].Position += spacing;
            index++;
            spacing.Y += titleSpacing;
            credits[index].Text = "Box Art By";
            credits[index].TextColour = Color.Red;
            credits[index].Position += spacing;
            index++;
            spacing.Y += nameSpacing;
            credits[index].Text = "Pat Lowe";
            credits[index].Position += spacing;
            index++;

            spacing.Y += titleSpacing;
            credits[index].Text = "Thanks To";
            credits[index].TextColour = Color.Red;
            credits[index].Position += spacing;
            index++;
            spacing.Y += nameSpacing;
            credits[index].Text = "Dana Reed";
            credits[index].Position += spacing;
            index++;
            spacing.Y += nameSpacing;
            credits[index].Text = "Kim Doyle";
            credits[index].Position += spacing;
            index++;
            spacing.Y += nameSpacing;
            credits[index].Text = "Terry Vance";
            credits[index].Position += spacing;
            index++;
            spacing.Y += nameSpacing;
            credits[index].Text = "Max Quinn";
            credits[index].Position += spacing;
            index++;
            spacing.Y += nameSpacing;
            credits[index].Text = "Jo Ellis";
            credits[index].Position += spacing;
        }
        #endregion

        #region Update
        /// <summary>
        /// Showes the credits on this screen while it's open and scrolls them past on their visible
        /// sections. The credits appear to fade out as they reach the edges of the credit panel so they can
        /// scroll infinitley without overlapping the border.
        /// </summary>
        /// <param name="gameTime"></param>
        public override void Update(GameTime gameTime)
        {
            if (IsOpen)
            {
                //Move the credits past again if for some reason the last one has moved past the panel
                if (credits[credits.Length - 1].Position.Y < drawingRectInner.Y)
                {
                    // Restarting also resets initialDelay, so the roll pauses and fades in again.
                    ResetCredits();
                }

                //While we have a initial delay stoping the credits from moving
                if (initialDelay > 0)
                {
                    //Fade in the credits, since the credits over lap the title if the start moving
                    //straight away.
                    for (int i = 0; i < credits.Length; i++)
                    {
                        // Alpha is 500 - delay/6, clamped to 0..255. With 3000 ms left it is 0, at
                        // 1500 it is 250, and from about 1470 down it stays 255. The fade
                        // therefore takes roughly the first 1.5 s of the 3 s delay.
                        int alpha = 500 - initialDelay / 6;
                        if(alpha > 255)
                        {
                            alpha = 255;
                        }
                        if(alpha < 0)
                        {
                            alpha = 0;
                        }
                        credits[i].Alpha = (byte)alpha;
                    }

                    // Clamped at zero so the scrolling branch starts on the next frame.
                    initialDelay -= gameTime.ElapsedGameTime.Milliseconds;
                    if(initialDelay < 0)
                    {
                        initialDelay = 0;
                    }
                }
                else
                {
                    //Scroll the credits past
                    for (int i = 0; i < credits.Length; i++)
                    {
                        // Movement scales with elapsed milliseconds, so scroll speed does not
                        // depend on frame rate.
                        credits[i].Position += scrollSpeed * gameTime.ElapsedGameTime.Milliseconds;
                       
                        //Fade the credits out as they approach a border of the context window
                        if (credits[i].Position.Y > drawingRectInner.Y && credits[i].Position.Y < drawingRectInner.Y + drawingRectInner.Height - nameSpacing)
                        {
                            // alphaChange is how far a label is into the top or bottom fade band,
                            // from 0 to just under fadeBuffer. It stays 0 in the middle of the
                            // strip.
                            float alphaChange = 0;
                            if (credits[i].Position.Y < drawingRectInner.Y + fadeBuffer)
                            {
                                alphaChange = (drawingRectInner.Y + fadeBuffer) - credits[i].Position.Y;
                            }
                            else if (credits[i].Position.Y > drawingRectInner.Y + drawingRectInner.Height - (fadeBuffer + nameSpacing))
                            {
                                alphaChange = credits[i].Position.Y - (drawingRectInner.Y + drawingRectInner.Height - (fadeBuffer + nameSpacing));
                            }
                            // 255 / fadeBuffer is integer division (255/50 = 5), so full alpha
                            // here is 250. A label 25 pixels into a band gets 5 * 25 = 125. The
                            // bounds above keep the result within 0..250, so the byte cast does
                            // not wrap.
                            credits[i].Alpha = (byte)((255 / fadeBuffer) * (fadeBuffer - alphaChange));
                        }
                    }

                }
            }

            // The base handles a B press, which leads to OnCancelSelected.
            base.Update(gameTime);
        }
        #endregion

        #region Draw
        /// <summary>
        /// Draws the title, underlay and the scrolling credits
        /// </summary>
        /// <param name="spriteBatch">The sprite batch to be used for the drawcalls</param>
        /// <param name="gameTime">The current game time</param>
        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            // Order matters: the inner panel goes over the outer one, so the 5-pixel rim has one
            // layer and the interior has two.
            spriteBatch.Draw(backgroundTexture, drawingRectOuter, Color.White);
            spriteBatch.Draw(backgroundTexture, drawingRectInner, Color.White);
            title.Draw(spriteBatch, gameTime);

            logo.Draw(spriteBatch, gameTime);

            for (int i = 0; i < credits.Length; i++)
            {
                //Only draw the credits if they are in the desired panel location. This stop
                //them appearing above the panel possibly causing overlaping.
                if (credits[i].Position.Y > drawingRectInner.Y && credits[i].Position.Y < drawingRectInner.Y + drawingRectInner.Height - nameSpacing)
                {
                    credits[i].Draw(spriteBatch, gameTime);
                }
            }

            // The footer prompts are drawn last, on top of the credits.
            base.Draw(spriteBatch, gameTime);
        }
        #endregion

        #region Input Handling
        public override void OnCancelSelected(MenuOption option)
        {
            // Cancel always goes to the help and options screen.
            controller.ShowScreen("helpandoptions");
        }
        #endregion
    }
}
