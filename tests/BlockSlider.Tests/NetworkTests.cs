/*
 * Drives the running game through a shared fixture as one end of a network session, while each
 * test opens or joins sessions of its own to play the other ends. Each test first calls
 * ToNetworkGame, which ends any game, closes the game's session and opens the Network Game menu.
 * Its finally block calls Leave, which also restores trial mode and the main menu, so the next
 * test in the "Game" collection starts from the same place. Messages for the game are built with
 * NetworkOutput inside Written, then sent in order by Send from a test session; Expect watches a
 * test session for a packet holding some text. game.Until runs frames until its condition holds,
 * bounded by its second argument, and test sessions only move traffic when Update is called inside
 * those loops.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BlockSlider.FrontEnd;
using BlockSlider.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;
using static BlockSlider.Tests.NetworkInputTests;
using Pairing = BlockSlider.GameLogic.PlayerControllerPairing;
using State = BlockSlider.GameLogic.GameState;

namespace BlockSlider.Tests
{
    /// <summary>The game at one end of a network session; the other end is a session of the test's own, through the Net replacement.</summary>
    [Collection("Game")]
    public class NetworkTests
    {
        /// <summary>
        /// Asset paths passed with every level name, in previews and in new levels alike, so the
        /// boards the game loads are the same whichever end sends the level.
        /// </summary>
        const string Rig = "default_rigs/day_rig", Environment = "default_rigs/day_environment";
        /// <summary>
        /// Shared across the "Game" collection, so the screen, session and trial mode left by one
        /// test carry into the next unless ToNetworkGame and Leave reset them.
        /// </summary>
        readonly GameFixture game;
        public NetworkTests(GameFixture game) { this.game = game; }

        GameLogic Logic { get { return game.Logic; } }
        /// <summary>
        /// Only Screen goes through game.Do itself; Logic and Lobby are read directly, and in this
        /// class they are only used inside game.Do or game.Until callbacks.
        /// </summary>
        string Screen { get { return game.Do(() => game.FrontEnd.CurrentScreen); } }
        LobbyScreen Lobby { get { return (LobbyScreen)game.FrontEnd.GetScreen("lobby"); } }
        /// <summary>
        /// Because the host and every joiner share this tag, lobby rows for real gamers all read
        /// Me, and tests count Me rows rather than naming players.
        /// </summary>
        static string Me { get { return Gamer.SignedInGamers[0].Gamertag; } } // the gamertag of every session in this process

        static GameLogic.GameSetup Setup() { return new GameLogic.GameSetup { totalNumberOfCrates = 7, cratesToGetHome = 5, roundTimeLimit = 45, aiAggressionLevel = 2 }; }

        /// <summary>
        /// A remote pairing gets controllerIndex -1 and a local one controller 0. For example,
        /// Pair(0, 0, false, false) is a human on controller 0 at this end, while Pair(2, hostId,
        /// true) is an AI slot run by the gamer hostId.
        /// </summary>
        static Pairing Pair(int index, byte id, bool ai, bool remote = true) { return new Pairing { playerIndex = index, netPlayerID = id, aiPlayer = ai, remotePlayer = remote, controllerIndex = remote ? -1 : 0 }; }

        /// <summary>Ends any game and session and shows the Network Game menu, reachable now that the game is not a trial.</summary>
        void ToNetworkGame()
        {
            // The game is ended first; then, in one game-thread call, the session is closed and
            // the settings and lobby are reset before the Network Game screen is shown.
            game.EndGame();
            game.Do(() =>
            {
                NetworkHelper.Instance.CloseSession();
                BlockSlider.settings.playedMoreThanOnce = 1;
                Lobby.AiPlayerCount = 0; // a lobby opens with the AI players it had last
                game.FrontEnd.ShowScreen("networkgame");
                // Trial mode is switched off here and switched back on by Leave.
                Guide.SimulateTrialMode = false;
            });
        }

        void Leave()
        {
            // Runs in every test's finally block, so a failed assertion still closes the game's
            // session and ends its game before the next test.
            ToNetworkGame();
            game.Do(() => { Guide.SimulateTrialMode = true; game.FrontEnd.ShowScreen("mainmenu"); });
        }

        /// <summary>The names in the lobby's Connected Players list, empty slots left out (game thread).</summary>
        string[] Rows()
        {
            // connectedPlayers is private to LobbyScreen and is read by reflection. If the field
            // is renamed, GetField returns null and this line throws a NullReferenceException
            // rather than failing to compile.
            Menu players = (Menu)typeof(LobbyScreen).GetField("connectedPlayers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Lobby);
            // Rows are matched by their text. "Empty Slot" rows are dropped, so a host with one
            // joiner gives two names whatever the lobby's slot count.
            return Enumerable.Range(0, players.Count).Select(i => players.GetMenuOption(i).Text).Where(t => t != "Empty Slot").ToArray();
        }

        static NetworkSession Join(NetworkSessionType type)
        {
            // EndFind blocks until the search started by BeginFind finishes. Single throws unless
            // exactly one session of that type is found, so a test must have only one such session
            // open when it joins.
            return NetworkSession.Join(NetworkSession.EndFind(NetworkSession.BeginFind(type, Gamer.SignedInGamers, null, null, null)).Single());
        }

        static void Send(NetworkSession from, byte[] packet)
        {
            // PacketWriter is a BinaryWriter, and Write(byte[]) writes the raw bytes with no
            // length prefix, so the receiver gets exactly the bytes passed in.
            PacketWriter w = new PacketWriter();
            w.Write(packet);
            // Sent from the session's first local gamer; InOrder keeps consecutive packets from
            // the same sender in the order sent.
            from.LocalGamers[0].SendData(w, SendDataOptions.InOrder);
        }

        /// <summary>Runs frames, updating the session, until a packet it receives holds the text.</summary>
        void Expect(NetworkSession at, string text)
        {
            // One reader is reused for each packet. The reader's whole base stream, cast to
            // MemoryStream, is searched instead of being read field by field, so the match does
            // not depend on where the text sits in the packet.
            PacketReader r = new PacketReader();
            game.Until(() =>
            {
                bool found = false;
                // The session only receives when updated, so Update runs on every frame. Every
                // waiting packet is drained, and found is ORed, so a match in an early packet is
                // kept even when later packets in the same frame do not match.
                at.Update();
                while (at.LocalGamers[0].IsDataAvailable)
                {
                    at.LocalGamers[0].ReceiveData(r, out NetworkGamer sender);
                    found |= Encoding.Latin1.GetString(((MemoryStream)r.BaseStream).ToArray()).Contains(text);
                }
                return found;
            }, 60);
        }

        /// <summary>
        /// Here the game hosts and the test's session is the joiner; the game's own row and the
        /// joiner's row both read Me.
        /// </summary>
        [Fact]
        public void HostListsEachPlayerOnceStartsTheGameForTheJoinerAndReturnsToChooseLevel()
        {
            ToNetworkGame();
            try
            {
                game.Pick("networkgame", "Host System Link Game");
                Assert.Equal("lobby", Screen);
                Assert.Equal(new[] { Me }, game.Do(Rows));
                using (NetworkSession client = Join(NetworkSessionType.SystemLink))
                {
                    // The client must be updated for its join to reach the game; two rows means
                    // the host and the joiner.
                    game.Until(() => { client.Update(); return Rows().Length == 2; }, 60);
                    // Set before the host moves on, so the later wait for AllGamersReady can
                    // succeed once the change reaches the game.
                    client.LocalGamers[0].IsReady = true;
                    game.Pick("lobby", "Add AI Player");
                    Assert.Equal(new[] { Me, Me, "AI Player 1" }, game.Do(Rows));
                    game.Pick("lobby", "Game Setup");
                    Assert.Equal("chooselevel", Screen);
                    game.Until(() => { client.Update(); return NetworkHelper.Instance.AllGamersReady(); }, 60);
                    game.Pick("chooselevel", "Play!");
                    Assert.Equal("game", Screen);
                    // After Play! the host stays in WaitForNetwork until the joiner answers. The
                    // joiner's answer names player index 1, its place in the lobby order.
                    Assert.Equal(State.WaitForNetwork, game.Do(() => Logic.AccessGameState));

                    // the joiner answers the start with its ready-to-play
                    game.Do(() => Send(client, Written(() => NetworkOutput.Instance.IsReadyToPlay(1))));
                    game.Until(() => { client.Update(); return Logic.AccessGameState == State.WaitForNextPlayer; }, 60);
                    // The client's session has moved from Lobby to Playing, so the game also
                    // started the session for the joiner.
                    Assert.Equal(NetworkSessionState.Playing, client.SessionState);
                    game.Do(() =>
                    {
                        Player[] p = Logic.Players;
                        // Three players in lobby order: the host's own human at 0, the joiner at 1
                        // with the client's gamer id, and the added AI at 2 as a local AI.
                        Assert.Equal(3, p.Length);
                        Assert.False(p[0].RemotePlayer || p[0].LocalAIPlayer);
                        Assert.True(p[1].RemotePlayer && !p[1].RemoteAIPlayer && p[1].NetworkID == client.LocalGamers[0].Id);
                        Assert.True(p[2].LocalAIPlayer);
                    });

                    // once the game is won, Continue takes the host back to Choose Level, where the joiner must ready up again
                    game.Do(() => Logic.AccessGameState = State.GameOver);
                    game.Press(Keys.Space);
                    Assert.Equal("chooselevel", Screen);
                    game.Until(() => { client.Update(); return client.SessionState == NetworkSessionState.Lobby; }, 60);
                    Assert.False(client.LocalGamers[0].IsReady);
                    Assert.False(game.Do(() => NetworkHelper.Instance.AllGamersReady()));
                }
            }
            finally { Leave(); }
        }

        /// <summary>
        /// Here the game is the joiner, searching for a PlayerMatch session that the test creates,
        /// with up to four gamers and no private slots.
        /// </summary>
        [Fact]
        public void JoinFindsTheLiveGameGetsTheLobbyFromTheHostAndPlaysItsOwnTurn()
        {
            ToNetworkGame();
            try
            {
                using (NetworkSession host = game.Do(() => NetworkSession.Create(NetworkSessionType.PlayerMatch, Gamer.SignedInGamers, 4, 0, null)))
                {
                    game.Pick("networkgame", "Join LIVE Game");
                    Assert.Equal("choose_lobby", Screen);
                    game.Until(() => game.MenuOf("choose_lobby", "Choose a Game").Count == 2, 60); // the heading and the host's game
                    game.Press(Keys.Enter);
                    Assert.Equal("lobby", Screen);
                    Assert.Equal(new[] { Me, Me }, game.Do(Rows));

                    // the host steps out of the lobby: the joiner waits for it, then is asked to ready up again
                    MenuOption ready = game.Do(() => (MenuOption)GameFixture.Field(Lobby, "readyOption"));
                    host.StartGame();
                    // StartGame on the test's session takes the host out of the lobby; the game
                    // sees this only as the host session's state changes through Update.
                    game.Until(() => { host.Update(); return ready.Text == "Waiting for host to return to lobby..."; }, 60);
                    Assert.False(game.Do(() => ready.Enabled));
                    host.EndGame();
                    game.Until(() => { host.Update(); return ready.Text == "Not Ready - Press A"; }, 60);

                    // the host adds an AI player and previews a level
                    game.Do(() => Send(host, Written(() =>
                    {
                        NetworkOutput.Instance.SetAIPlayerCountInLobby(1);
                        NetworkOutput.Instance.SendPreviewLevel("3p1", "The Pearly Crates", Rig, Environment);
                    })));
                    game.Until(() => { host.Update(); return Logic.Board.LevelName == "3p1"; }, 60);
                    Assert.Equal(new[] { Me, Me, "AI Player 1" }, game.Do(Rows));
                    // Enter toggles the game's own ready state; the host readies too, and
                    // IsEveryoneReady waits until both flags are seen on the host's session.
                    game.Press(Keys.Enter); // Not Ready - Press A
                    host.LocalGamers[0].IsReady = true;
                    game.Until(() => { host.Update(); return host.IsEveryoneReady; }, 60);

                    // the host starts: pairings, level and its own ready-to-play
                    byte me = game.Do(() => NetworkHelper.Instance.GetLocalPlayerID()), hostId = host.LocalGamers[0].Id;
                    // Blue is the host's human, Red (index 1) is the game, and index 2 is an AI
                    // carrying the host's id, so the host runs it.
                    Pairing[] pairings = { Pair(0, hostId, false), Pair(1, me, false), Pair(2, hostId, true) };
                    game.Do(() => Send(host, Written(() =>
                    {
                        NetworkOutput.Instance.SendPlayerControllerPairings(pairings);
                        NetworkOutput.Instance.SendNewLevel("3p1", Rig, Environment, Setup(), true);
                        NetworkOutput.Instance.IsReadyToPlay(0);
                    })));
                    // The start messages are sent before StartGame. The game reaches
                    // WaitForNextPlayer only after it also has the host's ready-to-play for player
                    // 0.
                    host.StartGame();
                    game.Until(() => { host.Update(); return Logic.AccessGameState == State.WaitForNextPlayer; }, 60);
                    Assert.Equal("game", Screen);
                    Expect(host, "1o"); // the joiner's ready-to-play

                    // Blue, the host's, times out; Red's turn waits for the host's verify state
                    game.Do(() => Send(host, Written(() => NetworkOutput.Instance.TimedOut(0))));
                    game.Until(() => { host.Update(); return Logic.PlayerNumber == BlockSlider.PlayerColour.Red; }, 60);
                    game.Press(Keys.Space);
                    Assert.Equal(State.WaitForNextPlayer, game.Do(() => Logic.AccessGameState));
                    // The verify state is built from the game's own Logic inside game.Do, so what
                    // the host sends reflects the state the game holds.
                    game.Do(() => Send(host, Written(() => NetworkOutput.Instance.SendVerifyGameState(Logic, null))));
                    game.Until(() => { host.Update(); return Logic.NetVerifyState.verified; }, 60);
                    game.Press(Keys.Space); // begin the turn
                    game.Press(Keys.Space); // a new crate
                    // The crate appears on Players[1], the game's own player; the host's session
                    // must then receive the crate message.
                    game.Until(() => Logic.Players[1].PlayerBlocks.Count == 1, 60);
                    Expect(host, "1c");
                }
            }
            finally { Leave(); }
        }

        [Fact]
        public void HostLeavingMidGameHandsTheSessionToTheGameWhichPlaysTheHostsColourAndTakesAJoiner()
        {
            ToNetworkGame();
            try
            {
                using (NetworkSession host = game.Do(() => NetworkSession.Create(NetworkSessionType.SystemLink, Gamer.SignedInGamers, 4, 0, null)))
                {
                    host.AllowHostMigration = host.AllowJoinInProgress = true; // as the game's own CreateSession sets them
                    game.Pick("networkgame", "Join System Link Game");
                    game.Until(() => game.MenuOf("choose_lobby", "Choose a Game").Count == 2, 60);
                    game.Press(Keys.Enter);
                    Assert.Equal("lobby", Screen);
                    // A second test session joins the same host, so three gamers are present when
                    // the host leaves.
                    using (NetworkSession other = Join(NetworkSessionType.SystemLink))
                    {
                        // the host starts a game of three: itself, the game and the other joiner
                        byte me = game.Do(() => NetworkHelper.Instance.GetLocalPlayerID()), hostId = host.LocalGamers[0].Id;
                        Pairing[] pairings = { Pair(0, hostId, false), Pair(1, me, false), Pair(2, other.LocalGamers[0].Id, false) };
                        game.Do(() =>
                        {
                            Send(host, Written(() =>
                            {
                                NetworkOutput.Instance.SendPlayerControllerPairings(pairings);
                                NetworkOutput.Instance.SendNewLevel("3p1", Rig, Environment, Setup(), true);
                                NetworkOutput.Instance.IsReadyToPlay(0);
                            }));
                            // The other joiner answers for player 2, so once the host starts, all
                            // three players have readied.
                            Send(other, Written(() => NetworkOutput.Instance.IsReadyToPlay(2)));
                        });
                        host.StartGame();
                        game.Until(() => { host.Update(); other.Update(); return Logic.AccessGameState == State.WaitForNextPlayer; }, 60);

                        // Handlers are attached before the host is disposed, so events raised
                        // during later other.Update calls are recorded.
                        HostChangedEventArgs changed = null;
                        NetworkGamer left = null;
                        other.HostChanged += (s, e) => changed = e;
                        other.GamerLeft += (s, e) => left = e.Gamer;
                        host.Dispose(); // the host quits on its own turn
                        // Waits both for the remaining test session to see the host change and for
                        // the game to report itself as host.
                        game.Until(() => { other.Update(); return changed != null && NetworkHelper.Instance.IsHost(); }, 120);
                        // One check covers the old host, the new host (the game's id) and the
                        // gamer who left (the old host).
                        Assert.Equal(new[] { hostId, me, hostId }, new[] { changed.OldHost.Id, changed.NewHost.Id, left.Id });
                        Assert.False(other.IsHost);
                        // The departed host's Blue slot becomes a local AI on the game, carrying
                        // the game's own id.
                        game.Do(() => Assert.True(Logic.Players[0].LocalAIPlayer && Logic.Players[0].NetworkID == me));

                        // the game plays Blue's turn for the host that left, and Red, its own, comes round
                        game.Until(() => { other.Update(); return Logic.PlayerNumber == BlockSlider.PlayerColour.Red; }, 3000);

                        // a search finds the session under the game, and a joiner takes Blue from the AI
                        using (NetworkSession third = Join(NetworkSessionType.SystemLink))
                        {
                            Assert.Equal(me, third.Host.Id);
                            // Players[0] becomes a remote player once the new joiner is taken in,
                            // and its NetworkID is then the third session's gamer id.
                            game.Until(() => { other.Update(); third.Update(); return Logic.Players[0].RemotePlayer; }, 120);
                            game.Do(() => Assert.Equal(third.LocalGamers[0].Id, Logic.Players[0].NetworkID));
                        }
                    }
                }
            }
            finally { Leave(); }
        }

        /// <summary>
        /// Two players only, and the host never sends its ready-to-play, so the game stays in
        /// WaitForNetwork until the host leaves.
        /// </summary>
        [Fact]
        public void HostLeavingBeforeTheFirstTurnHandsTheGameTheSessionAndTheHostsColour()
        {
            ToNetworkGame();
            try
            {
                using (NetworkSession host = game.Do(() => NetworkSession.Create(NetworkSessionType.SystemLink, Gamer.SignedInGamers, 4, 0, null)))
                {
                    host.AllowHostMigration = host.AllowJoinInProgress = true;
                    game.Pick("networkgame", "Join System Link Game");
                    game.Until(() => game.MenuOf("choose_lobby", "Choose a Game").Count == 2, 60);
                    game.Press(Keys.Enter);
                    byte me = game.Do(() => NetworkHelper.Instance.GetLocalPlayerID()), hostId = host.LocalGamers[0].Id;
                    Pairing[] pairings = { Pair(0, hostId, false), Pair(1, me, false) };
                    game.Do(() => Send(host, Written(() =>
                    {
                        NetworkOutput.Instance.SendPlayerControllerPairings(pairings);
                        NetworkOutput.Instance.SendNewLevel("2p1", Rig, Environment, Setup(), true);
                    })));
                    host.StartGame();
                    game.Until(() => { host.Update(); return Logic.AccessGameState == State.WaitForNetwork; }, 60);
                    host.Dispose(); // before its ready-to-play: no turn has begun
                    // The host session is disposed and not updated again; only the game's frames
                    // run while it takes over the session and leaves WaitForNetwork.
                    game.Until(() => NetworkHelper.Instance.IsHost() && Logic.AccessGameState == State.WaitForNextPlayer, 120);
                    game.Do(() => Assert.True(Logic.Players[0].LocalAIPlayer && Logic.Players[0].NetworkID == me));
                }
            }
            finally { Leave(); }
        }

        /// <summary>
        /// Two AI players plus the host fill three rows; the first joiner makes four.
        /// </summary>
        [Fact]
        public void AnAIPlayerMakingRoomForAJoinerLeavesTheHighlightOnItsPlayer()
        {
            ToNetworkGame();
            try
            {
                game.Pick("networkgame", "Host System Link Game");
                game.Pick("lobby", "Add AI Player");
                game.Pick("lobby", "Add AI Player");
                using (NetworkSession a = Join(NetworkSessionType.SystemLink))
                {
                    game.Until(() => { a.Update(); return Rows().Length == 4; }, 60);
                    // Highlights the Remove AI Player option so that the two Down presses move
                    // into the player list from a known place.
                    game.Do(() => { Menu m = game.MenuOf("lobby", "Remove AI Player"); m.HighlightOption(m.GetMenuOptionIndex("Remove AI Player")); });
                    game.Press(Keys.Down); // to the host's row
                    game.Press(Keys.Down); // past the AI players to the joiner's
                    // The menu object is captured before the second joiner arrives, so its
                    // selection is read after the rows are rebuilt.
                    Menu players = game.Do(() => (Menu)GameFixture.Field(Lobby, "connectedPlayers"));
                    using (NetworkSession b = Join(NetworkSessionType.SystemLink))
                    {
                        // Three Me rows mean the host and both joiners, with one AI removed to
                        // make room for the second joiner.
                        game.Until(() => { a.Update(); b.Update(); return Rows().Count(r => r == Me) == 3; }, 60);
                        // Row tags hold gamer ids, so the selection is checked to still be on the
                        // first joiner's row, not just at the same row index.
                        Assert.Equal(a.LocalGamers[0].Id, game.Do(() => players.GetMenuOptionTag(players.SelectedIndex)));
                    }
                }
            }
            finally { Leave(); }
        }

        [Fact]
        public void SearchThatFindsNoGameSaysSo()
        {
            ToNetworkGame();
            try
            {
                // A search needs a signed-in gamer; one is signed in only when nobody is.
                game.Do(() => { if (Gamer.SignedInGamers.Count == 0) Guide.ShowSignIn(1, false); });
                game.Pick("networkgame", "Join System Link Game");
                // status is a private field of ChooseLobbyScreen, read by reflection, and polled
                // until the search reports its result.
                Label status = game.Do(() => (Label)typeof(ChooseLobbyScreen).GetField("status", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game.FrontEnd.GetScreen("choose_lobby")));
                game.Until(() => status.Text == "No games found.", 120);
                Assert.Equal("choose_lobby", Screen);
            }
            finally { Leave(); }
        }

        [Fact]
        public void LobbyHoldsFourPlayersWithAIAsGamersJoinAndAreKicked()
        {
            ToNetworkGame();
            try
            {
                game.Pick("networkgame", "Host System Link Game");
                for (int i = 0; i < 4; i++)
                {
                    // Four adds are attempted, but the lobby ends with three AI players beside the
                    // host, its four slots full.
                    game.Pick("lobby", "Add AI Player");
                }
                Assert.Equal(new[] { Me, "AI Player 1", "AI Player 2", "AI Player 3" }, game.Do(Rows));
                using (NetworkSession client = Join(NetworkSessionType.SystemLink))
                {
                    NetworkSessionEndReason? ended = null;
                    client.SessionEnded += (s, e) => ended = e.EndReason;
                    // After the join there are two Me rows; the lobby stays at four rows and the
                    // AI count drops to two.
                    game.Until(() => { client.Update(); return Rows().Count(r => r == Me) == 2; }, 60);
                    Assert.Equal(4, game.Do(Rows).Length);
                    Assert.Equal(2, game.Do(() => Lobby.AiPlayerCount));
                    // Once the lobby has adjusted, the joiner must receive a packet holding this
                    // text within the frame bound.
                    Expect(client, "m\u0002");

                    // Calls KickPlayer directly with the joiner's gamer id, instead of pressing
                    // the key on its row.
                    game.Do(() => NetworkHelper.Instance.KickPlayer(client.LocalGamers[0].Id)); // X or Delete on the joiner's row
                    // Both the client's SessionEnded event and the game's lobby dropping to three
                    // rows must be seen.
                    game.Until(() => { client.Update(); return ended != null && Rows().Length == 3; }, 60);
                    Assert.Equal(NetworkSessionEndReason.RemovedByHost, ended);
                    game.Pick("lobby", "Remove AI Player");
                    // Sorted so the check does not depend on row order: one AI remains beside the
                    // host.
                    Assert.Equal(new[] { "AI Player 1", Me }, game.Do(Rows).OrderBy(r => r));
                }
            }
            finally { Leave(); }
        }

        [Fact]
        public void ClientPairingsMakeItsOwnSlotLocalAndGiveAnUnlistedGamerAHostAISlot()
        {
            ToNetworkGame();
            try
            {
                using (NetworkSession host = game.Do(() => NetworkSession.Create(NetworkSessionType.SystemLink, Gamer.SignedInGamers, 4, 0, null)))
                using (NetworkSession other = Join(NetworkSessionType.SystemLink))
                {
                    AvailableNetworkSession found = NetworkSession.EndFind(NetworkSession.BeginFind(NetworkSessionType.SystemLink, Gamer.SignedInGamers, null, null, null)).Single();
                    // OnSessionSelected is called directly with a menu option tagged with the
                    // found session, instead of waiting for the search menu to list it.
                    game.Do(() => ((ChooseLobbyScreen)game.FrontEnd.GetScreen("choose_lobby")).OnSessionSelected(new MenuOption(0, true, "", Vector2.Zero) { Tag = found }));
                    Assert.Equal("lobby", Screen);

                    // 1 is the game; 3 is a gamer no longer in the session; the other joiner is in no pairing
                    byte me = game.Do(() => NetworkHelper.Instance.GetLocalPlayerID()), hostId = host.LocalGamers[0].Id;
                    // The pairings name player 3 with gamer id 9, which is not in the session, and
                    // give the other joiner no pairing at all.
                    Pairing[] pairings = { Pair(0, hostId, false), Pair(1, me, false), Pair(2, hostId, true), Pair(3, 9, false) };
                    game.Do(() => Send(host, Written(() =>
                    {
                        NetworkOutput.Instance.SendPlayerControllerPairings(pairings);
                        NetworkOutput.Instance.SendNewLevel("4p1", Rig, Environment, Setup(), false);
                    })));
                    // Any state other than PreGame means the pairings and level have been applied.
                    game.Until(() => { host.Update(); other.Update(); return Logic.AccessGameState != State.PreGame; }, 60);
                    game.Do(() =>
                    {
                        Player[] p = Logic.Players;
                        // The host's human slot stays remote under the host's id.
                        Assert.True(p[0].RemotePlayer && !p[0].RemoteAIPlayer && p[0].NetworkID == hostId);
                        Assert.True(!p[1].RemotePlayer && !p[1].LocalAIPlayer && p[1].NetworkID == me);
                        // The game's own slot was sent with controllerIndex -1, since Pair made it
                        // remote, but the game stores controller 0 for it.
                        Assert.Equal(0, Logic.PlayerControllerPairings[1].controllerIndex);
                        // The AI slot named for the host is handed to the joiner who had no
                        // pairing, as a remote human.
                        Assert.True(p[2].RemotePlayer && !p[2].RemoteAIPlayer && p[2].NetworkID == other.LocalGamers[0].Id);
                        // Slot 3, whose gamer id 9 is not in the session, becomes a remote AI run
                        // by the host.
                        Assert.True(p[3].RemoteAIPlayer && p[3].NetworkID == hostId);
                    });
                }
            }
            finally { Leave(); }
        }

        [Fact]
        public void RemotePlayersTurnFollowsItsInputsFromNetworkInput()
        {
            ToNetworkGame();
            try
            {
                game.Do(() =>
                {
                    // The game hosts a session of its own; the output buffer is cleared so earlier
                    // writes are not mixed into what follows.
                    NetworkHelper.Instance.CreateSession(NetworkSessionType.SystemLink, PlayerIndex.One, null, null, null);
                    NetworkOutput.Instance.Clear();
                    GameBoard board = new GameBoard();
                    board.LoadBoard("2p1", Rig, Environment, game.FrontEnd.Content);
                    Logic.PreviewBoard(board);
                    game.FrontEnd.ShowScreen("game");
                    // Blue is a local human on controller 0 with id 0; Red, id 1, is remote, so
                    // Red's turn is driven only by the inputs read here.
                    Logic.BeginGame(new[] { Pair(0, 0, false, false), Pair(1, 1, false) }, Setup());
                    // The bytes are handed to Read rather than sent over a session; they stand for
                    // Red's ready-to-play.
                    Read(Written(() => NetworkOutput.Instance.IsReadyToPlay(1)));
                });
                game.Until(() => Logic.AccessGameState == State.WaitForNextPlayer, 60);
                game.Do(() => Logic.SkipTurn()); // Blue, the host's own, skips
                game.Until(() => Logic.PlayerNumber == BlockSlider.PlayerColour.Red, 60);
                // Read before the inputs arrive, so the later check compares the cost of the
                // inputs against this starting count.
                int actions = game.Do(() => Logic.Players[1].ActionsRemaining);
                game.Do(() => Read(Written(() =>
                {
                    NetworkOutput o = NetworkOutput.Instance;
                    o.ContinuePressed(1, true);
                    o.PlacedNewCrate(1);
                    o.SetCurrentBlock(1, 1);
                    // The move is from (9,9) to (9,2); the wait then holds until the crate rests
                    // at (9,2) and the player has stopped moving.
                    o.DoMove(1, new Vector2(9, 9), new Vector2(9, 2));
                })));
                game.Until(() => Logic.Players[1].PlayerBlocks.Count == 1 && Logic.Players[1].PlayerBlocks[0].Position == new Vector2(9, 2) && !Logic.Players[1].IsMoving(), 120);
                game.Do(() =>
                {
                    Assert.Equal(1, Logic.Players[1].SelectedBlock);
                    // The four inputs together are expected to cost Red exactly two actions.
                    Assert.Equal(actions - 2, Logic.Players[1].ActionsRemaining);
                });
            }
            finally { Leave(); }
        }
    }
}
