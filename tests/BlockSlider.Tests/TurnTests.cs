using System;
using System.IO;
using BlockSlider.Blocks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;
using State = BlockSlider.GameLogic.GameState;

namespace BlockSlider.Tests
{
    /// <summary>
    /// This class shares the "Game" fixture, so it never runs alongside the other game tests.
    /// </summary>
    [Collection("Game")]
    public class TurnTests : IDisposable
    {
        readonly GameFixture game;
        public TurnTests(GameFixture game) { this.game = game; }

        GameLogic Logic { get { return game.Logic; } }
        GameLogic.GameLogicHUDUpdateInfo Hud { get { return game.Logic.HudUpdateInfo; } }

        /// <summary>
        /// Back to the menu first, then the written levels are deleted, so the next test begins at
        /// the main menu with no leftover level files.
        /// </summary>
        public void Dispose()
        {
            game.ToMainMenu();
            foreach (string name in new[] { "turnslide", "turnpush", "turnnasty" })
            {
                string dir = Path.Combine(AppContext.BaseDirectory, "Content", "Levels", name);
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
        }

        /// <summary>Writes rows as a level file where GameBoard.LoadBoard looks for it.</summary>
        static void Level(string name, params string[] rows)
        {
            string dir = Path.Combine(AppContext.BaseDirectory, "Content", "Levels", name);
            Directory.CreateDirectory(dir);
            // Each string is one row, with y counting down from the top and the character index
            // giving x.
            File.WriteAllText(Path.Combine(dir, name + ".txt"), string.Join("\n", rows));
        }

        /// <summary>Loads the board and begins a local game as ChooseLevelScreen does: Blue human on controller 1, the others human (same controller) or AI.</summary>
        void NewGame(string level, int players, bool othersAI = false, double turnTime = 45, int aggression = 2)
        {
            game.ToMainMenu();
            game.Do(() =>
            {
                BlockSlider.settings.playedMoreThanOnce = 1; // not the first game: no How to Play
                GameBoard board = new GameBoard();
                board.LoadBoard(level, "default_rigs/day_rig", "default_rigs/day_environment", game.FrontEnd.Content);
                Logic.PreviewBoard(board);
                GameLogic.PlayerControllerPairing[] pairings = new GameLogic.PlayerControllerPairing[players];
                for (int i = 0; i < players; i++)
                    pairings[i] = new GameLogic.PlayerControllerPairing { playerIndex = i, aiPlayer = othersAI && i > 0 };
                game.FrontEnd.ShowScreen("game");
                Logic.BeginGame(pairings, new GameLogic.GameSetup { totalNumberOfCrates = 7, cratesToGetHome = 3, roundTimeLimit = turnTime, aiAggressionLevel = aggression });
            });
            // The game is ready once the first player's countdown is showing.
            game.Until(() => Logic.AccessGameState == State.WaitForNextPlayer, 60);
        }

        void BeginTurn(int player)
        {
            // Space only starts the turn in the countdown state of the named player.
            game.Until(() => Logic.AccessGameState == State.WaitForNextPlayer && (int)Logic.PlayerNumber == player, 60);
            game.Press(Keys.Space);
            Assert.Equal(State.WaitForInput, game.Do(() => Logic.AccessGameState));
        }

        /// <summary>Holds the arrow, presses Space and waits for the crates to stop.</summary>
        void Slide(Keys arrow)
        {
            // The arrow is held before Space and released only after it, so it is down when Space
            // acts.
            game.Hold(arrow, true);
            game.Press(Keys.Space);
            game.Hold(arrow, false);
            // A slide ends back at WaitForInput, or at WaitForNextPlayer when it used the turn's
            // last action.
            game.Until(() => Logic.AccessGameState == State.WaitForInput || Logic.AccessGameState == State.WaitForNextPlayer, 120);
        }

        /// <summary>Skip Turn, as the pause menu does it.</summary>
        void Skip(int nextPlayer)
        {
            game.Do(() => Logic.SkipTurn());
            game.Until(() => Logic.AccessGameState == State.WaitForNextPlayer && (int)Logic.PlayerNumber == nextPlayer, 10);
        }

        /// <summary>
        /// This reads the actions of whoever's turn it is.
        /// </summary>
        int Actions() { return game.Do(() => Logic.Players[(int)Logic.PlayerNumber].ActionsRemaining); }

        /// <summary>What stands on a cell: "crate0".."crate3" for a player's crate, else the block's type name.</summary>
        string At(int x, int y)
        {
            return game.Do(() =>
            {
                GObject block = Logic.Board.GetBlock(new Vector2(x, y));
                PlayerBlock crate = block as PlayerBlock;
                return crate != null ? "crate" + crate.PlayerNumber : block.GetType().Name;
            });
        }

        [Fact]
        public void HumanTurnFromTheKeyboard()
        {
            NewGame("2p1", 2, othersAI: true);
            Assert.True(game.Do(() => Hud.showControlPrompt && Hud.showControls && Hud.timeTillTurnStart > 0));
            BeginTurn(0);
            game.Press(Keys.Space); // New Crate on the start position (1,1)
            Assert.Equal("crate0", At(1, 1));
            // 4 actions is 0 + 6 - 2 for the first turn with two players. The new crate used one,
            // and 6 of the 7 crates are left to place.
            Assert.Equal(new[] { 3, 4, 6 }, game.Do(() => new[] { Hud.actionsRemaining, Hud.totalActions, Hud.playerStartBlocksCount[0] }));
            Slide(Keys.Down); // down column 1 to the solid at (1,9)
            Assert.Equal("crate0", At(1, 8));
            Assert.Equal("StartBlock", At(1, 1));
            // The slide cost one action.
            Assert.Equal(2, Actions());
            game.Press(Keys.X); // next: the start position, free again
            Assert.Equal(new Vector2(1, 1), game.Do(() => Logic.Players[0].GetSelectedBlockPosition()));
            game.Press(Keys.Space);
            Assert.Equal("crate0", At(1, 1));
            game.Press(Keys.Z); // previous: the first crate
            Assert.Equal(new Vector2(1, 8), game.Do(() => Logic.Players[0].GetSelectedBlockPosition()));
            // Two crates and a slide leave 1 of 4 actions, with 5 crates left to place.
            Assert.Equal(new[] { 1, 1, 4, 5 }, game.Do(() => new[] { Logic.Players[0].ActionsRemaining, Hud.actionsRemaining, Hud.totalActions, Hud.playerStartBlocksCount[0] }));
        }

        // Blue starts at (2,0) on the top edge with a hole two cells to its left; its home A is at (4,2).
        static readonly string[] slideBoard = { " .1..X", "XXXX.X", "2BXXAX" };

        [Fact]
        public void SlidesStopAgainstSolidsAndCratesAndDeliverOnTheOwnHome()
        {
            Level("turnslide", slideBoard);
            NewGame("turnslide", 2);
            BeginTurn(0);
            game.Press(Keys.Space);
            Slide(Keys.Right); // stops before the solid at (5,0)
            Assert.Equal("crate0", At(4, 0));
            game.Press(Keys.X);
            game.Press(Keys.Space);
            Slide(Keys.Right); // stops against the first crate and cannot push it into the solid
            Assert.Equal(new[] { "crate0", "crate0" }, new[] { At(3, 0), At(4, 0) });
            // New crate, slide, new crate, slide: all 4 actions of Blue's first turn are used.
            Skip(0); // the fourth action ended Blue's turn; Red skips
            // This is Blue's second turn (turn 2): min(2 + 6 - 2, 5) = 5 actions.
            BeginTurn(0);
            game.Press(Keys.Z);
            Slide(Keys.Down); // onto the home at (4,2): delivered
            Assert.Equal(new[] { "EmptyBlock", "HomeBlock" }, new[] { At(4, 0), At(4, 2) });
            // The delivery slide leaves 5 - 1 = 4 actions.
            Assert.Equal(new[] { 1, 1, 4 }, game.Do(() => new[] { Logic.Players[0].BlocksAtHomeCount(), Hud.playerHomeBlocksCount[0], Hud.actionsRemaining }));
        }

        [Fact]
        public void SlidesOffTheBoardOrIntoAHoleAreRefusedAndCostNothing()
        {
            Level("turnslide", slideBoard);
            NewGame("turnslide", 2);
            BeginTurn(0);
            game.Press(Keys.Space);
            Slide(Keys.Up);   // off the top edge
            Slide(Keys.Left); // over (1,0) into the hole at (0,0)
            Assert.Equal(new[] { "crate0", "EmptyBlock" }, new[] { At(2, 0), At(1, 0) });
            // Only the new crate was charged: 4 - 1 = 3.
            Assert.Equal(new[] { 3, 3 }, game.Do(() => new[] { Logic.Players[0].ActionsRemaining, Hud.actionsRemaining }));
        }

        [Fact]
        public void PushesMoveACrateOneCellAndIntoItsOwnersHome()
        {
            // Red slides down from (2,0) to (2,2), beside Blue's start (1,2); Red's home B is at (4,2)
            Level("turnpush", "XX2XXXX", "XX.XXAX", "X1..BXX", "XXXXXXX");
            NewGame("turnpush", 2);
            BeginTurn(0);
            game.Press(Keys.Space);
            // Blue places a crate so that one is on the board, then Red is next.
            Skip(1);
            BeginTurn(1);
            game.Press(Keys.Space);
            Slide(Keys.Down);
            Assert.Equal("crate1", At(2, 2));
            Skip(0);
            // This is Blue's second turn, with 5 actions.
            BeginTurn(0);
            game.Hold(Keys.Right, true);
            Assert.True(game.Do(() => Hud.pushBlock)); // "Bash Crate"
            game.Press(Keys.Space);
            game.Hold(Keys.Right, false);
            // A bash keeps the turn going, so only WaitForInput is awaited.
            game.Until(() => Logic.AccessGameState == State.WaitForInput, 60);
            Assert.Equal(new[] { "crate0", "EmptyBlock", "crate1" }, new[] { At(1, 2), At(2, 2), At(3, 2) });
            // 5 - 1 for the bash.
            Assert.Equal(4, Actions()); // a bash costs an action
            Slide(Keys.Right); // to (2,2), pushing Red's crate on into Red's home
            Assert.Equal(new[] { "crate0", "EmptyBlock", "HomeBlock" }, new[] { At(2, 2), At(3, 2), At(4, 2) });
            Assert.Equal(3, Actions()); // the push after a slide is free
            Assert.Equal(new[] { 0, 1, 1 }, game.Do(() => new[] { Logic.Players[0].BlocksAtHomeCount(), Logic.Players[1].BlocksAtHomeCount(), Hud.playerHomeBlocksCount[1] }));
        }

        [Fact]
        public void IceGoesOnEmptyTilesForAnActionAndMeltsAfterPlayersPlusOneTurns()
        {
            NewGame("2p1", 2);
            BeginTurn(0);
            game.Press(Keys.Space);
            Slide(Keys.Down); // the crate stops at (1,8)
            game.Press(Keys.C);
            game.Until(() => Logic.AccessGameState == State.PlaceNeutralBlock, 10);
            Assert.Equal(new Vector2(1, 9), game.Do(() => Logic.PlaceNeutralBlockPosition)); // the cursor starts below the crate
            game.Hold(Keys.Left, true);
            game.Until(() => Logic.PlaceNeutralBlockPosition.X == 0, 30); // held, it runs on to the edge of the grid
            game.Hold(Keys.Left, false);
            game.Press(Keys.Space); // (0,9) is a solid: refused
            Assert.Equal(new Vector2(0, 9), game.Do(() => Logic.PlaceNeutralBlockPosition));
            Assert.Equal(new[] { "SolidBlock", "SolidBlock" }, new[] { At(0, 9), At(1, 9) });
            Assert.Equal(State.PlaceNeutralBlock, game.Do(() => Logic.AccessGameState));
            game.Press(Keys.C); // cancel
            game.Press(Keys.X); // the start position (1,1)
            game.Press(Keys.C);
            game.Until(() => Logic.AccessGameState == State.PlaceNeutralBlock, 10);
            game.Press(Keys.Space); // on the empty (1,2)
            Assert.Equal("NeutralBlock", At(1, 2));
            // Crate, slide and ice use 3 of the 4 actions. The ice's age starts at players + 1 =
            // 3.
            Assert.Equal(new[] { 1, 1, 3 }, game.Do(() => new[] { Logic.Players[0].ActionsRemaining, Hud.actionsRemaining, Hud.iceBlockAges[0] }));
            game.Press(Keys.Z);
            Slide(Keys.Up); // the ice stops the crate; the last action ends the turn
            Assert.Equal("crate0", At(1, 3));
            // Red skips, and the ice's age drops.
            Skip(0);
            Assert.Equal("NeutralBlock", At(1, 2));
            Skip(1); // the third next-player step with two players melts it
            Assert.Equal("EmptyBlock", At(1, 2));
            // A melted ice block reports age 0.
            Assert.Equal(0, game.Do(() => Hud.iceBlockAges[0]));
        }

        [Fact]
        public void AnAIBlocksNoMoreInATurnThanItsStageAllows()
        {
            // Blue's crate comes up its lane to (3,4), on the short way right to its home A; the way round by the top is longer.
            // Red's start and home are walled in, so all Red can do after its crate is block Blue.
            Level("turnnasty", "XXXXXXXXX", "X.......X", "X.XXXXXAX", "X.XXXXX.X", "X.......X", "XXX.XXXXX", "X...XXXXX", "X1XXXXXXX", "XXXXXXXXX", "X2XXXXXBX");
            NewGame("turnnasty", 2, othersAI: true, aggression: 4);
            BeginTurn(0);
            game.Press(Keys.Space);
            Slide(Keys.Up);
            Slide(Keys.Right);
            Slide(Keys.Up);
            Assert.Equal("crate0", At(3, 4));
            // Blue's last slide ended its turn; first wait for the AI's turn to begin, then allow
            // it far longer to play out.
            game.Until(() => Logic.PlayerNumber == BlockSlider.PlayerColour.Red, 10);
            game.Until(() => Logic.PlayerNumber == BlockSlider.PlayerColour.Blue, 900);
            // aggression 4 allows one blocking action a turn at the first stage: the short way, not the way round too
            Assert.Equal(new[] { "crate1", "NeutralBlock", "EmptyBlock" }, new[] { At(1, 9), At(4, 4), At(2, 4) });
        }

        [Fact]
        public void EachTurnHasTurnNumberPlusSixMinusPlayersActionsUpToFive()
        {
            foreach (string level in new[] { "2p1", "3p1", "4p2" })
            {
                // The level name begins with its player count: '2' - '0' = 2.
                int players = level[0] - '0';
                NewGame(level, players);
                // One turn more than a full round, so the first player comes back with a larger
                // count.
                for (int turn = 0; turn <= players; turn++)
                {
                    // Skipping passes the turn to player turn % players.
                    if (turn > 0) Skip(turn % players);
                    // Three players get 3, 4, 5, 5 actions; four players get 2, 3, 4, 5, 5.
                    Assert.Equal(Math.Min(turn + 6 - players, 5), Actions());
                    Assert.Equal(Math.Min(turn + 6 - players, 5), game.Do(() => Hud.totalActions));
                }
            }
        }

        [Fact]
        public void TheNextPlayerStartsWhenTheTurnTimeRunsOut()
        {
            NewGame("2p1", 2, turnTime: 3);
            BeginTurn(0);
            double expiry = game.Do(() => Logic.TurnExpiryTime);
            // A 3-second turn shows as running once it drops below 2.9.
            game.Until(() => Hud.timeRemaining > 0 && Hud.timeRemaining < 2.9, 60); // the timer counts down
            game.Until(() => Logic.PlayerNumber == BlockSlider.PlayerColour.Red, 300);
            // Red's turn (its countdown) came the update after Blue's time ran out
            double redTurnChosen = game.Do(() => Logic.TurnStartTime) - 5.5;
            // Red's turn must have been chosen no earlier than Blue's expiry and within 0.05 of
            // it.
            Assert.InRange(redTurnChosen, expiry, expiry + 0.05);
            // Red is still in its countdown, not yet taking input.
            Assert.Equal(State.WaitForNextPlayer, game.Do(() => Logic.AccessGameState));
        }
    }
}
