/*
 * Shows a menu with one detail option label and a Done option, and keeps the label in step with
 * the preferences' effect detail. The label's option index and the position in levels refer to the
 * same list, so Done writes levels[SelectedIndex] back to the preferences and applies them.
 * Cancelling only resets the label from the stored preference, and Open resets it too, so a choice
 * not confirmed with Done is not shown when the screen returns.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using SynapseGaming.LightingSystem.Core;

namespace BlockSlider.FrontEnd
{
    /// <summary>
    /// Screen used to choose the rendering detail level.
    /// </summary>
    class VideoOptionsScreen : FrontEndScreen
    {
        private LightingSystemPreferences preferences;

        private Menu menu;
        /// <summary>
        /// Switch for the effect detail level.
        /// </summary>
        private OptionLabel detail;

        /// <summary>
        /// Detail levels in the order the option label shows them.
        /// </summary>
        private static DetailPreference[] levels = new DetailPreference[] { DetailPreference.Off, DetailPreference.Low, DetailPreference.Medium, DetailPreference.High };

        public VideoOptionsScreen(LightingSystemPreferences preferences) : base()
        {
            this.preferences = preferences;
        }

        public override void Initialise(string name, FrontEndController controller)
        {
            base.Initialise(name, controller);

            menu = new Menu(controller.CentreOfScreen, Color.White, Color.Red);
            menu.AddMenuHeading("Video Options");

            // The four strings match the four entries of levels by position, which is what lets
            // OnDone use the label's SelectedIndex as an index into levels.
            detail = menu.AddOptionLabel("Detail: ", new string[] { "Off", "Low", "Medium", "High" });
            detail.AllowWrapAround = false;
            ShowCurrentDetail();

            menu.AddMenuOption("Done", OnDone);
            menu.HighlightFirstEnabled();

            menu.Position = new Vector2(controller.CentreOfScreen.X, controller.CentreOfScreen.Y - menu.Size.Y / 2f - 40);
        }

        private void ShowCurrentDetail()
        {
            // A preference value that is not in levels makes IndexOf return -1, which Math.Max
            // turns into 0, so the label falls back to Off.
            detail.HighLightOption(Math.Max(0, Array.IndexOf(levels, preferences.EffectDetail)));
        }

        public override void Open()
        {
            ShowCurrentDetail();
            menu.HighlightCurrent();

            base.Open();
        }

        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            menu.Draw(spriteBatch, gameTime);
            base.Draw(spriteBatch, gameTime);
        }

        public override void Update(GameTime gameTime)
        {
            menu.Update(gameTime);
            base.Update(gameTime);
        }

        public void OnDone(MenuOption menuOption)
        {
            preferences.EffectDetail = levels[detail.SelectedIndex];
            // The new level is written before ApplyPreferences runs, so it is already in place
            // when the preferences are applied.
            BlockSlider.ApplyPreferences();

            menu.HighlightFirstEnabled();
            controller.ShowScreen("helpandoptions");
        }

        /// <summary>
        /// Leaves the detail level as it was and returns to help and options screen.
        /// </summary>
        public override void OnCancelSelected(MenuOption option)
        {
            ShowCurrentDetail();
            controller.ShowScreen("helpandoptions");
        }
    }
}
