using System;
using System.Xml.Serialization;

namespace BlockSlider
{
    /// <summary>
    /// A class for saving game settings.
    /// </summary>
    [Serializable]
    public class SavedSettings
    {
        /// <summary>
        /// Zero means windowed mode, which is the value Defaults uses.
        /// </summary>
        public int fullscreen;
        public int windowWidth;
        public int windowHeight;
        public int sfxVolume;
        public int musicVolume;
        public int vibration;   // Zero == off, 1 = on.

        /// <summary>
        /// A flag which if set to one means that the game has been played at least once. 
        /// </summary>
        public int playedMoreThanOnce;

        /// <summary>
        /// Builds a new instance on every call, so a caller can change the result without altering
        /// the defaults that later calls return.
        /// </summary>
        public static SavedSettings Defaults()
        {
            return new SavedSettings()
            {
                fullscreen = 0,                     // windowed mode
                windowHeight = 600,           // 600 pixel high window
                windowWidth = 800,            // 800 pixel wide window
                sfxVolume = 5,                // sfx volume = 5/10
                musicVolume = 5,              // music volume = 5/10
                vibration = 1,                // vibrate on
                playedMoreThanOnce = 0        // not played before
            };
        }
    }

}
