/*
 * Drives the real game, shared through GameFixture, by its menus and by keys sent through SDL, and
 * checks the local games that result. Tests start either from the main menu or from Begin, which
 * sets up a game directly. Each step waits for the game state or screen it needs before pressing
 * on, so frames pass between steps. Dispose ends any game still running, so the next test starts
 * from PreGame.
 */
using System;
using System.Linq;
using System.Reflection;
using BlockSlider.FrontEnd;
using BlockSlider.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Xunit;
using State = BlockSlider.GameLogic.GameState;

namespace BlockSlider.Tests
{
    [Collection("Game")]
    public class LocalGameTests : IDisposable
    {
        readonly GameFixture game;
        public LocalGameTests(GameFixture game) { this.game = game; }

        /// <summary>
        /// xUnit builds and disposes this class around each test, so every test ends its game here.
        /// </summary>
        public void Dispose() { game.EndGame(); }

        FrontEndScreen Screen(string name) { return game.FrontEnd.GetScreen(name); }
        State GameState { get { return game.Do(() => game.Logic.AccessGameState); } }

        /// <summary>
        /// Waits up to 300 frames for the main menu's private menu to become enabled; an Enter
        /// pressed before that would be lost.
        /// </summary>
        void ToMainMenu()
        {
            game.ToMainMenu();
            FrontEndScreen main = game.Do(() => game.FrontEnd.GetScreen("mainmenu"));
            game.Until(() => (bool)GameFixture.Field(GameFixture.Field(main, "menu"), "enabled"), 300);
        }

        // Highlights an option label and turns its value with Left/Right.
        void Turn(string screen, string menu, OptionLabel label, Keys key, int times = 1)
        {
            // The highlight is set directly on the game thread. Each Press then returns only once
            // the game has seen the key both down and up, so several presses in a row are each
            // counted.
            game.Do(() => ((Menu)GameFixture.Field(Screen(screen), menu)).HighlightOption(label.Index));
            for (int i = 0; i < times; i++) game.Press(key);
        }

        OptionLabel Label(string field) { return game.Do(() => (OptionLabel)GameFixture.Field(Screen("chooselevel"), field)); }

        // The first game ever opens How to Play; the pad's B goes back to the game.
        void SkipHowToPlay()
        {
            // Three frames give the front end time to switch screens. Calling OnCancelSelected
            // directly stands in for the pad's B.
            game.Frames(3);
            game.Do(() => { if (game.FrontEnd.CurrentScreen == "howtoplay") Screen("howtoplay").OnCancelSelected(null); });
            Assert.Equal("game", game.Do(() => game.FrontEnd.CurrentScreen));
        }

        /// <summary>
        /// extraAI is how many of the last two slots, which start Off, are turned with one Right
        /// each; it can be 0 to 2, since there are four slots.
        /// </summary>
        void LocalGameToChooseLevel(int extraAI)
        {
            ToMainMenu();
            game.Pick("mainmenu", "Local Game");
            Assert.Equal("chooseplayers", game.Do(() => game.FrontEnd.CurrentScreen));
            OptionLabel[] slots = game.Do(() => (OptionLabel[])GameFixture.Field(Screen("chooseplayers"), "players"));
            Assert.Equal(new[] { "AI", "AI", "Off", "Off" }, game.Do(() => slots.Select(s => s.Selected.Text).ToArray())); // no pad here
            for (int i = 0; i < extraAI; i++) Turn("chooseplayers", "lobby", slots[2 + i], Keys.Right);
            game.Pick("chooseplayers", "Play!");
            Assert.Equal("chooselevel", game.Do(() => game.FrontEnd.CurrentScreen));
        }

        [Fact]
        public void PlayGoesOnOnceTheSignInGuideHasBeenShownForAController()
        {
            ToMainMenu();
            game.Pick("mainmenu", "Local Game");
            OptionLabel[] slots = game.Do(() => (OptionLabel[])GameFixture.Field(Screen("chooseplayers"), "players"));
            // Play! is taken from the screen's first menu.
            MenuOption play = game.Do(() => { Menu m = game.MenuOf("chooseplayers"); return m.GetMenuOption(m.GetMenuOptionIndex("Play!")); });
            // Controller 2 has no pad here, so the guide signs no profile in for it
            Action pressPlay = () => game.Do(() => { slots[0].HighLightOption("Controller 2"); play.Select(PlayerIndex.One); });
            // The first press opens the sign-in guide and leaves the screen where it is; the
            // second press, with the guide already shown, moves on to Choose Level.
            pressPlay(); // opens the guide
            Assert.Equal("chooseplayers", game.Do(() => game.FrontEnd.CurrentScreen));
            pressPlay();
            Assert.Equal("chooselevel", game.Do(() => game.FrontEnd.CurrentScreen));
        }

        // Starts a local game as ChooseLevelScreen.ChoseLevel does; human players are on the keyboard (controller One).
        void Begin(string level, int quota, params bool[] ai)
        {
            // Ending any game first lets BeginGame start from PreGame. Each flag in ai becomes one
            // pairing, with playerIndex set to its position. For example, Begin("2p1", 2, false,
            // false) gives two human players that need two crates home each, out of 7 in play,
            // with a 45 s turn and AI aggression 0.
            game.EndGame();
            game.Do(() =>
            {
                GameBoard board = new GameBoard();
                board.LoadBoard(level, "default_rigs/day_rig", "default_rigs/day_environment", game.FrontEnd.Content);
                game.Logic.PreviewBoard(board);
                game.FrontEnd.ShowScreen("game");
                game.Logic.BeginGame(ai.Select((a, i) => new GameLogic.PlayerControllerPairing { playerIndex = i, aiPlayer = a }).ToArray(),
                    new GameLogic.GameSetup { totalNumberOfCrates = 7, cratesToGetHome = quota, roundTimeLimit = 45, aiAggressionLevel = 0 });
            });
            SkipHowToPlay();
        }

        // The settings Choose Level shows.
        GameLogic.GameSetup Shown()
        {
            return game.Do(() =>
            {
                // The turn timer and crate counts come from the Tag of each label's selected
                // option, the timer as a double; aggression is the selected index instead.
                Func<string, MenuOption> at = f => ((OptionLabel)GameFixture.Field(Screen("chooselevel"), f)).Selected;
                return new GameLogic.GameSetup { roundTimeLimit = (double)at("turnTimerOption").Tag, totalNumberOfCrates = (int)at("cratesOption").Tag,
                    cratesToGetHome = (int)at("cratesToWinOption").Tag, aiAggressionLevel = at("aiAggressionOption").Index };
            });
        }

        [Fact]
        public void QuickMatchStartsAGameWithOneHumanAndAIOnARandomLevel()
        {
            ToMainMenu();
            // Tests run in any order, so player One may already be signed in; only if not does the
            // first Quick Match press do the signing in and start nothing.
            if (game.Do(() => !Gamer.SignedInGamers.Any(g => g.PlayerIndex == PlayerIndex.One)))
            {
                game.Pick("mainmenu", "Quick Match"); // the first press signs the presser in
                Assert.Equal(State.PreGame, GameState);
                Assert.True(game.Do(() => Gamer.SignedInGamers.Any(g => g.PlayerIndex == PlayerIndex.One)));
            }
            game.Pick("mainmenu", "Quick Match");
            SkipHowToPlay();
            game.Do(() =>
            {
                GameLogic logic = game.Logic;
                int n = logic.NumberOfPlayers;
                Assert.InRange(n, 2, 4);
                Assert.False(logic.Players[0].LocalAIPlayer);
                Assert.Equal(PlayerIndex.One, CrateInput.Instance.GetPlayerController(0));
                Assert.All(logic.Players.Skip(1), p => Assert.True(p.LocalAIPlayer));
                // The level list is chosen by player count: for n = 3, index 1 picks the
                // three-player levels.
                ChooseLevelScreen.LevelData[] levels = new[] { ChooseLevelScreen.twoPlayerLevels, ChooseLevelScreen.threePlayerLevels, ChooseLevelScreen.fourPlayerLevels }[n - 2];
                Assert.Contains(logic.Board.LevelName, levels.Take(3).Select(l => l.filename)); // trial: one of the first 3
                GameLogic.GameSetup setup = logic.GetGameSetup;
                // Quick Match uses 7 crates, 5 to get home, a 45 s turn and aggression 2; 45.0 is
                // written as a double so that it compares equal to the boxed roundTimeLimit.
                Assert.Equal(new object[] { 7, 5, 45.0, 2 }, new object[] { setup.totalNumberOfCrates, setup.cratesToGetHome, setup.roundTimeLimit, setup.aiAggressionLevel });
            });
            // the human (Blue) plays first: the turn starts on Space
            game.Until(() => game.Logic.AccessGameState == State.WaitForNextPlayer, 10);
            game.Press(Keys.Space);
            Assert.Equal(State.WaitForInput, GameState);
            Assert.True(game.Do(() => game.Logic.HudUpdateInfo.showControls));

            // the audio listener faces where the camera, looking down on the board, looks
            game.Do(() =>
            {
                // The camera is updated first so that Ear matches the current Eye and LookAt; the
                // normalised view direction must then lie within 0.001 of Ear.Forward.
                Camera camera = BlockSlider.MainCamera;
                camera.Update(new GameTime());
                Assert.True(Vector3.Distance(Vector3.Normalize(camera.LookAt - camera.Eye), camera.Ear.Forward) < 0.001f);
            });
        }

        [Fact]
        public void LocalGameSetupThenChooseLevelThenPlayStartsTheChosenGame()
        {
            LocalGameToChooseLevel(1);
            Turn("chooselevel", "levels", Label("levelOption"), Keys.Right);
            Assert.Equal("3p20", game.Do(() => game.Logic.Board.LevelName)); // previewed
            Turn("chooselevel", "levels", Label("turnTimerOption"), Keys.Left);
            Turn("chooselevel", "levels", Label("cratesOption"), Keys.Left);
            Turn("chooselevel", "levels", Label("cratesToWinOption"), Keys.Right);
            Turn("chooselevel", "levels", Label("aiAggressionOption"), Keys.Right);
            // Reading the settings back after the turns keeps the test independent of the values
            // the screen started from.
            GameLogic.GameSetup chosen = Shown(); // the screen starts from the last game's settings
            game.Pick("chooselevel", "Play!");
            SkipHowToPlay();
            game.Do(() =>
            {
                GameLogic logic = game.Logic;
                Assert.Equal("3p20", logic.Board.LevelName);
                Assert.Equal(3, logic.NumberOfPlayers);
                Assert.All(logic.Players, p => Assert.True(p.LocalAIPlayer));
                GameLogic.GameSetup setup = logic.GetGameSetup;
                Assert.Equal(new object[] { chosen.totalNumberOfCrates, chosen.cratesToGetHome, chosen.roundTimeLimit, chosen.aiAggressionLevel },
                    new object[] { setup.totalNumberOfCrates, setup.cratesToGetHome, setup.roundTimeLimit, setup.aiAggressionLevel });
            });
            // All three players are AI, so the turn starts without a Space press.
            game.Until(() => game.Logic.AccessGameState == State.WaitForInput, 30);
        }

        [Fact]
        public void AllAIGameRunsToAWinnerAndContinueReturnsToChooseLevel()
        {
            LocalGameToChooseLevel(0);
            // Left is pressed up to seven times, stopping as soon as the screen shows 1, so the
            // first crate an AI brings home wins.
            for (int i = 0; i < 7 && Shown().cratesToGetHome != 1; i++) Turn("chooselevel", "levels", Label("cratesToWinOption"), Keys.Left);
            game.Pick("chooselevel", "Play!");
            SkipHowToPlay();
            GameLogic.PlayerControllerPairing[] pairings = game.Do(() => game.Logic.PlayerControllerPairings);
            // An all-AI game is given up to 1500 frames to finish.
            game.Until(() => game.Logic.AccessGameState == State.GameOver, 1500);
            game.Do(() =>
            {
                GameLogic.GameLogicHUDUpdateInfo hud = game.Logic.HudUpdateInfo;
                Assert.Equal(1, game.Logic.Players[hud.winningPlayer].BlocksAtHomeCount());
                // No human took part, so the message is the commiserating one, naming the winner
                // by its colour.
                Assert.Equal("Commiserations, the " + (BlockSlider.PlayerColour)hud.winningPlayer + " player is the winner.", hud.gameOverMessage);
            });
            game.Press(Keys.Space);
            Assert.Equal("chooselevel", game.Do(() => game.FrontEnd.CurrentScreen));
            // Continue hands Choose Level the very pairings array of the game just played, not a
            // copy.
            Assert.Same(pairings, game.Do(() => GameFixture.Field(Screen("chooselevel"), "pairings")));
            Assert.Equal(State.PreGame, GameState);
        }

        // Holds an arrow to aim the selected crate, slides it with Space and waits for it to stop.
        void Slide(Keys arrow)
        {
            // The arrow stays held until the game reaches WaitForMove and through the Space press,
            // and is only released after that; the wait for the slide to end allows up to 300
            // frames.
            game.Hold(arrow, true);
            game.Until(() => game.Logic.AccessGameState == State.WaitForMove, 120);
            game.Press(Keys.Space);
            game.Hold(arrow, false);
            game.Until(() => game.Logic.AccessGameState != State.Move, 300);
        }

        int Delivered(int player) { return game.Do(() => game.Logic.Players[player].BlocksAtHomeCount()); }

        [Fact]
        public void TheFirstPlayerToDeliverTheQuotaWinsNotBefore()
        {
            // Quota 2 means the first delivery must not end the game and the second must.
            Begin("2p1", 2, false, false); // Blue and Red both human; Red skips its turns
            Action deliverThenBringNext = () =>
            {
                game.Press(Keys.Space); // new crate on Blue's start (1,1)
                Slide(Keys.Down);  // (1,8)
                Slide(Keys.Right); // (4,8)
                Slide(Keys.Up);    // (4,7): the last action
            };
            Action redSkips = () =>
            {
                // Escape opens the pause menu, where Red gives up its turn; then Space starts
                // Blue's next turn.
                game.Until(() => game.Logic.PlayerNumber == BlockSlider.PlayerColour.Red && game.Logic.AccessGameState == State.WaitForNextPlayer, 10);
                game.Press(Keys.Escape);
                game.Pick("pause", "Skip Turn");
                game.Until(() => game.Logic.PlayerNumber == BlockSlider.PlayerColour.Blue && game.Logic.AccessGameState == State.WaitForNextPlayer, 10);
                game.Press(Keys.Space);
            };
            game.Until(() => game.Logic.AccessGameState == State.WaitForNextPlayer, 10);
            game.Press(Keys.Space); // Blue's turn starts
            deliverThenBringNext();
            redSkips();
            // Blue's home is at (2,7), so a Left slide from (4,7) delivers the crate.
            Slide(Keys.Left); // home (2,7)
            Assert.Equal(1, Delivered(0));
            // With one crate of two delivered, play carries on.
            Assert.Equal(State.WaitForInput, GameState);
            deliverThenBringNext();
            redSkips();
            Slide(Keys.Left);
            // The second delivery reaches the quota, so the game is over and Blue, player 0, has
            // won with the human's message.
            Assert.Equal(State.GameOver, GameState);
            Assert.Equal(2, Delivered(0));
            game.Do(() => Assert.Equal(0, game.Logic.HudUpdateInfo.winningPlayer));
            Assert.Equal("Congratulations, you are the winner!", game.Do(() => game.Logic.HudUpdateInfo.gameOverMessage));
        }

        [Fact]
        public void AnAIPlayerTakesItsTurnAndSpendsItsActions()
        {
            Begin("2p1", 5, true, true);
            // Both players are AI; reaching Red within 900 frames shows that Blue's turn ended by
            // its own play.
            game.Until(() => game.Logic.PlayerNumber == BlockSlider.PlayerColour.Red, 900); // well within the 45 s turn
            game.Do(() =>
            {
                Player blue = game.Logic.Players[0];
                // Blue has spent all its actions and has at least one crate in play.
                Assert.Equal(0, blue.ActionsRemaining);
                Assert.NotEmpty(blue.PlayerBlocks);
            });
        }
    }
}
