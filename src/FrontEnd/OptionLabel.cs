using System.Collections.Generic;
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Input;
using BlockSlider;
using BlockSlider.Helpers;

namespace BlockSlider.FrontEnd
{
    /// <summary>
    /// A option label is a collection of options too small to go in a menu that all come under
    /// the umbrella label. When the menu item is selected the label appears and you can
    /// bow through the options using left/right
    /// </summary>
    class OptionLabel : IMenuItem
    {
        /// <summary>
        /// The main label text
        /// </summary>
        protected Label title;
        /// <summary>
        /// Each option stored as a menuoption, for simple and consistent drawing
        /// </summary>
        protected List<MenuOption> options;
        /// <summary>
        /// The position of the label
        /// </summary>
        protected Vector2 position;
        /// <summary>
        /// The total size of the option label
        /// </summary>
        protected Vector2 size;
        /// <summary>
        /// The currently selected option this is the one displayed
        /// </summary>
        protected MenuOption selected;
        /// <summary>
        /// The index of this menu item
        /// </summary>
        protected int index;
        /// <summary>
        /// True if the item is highlighted
        /// </summary>
        protected bool isHighlighted;
        /// <summary>
        /// Determines if moving left on the first option
        /// jumps to the end
        /// </summary>
        protected bool allowWrapAround;
        /// <summary>
        /// The spacing between the title and each option
        /// </summary>
        private float spacing = 1f;

        /// <summary>
        /// Create a new option label
        /// </summary>
        /// <param name="index"></param>
        /// <param name="title"></param>
        /// <param name="titleImage"></param>
        /// <param name="position"></param>
        public OptionLabel(int index, string title, Texture2D titleImage, Vector2 position)
        {
            // With a title, the title is Right-aligned at position and options are Left-aligned
            // one spacing further right. Without a title, options are Centered.
            this.position = position;
            if (title != null)
            {
                this.title = new Label(title, titleImage, position);
                this.title.Align = Label.Alignment.Right;
            }
            this.index = index;
            options = new List<MenuOption>();
            selected = null;
            allowWrapAround = true;

            // With no options yet, the size is the title size plus spacing in width.
            CalculateSize();
        }

        /// <summary>
        /// Add an option to the label, applies the feedback to the option it's
        /// only called once.
        /// </summary>
        /// <param name="title"></param>
        /// <returns></returns>
        public MenuOption AddOption(string title, OnHighlighted onHighlighted)
        {
            // An option's Index equals its list position. NextOption, PreviousOption and
            // SelectedIndex depend on this.
            MenuOption option = new MenuOption(options.Count, true, title, position + new Vector2(spacing, 0), null, onHighlighted);
            if (this.title != null)
            {
                option.Align = Label.Alignment.Left;
            }
            else
            {
                option.Align = Label.Alignment.Centered;
            }
            options.Add(option);
            CalculateSize();

            // Only the first added option becomes selected; later adds leave the selection alone.
            if (selected == null)
            {
                selected = options[0];
            }

            return option;
        }

        /// <summary>
        /// Calculate the size of the option label by finding the biggest option
        /// and iding lenght to the width that size.Y is the biggest val of the
        /// options size and the title.
        /// </summary>
        public void CalculateSize()
        {
            // Example: title 80x20 and options 40x18 and 60x22 give (80+60+1, 22) = (141, 22).
            size = Vector2.Zero;
            Vector2 optionSize = Vector2.Zero;
            for (int i = 0; i < options.Count; i++)
            {
                optionSize.X = Math.Max(options[i].Size.X, optionSize.X);
                optionSize.Y = Math.Max(options[i].Size.Y, optionSize.Y);
            }
            if (title != null)
            {
                size += title.Size;
            }
            size.X += (optionSize.X + spacing);
            size.Y = Math.Max(size.Y, optionSize.Y);
        }
        #region Drawing
        /// <summary>
        /// Draw the selected option
        /// </summary>
        /// <param name="spriteBatch"></param>
        /// <param name="gameTime"></param>
        public void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            if (title != null)
            {
                title.Draw(spriteBatch, gameTime);
            }
            if (selected != null)
            {
                selected.Draw(spriteBatch, gameTime);
            }
        }
        #endregion
        #region Use
        /// <summary>
        /// Highlights an option via index
        /// </summary>
        /// <param name="index"></param>
        public void HighLightOption(int index)
        {
            // Requires an existing selection and a valid index.
            selected.IsHighlighted = false;
            selected = options[index];
            selected.IsHighlighted = true;
        }
        /// <summary>
        /// Highlights an option via string
        /// </summary>
        /// <param name="optionText"></param>
        public bool HighLightOption(string optionText)
        {
            MenuOption option = FindOption(optionText);
            // With no match, it returns false and the selection is unchanged.
            if (option != null)
            {
                selected.IsHighlighted = false;
                selected = option;
                selected.IsHighlighted = true;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Find a option in the list based on the string
        /// </summary>
        /// <param name="optionText"></param>
        /// <returns></returns>
        public MenuOption FindOption(string optionText)
        {
            for (int i = 0; i < options.Count; i++)
            {
                if (options[i].Text == optionText)
                {
                    return options[i];
                }
            }
            return null;
        }
        /// <summary>
        /// Jumps to the next option, plays a sound
        /// if the option is blocked it will keep going until it finds a free index or
        /// loops back to the start
        /// </summary>
        public void NextOption()
        {   
            // Requires a selected option. The walk stops at a selectable option or back at the
            // current one after a full lap.
            selected.IsHighlighted = false;
            int newIndex = selected.Index;
            do
            {
                newIndex++;
                if (newIndex >= options.Count)
                {
                    if (allowWrapAround)
                    {
                        newIndex = 0; //Start wrapping around to the start if wanted
                    }
                    else
                    {
                        // The cue plays even when the end is reached without wrap-around and
                        // nothing moves.
                        FrontEndController.Instance.GetSoundBank.PlayCue("MenuIncrement");
                        selected.IsHighlighted = true;
                        return;
                    }
                }
            }
            while (options[newIndex].Selectable == false && newIndex != selected.Index);

            selected = options[newIndex];

            FrontEndController.Instance.GetSoundBank.PlayCue("MenuIncrement");
            selected.IsHighlighted = true;
        }

        /// <summary>
        /// Jumps to the previous option, plays a sound
        /// if the option is blocked it will keep going until it finds a free index or
        /// loops back to the end
        /// </summary>
        public void PreviousOption()
        {
            // Mirror of NextOption, wrapping to the last option.
            selected.IsHighlighted = false;
            int newIndex = selected.Index;
            do
            {
                newIndex--;
                if (newIndex < 0)
                {
                    if (allowWrapAround)
                    {
                        newIndex = options.Count - 1;
                    }
                    else
                    {
                        FrontEndController.Instance.GetSoundBank.PlayCue("MenuDecrement");
                        selected.IsHighlighted = true;
                        return;
                    }
                }
            }
            while (options[newIndex].Selectable == false && newIndex != selected.Index);

            selected = options[newIndex];

            FrontEndController.Instance.GetSoundBank.PlayCue("MenuDecrement");
            selected.IsHighlighted = true;
        }

        /// <summary>
        /// Select a new option randomly, won't select the same one twice 
        /// in a row as the label it's self randomises each time it's shown
        /// </summary>
        public void RandomOption()
        {
            int newIndex = 0;
            // Redraws until the index differs, so with two or more options the choice always
            // changes. It needs at least one option, and Selectable is not consulted.
            if (options.Count > 1)
            {
                do
                {
                    newIndex = BlockSlider.Rand.Next(options.Count);
                }
                while (newIndex == selected.Index);
            }
            selected = options[newIndex];
        }
        /// <summary>
        /// Clear all the options from the label
        /// </summary>
        public void Clear()
        {
            options.Clear();
            // Until an option is added again, members that read selected (navigation,
            // IsHighlighted setter, SelectedIndex) need it non-null.
            selected = null;
        }
        #endregion
        #region Update & Input
        /// <summary>
        /// Update the options it will update all of them
        /// </summary>
        /// <param name="gameTime"></param>
        public void Update(GameTime gameTime)
        {
            // Left/right only act while this label is highlighted; up/down belong to the Menu.
            if (IsHighlighted)
            {
                //Move the options around if left or right is pressed
                if (InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.DPadRight) || InputHelper.Instance.WasKeyPressedThisFrame(Keys.Right) || InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.LeftThumbstickRight))
                {
                    NextOption();
                }
                if (InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.DPadLeft) || InputHelper.Instance.WasKeyPressedThisFrame(Keys.Left) || InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.LeftThumbstickLeft))
                {
                    PreviousOption();
                }

                // Set every frame while highlighted.
                FrontEndController.ShowLeftRightFooterButton = true;
            }

            // All options update, not only the one drawn.
            for (int i = 0; i < options.Count; i++)
            {
                options[i].Update(gameTime);
            }
            if (title != null)
            {
                title.Update(gameTime);
            }
        }

        /// <summary>
        /// Does nothing, we can't "select" the label the labels items are interactive
        /// </summary>
        /// <param name="buttonPresser"></param>
        public void Select(PlayerIndex buttonPresser)
        {
        }
        #endregion
        #region Accessors

        /// <summary>
        /// Get/Set a options in the label
        /// </summary>
        public MenuOption this[int index]
        {
            get
            {
                return options[index];
            }
            set
            {
                // Replaces the entry without changing its Index or position.
                options[index] = value;
            }
        }
        /// <summary>
        /// The number of options the label has
        /// </summary>
        public int Count
        {
            get
            {
                return options.Count;
            }
        }
        /// <summary>
        /// Get/Set the position of the label
        /// </summary>
        public Vector2 Position
        {
            get
            {
                return position;
            }
            set
            {
                // Uses the same layout as the constructor: title at value, options offset by
                // spacing.
                if (title != null)
                {
                    title.Position = value;
                }
                for (int i = 0; i < options.Count; i++)
                {
                    options[i].Position = value + new Vector2(spacing, 0);
                }
                position = value;
            }
        }
        /// <summary>
        /// The size of the option label
        /// </summary>
        public Vector2 Size
        {
            get
            {
                return size;
            }
        }
        /// <summary>
        /// Get/Set the index of the option label
        /// </summary>
        public int Index
        {
            get
            {
                return index;
            }
            set
            {
                index = value;
            }
        }
        /// <summary>
        /// Get the index of the selected option
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                // Requires a selected option.
                return selected.Index;
            }
        }
        /// <summary>
        /// Get/Set if the option label as a whole is enabled
        /// </summary>
        public bool Enabled
        {
            get
            {
                if (title != null)
                {
                    return title.Enabled;
                }
                else
                {
                    // Without a title, at least one option must exist.
                    return options[0].Enabled;
                }
            }
            set
            {
                if (title != null)
                {
                    title.Enabled = value;
                }
                for (int i = 0; i < options.Count; i++)
                {
                    options[i].Enabled = value;
                }
            }
        }
        /// <summary>
        /// All option labels are selectable so this always returns true
        /// </summary>
        public bool Selectable
        {
            get
            {
                // Always true, so Menu navigation never skips an option label.
                return true;
            }
            set
            {
                //Do nothing! option labels can always be selected
            }
        }
        /// <summary>
        /// Get/Set the text colour of all the options
        /// </summary>
        public Color TextColour
        {
            get
            {
                if (title != null)
                {
                    return title.TextColour;
                }
                else
                {
                    return options[0].TextColour;
                }
            }
            set
            {
                if (title != null)
                {
                    title.TextColour = value;
                }
                for (int i = 0; i < options.Count; i++)
                {
                    options[i].TextColour = value;
                }
            }
        }
        /// <summary>
        /// Get/Set if the option label is highlighted
        /// </summary>
        public bool IsHighlighted
        {
            get
            {
                return isHighlighted;
            }
            set
            {
                isHighlighted = value;
                // Requires a selected option. The Menu's highlight methods set this, so the label
                // needs an option before the menu highlights it.
                selected.IsHighlighted = value;
                if (isHighlighted)
                {
                    FrontEndController.ShowLeftRightFooterButton = true;
                }
            }
        }
        /// <summary>
        /// Get the currently selected option
        /// </summary>
        public MenuOption Selected
        {
            get
            {
                return selected;
            }
        }
        /// <summary>
        /// Does nothing, option labels cannot be headings
        /// </summary>
        public bool Heading
        {
            get
            {
                return false;
            }
            set
            {
                // Throws on any assignment, even false.
                throw new Exception("Can't set an option label to be a menu heading!");
            }
        }
        /// <summary>
        /// Get/Set if the labels allows wrapping around
        /// </summary>
        public bool AllowWrapAround
        {
            get
            {
                return allowWrapAround;
            }
            set
            {
                allowWrapAround = value;
            }
        }
        #endregion
    }
}
