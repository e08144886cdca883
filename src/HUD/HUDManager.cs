/*
 * Holds one shared HUD manager, created when the type is first used, that owns the HUD fonts, the
 * controller-button textures and an ordered list of HUD elements. Initialize must run before
 * drawing, since it takes the SpriteBatch from the game's services and keeps the graphics device
 * that ScreenSize reads; LoadContent fills the fonts and button textures. Each frame Update passes
 * the game logic's HUD info to every element in insertion order, and DrawHUD draws them in that
 * same order inside a single sprite batch.
 */
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
namespace BlockSlider.HUD
{
    class HUDManager
    {
        private SpriteBatch spriteBatch;
        public SpriteBatch SpriteBatch
        {
            get { return spriteBatch; }
        }

        public static HUDManager Instance
        {
            get { return instance; }
        }

        private static HUDManager instance = new HUDManager();

        private GraphicsDevice graphics;
        public GraphicsDevice Graphics
        {
            get { return graphics; }
        }

        private SpriteFont smallFont;
        public SpriteFont SmallFont
        {
            get { return smallFont; }
        }
        
        private SpriteFont largeFont;
        public SpriteFont LargeFont
        {
            get { return largeFont; }
        }

        public enum XBoxButtons
        {
            START,
            BACK,
            A, 
            B, 
            X, 
            Y,
            LEFT_STICK,
            LEFT_BUMPER,
            RIGHT_BUMPER,
            /// <summary>
            /// BUTTON_COUNT is last, so its value, 9, equals the number of buttons before it and
            /// sizes the texture array.
            /// </summary>
            BUTTON_COUNT,
        }

        private Texture2D[] buttons = new Texture2D[(int)XBoxButtons.BUTTON_COUNT];
        /// <summary>
        /// Index this array with an XBoxButtons value cast to int; entries stay null until
        /// LoadContent runs.
        /// </summary>
        public Texture2D[] Buttons
        {
            get { return buttons; }
        }

        private List<HUDBase> hudElements = new List<HUDBase>();
        
        public void Initialize(Game game, GraphicsDevice graphics)
        {
            // GetService returns null when no SpriteBatch service is registered, and spriteBatch
            // is then null.
            spriteBatch = (SpriteBatch)game.Services.GetService(typeof(SpriteBatch));
            this.graphics = graphics;
        }

        public void LoadContent(ContentManager content)
        {
            smallFont = content.Load<SpriteFont>("Fonts/smallFont");
            largeFont = content.Load<SpriteFont>("Fonts/largeFont");

            buttons[(int)XBoxButtons.START] = content.Load<Texture2D>("MaterialSrc/StartButton");
            buttons[(int)XBoxButtons.BACK] = content.Load<Texture2D>("MaterialSrc/BackButton");
            buttons[(int)XBoxButtons.A] = content.Load<Texture2D>("MaterialSrc/A");
            buttons[(int)XBoxButtons.B] = content.Load<Texture2D>("MaterialSrc/B");
            buttons[(int)XBoxButtons.X] = content.Load<Texture2D>("MaterialSrc/X");
            buttons[(int)XBoxButtons.Y] = content.Load<Texture2D>("MaterialSrc/Y");
            buttons[(int)XBoxButtons.LEFT_STICK] = content.Load<Texture2D>("MaterialSrc/LeftStickButton");
            buttons[(int)XBoxButtons.LEFT_BUMPER] = content.Load<Texture2D>("MaterialSrc/LeftBumperButton");
            buttons[(int)XBoxButtons.RIGHT_BUMPER] = content.Load<Texture2D>("MaterialSrc/RightBumperButton");

        }

        /// <summary>
        /// Gets the size of the screen.
        /// </summary>
        public Vector2 ScreenSize
        {
            get
            {
                return new Vector2(graphics.Viewport.Width, graphics.Viewport.Height);
            }
        }

        /// <summary>
        /// Removes every element; the fonts and button textures stay loaded.
        /// </summary>
        public void ClearHud()
        {
            hudElements.Clear();
        }

        public void AddElement(HUDBase element)
        {
            hudElements.Add(element);
        }

        public void Update(GameTime gameTime, GameLogic.GameLogicHUDUpdateInfo logicUpdate)
        {
            for (int i = 0; i < hudElements.Count; ++i)
            {
                hudElements[i].Update(gameTime, logicUpdate);
            }
        }

        public void DrawHUD(GameTime gameTime)
        {
            // Immediate mode draws each sprite as it is submitted, so later elements appear over
            // earlier ones, and NonPremultiplied blending treats texture colours as straight, not
            // premultiplied, alpha.
            spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.NonPremultiplied);

            for (int i = 0; i < hudElements.Count; ++i)
            {
                hudElements[i].Draw(gameTime);
            }
            spriteBatch.End();
        }
    }
}
