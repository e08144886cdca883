/*
 * Base for on-screen HUD panels: each one holds a font, text and background colours, a background
 * texture and a screen rectangle, and adds itself to the HUDManager singleton when built. When
 * Show is true, Draw paints the background over the whole area through the manager's SpriteBatch,
 * then any text with a black drop shadow. Update is an empty hook that receives the game logic's
 * HUD data.
 */
using System;

using SynapseGaming.LightingSystem.Rendering;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

using BlockSlider.HUD;
using static BlockSlider.GameLogic;

namespace BlockSlider.HUD
{
    class HUDBase
    {
        protected SpriteFont                font;
        protected Color                     fontColor;
        protected Color                     backgroundColor;

        protected Texture2D background;

        protected Rectangle                 area;
        protected int                       border;

        protected String stringToDraw;
        protected Vector2                   stringPosition = new Vector2(0,0);
        private Vector2                     dropShadowOffset = new Vector2(2.0f,2.0f);

        /// <summary>
        /// Defaults to false, so a new element draws nothing until Show is set to true.
        /// </summary>
        bool                                show;

        #region "Properties"

        public SpriteFont Font
        {
            get { return this.font; }
            set { this.font = value; }
        }

        public Color FontColor
        {
            get { return this.fontColor; }
            set { this.fontColor = value; }
        }

        public Texture2D Background
        {
            get { return this.background; }
            set { this.background = value; }
        }

        public Color BackgroundColor
        {
            get { return this.backgroundColor; }
            set { this.backgroundColor = value; }
        }

        public String StringToDraw
        {
            get { return stringToDraw; }
            set { this.stringToDraw = value; }
        }

        public bool Show
        {
            get { return show; }
            set { this.show = value; }
        }

        #endregion
        /// <summary>
        /// Text starts inset by border from the area's top-left corner; for example, area (10, 20)
        /// with border 4 puts the text at (14, 24). This is worked out only here, so later changes
        /// to area or border do not move the text.
        /// </summary>
        public HUDBase( Rectangle area, int border, SpriteFont font, Color fontColor, Texture2D background, Color backgroundColor )
        {
            this.font = font;
            this.fontColor = fontColor;
            this.background = background;
            this.backgroundColor = backgroundColor;
            this.border = border;
            this.area = area;

            // Set the string position relative to the HUD element
            stringPosition.X = (float)area.X + (float)border;
            stringPosition.Y = (float)area.Y + (float)border;

            // Add this object to the HUD manager's collection
            HUDManager.Instance.AddElement( this );
        }

        /// <summary>
        /// Subclasses can override this to refresh stringToDraw from the logic update; the base
        /// does nothing.
        /// </summary>
        public virtual void Update( GameTime gameTime, GameLogicHUDUpdateInfo logicUpdate )
        {
        }

        public virtual void Draw( GameTime gameTime )
        {
            if ( show == false )
                return;

            // The texture is stretched to fill area and tinted by backgroundColor, and is drawn
            // first so the text lands on top of it.
            HUDManager.Instance.SpriteBatch.Draw( background, area, backgroundColor );
            if ( (stringToDraw != null) && (stringToDraw.Length > 0) )
            {
                this.DrawDropShadowString( stringToDraw, this.stringPosition );
            }
        }

        /// <summary>
        /// The black copy, shifted by (2, 2), is drawn first so the coloured text covers it and
        /// leaves only a shadow showing.
        /// </summary>
        protected void DrawDropShadowString(String text, Vector2 position)
        {
            HUDManager.Instance.SpriteBatch.DrawString( font, text, position + dropShadowOffset, Color.Black );
            HUDManager.Instance.SpriteBatch.DrawString( font, text, position, fontColor ); 
        }
    }
}
