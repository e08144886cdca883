/*
 * Lays out and draws the menu footer shared by front-end screens: an A button (or a combined
 * left/right button) with a select label, a B button with a back label, and an optional X button
 * and label centred one row above them. Initialise stores the name and controller, then
 * CalculatePromptSizes measures the strings with the controller's main font and derives every
 * button rectangle and label position. The ShowXOption, XString and SelectString setters rerun
 * that layout and move the labels, so they need Initialise to have created the labels first. Open
 * and Close toggle a flag that gates both Draw and Update, and Update turns a B press into a
 * cancel sound plus the overridable OnCancelSelected hook.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BlockSlider.Helpers;

namespace BlockSlider.FrontEnd
{
    class FrontEndScreen
    {
        /// <summary>
        /// Pixel gap between each button picture and its label.
        /// </summary>
        static int buttonLabelSpace = 3;
        /// <summary>
        /// Extra pixel gap between the select label and the B button, keeping the two footer pairs
        /// apart.
        /// </summary>
        static int footerLabelSpacing = 5;

        protected string name;
        protected FrontEndController controller;

        //  Label holders for display at the bottom
        private string selectString = "Select";
        private string backString = "Back";

        Vector2 selectLabelPos = Vector2.Zero;  // can't initialise this yet, position scaled off these numbers by controller
        Vector2 backLabelPos = Vector2.Zero;

        /// <summary>
        /// Only recalculated while the X option is shown with a non-null string; otherwise it keeps
        /// its last value.
        /// </summary>
        Vector2 xLabelPos = Vector2.Zero;

        /// <summary>
        /// Cancel back out of the Options option!
        /// </summary>
        protected MenuOption cancelOption;

        /// <summary>
        /// Labels and button positions for the footer
        /// </summary>
        Label selectLabel;
        Label backLabel;
        Label xLabel;

        /// <summary>
        /// Footer button rectangles in screen pixels, filled by CalculatePromptSizes and drawn
        /// directly by Draw.
        /// </summary>
        Rectangle buttonARect = Rectangle.Empty;
        Rectangle buttonBRect = Rectangle.Empty;
        Rectangle buttonXRect = Rectangle.Empty;
        Rectangle buttonLeftRightRect = Rectangle.Empty;

        bool showXOption = false;
        String xString = null;   // null string means no third option button
        bool isOpen = false;

        public bool ShowXOption
        {
            get { return showXOption; }
            set
            {
                // Stored before recalculating because CalculatePromptSizes only places the X
                // button while this flag is set; xLabel must already exist, so Initialise has to
                // run first.
                showXOption = value;
                // showing the X option needs its button and label placed
                CalculatePromptSizes();
                xLabel.Position = xLabelPos;
            }
        }

        public String XString
        {
            get 
            { 
                return xString; 
            }

            set
            {
                // Stored first because CalculatePromptSizes measures xString; a null value makes
                // both CalculatePromptSizes and Draw skip the X button and label.
                xString = value;
                xLabel.Text = xString;
                // changing the X label size means we need more space, must change others too
                CalculatePromptSizes();
                selectLabel.Position = selectLabelPos;
                backLabel.Position = backLabelPos;
                xLabel.Position = xLabelPos;
            }
        }

        // any screen used can change the "Select" string - useful for e.g. "Vote"
        protected String SelectString
        {
            get
            {
                return selectString;
            }

            set
            {
                // Must be stored before CalculatePromptSizes, which measures selectString to
                // centre the A/B group.
                selectString = value;
                // changing the selectstring size means we need more space, must change others too
                CalculatePromptSizes();
                selectLabel.Text = selectString;
                selectLabel.Position = selectLabelPos;
                backLabel.Position = backLabelPos;
                xLabel.Position = xLabelPos;
            }
        }

        public bool IsOpen
        {
            get { return isOpen; }
        }

        /// <summary>
        /// The controller is set before the layout is computed because CalculatePromptSizes reads
        /// its screen size and font; the labels are then created at the computed positions, and the
        /// X label starts with empty text until XString is set.
        /// </summary>
        public virtual void Initialise(string name, FrontEndController controller)
        {
            this.name = name;
            this.controller = controller;
            CalculatePromptSizes();
            selectLabel = new Label(selectString, null, selectLabelPos);
            backLabel = new Label(backString, null, backLabelPos);
            xLabel = new Label("", null, xLabelPos);
        }

        /// <summary>
        /// Rebuilds the footer geometry from the screen size, the measured strings and the static
        /// button pictures, with each row bottom-aligned at a margin of one twentieth of the screen
        /// height. Example with a 1280-wide screen, 40-wide A and B pictures, select text 60 wide
        /// and back text 50 wide: total width 40+3+60+5+40+3+50 = 201, start 640-100.5 = 539.5, so
        /// A lands at 539, the select label at 582, B at 647 and the back label at 690.
        /// </summary>
        private void CalculatePromptSizes()
        {
            Vector2 screenSize = controller.ScreenSize;
            selectLabelPos = Vector2.Zero;

            // position for X
            if (showXOption && xString!=null)
            {
                // The X pair is centred on its own, and its button sits buttonLabelSpace above the
                // top of the A row; the bottom of the label text lines up with the bottom of the X
                // picture.
                Vector2 xMeasure = controller.MainFont.MeasureString(xString);
                float totalXWidth = FrontEndController.buttonXPic.Width + xMeasure.X + buttonLabelSpace;
                float x = screenSize.X / 2 - totalXWidth / 2;
                buttonXRect.X = (int)x;
                buttonXRect.Y = (int)(screenSize.Y - (screenSize.Y / 20 + buttonLabelSpace + FrontEndController.buttonAPic.Height + FrontEndController.buttonXPic.Height));
                buttonXRect.Width = FrontEndController.buttonXPic.Width;
                buttonXRect.Height = FrontEndController.buttonXPic.Height;
                x += FrontEndController.buttonXPic.Width + buttonLabelSpace;
                xLabelPos.X = (int)x;
                xLabelPos.Y = screenSize.Y - (screenSize.Y / 20 + FrontEndController.buttonAPic.Height + buttonLabelSpace + xMeasure.Y);
            }

            // positions for A and B
            Vector2 selectMeasure = controller.MainFont.MeasureString(selectString);
            Vector2 backMeasure = controller.MainFont.MeasureString(backString);
            // Width of the whole A/B group, used to centre it horizontally.
            float totalWidth = FrontEndController.buttonAPic.Width + buttonLabelSpace + selectMeasure.X + footerLabelSpacing + FrontEndController.buttonBPic.Width + buttonLabelSpace + backMeasure.X;


            float startX = screenSize.X/2 - totalWidth/2;
            
            buttonARect.X = (int)(startX);
            buttonARect.Y = (int)(screenSize.Y - (screenSize.Y / 20 + FrontEndController.buttonAPic.Height));
            buttonARect.Width = FrontEndController.buttonAPic.Width;
            buttonARect.Height = FrontEndController.buttonAPic.Height;
            // left right version if necessary
            buttonLeftRightRect.X = (int)(startX - (FrontEndController.buttonLeftRightPic.Width - FrontEndController.buttonAPic.Width) );
            buttonLeftRightRect.Y = (int)(screenSize.Y - (screenSize.Y / 20 + FrontEndController.buttonLeftRightPic.Height));
            buttonLeftRightRect.Width = FrontEndController.buttonLeftRightPic.Width;
            buttonLeftRightRect.Height = FrontEndController.buttonLeftRightPic.Height;
            // label position
            startX += FrontEndController.buttonAPic.Width + buttonLabelSpace;
            selectLabelPos.X = (int)(startX);
            // The label's Y places the bottom of the text on the same line as the bottom of the
            // buttons.
            selectLabelPos.Y = screenSize.Y - (screenSize.Y / 20 + selectMeasure.Y);
            // position of back button and label
            backLabelPos = Vector2.Zero;
            startX += selectMeasure.X + footerLabelSpacing;
            buttonBRect.X = (int)(startX);
            buttonBRect.Y = (int)(screenSize.Y - (screenSize.Y / 20 + FrontEndController.buttonBPic.Height));
            buttonBRect.Width = FrontEndController.buttonBPic.Width;
            buttonBRect.Height = FrontEndController.buttonBPic.Height;
            startX += FrontEndController.buttonBPic.Width + buttonLabelSpace;
            backLabelPos.X = (int)(startX);
            backLabelPos.Y = screenSize.Y - (screenSize.Y / 20 + backMeasure.Y);
        }

        public virtual void Open()
        {
            isOpen = true;
        }

        public virtual void Close()
        {
            isOpen = false;
        }

        public virtual void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            if (!isOpen)
                return;

            // The controller's static flag swaps the A picture for the left/right picture in the
            // same footer slot.
            if (FrontEndController.ShowLeftRightFooterButton)
                spriteBatch.Draw(FrontEndController.buttonLeftRightPic, buttonLeftRightRect, Color.White);
            else
                spriteBatch.Draw(FrontEndController.buttonAPic, buttonARect, Color.White);

            selectLabel.Draw(spriteBatch, gameTime);
            spriteBatch.Draw(FrontEndController.buttonBPic, buttonBRect, Color.White);
            backLabel.Draw(spriteBatch, gameTime);
            // Same condition CalculatePromptSizes uses when it places the X pair.
            if (showXOption && xString != null)
            {
                spriteBatch.Draw(FrontEndController.buttonXPic, buttonXRect, Color.White);
                xLabel.Draw(spriteBatch, gameTime);
            }
        }

        public virtual void Update(GameTime gameTime)
        {
            if (!isOpen)
                return;

            // B on any pad plays the cancel cue and hands the protected cancelOption field to
            // OnCancelSelected.
            if (InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.B))
            {
                FrontEndController.Instance.GetSoundBank.PlayCue("MenuCancel");
                OnCancelSelected(cancelOption);
            }
        }

        /// <summary>
        /// Empty here; derived screens override it to react to the B press.
        /// </summary>
        public virtual void OnCancelSelected(MenuOption option)
        {

        }


        public string Name
        {
            get { return name; }
        }
    }


}
