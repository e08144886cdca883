/*
 * Acts as the front-end screen for active play, handling three things: switching background music
 * between the front-end and in-game cues, routing the first game to the tutorial, and opening the
 * pause menu. The constructor starts both cues and leaves the in-game one paused. Open and Close
 * swap which cue is paused, and GameOver restarts both from the beginning while leaving them
 * paused. Update runs the tutorial redirect before the pause check, and Draw is empty.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BlockSlider.HUD;
using BlockSlider.Helpers;
using Microsoft.Xna.Framework.Audio;

namespace BlockSlider.FrontEnd
{
    /// <summary>
    /// The GameScreen is the screen displayed during the game.
    /// This is simple a facade to the Game class where everything is handled, 
    /// but it contains the stuff FrontEnd Screens need to use
    /// </summary>
    class GameScreen : FrontEndScreen
    {
        private Cue frontendMusicCue;
        private Cue inGameMusicCue;
        private SoundBank blockSoundBank;

        public GameScreen(SoundBank blockSoundBank)
        {
            this.blockSoundBank = blockSoundBank;
            // In-game music is started and immediately paused so that Open can simply Resume it;
            // either cue may be null, and a null cue is skipped everywhere.
            inGameMusicCue = blockSoundBank.GetCue("InGameMusic");
            if (inGameMusicCue != null)
            {
                inGameMusicCue.Play();
                inGameMusicCue.Pause();
            }
            frontendMusicCue = blockSoundBank.GetCue("FrontendMusic");
            if (frontendMusicCue != null)
            {
                frontendMusicCue.Play();
            }
        }

        //--------------------------------
        /// <summary>
        /// Overrides
        /// </summary>

        public override void Open()
        {
            base.Open();

            if (frontendMusicCue != null)
            {
                frontendMusicCue.Pause();
            }
            if (inGameMusicCue != null)
            {
                inGameMusicCue.Resume();
            }
        }

        public override void Close()
        {
            base.Close();

            if (frontendMusicCue != null)
            {
                frontendMusicCue.Resume();
            }
            if (inGameMusicCue != null)
            {
                inGameMusicCue.Pause();
            }
        }

        /// <summary>
        /// Pausing first means the Restart methods see IsPaused and bring both fresh cues back
        /// paused, so neither track plays until Open or Close resumes one.
        /// </summary>
        public void GameOver()
        {
            if (inGameMusicCue != null)
            {
                inGameMusicCue.Pause();
                RestartInGameMusic();
            }
            if (frontendMusicCue != null)
            {
                frontendMusicCue.Pause();
                RestartFrontendMusic();
            }
        }

        public void RestartInGameMusic()
        {
            if (inGameMusicCue != null)
            {
                // A stopped Cue cannot be played again, so a new one is fetched from the sound
                // bank; the old paused state is recorded beforehand and reapplied to the
                // replacement.
                bool paused = inGameMusicCue.IsPaused;

                inGameMusicCue.Stop(AudioStopOptions.Immediate);
                inGameMusicCue = blockSoundBank.GetCue("InGameMusic");
                if (inGameMusicCue != null)
                {
                    inGameMusicCue.Play();
                    if (paused)
                        inGameMusicCue.Pause();
                }
            }
        }

        public void RestartFrontendMusic()
        {
            if (frontendMusicCue != null)
            {
                bool paused = frontendMusicCue.IsPaused;

                frontendMusicCue.Stop(AudioStopOptions.Immediate);
                frontendMusicCue = blockSoundBank.GetCue("FrontendMusic");
                if (frontendMusicCue != null)
                {
                    frontendMusicCue.Play();
                    if (paused)
                        frontendMusicCue.Pause();
                }
            }
        }


        /// <summary>
        /// Does not call base.Update, so the B-to-cancel handling in FrontEndScreen doesn't apply
        /// on this screen.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            PlayerIndex playerIndex;

            // if first time through show HowToPlay
            if (BlockSlider.settings.playedMoreThanOnce == 0)
            {
                // The flag is set and saved before switching so the tutorial appears only on the
                // first game. previousScreen tells the how-to-play screen where to return. The
                // return skips the pause check for this frame.
                BlockSlider.settings.playedMoreThanOnce = 1;
                BlockSlider.Game.SaveSettings();
                controller.Logic.Pause();
                HowToPlayScreen howToPlay = (HowToPlayScreen)controller.GetScreen("howtoplay");
                howToPlay.previousScreen = "game";

                controller.ShowScreen("howtoplay");
                return;

            }

            // The pad that pressed Start becomes the pause screen's controlling player.
            if (InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.Start, out playerIndex) ||
                InputHelper.Instance.WasKeyPressedThisFrame(Keys.Escape))
            {
                PauseScreen pauseScreen = (PauseScreen)controller.GetScreen("pause");
                pauseScreen.ControllingPlayer = playerIndex;
                controller.ShowScreen("pause");
            }
        }

        /// <summary>
        /// Replaces the base footer drawing with nothing, so no select/back prompts appear during
        /// play.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {

        }

    }
}
