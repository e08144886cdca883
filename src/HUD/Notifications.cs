/*
 * Shows a short stack of text messages above the control prompt; they scroll upward, fade near the
 * top and then vanish. A fixed pool of 16 labels is reused, and an empty Text marks a free slot.
 * AddNotification fills a slot but leaves it hidden. Update reveals waiting notes one at a time,
 * each only after every visible note has moved a full line up. The static Instance returns the
 * last constructed object.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using BlockSlider.FrontEnd;
namespace BlockSlider.HUD
{
    class Notifications : HUDBase
    {
        #region Declarations
        static Notifications instance = null;
        /// <summary>
        /// Size of the label pool. AddNotification returns false once every slot holds text.
        /// </summary>
        static int maxNotes = 16;
        /// <summary>
        /// Height of the scroll area, in lines.
        /// </summary>
        static int maxVisibleNotes = 3;
        /// <summary>
        /// Index of a slot that should be free, or maxNotes when no free slot was found.
        /// </summary>
        int nextFreeNote;
        static float spacing = 3f;
        static int indent = 23;
        /// <summary>
        /// Scroll rate in pixels per second of game time.
        /// </summary>
        static double scrollSpeed = 15;
        float textHeight;
        float textStartHeight;
        float textEndHeight;

        Label[] notes = new Label[maxNotes];
        #endregion

        #region Initialisation
        /// <summary>
        /// The base rectangle is centred horizontally at the control prompt's maximum width. It
        /// sits one twentieth of the screen height above the prompt's space at the bottom. Its
        /// height of 32 is replaced below.
        /// </summary>
        public Notifications()
            : base(new Rectangle((int)HUDManager.Instance.ScreenSize.X / 2 - ControlPrompt.MaxSize.X / 2,
                                 (int)HUDManager.Instance.ScreenSize.Y - (ControlPrompt.MaxSize.Y + (int)HUDManager.Instance.ScreenSize.Y / 20),
                                 ControlPrompt.MaxSize.X,
                                 32), 0, HUDManager.Instance.SmallFont, Color.White, null, Color.White)
        {
            // One line is the font's height for "X" plus 3 pixels of spacing.
            textHeight = font.MeasureString("X").Y + spacing;
            area.Height = (int)(textHeight * maxVisibleNotes);
            // Moving Y up by the new height keeps the area's bottom edge where the base
            // rectangle's top was.
            area.Y -= area.Height;
            // New notes start on the bottom line and are removed near the top.
            textStartHeight = area.Y + area.Height - textHeight;
            textEndHeight = area.Y;
            Vector2 notePos = Vector2.Zero;
            notePos.X = area.X + indent;
            notePos.Y = textStartHeight;
            for (int i = 0; i < maxNotes; i++)
            {
                // Every label gets the same starting position, and only its Y changes later.
                notes[i] = new Label("", null, notePos);
                notes[i].Visible = false;
            }
            Show = true;
            nextFreeNote = 0;
            instance = this;
        }
        #endregion

        #region Menu Interface
        public bool AddNotification(string notification, Color textColor)
        {
            if (nextFreeNote >= maxNotes)
            {
                return false;
            }

            // Moves the reused label back to the bottom line, fully opaque and hidden, so Update
            // can reveal it in turn.
            Vector2 notePos = notes[nextFreeNote].Position;
            notePos.Y = textStartHeight;
            notes[nextFreeNote].Position = notePos;
            notes[nextFreeNote].Text = notification;
            notes[nextFreeNote].Visible = false;
            notes[nextFreeNote].TextColour = textColor;
            notes[nextFreeNote].Alpha = 255;
            // Then finds the lowest slot with empty text. If none exists, nextFreeNote stays at
            // maxNotes and the next add returns false.
            nextFreeNote = maxNotes;
            
            for (int i = 0; i < maxNotes; i++)
            {
                if (notes[i].Text == "")
                {
                    nextFreeNote = i;
                    break;
                }
            }
            return true;
        }

        public void ClearNotifications()
        {
            for (int i = 0; i < maxNotes; i++)
            {
                notes[i].Text = "";
                notes[i].Visible = false;
            }
            nextFreeNote = 0;
        }
        #endregion

        #region Rendering
        public override void Update(GameTime gameTime, GameLogic.GameLogicHUDUpdateInfo logicUpdate)
        {
            // The first waiting note is revealed only if no visible note is still within its first
            // line of travel.
            bool showNext = true;
            int firstInvisible = maxNotes;
            for (int i = 0; i < maxNotes; i++)
            {
                if (notes[i].Text != "")
                {
                    if (!notes[i].Visible)
                    {
                        if (firstInvisible >= maxNotes)
                        {
                            firstInvisible = i;
                        }
                    }
                    else
                    {
                        Vector2 pos = notes[i].Position;
                        // Moves up by elapsed seconds times 15. For example, a 1/30 s frame moves
                        // the note 0.5 pixels.
                        pos.Y -= (float)(gameTime.ElapsedGameTime.TotalSeconds * scrollSpeed);
                        notes[i].Position = pos;

                        float traveled = textStartHeight - notes[i].Position.Y;
                        if (traveled < textHeight)
                        {
                            // Only start fading if we've cleared the way
                            showNext = false;
                        }
                        else if (traveled >= area.Height - textHeight)
                        {
                            // A note is freed after travelling all but one line of the area. With
                            // 20-pixel lines and a 60-pixel area, that is 40 pixels, about 2.7
                            // seconds.
                            notes[i].Text = "";
                            notes[i].Visible = false;
                            nextFreeNote = i;
                        }
                        else if (traveled > textHeight)
                        {
                            // Make this note fade as it nears the top.
                            float percentTraveled = (traveled - textHeight) / (textStartHeight - textHeight - textEndHeight);
                            // The divisor equals the area height minus two lines, so alpha falls
                            // from 255 after one line of travel to near 0 at removal. With
                            // 20-pixel lines, 30 pixels of travel gives 0.5 and an alpha of 127.
                            notes[i].Alpha = (byte)(255 * (1.0f - percentTraveled));
                        }
                    }
                }
            }
            
            // Waiting notes are revealed in slot order, lowest index first, at most one per
            // Update.
            if (firstInvisible < maxNotes)
            {
                if (showNext)
                {
                    notes[firstInvisible].Visible = true;
                }
            }
        }

        public override void Draw(GameTime gameTime)
        {
            if (!Show)
                return;

            for (int i = 0; i < maxNotes; i++)
            {
                notes[i].Draw(HUDManager.Instance.SpriteBatch, gameTime);
            }
        }
        #endregion

        /// <summary>
        /// Null until the first instance is constructed.
        /// </summary>
        public static Notifications Instance
        {
            get { return instance; }
        }
    }
}
