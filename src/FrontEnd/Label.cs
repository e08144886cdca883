/*
 * Draws a piece of text, an image, or both with SpriteBatch, and keeps a measured size and an
 * alignment-based origin matched to that content. Setting Text, Align or Font reruns
 * CalculateSize, and CalculateSize replaces Origin, so a custom Origin must be assigned after
 * those setters. Text is drawn over an eight-way outline in a back colour. The enabled flag swaps
 * the text and outline colours for greys and remembers the normal text colour so it can be
 * restored. Alpha is written into every stored colour, so the image, text and outline fade
 * together.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BlockSlider.FrontEnd
{
    class Label
    {
        /// <summary>
        /// Greys that replace the text and outline colours while the label is disabled; the back
        /// grey is darker, so the outline still stands out from the text.
        /// </summary>
        static private Color disabledTextColor = new Color(120, 120, 120, 255);
        static private Color disabledBackTextColor = new Color(48, 48, 48, 255);
        readonly static private Vector2 dropShadowOffset = new Vector2(2, 2);

        private bool enabled;
        private Vector2 position;
        private Vector2 origin;
        private float rotation;
        private Vector2 scale;
        private float depth;
        private byte alpha;

        private string text;
        private Color textColour;
        private Color textBackColour;
        /// <summary>
        /// Holds the caller's chosen text colour while textColour is overridden by the disabled
        /// grey, so that enabling the label can put it back.
        /// </summary>
        private Color restoreTextColour;
        private Vector2 size;
        private Alignment alignment;

        private Texture2D image;
        private Color imageColour;

        public enum Alignment { Left, Centered, Right };
        private SpriteFont font;
        private bool visible;

        public byte Alpha
        {
            get { return alpha; }
            // Writes the value into the alpha channel of all four colours, including
            // restoreTextColour, so re-enabling a label keeps its current fade level.
            set 
            { 
                alpha = value; 
                textColour.A = alpha; 
                imageColour.A = alpha; 
                restoreTextColour.A = alpha;
                textBackColour.A = alpha;
            }
        }

        public Label(string text, Texture2D image, Vector2 position)
        {
            this.text = text;
            this.image = image;

            this.scale = new Vector2(1.0f);
            this.depth = 1.0f;
            this.rotation = 0.0f;
            this.position = position;
            this.origin = Vector2.Zero;
            this.textColour = Color.White;
            this.alignment = Alignment.Left;
            // The font must be assigned before CalculateSize runs below, because measuring
            // non-null text uses it.
            this.font = FrontEndController.Instance.MainFont;
            this.imageColour = Color.White;
            this.textBackColour = Color.Black;
            this.restoreTextColour = this.textColour;
            this.visible = true;
            this.enabled = true;

            // With both a null text and a null image, size and origin stay zero.
            CalculateSize();
        }

        public virtual void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            if (!visible) return;

            if (image != null)
            {
                spriteBatch.Draw(image, position, null, imageColour, rotation, origin, scale, SpriteEffects.None, depth);
            }

            // Null or empty text skips all nine string draws, so an image-only label draws just
            // its texture.
            if (text != null && text!="")
            {
                // This local outline distance in pixels is the one used for all eight offsets
                // below.
                float dropShadowOffset = 3;

                // Eight copies in the back colour, at the four sides and the four corners, form an
                // outline around the glyphs.
                spriteBatch.DrawString(font, text, position + new Vector2(dropShadowOffset, 0), textBackColour, rotation, origin, scale, SpriteEffects.None, depth);
                spriteBatch.DrawString(font, text, position + new Vector2(-dropShadowOffset, 0), textBackColour, rotation, origin, scale, SpriteEffects.None, depth);
                spriteBatch.DrawString(font, text, position + new Vector2(0, dropShadowOffset), textBackColour, rotation, origin, scale, SpriteEffects.None, depth);
                spriteBatch.DrawString(font, text, position + new Vector2(0, -dropShadowOffset), textBackColour, rotation, origin, scale, SpriteEffects.None, depth);
                spriteBatch.DrawString(font, text, position + new Vector2(dropShadowOffset, dropShadowOffset), textBackColour, rotation, origin, scale, SpriteEffects.None, depth);
                spriteBatch.DrawString(font, text, position + new Vector2(-dropShadowOffset, -dropShadowOffset), textBackColour, rotation, origin, scale, SpriteEffects.None, depth);
                spriteBatch.DrawString(font, text, position + new Vector2(-dropShadowOffset, dropShadowOffset), textBackColour, rotation, origin, scale, SpriteEffects.None, depth);
                spriteBatch.DrawString(font, text, position + new Vector2(dropShadowOffset, -dropShadowOffset), textBackColour, rotation, origin, scale, SpriteEffects.None, depth);

                // The main text uses the same position and depth and is drawn after the eight
                // outline copies.
                spriteBatch.DrawString(font, text, position, textColour, rotation, origin, scale, SpriteEffects.None, depth);
            }
        }

        /// <summary>
        /// Size is the larger of the image and the measured text on each axis, and the origin is
        /// then derived from it. For example, a 100x50 image with text measuring 200x30 gives a
        /// size of 200x50, and a Centered label gets origin (100, 0), so Position marks the top
        /// centre.
        /// </summary>
        public void CalculateSize()
        {
            size = Vector2.Zero;

            if (image != null)
            {
                size = new Vector2(image.Width, image.Height);
            }

            if (text != null)
            {
                // MeasureString ignores Scale, so Size is in unscaled pixels and callers multiply
                // by Scale themselves.
                Vector2 textSize = font.MeasureString(text);
                size.X = Math.Max(textSize.X, size.X);
                size.Y = Math.Max(textSize.Y, size.Y);
            }

            // Only X is shifted, so alignment is horizontal only and Position always marks the top
            // edge; this overwrites any Origin set earlier.
            switch (alignment)
            {
                case Alignment.Left:
                    origin = Vector2.Zero;
                    break;
                case Alignment.Right:
                    origin = new Vector2(Size.X, 0);
                    break;
                case Alignment.Centered:
                    origin = new Vector2(Size.X / 2, 0);
                    break;
            }
        }

        /// <summary>
        /// Empty hook for derived labels; the base label does nothing each frame.
        /// </summary>
        public virtual void Update(GameTime gameTime)
        {

        }

        public virtual bool Enabled
        {
            get { return enabled; }
            set 
            {
                // Colours change only on a real transition, so setting the same value twice leaves
                // them alone. Disabling saves the current text colour first, and enabling returns
                // to it with a black outline.
                if (value == false && enabled == true )
                {
                    restoreTextColour = textColour;
                    textColour = disabledTextColor;
                    textBackColour = disabledBackTextColor;
                }
                else if (value == true && enabled == false )
                {
                    textColour = restoreTextColour;
                    textBackColour = Color.Black;
                }
                enabled = value;
            }
        }

        /// <summary>
        /// The image is fixed at construction, so only the constructor and the Text, Align and Font
        /// setters change this value.
        /// </summary>
        public Vector2 Size
        {
            get { return size; }
        }

        public Color TextColour
        {
            get { return textColour; }
            // The new colour always becomes the restore colour. While the label is disabled, the
            // visible text stays grey, and the new colour appears only once Enabled is set back to
            // true.
            set
            {
                textColour  = value;
                restoreTextColour = value;
                if (!enabled)
                {
                    textColour = disabledTextColor;
                    textBackColour = disabledBackTextColor;
                }
                else
                {
                    textBackColour = Color.Black;
                }
            }
        }

        public Color ImageColour
        {
            get { return imageColour; }
            set
            {
                imageColour = value;
            }
        }

        public Vector2 Position
        {
            get { return position; }
            set { position = value; }
        }

        public Vector2 Origin
        {
            get { return origin; }
            set { origin = value; }
        }

        public float Rotation
        {
            get { return rotation; }
            set { rotation = value; }
        }

        public Vector2 Scale
        {
            get { return scale; }
            set { scale = value; }
        }

        public float Depth
        {
            get { return depth; }
            set { depth = value; }
        }

        public string Text
        {
            get { return text; }
            set
            {
                text = value;
                CalculateSize();
            }
        }

        public Alignment Align
        {
            get { return alignment; }
            set
            {
                alignment = value;
                CalculateSize();
            }
        }

        public bool Visible
        {
            get { return visible; }
            set { visible = value; }
        }

        public SpriteFont Font
        {
            get { return font; }
            set
            {
                font = value;
                CalculateSize();
            }
        }
    }
}
