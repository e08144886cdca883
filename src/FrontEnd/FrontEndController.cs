/*
 * Keeps front-end screens by unique name and shows at most one at a time, passing Update and Draw
 * on to it. ShowScreen closes the current screen before opening the next. Draw wraps the screen's
 * drawing in its own SpriteBatch Begin and End. The constructor stores itself in a static
 * Instance, so the last controller built is the one reached that way. The static LoadContent must
 * run before MainFont, MainHeadingFont or the button pictures are used.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;


namespace BlockSlider.FrontEnd
{
    class FrontEndController
    {
        // public members that the various screens need to use
        public static Texture2D buttonAPic = null;
        public static Texture2D buttonBPic = null;
        public static Texture2D buttonXPic = null;
        public static Texture2D buttonLeftRightPic = null;
        public static readonly Vector2 TINY_MODE_SCREEN_SIZE = new Vector2(800, 600);
		
		private static bool showLeftRightFooterButton = false;

        public static bool ShowLeftRightFooterButton
        {
            get { return showLeftRightFooterButton; }
            set { showLeftRightFooterButton = value; }
        }

        Dictionary<string, FrontEndScreen> screens;
        FrontEndScreen currentScreen;

        private GraphicsDevice graphics;

        GameLogic logic;
        ContentManager content;

        static FrontEndController instance;

        static SpriteFont mainFont;
        static SpriteFont mainFontLoRes;
        static SpriteFont mainHeadingFont;

        SoundBank soundBank; // allow the game to access the sound banks

        public FrontEndController(GraphicsDevice graphics, ContentManager content, GameLogic logic, SoundBank soundBank)
        {
            this.screens = new Dictionary<string, FrontEndScreen>();
            this.currentScreen = null;

            this.graphics = graphics;
            this.logic = logic;

            this.content = content;

            this.soundBank = soundBank;

            instance = this;
        }

        public void AddScreen(string name, FrontEndScreen screen)
        {
            // A duplicate name throws before Initialise runs, so the rejected screen is never
            // initialised or stored.
            if (screens.ContainsKey(name))
                throw new Exception("Cannot have two FrontEndScreens with the same name");

            screen.Initialise(name, this);
            screens.Add(name, screen);
        }

        public void ClearFrontEnd()
        {
            // Drops the current screen without calling its Close, unlike CloseScreen.
            currentScreen = null;
            screens.Clear();
        }

        public FrontEndScreen GetScreen(string name)
        {
            // An unknown name throws KeyNotFoundException from the dictionary.
            return screens[name];
        }

        public FrontEndScreen ShowScreen(string name)
        {
            // Closing happens first, so if the name is unknown the lookup throws with no screen
            // current.
            CloseScreen();
            currentScreen = screens[name];
            currentScreen.Open();
            return currentScreen;
        }

        public void CloseScreen()
        {
            if (currentScreen != null)
                currentScreen.Close();

            currentScreen = null;
        }

        public void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            if (currentScreen != null)
            {
                // Screens draw inside this Begin and End pair, so they must not call Begin on the
                // same SpriteBatch themselves. Immediate mode draws each sprite in call order.
                spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);
                currentScreen.Draw(spriteBatch, gameTime);
                spriteBatch.End();
            }
        }

        public static void LoadContent(ContentManager content)
        {
            mainFont = content.Load<SpriteFont>("Fonts/mainFont");
            mainHeadingFont = content.Load<SpriteFont>("Fonts/mainHeadingFont");

            mainFont = content.Load<SpriteFont>("Fonts/mainFont");
            mainFontLoRes = content.Load<SpriteFont>("Fonts/mainFontLoRes");
            mainHeadingFont = content.Load<SpriteFont>("Fonts/mainHeadingFont");

            buttonAPic = content.Load<Texture2D>("MaterialSrc/A");
            buttonBPic = content.Load<Texture2D>("MaterialSrc/B");
            buttonLeftRightPic = content.Load<Texture2D>("materialsrc/left_right_button");
            buttonXPic = content.Load<Texture2D>("MaterialSrc/X");
        }

        public void Update(GameTime gameTime)
        {
            if (currentScreen != null)
                currentScreen.Update(gameTime);
        }

        public Vector2 ScreenSize
        {
            get
            {
                return new Vector2((float)graphics.Viewport.Width, (float)graphics.Viewport.Height);
            }
        }

        public Vector2 CentreOfScreen
        {
            get
            {
                return ScreenSize * 0.5f;
            }
        }

        public SpriteFont MainFont
        {
            get
            {
                // Only viewport height is checked. Any height up to 600, such as 800x600, gets the
                // low-res font, while 1280x720 gets mainFont.
                if (ScreenSize.Y <= TINY_MODE_SCREEN_SIZE.Y)
                    return mainFontLoRes;
                else
                    return mainFont;
            }
        }

        public SpriteFont MainHeadingFont
        {
            get
            {
                // On screens 600 pixels high or less, the heading steps down to the normal main
                // font.
                if (ScreenSize.Y <= TINY_MODE_SCREEN_SIZE.Y)
                    return mainFont;
                else
                    return mainHeadingFont;
            }
        }

        public GameLogic Logic
        {
            get
            {
                return logic;
            }
        }

        public ContentManager Content
        {
            get { return content; }
        }

        public SoundBank GetSoundBank
        {
            get { return soundBank; }
        }

        public String CurrentScreen
        {
            get
            {
                // Gives the name the screen was initialised with, or null when no screen is open.
                return currentScreen != null ? currentScreen.Name : null;
            }
        }

        public static FrontEndController Instance
        {
            get { return instance; }
        }
    }
}
