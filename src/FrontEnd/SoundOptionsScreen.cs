using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

namespace BlockSlider.FrontEnd
{
    /// <summary>
    /// Screen used to adjust game sound volume.
    /// Also contains the vibration option.
    /// </summary>
    class SoundOptionsScreen : FrontEndScreen
    {
        AudioCategory musicCategory, sfxCategory;

        private Menu menu;
        /// <summary>
        /// Slider used to adjust sfx volume.
        /// </summary>
        private OptionLabel sfxVolume;
        /// <summary>
        /// Slider used to adjust music volume.
        /// </summary>
        private OptionLabel musicVolume;
        /// <summary>
        /// Switch to turn gamepad vibration on/off.
        /// </summary>
        private OptionLabel vibration;

        /// <summary>
        /// Determines amount of volume ajustment for each music volume slider position.
        /// Array index matches slider position.
        /// </summary>
        public static float[] levelToVolume = new float[] { 0, 0.2f, 0.4f, 0.6f, 0.8f, 1, 1.6f, 2.2f, 2.8f, 3.4f, 4 };

        /// <summary>
        /// Creaqtes screen and ties controls to audciocategories.
        /// </summary>
        /// <param name="musicCategory">Music Audio Category</param>
        /// <param name="sfxCategory">SFX Audio Category</param>
        public SoundOptionsScreen(AudioCategory musicCategory, AudioCategory sfxCategory) : base() 
        {
            this.musicCategory = musicCategory;
            this.sfxCategory = sfxCategory;
        }

        public override void Initialise(string name, FrontEndController controller)
        {
            base.Initialise(name, controller);

            menu = new Menu(controller.CentreOfScreen, Color.White, Color.Red);
            menu.AddMenuHeading("Options");

            //
            // Setup SFX Volume control
            //
            string[] volume = new string[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "10" };
            // Eleven labels give SelectedIndex 0 to 10, matching the eleven levelToVolume entries;
            // adding a label needs a matching table entry.
            sfxVolume = menu.AddOptionLabel("Effects Volume: ", volume);
            sfxVolume.AllowWrapAround = false;
            // Saved settings are used directly as levelToVolume indices, so they must stay within
            // 0 to 10.
            sfxVolume.HighLightOption(BlockSlider.settings.sfxVolume);

            //
            // Setup music volume control
            //
            musicVolume = menu.AddOptionLabel("Music Volume: ", volume);
            musicVolume.AllowWrapAround = false;
            musicVolume.HighLightOption(BlockSlider.settings.musicVolume);

            //
            // Setup vibration control
            //
            string[] vibe = new string[] { "Off", "On" };
            vibration = menu.AddOptionLabel("Vibration: ", vibe);
            vibration.AllowWrapAround = true;
            vibration.HighLightOption(BlockSlider.settings.vibration);
        
            menu.AddMenuOption("Done", OnDone);
            menu.HighlightFirstEnabled();

            // Size is only known once every item is added, so this stays last. Example: centre Y
            // 360 and menu height 200 give 360 - 100 - 40 = 220.
            menu.Position = new Vector2(controller.CentreOfScreen.X, controller.CentreOfScreen.Y - menu.Size.Y / 2f - 40);
        }

        /// <summary>
        /// Resync the controls with the saved settings on each open, so Update starts by applying
        /// the saved volumes.
        /// </summary>
        public override void Open()
        {
            sfxVolume.HighLightOption(BlockSlider.settings.sfxVolume);
            musicVolume.HighLightOption(BlockSlider.settings.musicVolume);
            vibration.HighLightOption(BlockSlider.settings.vibration);

            menu.HighlightCurrent();

            base.Open();
        }

        public override void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch, Microsoft.Xna.Framework.GameTime gameTime)
        {
            menu.Draw(spriteBatch, gameTime);
            base.Draw(spriteBatch, gameTime);
        }
        
        /// <summary>
        /// Volumes follow the sliders every frame, so changes are heard before Done. Cancel undoes
        /// them.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            //
            // Set audio categorie volume as adjustment sliders are changed
            //
            musicCategory.SetVolume(levelToVolume[musicVolume.SelectedIndex]);
            sfxCategory.SetVolume(levelToVolume[sfxVolume.SelectedIndex]);

            menu.Update(gameTime);
            base.Update(gameTime);
        }

        public void OnDone(MenuOption menuOption)
        {
            musicCategory.SetVolume(levelToVolume[musicVolume.SelectedIndex]);
            sfxCategory.SetVolume(levelToVolume[sfxVolume.SelectedIndex]);

            // Settings are written before ApplyPreferences and SaveSettings run, so both see the
            // new values.
            BlockSlider.settings.musicVolume = musicVolume.SelectedIndex;
            BlockSlider.settings.sfxVolume = sfxVolume.SelectedIndex;
            BlockSlider.settings.vibration = vibration.SelectedIndex;

            //
            // Return to help and options menu
            //
            controller.ShowScreen("helpandoptions");

            //
            // Save player volume preferences
            //
            BlockSlider.ApplyPreferences();
            menu.HighlightFirstEnabled();

            BlockSlider.Game.SaveSettings();
        }

        /// <summary>
        /// Restores audio category volume to start state. Then returns to help and options screen.
        /// </summary>
        /// <param name="option"></param>
        public override void OnCancelSelected(MenuOption option)
        {
            musicVolume.HighLightOption(BlockSlider.settings.musicVolume);
            sfxVolume.HighLightOption(BlockSlider.settings.sfxVolume);
            vibration.HighLightOption(BlockSlider.settings.vibration);

            // Undo the volume changes that Update applied while the sliders were moved.
            musicCategory.SetVolume(levelToVolume[BlockSlider.settings.musicVolume]);
            sfxCategory.SetVolume(levelToVolume[BlockSlider.settings.sfxVolume]);

            controller.ShowScreen("helpandoptions");
        }
    }
}
