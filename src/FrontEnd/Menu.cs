namespace BlockSlider.FrontEnd
{
    using System.Collections.Generic;

    using global::BlockSlider.Helpers;

    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;

    /// <summary>
    /// Represents a Menu, or group of IMenuItem objects (labels), which a unit can traverse up and
    /// down.  The Menu class manages the spacing of labels and handles all navigational input needed
    /// for consumption of the Menu (for example, controls whether or not a label is highlighted).
    /// </summary>
    internal class Menu
    {
        // List to define ordering of labels for drawing and navigation.
        private List<IMenuItem> labels = new List<IMenuItem>();
        /// <summary>
        /// Vertical offset from position at which the next added label goes. Each add grows it by
        /// that label's height plus spacing.Y, and Relayout rebuilds it from the current sizes.
        /// </summary>
        private Vector2 menuDepth = Vector2.Zero;
        /// <summary>
        /// Only Y is used: the gap in pixels between consecutive labels.
        /// </summary>
        private Vector2 spacing = new Vector2(0f, 4f);
        private Vector2 position;
        private IMenuItem selectedLabel = null;
        /// <summary>
        /// Starts at 0 with no label selected. It becomes -1 after the selected label is removed or
        /// the menu is cleared.
        /// </summary>
        private int selectedIndex = 0;
        private Color textColour, selectedTextColour;
        private bool allowWrapAround;
        private bool enabled, visible;

        /// <summary>
        /// Spawn a new menu at the supplied position
        /// </summary>
        /// <param name="position">The spawning position</param>
        /// <param name="textColour">The normal text colour</param>
        /// <param name="selectedTextColour">The colour of the highlighted menu option</param>
        public Menu(Vector2 position, Color textColour, Color selectedTextColour)
        {
            this.allowWrapAround = true;
            this.textColour = textColour;
            this.selectedTextColour = selectedTextColour;

            this.position = position;
            this.enabled = true;
            this.visible = true;
        }

        #region Create menu options

        /// <summary>
        /// Add a new option to the menu
        /// </summary>
        /// <param name="option">The display name of the option</param>
        /// <param name="onSelected">The delegate to be invoked when the option is selected</param>
        /// <returns>A reference to the spawned MenuOption</returns>
        public MenuOption AddMenuOption(string option)
        {
            return AddMenuOption(option, null, null);
        }

        public MenuOption AddMenuOption(string option, OnSelected onSelected)
        {
            return AddMenuOption(option, onSelected, null);
        }

        public MenuOption AddMenuOption(string option, OnSelected onSelected, OnHighlighted onHighlighted)
        {
            // The option's Index is its list position, which HighlightOption depends on. Example:
            // position (100,50) and two earlier labels 20 high each give a depth of 2*(20+4)=48,
            // so the option goes at (100,98).
            MenuOption menuOption = new MenuOption(labels.Count, true, option, menuDepth + this.position, onSelected, onHighlighted);
            menuOption.TextColour = this.textColour;
            this.menuDepth.Y += menuOption.Size.Y + spacing.Y;
            this.labels.Add(menuOption);
            return menuOption;
        }

        public MenuOption AddMenuHeading(string title)
        {
            MenuOption heading = new MenuOption(labels.Count, true, title, menuDepth + this.position);
            heading.TextColour = Color.DeepSkyBlue;
            heading.Font = FrontEndController.Instance.MainHeadingFont;
            // Font is assigned before Size is read here, so the depth step uses the size of the
            // heading as configured.
            this.menuDepth.Y += heading.Size.Y + spacing.Y; 
            this.labels.Add(heading);
            // Headings are not selectable, so navigation and the HighlightFirst/Last methods skip
            // them.
            heading.Selectable = false;
            return heading;
        }

        /// <summary>
        /// Lays out the labels line by line down the screen, starting at the menu's position
        /// </summary>
        public void Relayout()
        {
            // Rebuilds every position from scratch, so it also fixes the layout after a label's
            // size has changed.
            this.menuDepth = Vector2.Zero;
            for (int i = 0; i < labels.Count; ++i)
            {
                labels[i].Position = menuDepth + this.position;
                this.menuDepth.Y += labels[i].Size.Y + spacing.Y;
            }
        }

        /// <summary>
        /// Spawn a new option label
        /// </summary>
        /// <param name="title">The label title</param>
        /// <param name="options">An array of string options to initialise the label with</param>
        /// <returns>A reference to the spawned OptionLabel</returns>
        public OptionLabel AddOptionLabel(string title, string[] options)
        {
            OptionLabel optionLabel = new OptionLabel(labels.Count, title, null, menuDepth + this.position);
            optionLabel.TextColour = this.textColour;

            // With a null array the label gets no options, and its selected option stays null.
            if (options != null)
            {
                for (int i = 0; i < options.Length; ++i)
                {
                    optionLabel.AddOption(options[i], null);
                }
            }

            // Depth is advanced only after the options are added, because the label's size grows
            // with each option.
            this.menuDepth.Y += optionLabel.Size.Y + spacing.Y;
            this.labels.Add(optionLabel);

            this.Relayout();

            return optionLabel;
        }

        /// <summary>
        /// Remove a menu option
        /// </summary>
        /// <param name="index">The index to remove</param>
        public void RemoveMenuOption(int index)
        {
            if (index >= labels.Count || index < 0)
            {
                return;
            }

            IMenuItem item = labels[index];

            // Only MenuOption entries are removed; any other item type at the index is left in
            // place.
            if (item is MenuOption)
            {
                MenuOption option = (MenuOption)item;

                this.menuDepth.Y -= option.Size.Y + spacing.Y;

                // Starts at the removed option itself. Later MenuOptions move up by its height
                // plus spacing and their Index drops by one, so Index stays equal to list
                // position.
                for (int i = index; i < labels.Count; ++i)
                {
                    IMenuItem o = labels[i];
                    if (o is MenuOption)
                    {
                        MenuOption m = (MenuOption)o;
                        Vector2 newPosition = m.Position;
                        newPosition.Y -= option.Size.Y + spacing.Y;
                        m.Position = newPosition;
                        m.Index = m.Index - 1;
                    }
                }

                labels.Remove(option);

                // Keeps selectedIndex pointing at the same label, or -1 if the selected label
                // itself was removed.
                if (selectedLabel == option)
                {
                    selectedLabel = null;
                    selectedIndex = -1;
                }
                else if (index < selectedIndex)
                {
                    selectedIndex--;
                }
            }
        }

        /// <summary>
        /// Remove all menu options
        /// </summary>
        public void RemoveAll()
        {
            labels.Clear();
            this.menuDepth = Vector2.Zero;
            // With -1, the next NextOption call starts its search at index 0.
            this.selectedIndex = -1;
            this.selectedLabel = null;
        }
                

        /// <summary>
        /// Get an option index via it's supplied name
        /// </summary>
        /// <param name="text">An options string</param>
        /// <returns>The item index</returns>
        public int GetMenuOptionIndex(string text)
        {
            // Can't match a null string - exit 
            if (text == null)
            {
                return -1;
            }

            // Find and match by string
            for(int i = 0; i < labels.Count; i++)
            {
                IMenuItem item = labels[i];

                if (item is MenuOption)
                {
                    MenuOption option = (MenuOption)item;

                    // Exact match, and the first one wins if texts are duplicated. Only MenuOption
                    // text is checked.
                    if (text == option.Text)
                    {
                        return i;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Get a MenuOption reference
        /// </summary>
        /// <param name="index">The MenuOption index to retrieve</param>
        /// <returns>A reference to the MenuOption or null</returns>
        public MenuOption GetMenuOption(int index)
        {
            // Returns null both when the index is out of range and when the item is not a
            // MenuOption.
            if (index >= labels.Count || index < 0)
            {
                return null;
            }

            IMenuItem  item = labels[index];

            if (item is MenuOption)
            {
                return (MenuOption)item;
            }

            return null;
        }

        /// <summary>
        /// Set the text of a MenuOption
        /// </summary>
        /// <param name="index">The index of the MenuOption to set</param>
        /// <param name="text">The text to change the MenuOption to</param>
        public void SetMenuOptionText(int index, string text)
        {
            if (index >= labels.Count || index < 0)
            {
                return;
            }

            IMenuItem item = labels[index];

            if (item is MenuOption)
            {
                MenuOption option = (MenuOption)item;

                if (option != null)
                {
                    option.Text = text;
                }
            }     
        }

        /// <summary>
        /// Returns null for an out-of-range index, a non-MenuOption item, or an option without a
        /// Tag.
        /// </summary>
        public object GetMenuOptionTag(int index)
        {
            if (index >= labels.Count || index < 0)
            {
                return null;
            }

            IMenuItem item = labels[index];

            if (item is MenuOption)
            {
                MenuOption option = (MenuOption)item;

                return option.Tag;
            }

            return null;
        }

        /// <summary>
        /// Show the menu
        /// </summary>
        public void Show()
        {
            // Show and Hide switch drawing and input together.
            this.visible = true;
            this.enabled = true;
        }

        /// <summary>
        /// Hide the menu
        /// </summary>
        public void Hide()
        {
            this.visible = false;
            this.enabled = false;
        }
        #endregion

        #region Highlight options

        /// <summary>
        /// Highlights the first selectable label and clears the flag on later selectable ones. If
        /// nothing is selectable, the selection is left unchanged.
        /// </summary>
        public void HighlightFirstEnabled()
        {
            // Find first enabled
            bool foundFirst = false;
            for (int i = 0; i < labels.Count; i++)
            {
                if (labels[i].Selectable)
                {
                    if (!foundFirst)
                    {
                        HighlightOption(labels[i].Index);
                        foundFirst = true;
                    }
                    else
                    {
                        labels[i].IsHighlighted = false;
                    }
                }

            }
        }

        /// <summary>
        /// Set the menu's current highlight on the currently active option
        /// </summary>
        public void HighlightCurrent()
        {
            // Re-applies the highlight to labels whose flag is still set. If several are flagged,
            // the last one ends up selected, because each HighlightOption call clears the previous
            // one.
            for (int i = 0; i < labels.Count; i++)
            {
                if (labels[i].Selectable && labels[i].IsHighlighted)
                {
                    HighlightOption(labels[i].Index);
                }
                else
                {
                    labels[i].IsHighlighted = false;
                }
            }
        }

        public void HighlightLastEnabled()
        {
            // Find last enabled
            bool foundFirst = false;
            for (int i = labels.Count - 1; i >= 0; i--)
            {
                if (labels[i].Selectable)
                {
                    if (!foundFirst)
                    {
                        HighlightOption(labels[i].Index);
                        foundFirst = true;
                    }
                    else
                    {
                        labels[i].IsHighlighted = false;
                    }
                }
            }
        }

        /// <summary>
        /// These return list positions, or -1 when no label is selectable.
        /// </summary>
        public int FirstSelectableIndex()
        {
            for (int i = 0; i < labels.Count; i++)
            {
                if (labels[i].Selectable)
                {
                    return i;
                }
            }

            return -1;
        }

        public int LastSelectableIndex()
        {
            for (int i = labels.Count - 1; i >= 0; i--)
            {
                if (labels[i].Selectable)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Highlight an option via it's index
        /// </summary>
        /// <param name="index">The index of the menu option to set</param>
        public void HighlightOption(int index)
        {
            // Clears the old highlight first, so only one label shows selectedTextColour.
            UnhighlightOption();

            selectedIndex = index;
            // No bounds check: index must be a valid list position.
            selectedLabel = labels[index];
            selectedLabel.TextColour = selectedTextColour;
            selectedLabel.IsHighlighted = true;
        }

        /// <summary>
        /// Increment the currently selected menu option
        /// </summary>
        public void NextOption()
        {
            int currentIndex = selectedIndex;

            // Without a selectable label the loop below would never end, because currentIndex
            // never returns to -1.
            if (FirstSelectableIndex() == -1)
            {
                return;
            }

            if (labels.Count == 1)
            {
                currentIndex = 0;
            }
            else
            {
                // Walks forward past unselectable labels and stops after a full lap. Without
                // wrap-around, running off the end leaves the selection unchanged.
                do
                {
                    currentIndex++;

                    if (currentIndex >= labels.Count)
                    {
                        if (allowWrapAround)
                        {
                            currentIndex = 0;
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                while (labels[currentIndex].Selectable == false && currentIndex != selectedIndex);
            }

            // If the walk came back to the current label, it is highlighted again and the cue
            // still plays.
            if (labels[currentIndex].Selectable)
            {
                FrontEndController.Instance.GetSoundBank.PlayCue("MenuChoose");
    
                HighlightOption(currentIndex);
            }
        }

        /// <summary>
        /// Decrement the currently selected menu option
        /// </summary>
        public void PreviousOption()
        {
            int currentIndex = selectedIndex;

            // Same guard as NextOption. The walk below is its mirror image, wrapping to the last
            // label.
            if (FirstSelectableIndex() == -1)
            {
                return;
            }

            if (labels.Count == 1)
            {
                currentIndex = 0;
            }
            else
            {
                do
                {
                    currentIndex--;

                    if (currentIndex < 0)
                    {
                        if (allowWrapAround)
                        {
                            currentIndex = labels.Count - 1;
                        }
                        else
                        {
                            return;
                        }
                    }
                } while (labels[currentIndex].Selectable == false && currentIndex != selectedIndex);
            }

            if (labels[currentIndex].Selectable)
            {
                FrontEndController.Instance.GetSoundBank.PlayCue("MenuChoose");
  
                HighlightOption(currentIndex);
            }
        }

        /// <summary>
        /// Clears the highlight of the currently selected option.
        /// </summary>
        public void UnhighlightOption()
        {
            // Safe to call when nothing is selected.
            if (selectedLabel != null)
            {
                selectedLabel.TextColour = textColour;
                selectedLabel.IsHighlighted = false;
            }
        }
        #endregion

        #region Drawing and updating
        /// <summary>
        /// Draws the menu to the screen
        /// </summary>
        public virtual void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            // Only visible gates drawing; input is gated separately by enabled in Update.
            if (this.visible)
            {
                for (int i = 0; i < labels.Count; i++)
                {
                    labels[i].Draw(spriteBatch, gameTime);
                }
            }
        }

        /// <summary>
        /// Handle all menu input
        /// </summary>
        /// <param name="gameTime"></param>
        public void Update(GameTime gameTime)
        {
            if (enabled)
            {
                // D-pad, arrow keys or left thumb stick switch the selected menu option down or up.
                if (InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.DPadDown) || 
                    InputHelper.Instance.WasKeyPressedThisFrame(Keys.Down) ||
                    InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.LeftThumbstickDown))
                {
                    // Down and up are both checked, so both can fire in one frame: Next, then
                    // Previous.
                    NextOption();
                }
                if (InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.DPadUp) || 
                    InputHelper.Instance.WasKeyPressedThisFrame(Keys.Up) ||
                    InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.LeftThumbstickUp))
                {
                    PreviousOption();
                }

                // Handle the A button press for menu select
                if (selectedLabel != null)
                {
                    PlayerIndex aController;
                    // || short-circuits. When Enter triggers the selection, aController holds
                    // whatever the gamepad check wrote.
                    if (InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.A, out aController) ||
                       InputHelper.Instance.WasKeyPressedThisFrame(Keys.Enter))
                    {
                        selectedLabel.Select(aController);
                    }
                }

                // Update child menu elements
                for (int i = 0; i < labels.Count; ++i)
                {
                    // Every label updates each frame; an OptionLabel checks its own highlight
                    // before reacting to left/right.
                    labels[i].Update(gameTime);
                }
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// Define the current position of the menu
        /// </summary>
        public Vector2 Position
        {
            get { return position; }
            set { 
                // Moving the menu repositions every label through Relayout.
                position = value;

                // Update any members
                this.Relayout();
            }
        }

        /// <summary>
        /// Return the size of the menu
        /// </summary>
        public Vector2 Size
        {
            get
            {
                // Spacing is not included in the height. Example: three labels 20 high give Size.Y
                // = 60, while the laid-out span is 20*3+4*2 = 68.
                Vector2 size = Vector2.Zero;

                for (int i = 0; i < labels.Count; i++)
                {
                    size.Y += labels[i].Size.Y;
                    size.X = System.Math.Max(size.X, labels[i].Size.X);
                }

                return size;
            }
        }

        public int Count
        {
            get { return labels.Count; }
        }

        public int SelectedIndex
        {
            // Can be -1 after a removal or RemoveAll.
            get { return this.selectedIndex; }
        }

        #endregion
    }
}
