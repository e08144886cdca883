/*
 * A centred menu label that pulses its scale while highlighted. When chosen, it plays the
 * "MenuSelect" cue and passes itself to a selection callback. Highlighting and selection are
 * driven from outside through IsHighlighted and Select, and Update only animates. Setting Enabled
 * also sets Selectable, so a disabled option stops being selectable.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace BlockSlider.FrontEnd
{
    internal class MenuOption : Label, IMenuItem
    {
        #region Declarations
        private int index;
        private bool selectable;
        private bool isHighlighted;
        private bool scaling;
        /// <summary>
        /// Amount added to both scale components on each Update while pulsing. Its sign flips at
        /// each end of the 0.97 to 1.03 range.
        /// </summary>
        private float scaleDelta;
        private bool heading;
        /// <summary>
        /// Select records this before the callback runs, so the callback can read ButtonPresser to
        /// learn which pad chose the option.
        /// </summary>
        private PlayerIndex buttonPresser;

        private OnSelected onSelected;
        private OnHighlighted onHighlighted;

        /// <summary>
        /// Free slot for data attached by callers. Nothing in this class reads it.
        /// </summary>
        public object Tag;
        #endregion

        #region Initialisation
        public MenuOption(int index, bool selectable, string text, Vector2 position)
            : base(text, null, position)
        {
            Init(index, selectable, text, position, null, null);
        }

        public MenuOption(int index, bool selectable, string text, Vector2 position, OnSelected onSelected)
            : base(text, null, position)
        {
            Init(index, selectable, text, position, onSelected, null);
        }

        public MenuOption(int index, bool selectable, string text, Vector2 position, OnSelected onSelected, OnHighlighted onHighlighted)
            : base(text, null, position)
        {
            Init(index, selectable, text, position, onSelected, onHighlighted);
        }

        /// <summary>
        /// All three constructors share this. Callbacks that were not supplied stay null.
        /// </summary>
        private void Init(int index, bool selectable, string text, Vector2 position, OnSelected onSelected, OnHighlighted onHighlighted)
        {
            this.index = index;
            this.selectable = selectable;
            this.onSelected = onSelected;
            this.onHighlighted = onHighlighted;

            Align = Alignment.Centered;

            isHighlighted = false;
            scaling = false;
            scaleDelta = 0.004f;
        }
        #endregion

        #region Functionality
        public override void Update(GameTime gameTime)
        {
            // The scale moves by a fixed step on each Update call, not by elapsed time. Starting
            // from 1.0, it rises by 0.004 per call. After eight calls Y reaches 1.032, the delta
            // flips, and the scale falls until X is at or below 0.97, where it flips again. Both
            // components move together, so testing Y at the top and X at the bottom gives the same
            // turning points.
            if (scaling)
            {
                Scale += new Vector2 (scaleDelta);
                if (Scale.Y >= 1.03f || Scale.X <= 0.97f)
                {
                    scaleDelta *= -1;
                }
            }
            base.Update(gameTime);
        }

        /// <summary>
        /// onSelected is called without a null check, unlike onHighlighted, so only options built
        /// with a selection callback can be selected.
        /// </summary>
        public void Select(PlayerIndex buttonPresser)
        {
            this.buttonPresser = buttonPresser;
            FrontEnd.FrontEndController.Instance.GetSoundBank.PlayCue("MenuSelect");
            onSelected(this);
        }
        #endregion

        #region Accessors
        public bool IsHighlighted
        {
            get { return isHighlighted; }
            // Setting false restores full scale and stops the pulse. Setting true hides the
            // left/right footer button, fires onHighlighted if one was given, and starts the
            // pulse. Setting true again fires the callback again, and scaleDelta is not reset, so
            // a resumed pulse keeps its last direction.
            set
            {
                isHighlighted = value;
                if (!isHighlighted)
                {
                    Scale = Vector2.One;
                    scaling = false;
                }
                else
                {
                    FrontEndController.ShowLeftRightFooterButton = false;
                    if (onHighlighted != null)
                    {
                        onHighlighted(this);
                    }
                    scaling = true;
                }
            }
        }

        public bool Selectable
        {
            get { return selectable; }
            set { selectable = value; }
        }

        /// <summary>
        /// Setting Enabled also sets Selectable, but setting Selectable alone leaves Enabled
        /// unchanged.
        /// </summary>
        public override bool Enabled
        {
            get
            {
                return base.Enabled;
            }
            set
            {
                base.Enabled = value;
                this.Selectable = value;
            }
        }

        public int Index
        {
            get { return index; }
            set { index = value; }
        }

        /// <summary>
        /// Changing this reruns the base label's size calculation.
        /// </summary>
        public bool Heading
        {
            get { return heading; }
            set { heading = value; CalculateSize(); }
        }

        public PlayerIndex ButtonPresser
        {
            get { return buttonPresser; }
            set { buttonPresser = value; }
        }
        #endregion
    }
}
