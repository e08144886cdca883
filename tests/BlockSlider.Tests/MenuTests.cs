/*
 * Drives the running game through its front-end menus and checks the resulting screens, game
 * states, saved settings, lighting detail and debug keys. Every call into the game goes through
 * the shared GameFixture: Do runs a lambda on the game thread and returns its value, while Press,
 * Hold, Pick, Until and Frames feed input and advance frames. Menus are driven either by picking
 * an option by its text or by highlighting an index and pressing a key. Private screen and game
 * fields are read by reflection through GameFixture.Field. Most tests start and end at the main
 * menu through ToMainMenu, so the next test finds the front end where it expects it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using BlockSlider.FrontEnd;
using BlockSlider.Helpers;
using EasyStorage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using SynapseGaming.LightingSystem.Core;
using Xunit;

namespace BlockSlider.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, and these tests share one game
    /// whose screen, settings and trial flag they all change.
    /// </summary>
    [Collection("Game")]
    public class MenuTests
    {
        readonly GameFixture game;
        public MenuTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// Tests read this file straight from disk to check what a menu action actually persisted,
        /// not just what is held in memory.
        /// </summary>
        static string SettingsFile { get { return Path.Combine(SharedSaveDevice.RootFolder, "settings.xml"); } }
        string Screen { get { return game.Do(() => game.FrontEnd.CurrentScreen); } }
        GameLogic.GameState State { get { return game.Do(() => game.Logic.AccessGameState); } }

        /// <summary>
        /// Returns a screen's private field cast to T; the cast throws InvalidCastException inside
        /// Do if the field holds another type.
        /// </summary>
        T Field<T>(string screen, string name) { return game.Do(() => (T)GameFixture.Field(game.FrontEnd.GetScreen(screen), name)); }

        /// <summary>
        /// Calls the screen's cancel handler directly with a null argument, taking the same route
        /// as the pad's B button without going through input.
        /// </summary>
        void Back(string screen) { game.Do(() => game.FrontEnd.GetScreen(screen).OnCancelSelected(null)); } // pad B

        /// <summary>
        /// Highlights entry item and then sends key, so Left or Right steps the option row at that
        /// index; for example, with Effects Volume at 5, Change("soundoptions", 1, Keys.Right)
        /// makes it 6.
        /// </summary>
        void Change(string screen, int item, Keys key)
        {
            Menu menu = game.Do(() => game.MenuOf(screen));
            game.Do(() => menu.HighlightOption(item));
            game.Press(key);
        }

        /// <summary>
        /// After the fixture returns to the main menu, a cancel is also sent on that menu, so
        /// callers start from the state that cancel leaves.
        /// </summary>
        void ToMainMenu()
        {
            game.ToMainMenu();
            Back("mainmenu");
        }

        /// <summary>
        /// A value of 0 makes the game open How to Play before the first turn, and 1 skips it. A
        /// gamer is signed in first, with one pane and offline profiles allowed, if none is signed
        /// in. The wait ends when the state leaves PreGame, with a limit of 300.
        /// </summary>
        void QuickMatch(int playedMoreThanOnce = 1)
        {
            ToMainMenu();
            game.Do(() =>
            {
                BlockSlider.settings.playedMoreThanOnce = playedMoreThanOnce;
                if (Gamer.SignedInGamers.Count == 0) Guide.ShowSignIn(1, false);
            });
            game.Pick("mainmenu", "Quick Match");
            game.Until(() => game.Logic.AccessGameState != GameLogic.GameState.PreGame, 300);
        }

        [Fact]
        public void PauseMenuStopsTheClockResumesSkipsTheTurnAndLeavesTheGame()
        {
            QuickMatch();
            // Space is only pressed once the turn belongs to the local player one, because
            // otherwise it would act on another player's turn.
            game.Until(() => game.Logic.IsLocalPlayersTurn(PlayerIndex.One), 120);
            game.Press(Keys.Space); // begin the turn now
            game.Until(() => game.Logic.AccessGameState == GameLogic.GameState.WaitForInput, 60);
            // Pausing only happens here, after the state has reached WaitForInput, so the timer
            // can be seen to stop and restart.
            game.Press(Keys.Escape);
            Assert.Equal("pause", Screen);
            Assert.Equal(GameLogic.GameState.Paused, State);
            double left = game.Do(() => game.Logic.HudUpdateInfo.timeRemaining);
            game.Frames(30);
            // A precision of 2 compares the two times rounded to two decimal places, so 30 paused
            // frames must not move the clock.
            Assert.Equal(left, game.Do(() => game.Logic.HudUpdateInfo.timeRemaining), 2);

            game.Pick("pause", "Resume");
            Assert.Equal("game", Screen);
            Assert.Equal(GameLogic.GameState.WaitForInput, State);
            game.Frames(30);
            // After Resume, the same 30 frames must take more than 0.2 off the clock, which shows
            // the timer runs again.
            Assert.True(game.Do(() => game.Logic.HudUpdateInfo.timeRemaining) < left - 0.2);

            game.Press(Keys.Escape);
            game.Pick("pause", "Help & Options");
            Assert.Equal("helpandoptions", Screen);
            Back("helpandoptions");
            Assert.Equal("pause", Screen);
            // Unlock, picked from the pause menu, must leave both the screen and trial mode
            // unchanged.
            game.Pick("pause", "Unlock Full Version!"); // the stand-in marketplace changes nothing
            Assert.Equal("pause", Screen);
            Assert.True(Guide.IsTrialMode);

            game.Pick("pause", "Skip Turn");
            Assert.Equal("game", Screen);
            // Skip Turn hands the turn on, so the current player becomes Red.
            game.Until(() => game.Logic.PlayerNumber == BlockSlider.PlayerColour.Red, 60);

            game.Press(Keys.Escape);
            game.Pick("pause", "Leave Game");
            // Leave Game lands on level selection and resets the logic to PreGame, the same state
            // QuickMatch waits to leave.
            game.Until(() => game.FrontEnd.CurrentScreen == "chooselevel", 60);
            Assert.Equal(GameLogic.GameState.PreGame, State);
            ToMainMenu();
        }

        [Fact]
        public void HelpAndOptionsScreensAreReachedAndLeft()
        {
            ToMainMenu();
            game.Pick("mainmenu", "Help & Options");
            game.Pick("helpandoptions", "How to Play");
            Assert.Equal("howtoplay", Screen);
            // page is read once and kept, so shown() still reads this same OptionLabel after its
            // screen has closed.
            OptionLabel page = Field<OptionLabel>("howtoplay", "page");
            Func<object> shown = () => game.Do(() => page.Selected.Tag);
            game.Press(Keys.Left);
            // Left on the first page stays on page 0.
            Assert.Equal(0, shown());
            for (int i = 0; i < 6; i++) game.Press(Keys.Right);
            // Six Right presses from page 0 stop at 5 instead of wrapping back to 0.
            Assert.Equal(5, shown()); // six pages, no wrap-around
            game.Press(Keys.Left);
            Assert.Equal(4, shown());
            Back("howtoplay");
            Assert.Equal("helpandoptions", Screen);
            // Leaving the screen resets the label to the first page, so the next visit starts at
            // page 0.
            Assert.Equal(0, shown());

            game.Pick("helpandoptions", "Credits");
            Assert.Equal("credits", Screen);
            Back("credits");
            Assert.Equal("helpandoptions", Screen);
            Back("helpandoptions");
            Assert.Equal("mainmenu", Screen);
        }

        [Fact]
        public void HowToPlayShowsItselfBeforeTheFirstGame()
        {
            QuickMatch(0);
            // With playedMoreThanOnce at 0, the game opens How to Play itself and pauses. It has
            // already written 1 to the settings file, so the screen does not appear again.
            game.Until(() => game.FrontEnd.CurrentScreen == "howtoplay", 60);
            Assert.Equal(GameLogic.GameState.Paused, State);
            Assert.Contains("<playedMoreThanOnce>1</playedMoreThanOnce>", File.ReadAllText(SettingsFile));
            Back("howtoplay");
            // A few frames let the front end return to the game screen and unpause.
            game.Frames(5);
            Assert.Equal("game", Screen);
            Assert.NotEqual(GameLogic.GameState.Paused, State);
            ToMainMenu();
        }

        [Fact]
        public void OptionsDoneSavesTheSettingsAndBackRevertsThem()
        {
            ToMainMenu();
            // Fixed starting values make each step predictable: Right takes effects from 5 to 6,
            // Right takes vibration from 1 to 0, and Left takes music from 5 to 4.
            game.Do(() => { BlockSlider.settings.sfxVolume = 5; BlockSlider.settings.musicVolume = 5; BlockSlider.settings.vibration = 1; });
            game.Pick("mainmenu", "Help & Options");
            game.Pick("helpandoptions", "Options");
            Assert.Equal("soundoptions", Screen);
            Change("soundoptions", 1, Keys.Right); // Effects Volume
            Change("soundoptions", 3, Keys.Right); // Vibration
            // Done applies the changed values and writes them to the settings file before
            // returning to Help & Options.
            game.Pick("soundoptions", "Done");
            Assert.Equal("helpandoptions", Screen);
            string saved = File.ReadAllText(SettingsFile);
            Assert.Contains("<sfxVolume>6</sfxVolume>", saved);
            Assert.Contains("<vibration>0</vibration>", saved);

            game.Pick("helpandoptions", "Options");
            Change("soundoptions", 2, Keys.Left); // Music Volume
            OptionLabel music = Field<OptionLabel>("soundoptions", "musicVolume");
            Assert.Equal(4, game.Do(() => music.SelectedIndex));
            // Back throws away the unsaved Left, so the setting, the label and the file all stay
            // at 5.
            Back("soundoptions");
            Assert.Equal("helpandoptions", Screen);
            Assert.Equal(5, game.Do(() => BlockSlider.settings.musicVolume));
            Assert.Equal(5, game.Do(() => music.SelectedIndex));
            Assert.Contains("<musicVolume>5</musicVolume>", File.ReadAllText(SettingsFile));
            ToMainMenu();
        }

        [Fact]
        public void SettingsInTheSaveFolderAreReadBackOnLoad()
        {
            ToMainMenu();
            Directory.CreateDirectory(SharedSaveDevice.RootFolder);
            // Each value differs from the ones other tests leave behind, so every field that
            // matches must have come from this file.
            File.WriteAllText(SettingsFile, "<SavedSettings><fullscreen>0</fullscreen><windowWidth>800</windowWidth><windowHeight>600</windowHeight>"
                + "<sfxVolume>3</sfxVolume><musicVolume>9</musicVolume><vibration>0</vibration><playedMoreThanOnce>1</playedMoreThanOnce></SavedSettings>");
            // Defaults are loaded first, so the values that follow can only come from LoadSettings
            // reading the file.
            game.Do(() => { BlockSlider.settings = SavedSettings.Defaults(); game.Game.LoadSettings(); }); // as a restart does
            SavedSettings s = game.Do(() => BlockSlider.settings);
            Assert.Equal(new[] { 3, 9, 0, 1 }, new[] { s.sfxVolume, s.musicVolume, s.vibration, s.playedMoreThanOnce });
            Assert.Equal(new[] { 3, 9, 0 }, game.Do(() => new[] { "sfxVolume", "musicVolume", "vibration" }
                .Select(f => ((OptionLabel)GameFixture.Field(game.FrontEnd.ShowScreen("soundoptions"), f)).SelectedIndex).ToArray()));
            ToMainMenu();
        }

        [Fact]
        public void VideoOptionsDoneAppliesTheDetailAndBackRestoresIt()
        {
            ToMainMenu();
            // preferences is a private static field of the BlockSlider type, so Field is given the
            // type rather than an instance.
            LightingSystemPreferences preferences = game.Do(() => (LightingSystemPreferences)GameFixture.Field(typeof(BlockSlider), "preferences"));
            // Starting from Low makes one Right on the Detail row give Medium.
            game.Do(() => { preferences.EffectDetail = DetailPreference.Low; BlockSlider.ApplyPreferences(); });
            game.Pick("mainmenu", "Help & Options");
            game.Pick("helpandoptions", "Video Options");
            Assert.Equal("videooptions", Screen);
            Change("videooptions", 1, Keys.Right); // Detail
            game.Pick("videooptions", "Done");
            Assert.Equal("helpandoptions", Screen);
            Assert.Equal(DetailPreference.Medium, game.Do(() => preferences.EffectDetail));
            // Done must apply the detail to the lighting preferences and also to the game's own
            // renderQuality field.
            Assert.Equal(DetailPreference.Medium, game.Do(() => (DetailPreference)GameFixture.Field(game.Game, "renderQuality")));

            game.Pick("helpandoptions", "Video Options");
            Change("videooptions", 1, Keys.Left);
            // Back after a Left keeps the applied Medium and puts the label back at index 2,
            // Medium's place in its list.
            Back("videooptions");
            Assert.Equal("helpandoptions", Screen);
            Assert.Equal(DetailPreference.Medium, game.Do(() => preferences.EffectDetail));
            OptionLabel detail = Field<OptionLabel>("videooptions", "detail");
            Assert.Equal(2, game.Do(() => detail.SelectedIndex));
            // Restores Low so other tests find the same detail this one started from.
            game.Do(() => { preferences.EffectDetail = DetailPreference.Low; BlockSlider.ApplyPreferences(); });
            ToMainMenu();
        }

        [Fact]
        public void TrialKeepsNetworkGameLevelsAndTheFullVersionLocked()
        {
            ToMainMenu();
            Menu menu = game.Do(() => game.MenuOf("mainmenu"));
            game.Do(() => menu.HighlightOption(menu.GetMenuOptionIndex("Local Game")));
            // Network Game is disabled in trial, so one Down from Local Game must land on Unlock
            // Full Version.
            game.Press(Keys.Down); // skips the disabled Network Game
            Assert.Equal(game.Do(() => menu.GetMenuOptionIndex("Unlock Full Version")), game.Do(() => menu.SelectedIndex));

            // nobody signed in: Unlock asks to sign in; then it opens the stand-in marketplace
            game.Do(() => ((IList)GameFixture.Field(typeof(Gamer), "signedIn")).Clear());
            game.Pick("mainmenu", "Unlock Full Version");
            // The first Unlock signs player one in to Live, and the second one leaves the main
            // menu, trial mode and the Unlock entry in place.
            Assert.True(game.Do(() => Gamer.SignedInGamers.Any(g => g.PlayerIndex == PlayerIndex.One && g.IsSignedInToLive)));
            game.Pick("mainmenu", "Unlock Full Version");
            Assert.Equal("mainmenu", Screen);
            Assert.True(Guide.IsTrialMode);
            Assert.True(game.Do(() => menu.GetMenuOptionIndex("Unlock Full Version")) >= 0);

            // Sets up the level menu for two AI players without going through the earlier menu
            // screens.
            game.Do(() => ((ChooseLevelScreen)game.FrontEnd.ShowScreen("chooselevel")).SetupLevelMenu(Enumerable.Range(0, 2)
                .Select(i => new GameLogic.PlayerControllerPairing { playerIndex = i, aiPlayer = true }).ToArray()));
            OptionLabel level = Field<OptionLabel>("chooselevel", "levelOption");
            game.Press(Keys.Right);
            Assert.Equal(1, game.Do(() => level.Selected.Index));
            // A second Right wraps back to level 0, because trial allows browsing only the first
            // two levels.
            game.Press(Keys.Right); // only the first two levels can be browsed
            Assert.Equal(0, game.Do(() => level.Selected.Index));
            MenuOption play = Field<MenuOption>("chooselevel", "playOption");
            // Random is picked until Play! turns disabled, at most ten times, because a random
            // pick can also land on a level that can be played.
            for (int i = 0; i < 10 && game.Do(() => play.Enabled); i++) game.Pick("chooselevel", "Random");
            Assert.True(game.Do(() => level.Selected.Index) > 2);
            Assert.Equal("Buy the Game to Play this Level!", game.Do(() => play.Text));
            Menu levels = game.Do(() => game.MenuOf("chooselevel"));
            game.Do(() => levels.HighlightFirstEnabled());
            // After Random, the first enabled entry is still the level list at index 1.
            Assert.Equal(1, game.Do(() => levels.SelectedIndex)); // Random leaves the level list in its place
            int playAt = game.Do(() => levels.GetMenuOptionIndex(play.Text));
            game.Do(() => levels.HighlightOption(playAt - 1));
            // Down from the entry just above the disabled Play! must skip over it.
            game.Press(Keys.Down); // the disabled Play! is passed over
            Assert.NotEqual(playAt, game.Do(() => levels.SelectedIndex));
            ToMainMenu();
        }

        [Fact]
        public void ArrowsOnAMenuWithNothingToChooseChangeNothing()
        {
            game.Do(() =>
            {
                // NextOption on a menu with no entries must not throw, and on a menu with only
                // headings neither direction may select anything, so SelectedIndex stays -1.
                Menu menu = new Menu(Vector2.Zero, Color.White, Color.Red);
                menu.NextOption(); // empty
                menu.RemoveAll();
                menu.AddMenuHeading("A");
                menu.AddMenuHeading("B");
                menu.NextOption(); // headings only
                menu.PreviousOption();
                Assert.Equal(-1, menu.SelectedIndex);
            });
        }

        [Fact]
        public void DebugKeysToggleTheHudAndFreezeTheDebugCamera()
        {
            ToMainMenu();
            // F10 toggles the private drawHud flag: the first press turns it off and the second
            // turns it back on.
            game.Press(Keys.F10);
            Assert.False(game.Do(() => (bool)GameFixture.Field(game.Game, "drawHud")));
            game.Press(Keys.F10);
            Assert.True(game.Do(() => (bool)GameFixture.Field(game.Game, "drawHud")));

            Func<Matrix> view = () => game.Do(() => BlockSlider.DebugCamera.View);
            // O turns on the debug camera. Holding and then releasing W must then change its view
            // matrix.
            game.Press(Keys.O);
            Assert.True(game.Do(() => (bool)GameFixture.Field(typeof(BlockSlider), "enableDebugCamera")));
            Matrix before = view();
            game.Hold(Keys.W, true);
            game.Hold(Keys.W, false);
            Assert.NotEqual(before, view());
            // P freezes the camera, so the same W hold leaves the view unchanged. A second P and O
            // restore both flags for later tests.
            game.Press(Keys.P);
            before = view();
            game.Hold(Keys.W, true);
            game.Hold(Keys.W, false);
            Assert.Equal(before, view());
            game.Press(Keys.P);
            game.Press(Keys.O);
            Assert.False(game.Do(() => (bool)GameFixture.Field(typeof(BlockSlider), "enableDebugCamera")));
        }
    }
}
