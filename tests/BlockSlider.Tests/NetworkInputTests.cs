/*
 * Checks that what NetworkOutput writes into the game's shared packet writer is read back by
 * NetworkInput as the same presses, events and game state. Written captures only the bytes that a
 * call appends and cuts the stream back to its old length, so the outgoing packet is left as it
 * was. Read walks those bytes as a player digit, then a command char, then that command's payload,
 * and passes each command to HandlePlayerNetworkInput as NetworkHelper would. Both singletons keep
 * per-player state between calls, so tests clear them before and after. All game objects are
 * touched on the game thread through game.Do.
 */
using System;
using System.IO;
using System.Linq;
using BlockSlider.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;

namespace BlockSlider.Tests
{
    /// <summary>
    /// These tests share the one running game and the NetworkOutput and NetworkInput singletons
    /// with the menu tests, so they must not run alongside them.
    /// </summary>
    [Collection("Game")]
    public class NetworkInputTests
    {
        readonly GameFixture game;
        public NetworkInputTests(GameFixture game) { this.game = game; }

        /// <summary>What the game's NetworkOutput writes, taken back out of the game's own writer (game thread).</summary>
        internal static byte[] Written(Action write)
        {
            // The cast below needs the writer's base stream to be a MemoryStream. For example, if
            // it already holds 10 bytes and write adds 6, only those 6 are returned and the length
            // is set back to 10.
            Stream s = NetworkHelper.Instance.PacketWriter.BaseStream;
            int start = (int)s.Length;
            write();
            byte[] bytes = ((MemoryStream)s).ToArray().Skip(start).ToArray();
            s.SetLength(start);
            return bytes;
        }

        /// <summary>
        /// Writing the bytes leaves the position at the end, so it is set back to 0 before any
        /// reading.
        /// </summary>
        static PacketReader Reader(byte[] bytes)
        {
            PacketReader r = new PacketReader();
            r.BaseStream.Write(bytes, 0, bytes.Length);
            r.Position = 0;
            return r;
        }

        /// <summary>Hands per-player commands to NetworkInput as NetworkHelper does with a packet.</summary>
        internal static void Read(byte[] bytes)
        {
            PacketReader r = Reader(bytes);
            // PeekChar returns -1 once every byte has been consumed.
            while (r.PeekChar() != -1)
            {
                // The player is sent as an ASCII digit, so '2' - '0' gives 2; this only covers
                // single-digit players.
                byte player = (byte)(r.ReadChar() - '0');
                // The handler reads its own payload from r, and the loop depends on it consuming
                // exactly that command's bytes.
                NetworkInput.Instance.HandlePlayerNetworkInput(r.ReadChar(), r, player);
            }
        }

        static void Clear() { NetworkOutput.Instance.Clear(); NetworkInput.Instance.Clear(); }

        [Fact]
        public void PressesDirectionCursorAndCrateReadBackAsWrittenAndUnchangedOnesAreNotSentAgain()
        {
            game.Do(() =>
            {
                NetworkOutput o = NetworkOutput.Instance;
                NetworkInput i = NetworkInput.Instance;
                Clear();
                Read(Written(() =>
                {
                    // Sets every kind of press for player 2, along with a direction, a placement
                    // position and a current block, so every read below has a value to check.
                    o.ContinuePressed(2, true); o.NewCratePressed(2, true); o.AcceptMovePressed(2, true); o.SelectNeutralBlockPressed(2, true);
                    o.PlaceNeutralBlockPressed(2, true); o.CancelNeutralBlockPressed(2, true); o.SelectNextPressed(2, true); o.SelectPreviousPressed(2, true);
                    o.SetMoveDirection(2, new Vector2(-1, 0)); o.PlaceNeutralBlockPosition(2, new Vector2(3, 4)); o.SetCurrentBlock(2, 3);
                }));
                Assert.True(i.ContinuePressed(2) && i.NewCratePressed(2) && i.AcceptMovePressed(2) && i.SelectNeutralBlockPressed(2));
                Assert.True(i.PlaceNeutralBlockPressed(2) && i.CancelNeutralBlockPressed(2) && i.SelectNextPressed(2) && i.SelectPreviousPressed(2));
                Assert.Equal(new Vector2(-1, 0), i.GetMoveDirection(2));
                Assert.Equal(new Vector2(3, 4), i.PlaceNeutralBlockPosition(2));
                Assert.Equal(3, i.CurrentBlock(2));
                // Player 1 was never written, so its presses read as false.
                Assert.False(i.ContinuePressed(1));

                // the same values again, and a stick between directions, send nothing
                Assert.Empty(Written(() => { o.ContinuePressed(2, true); o.SetCurrentBlock(2, 3); o.PlaceNeutralBlockPosition(2, new Vector2(3, 4)); o.SetMoveDirection(2, new Vector2(0.7f, 0.7f)); }));
                // ClearPressOutputs must also reach the reader: every press goes false and the
                // direction goes back to zero.
                Read(Written(() => o.ClearPressOutputs(2)));
                Assert.False(i.ContinuePressed(2) || i.SelectPreviousPressed(2));
                Assert.Equal(Vector2.Zero, i.GetMoveDirection(2));
                Clear();
            });
        }

        [Fact]
        public void EventsReadBackInTheOrderWrittenEachTakenOnlyWhenItIsTheOldest()
        {
            game.Do(() =>
            {
                NetworkOutput o = NetworkOutput.Instance;
                NetworkInput i = NetworkInput.Instance;
                // Using three distinct points lets the from and to order of each move and push be
                // checked.
                Vector2 a = new Vector2(1, 1), b = new Vector2(1, 8), c = new Vector2(4, 8), from, to;
                Clear();
                Read(Written(() =>
                {
                    o.PlacedNewCrate(1); o.DoMove(1, a, b); o.DoPush(1, b, c); o.SelectedNeutralBlock(1); o.DoPlaceNeutralBlock(1, c);
                    o.CancelPlaceNeutralBlock(1); o.AIDecrementAction(1); o.TimedOut(1); o.IsReadyToPlay(1);
                }));
                Assert.True(i.HasUpdateWork(1));
                Assert.False(i.HasUpdateWork(0));
                // TimedOut was written eighth, so it is not given out while seven older events are
                // still waiting to be taken.
                Assert.False(i.TimedOut(1)); // not yet the oldest
                Assert.True(i.PlacedNewCrate(1));
                Assert.True(i.DidMove(1, out from, out to));
                Assert.Equal((a, b), (from, to));
                Assert.True(i.DidPush(1, out from, out to));
                Assert.Equal((b, c), (from, to));
                Assert.True(i.SelectedNeutralBlock(1));
                Assert.True(i.DidPlaceNeutralBlock(1, out from));
                Assert.Equal(c, from);
                Assert.True(i.DidCancelNeutralBlock(1));
                Assert.True(i.AIDecrementAction(1));
                Assert.True(i.TimedOut(1));
                // Every event up to TimedOut has been taken, so the player has no update work
                // left, while the ready flag written after it is still waiting.
                Assert.False(i.HasUpdateWork(1));
                Assert.True(i.IsReadyToPlay(1));
                // Each event is taken only once, so a second read returns false.
                Assert.False(i.IsReadyToPlay(1)); // taken once
                Clear();
            });
        }

        [Fact]
        public void GameStateAndVerifyStateReadBackToWhatTheHostWrote()
        {
            GameLogic logic = game.Logic;
            // A fixed total time is used, so the host and the joiner read turn times against the
            // same clock.
            GameTime time = new GameTime(TimeSpan.FromSeconds(1000), TimeSpan.Zero);
            GameLogic.PlayerControllerPairing[] pairings =
            {
                new GameLogic.PlayerControllerPairing { playerIndex = 0 },
                new GameLogic.PlayerControllerPairing { playerIndex = 1, aiPlayer = true },
            };
            // Loads board "2p1" and starts a two-player game with 7 crates. It is called again
            // later to stand for the joiner's fresh game.
            void Begin()
            {
                GameBoard board = new GameBoard();
                board.LoadBoard("2p1", "default_rigs/day_rig", "default_rigs/day_environment", game.FrontEnd.Content);
                logic.PreviewBoard(board);
                logic.BeginGame(pairings, new GameLogic.GameSetup { totalNumberOfCrates = 7, cratesToGetHome = 5, roundTimeLimit = 45, aiAggressionLevel = 2 });
            }
            // Ends any running game first, and the finally block ends this one and closes the
            // session, so other tests start from the menu with no session open.
            game.EndGame();
            try
            {
                // a hosted game: Blue, the host's player, takes a crate out and puts an ice block below it
                game.Do(() =>
                {
                    if (Gamer.SignedInGamers.Count == 0) Guide.ShowSignIn(1, false);
                    NetworkHelper.Instance.CreateSession(NetworkSessionType.SystemLink, PlayerIndex.One, null, null, null);
                    BlockSlider.settings.playedMoreThanOnce = 1;
                    game.FrontEnd.ShowScreen("game");
                    Begin();
                });
                game.Until(() => logic.AccessGameState == GameLogic.GameState.WaitForNextPlayer, 60);
                game.Press(Keys.Space);
                game.Press(Keys.Space);
                game.Press(Keys.C);
                game.Press(Keys.Space);
                // Continues only once the ice block is on the board and Blue is back to waiting
                // for input.
                game.Until(() => logic.NeutralBlocks[0].OnBoard && logic.AccessGameState == GameLogic.GameState.WaitForInput, 60);

                game.Do(() =>
                {
                    Player blue = logic.Players[0];
                    // The 'W' packet type is read off before ReceiveVerifyGameState, which expects
                    // the reader to sit on the payload.
                    PacketReader w = Reader(Written(() => NetworkOutput.Instance.SendVerifyGameState(logic, time)));
                    Assert.Equal('W', w.ReadChar());
                    NetworkInput.Instance.ReceiveVerifyGameState(logic, w);
                    GameLogic.VerifyState v = logic.NetVerifyState;
                    Assert.True(v.received);
                    Assert.Equal((2, 0, logic.TurnNumber), (v.numberOfPlayers, v.playerNumber, v.turnNumber));
                    // Blue has one crate out and Red has none. The second ice block's age of -1
                    // shows it has not been placed.
                    Assert.Equal((1, 0), (v.playerVerify[0].numberOfCrates, v.playerVerify[1].numberOfCrates));
                    Assert.Equal((false, blue.PlayerBlocks[0].Position, blue.SelectedBlock), (v.playerVerify[0].crateVerify[0].atHome, v.playerVerify[0].crateVerify[0].position, v.playerVerify[0].selectedCrate));
                    Assert.Equal((logic.NeutralBlocks[0].Position, logic.NeutralBlocks[0].Age, -1), (v.neutralVerify[0].position, v.neutralVerify[0].age, v.neutralVerify[1].age));
                    // Resets received so that later verify checks do not see this test's packet.
                    v.received = false;

                    // a gamer joins in progress and takes over Red, the AI: the host writes it the game state
                    logic.PlayerJoinedGame("Joiner", 7, 0);
                    // The joining gamer makes the host record WaitForInput as the state to return
                    // to.
                    Assert.Equal(GameLogic.GameState.WaitForInput, logic.PreWaitForNetworkState);
                    byte[] state = Written(() => NetworkOutput.Instance.SendGameState(logic, time));
                    // These values are saved before Begin resets the logic, so they can be
                    // compared after the game state has been applied.
                    Vector2 crate = blue.PlayerBlocks[0].Position, ice = logic.NeutralBlocks[0].Position;
                    var expected = (logic.TurnNumber, blue.ActionsRemaining, logic.NeutralBlockToPlace, logic.PlaceNeutralBlockPosition);
                    double expiry = logic.TurnExpiryTime;
                    int age = logic.NeutralBlocks[0].Age;

                    // the joiner's fresh game takes it in
                    Begin();
                    PacketReader u = Reader(state);
                    Assert.Equal('U', u.ReadChar());
                    NetworkInput.Instance.ReceiveGameState(logic, u, time);
                    // The reader must end exactly at the end of the packet, with no bytes left
                    // over or read too far.
                    Assert.Equal(-1, u.PeekChar());
                    Assert.Equal(GameLogic.GameState.WaitForInput, logic.AccessGameState);
                    Assert.Equal(BlockSlider.PlayerColour.Blue, logic.PlayerNumber);
                    Assert.Equal(expected, (logic.TurnNumber, logic.Players[0].ActionsRemaining, logic.NeutralBlockToPlace, logic.PlaceNeutralBlockPosition));
                    Assert.Equal(expiry, logic.TurnExpiryTime, 0.001);
                    Assert.Equal(crate, logic.Players[0].PlayerBlocks.Single().Position);
                    // The crate must be the same object as the one placed on the board at its
                    // position, not a copy.
                    Assert.Same(logic.Players[0].PlayerBlocks[0], logic.Board.GetBlock(crate));
                    Assert.Empty(logic.Players[1].PlayerBlocks);
                    Assert.Equal((true, ice, age), (logic.NeutralBlocks[0].OnBoard, logic.NeutralBlocks[0].Position, logic.NeutralBlocks[0].Age));
                    Assert.False(logic.NeutralBlocks[1].OnBoard);
                    // Of 7 crates, one is on the board, so Blue has 6 left to start with and none
                    // at home.
                    Assert.Equal((6, 0), (logic.HudUpdateInfo.playerStartBlocksCount[0], logic.HudUpdateInfo.playerHomeBlocksCount[0]));
                });
            }
            finally
            {
                game.EndGame();
                game.Do(() => { NetworkHelper.Instance.CloseSession(); Clear(); game.FrontEnd.ShowScreen("mainmenu"); });
            }
        }
    }
}
