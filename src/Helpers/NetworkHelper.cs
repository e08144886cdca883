/*
 * Runs the game's networking over an XNA NetworkSession. It creates sessions, finds them, joins
 * them directly or through an invite, and tears them down. It also keeps the table that pairs
 * players with controllers and moves packets each frame. Update is the per-frame driver: it
 * performs a deferred close, flushes the queued packet writers through SendData, pumps the
 * session, delivers search results, and passes each received packet to HandleIncomingData, which
 * dispatches on a leading command character. Output code writes into whichever writer the
 * PacketWriter property selects, and callers pick the target by setting sendToIndividualIndex,
 * sendToAck or forwardSendPlayerIndex around NetworkOutput calls, then resetting it. Session
 * events go to the lobby callbacks or the in-game callbacks depending on the session state, and
 * Initialize must supply content and logic before sign-in events or level packets arrive.
 */
using System;
using System.Collections.Generic;
using BlockSlider.FrontEnd;
using BlockSlider.HUD;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using SynapseGaming.LightingSystem.Core;
using SynapseGaming.LightingSystem.Interfaces;

namespace BlockSlider.Helpers
{
    /// <summary>
    /// Helper class that leverages the XNA Guide as well as Networking.
    /// </summary>
    class NetworkHelper
    {
        #region Variables

        /// <summary>
        /// Indexed by the numeric value of Direction, so index 0 (None) is the zero vector and
        /// North, East, South and West map to (0,1), (1,0), (0,-1) and (-1,0). For example,
        /// (int)Direction.East is 2, which gives (1,0).
        /// </summary>
        public static Vector2[] directionVectors = new Vector2[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 0), new Vector2(0, -1), new Vector2(-1, 0) };

        /// <summary>
        /// Returns the object stored by the most recent constructor call, or null if none has been
        /// constructed yet.
        /// </summary>
        public static NetworkHelper Instance
        {
            get { return NetworkHelper.instance; }
        }
        static NetworkHelper instance = null;

        /// <summary>
        /// The broadcast writer: SendData sends it to every gamer in the session whenever it holds
        /// any bytes. These writers are static, so every instance shares them.
        /// </summary>
        public static readonly PacketWriter packetWriter = new PacketWriter();
        /// <summary>
        /// Holds catch-up data for a single joining gamer, ackGamer. It is filled only while
        /// sendToAck is true inside AcknowledgedPlayerReadyToPlay.
        /// </summary>
        public static readonly PacketWriter ackPacketWriter = new PacketWriter();

        /// <summary>
        /// Indexed by player slot 0 to 3. Each entry is sent only to individualGamer at the same
        /// index, and Update fills it when sending level and state data to a newly joined gamer.
        /// </summary>
        public static readonly PacketWriter[] individualPacketWriter = new PacketWriter[4];
        /// <summary>
        /// Indexed by the player slot of a joiner still waiting to become ready. Each entry is sent
        /// only to forwardSendGamer at the same index, and ForwardInputsFromPlayerToAllJoining
        /// fills it.
        /// </summary>
        public static readonly PacketWriter[] forwardPacketWriter = new PacketWriter[4];

        /// <summary>
        /// One reader is reused for every received packet. ReadData overwrites its contents, and
        /// HandleIncomingData consumes them before the next ReadData call.
        /// </summary>
        public static readonly PacketReader packetReader = new PacketReader();
        public static void Print(string s)
        {
        }
        public static void Print(string s, params object[] args)
        {
        }
        /// <summary>
        /// Routing flags read by the PacketWriter property; an index of -1 or a false flag means
        /// that route is not in use. The gamer fields below are the recipients for the writers at
        /// the matching index.
        /// </summary>
        bool sendToAck = false;
        int forwardSendPlayerIndex = -1;
        NetworkGamer ackGamer;
        int sendToIndividualIndex = -1;
        NetworkGamer[] individualGamer = new NetworkGamer[4];
        NetworkGamer[] forwardSendGamer = new NetworkGamer[4];
        GamerServicesComponent gamerServicesComponent;
        /// <summary>
        /// The getter reads netSession directly, so it requires an open session. The setter does
        /// nothing without a valid session, and otherwise also stores the value in the
        /// MaxGamerCount session property.
        /// </summary>
        public int MaxGamers
        {
            get
            {
                return netSession.MaxGamers;
            }
            set
            {
                if (ValidSession())
                {
                    netSession.MaxGamers = value;
                    // Copying the count into the session properties publishes the limit with the
                    // session alongside SessionState.
                    netSession.SessionProperties[(int)SessionProperty.MaxGamerCount] = value;
                }
            }
        }

        /// <summary>
        /// These values serve as integer indices into NetworkSessionProperties: SessionState is
        /// slot 0 and MaxGamerCount is slot 1.
        /// </summary>
        public enum SessionProperty
        {
            SessionState,
            MaxGamerCount,
        }

        public enum Direction
        {
            None = 0,
            North = 1,
            East = 2,
            South = 3,
            West = 4,
        }

        public PacketWriter PacketWriter
        {
            // Chooses the writer by a fixed priority: individual target, then acknowledgement,
            // then forward target, then broadcast. For example, when sendToIndividualIndex is 2 it
            // returns individualPacketWriter[2], even if sendToAck is also true. NetworkOutput
            // writes are therefore routed purely by which flags are set at the time of the call.
            get
            {
                if (sendToIndividualIndex != -1)
                {
                    return individualPacketWriter[sendToIndividualIndex];
                }
                else if (sendToAck)
                {
                    return ackPacketWriter;
                }
                else if (forwardSendPlayerIndex != -1)
                {
                    return forwardPacketWriter[forwardSendPlayerIndex];
                }
                else return packetWriter;
            }
        }

        bool bombed = false;
        public bool Bombed { get { return bombed; } set { bombed = value; } }

        /// <summary>
        /// The controller of the non-guest gamer who hosted, joined or accepted an invite. It
        /// becomes the host's pairing controllerIndex and is compared against signed-out gamers.
        /// </summary>
        PlayerIndex localPlayer;
        public PlayerIndex LocalPlayer { get { return localPlayer; } }
        /// <summary>
        /// Holds pending BeginGetProfile results, indexed by player slot.
        /// netSession_FoundGamerProfile finds its slot by comparing references, and CloseSession
        /// ends any requests still outstanding.
        /// </summary>
        IAsyncResult[] asyncProfileFind = new IAsyncResult[4];

        NetworkSession netSession;
        /// <summary>
        /// While CloseSession is tearing down, this makes ValidSession return false, so any handler
        /// or query reached during teardown treats the session as already gone.
        /// </summary>
        bool closing = false;

        /// <summary>
        /// True only while netSession.Update is running, which is when session events are raised.
        /// During that time CloseSession just sets closeSessionASAP, and the close happens at the
        /// start of the next Update.
        /// </summary>
        bool sessionUpdating = false;
        bool closeSessionASAP = false;
        IAsyncResult asyncSessionFind = null;

        /// <summary>
        /// Holds the callback that receives search results. It is invoked from Update once
        /// finishedFindSessions is set, rather than inside the asynchronous find callback itself.
        /// </summary>
        OnSessionsCollected onSessionsCollected;
        NetworkSessionType searchForType;
        public NetworkSessionType SearchForType { get { return searchForType; } }
        /// <summary>
        /// Caps both the session size passed to NetworkSession.Create and the number of humans plus
        /// AI players in InitPlayerControllerPairings.
        /// </summary>
        int maxPlayers = 4;

        OnPlayerJoinedLobby onPlayerJoinedLobby;
        OnPlayerLeftLobby onPlayerLeftLobby;
        OnStartNetworkGame onStartNetworkGame;
        OnPlayerLeftGame onPlayerLeftGame;
        OnPlayerJoinedGame onPlayerJoinedGame;
        OnSessionEnded onSessionEndedInLobby;
        OnHostChangedInLobby onHostChangedInLobby;
        OnHostChangedInGame onHostChangedInGame;
        OnGameEnded onGameEnded;
        OnSetAIPlayerCountInLobby setAIPlayerCountInLobby;
        OnReceivedLevelPreview onReceivedLevelPreview;

        public OnPlayerJoinedLobby SetOnPlayerJoinedLobby { set { onPlayerJoinedLobby = value; } }
        public OnPlayerLeftLobby SetOnPlayerLeftLobby { set { onPlayerLeftLobby = value; } }

        public void SetPlayerLeftGameCallback(OnPlayerLeftGame fn)
        {
            onPlayerLeftGame = fn;
        }

        public void SetPlayerJoinedGameCallback(OnPlayerJoinedGame fn)
        {
            onPlayerJoinedGame = fn;
        }

        public void SetOnHostChangedInGame(OnHostChangedInGame fn)
        {
            onHostChangedInGame = fn;
        }

        public void SetOnGameEnded(OnGameEnded fn)
        {
            onGameEnded = fn;
        }

        /// <summary>
        /// True between BeginFind and the end of the search. netSession_SessionFound ignores
        /// results unless it is set.
        /// </summary>
        bool inFindLobby = false;
        bool finishedFindSessions = false;
        /// <summary>
        /// netSession_SessionFound keeps at most this many sessions that still have open slots.
        /// </summary>
        int maxLobbies = 10;
        List<AvailableNetworkSession> goodSessions = new List<AvailableNetworkSession>();

        public bool WaitingForGameState { get { return waitingForGameState; } }
        /// <summary>
        /// A queue of gamers who joined while a game was playing. netSession_GamerJoined appends
        /// the player slot and gamer, and the next Update requests their profiles, sends host
        /// catch-up data, and then empties the queue.
        /// </summary>
        int[] newPlayerIndex = new int[4];
        NetworkGamer[] newGamers = new NetworkGamer[4];
        int newPlayerCount = 0;
        /// <summary>
        /// Host-side list of player slots that have been sent catch-up data but have not yet
        /// reported ready. IsReadyToPlay is true only when this list is empty.
        /// </summary>
        List<int> waitingForNewPlayerReadyToPlayIndices = new List<int>(4);
        /// <summary>
        /// The current player-controller table. The host builds it in InitPlayerControllerPairings,
        /// and other machines replace it whenever a 'P' command arrives.
        /// </summary>
        GameLogic.PlayerControllerPairing[] pairings;

        ContentManager content;
        GameLogic logic;
        /// <summary>
        /// The host keeps these so Update can send the same level to gamers who join mid-game.
        /// Clients overwrite them from 'L' and 'Y' commands.
        /// </summary>
        string levelName, levelRig, levelEnvironment;
        /// <summary>
        /// The time from the most recent Update. It is passed to onGameEnded and to game-state
        /// sends and reads.
        /// </summary>
        GameTime gameTime;

        /// <summary>
        /// Set when this machine joins a session that is already playing, and cleared when a 'U'
        /// game-state command arrives. While it is set, 'X' restart commands are ignored.
        /// </summary>
        bool waitingForGameState = false;

        /// <summary>
        /// IsHost also requires this flag. It becomes true on CreateSession or when HostChanged
        /// finds that this machine is the new host, and CloseSession resets it to false. A machine
        /// that joined therefore never reports itself as host until a host change makes it one.
        /// </summary>
        bool hostMigrationComplete = false;
        #endregion Variables

        #region Initialization
        public NetworkHelper(Game game)
        {
            // Registers this object as the shared instance. It also adds the
            // GamerServicesComponent to the game so that gamer services, sign-in and the Guide
            // used below are pumped with the game loop.
            NetworkHelper.instance = this;
            gamerServicesComponent = new GamerServicesComponent(game);
            game.Components.Add(gamerServicesComponent);
            for (int i = 0; i < 4; i++)
            {
                forwardPacketWriter[i] = new PacketWriter();
                individualPacketWriter[i] = new PacketWriter();
            }

            // Neither object is stored here; later code reaches them through NetworkInput.Instance
            // and NetworkOutput.Instance.
            new NetworkInput();
            new NetworkOutput();
            // These are static events, so sign-in changes reach this object even when no session
            // exists. Both handlers read logic, which Initialize supplies.
            SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
            SignedInGamer.SignedOut += new EventHandler<SignedOutEventArgs>(SignedInGamer_SignedOut);
        }

        public void Initialize(ContentManager content, GameLogic logic)
        {
            // Must be called before any sign-in change or 'L' and 'Y' packets arrive, because
            // those paths use content and logic.
            this.content = content;
            this.logic = logic;
        }
        #endregion Initialization

        #region NetworkSession Functions


        /// <summary>
        /// Creates a network session.
        /// </summary>
        /// <param name="networkType"></param>
        /// <returns>true if no errors</returns>
        public bool CreateSession(NetworkSessionType networkType, PlayerIndex hostingPlayer, OnPlayerJoinedLobby onPlayerJoinedLobby, OnPlayerLeftLobby onPlayerLeftLobby, OnSessionEnded onSessionEndedInLobby)
        {
            // Looks for a non-guest gamer signed in on the hosting controller. If only a guest is
            // on that controller, the list stays empty and hosting fails with the notification
            // below.
            List<SignedInGamer> hostingPlayers = new List<SignedInGamer>(1);

            for (int i = 0; i < SignedInGamer.SignedInGamers.Count; i++)
            {
                if (SignedInGamer.SignedInGamers[i].PlayerIndex == hostingPlayer &&
                    !SignedInGamer.SignedInGamers[i].IsGuest)
                {
                    localPlayer = hostingPlayer;
                    hostingPlayers.Add(SignedInGamer.SignedInGamers[i]);
                    break;
                }
            }

            if (hostingPlayers.Count < 1)
            {
                Notifications.Instance.AddNotification("You must be signed in to host a game", Color.White); return false;
            }

            // Removes in-game callbacks and the level preview callback left over from a previous
            // session, so no stale screen receives events from the new one.
            ClearGameCallbacks();

            onReceivedLevelPreview = null;

            searchForType = networkType;

            NetworkSessionProperties props = new NetworkSessionProperties();
            props[(int)SessionProperty.SessionState] = 0;
            props[(int)SessionProperty.MaxGamerCount] = maxPlayers;
            // Resets any deferred close, and marks host migration complete up front because the
            // creator is host from the start.
            closeSessionASAP = false;
            hostMigrationComplete = true;
            try
            {
                // The arguments are the hosting gamer, a gamer cap of maxPlayers, zero private
                // slots, and the initial properties. A privilege failure notifies the player; any
                // other exception returns false without touching netSession.
                netSession = NetworkSession.Create(networkType, hostingPlayers, maxPlayers, 0, props);
            }
            catch (GamerPrivilegeException)
            {
                Notifications.Instance.AddNotification("Insufficient privileges to host this type of game", Color.White); return false;
            }
            catch (Exception)
            {
                return false;
            }
            // Join-in-progress and host migration are what the Playing branches of
            // netSession_GamerJoined and netSession_HostChanged deal with.
            netSession.AllowHostMigration = true;
            netSession.AllowJoinInProgress = true;
            waitingForGameState = false;

            // The host is marked ready at once, and Update keeps it ready every frame while in the
            // lobby.
            netSession.LocalGamers[0].IsReady = true;

            // The lobby host-changed callback is cleared here and not restored by this method; it
            // stays null until SetLobbyCallbacks is called.
            this.onPlayerJoinedLobby = null;
            this.onPlayerLeftLobby = null;
            this.onSessionEndedInLobby = null;
            this.onHostChangedInLobby = null;

            // Attaches handlers to the current netSession object. It must run once for each new
            // session, after netSession has been assigned.
            HookSessionEvents();

            this.onPlayerJoinedLobby = onPlayerJoinedLobby;
            this.onPlayerLeftLobby = onPlayerLeftLobby;
            this.onSessionEndedInLobby = onSessionEndedInLobby;
            return true;
        }

        void HookSessionEvents()
        {
            netSession.GamerJoined += new EventHandler<GamerJoinedEventArgs>(netSession_GamerJoined);
            netSession.GamerLeft += new EventHandler<GamerLeftEventArgs>(netSession_GamerLeft);
            netSession.GameStarted += new EventHandler<GameStartedEventArgs>(netSession_GameStarted);
            netSession.GameEnded += new EventHandler<GameEndedEventArgs>(netSession_GameEnded);
            netSession.SessionEnded += new EventHandler<NetworkSessionEndedEventArgs>(netSession_SessionEnded);
            netSession.HostChanged += new EventHandler<HostChangedEventArgs>(netSession_HostChanged);
        }

        public bool AllGamersReady()
        {
            // False when there is no valid session, so callers can poll this without checking
            // first.
            return ValidSession() && netSession.IsEveryoneReady;
        }

        public bool IsReady(byte networkID)
        {
            // Returns false for an unknown id, or for a gamer who has been disposed or has left
            // the session.
            if (ValidSession())
            {
                NetworkGamer gamer = netSession.FindGamerById(networkID);
                if (gamer != null && !gamer.IsDisposed && !gamer.HasLeftSession)
                {
                    return gamer.IsReady;
                }
            }

            return false;
        }

        public void StartGame(string levelName, string levelRig, string levelEnvironment, GameLogic.GameSetup gameSetup)
        {
            // Only the host acts; on other machines the call does nothing. The level arguments are
            // stored so Update can resend them to gamers who join mid-game.
            if (IsHost())
            {
                this.levelName = levelName;
                this.levelRig = levelRig;
                this.levelEnvironment = levelEnvironment;

                // Clears any individual routing so the following writes go to the shared writer.
                // The pairings are queued before the level because 'L' handling starts the game
                // with whatever pairings the client currently holds.
                sendToIndividualIndex = -1;
                NetworkOutput.Instance.SendPlayerControllerPairings(pairings);
                // The final argument here is true, while the late-join resend in Update passes
                // false.
                NetworkOutput.Instance.SendNewLevel(levelName, levelRig, levelEnvironment, gameSetup, true);

                // The lobby phase ends here, so the lobby callbacks and the find flag are dropped
                // on the host. Other machines drop theirs in netSession_GameStarted.
                onPlayerJoinedLobby = null;
                onPlayerLeftLobby = null;
                inFindLobby = false;
                onSessionEndedInLobby = null;
                onHostChangedInLobby = null;

                netSession.StartGame();
                // Publishes the new state in the session properties alongside the MaxGamerCount
                // entry.
                netSession.SessionProperties[(int)SessionProperty.SessionState] = (int)NetworkSessionState.Playing;
            }
        }

        public void EndGame()
        {
            // Only the host ends the network game and publishes the lobby state. Every machine
            // then clears its in-game callbacks, the catch-up list, and the input and output
            // queues.
            if (IsHost())
            {
                netSession.EndGame();
                netSession.SessionProperties[(int)SessionProperty.SessionState] = (int)NetworkSessionState.Lobby;
            }
            ClearGameCallbacks();
            this.waitingForGameState = false;
            waitingForNewPlayerReadyToPlayIndices.Clear();
            NetworkInput.Instance.Clear();
            NetworkOutput.Instance.Clear();
        }

        public bool IsGamePlaying()
        {
            return ValidSession() && (netSession.SessionState == NetworkSessionState.Playing);
        }

        void ClearGameCallbacks()
        {
            // Clears just the four in-game callbacks; the lobby callbacks are handled separately
            // by ClearLobbyCallbacks.
            SetOnHostChangedInGame(null);
            SetOnGameEnded(null);
            SetPlayerJoinedGameCallback(null);
            SetPlayerLeftGameCallback(null);
        }

        public void CloseSession()
        {
            // When called from inside netSession.Update (for example from a session event
            // handler), disposal is deferred to the next Update. The field resets at the end of
            // the method still happen immediately, so IsHost turns false at once.
            if (sessionUpdating)
            {
                closeSessionASAP = true;
            }
            else if (ValidSession())
            {
                Print("Closing Session");
                closing = true;

                // Ends each outstanding profile request before disposing the session. AsyncState
                // is the gamer passed to BeginGetProfile, and any exception is ignored because the
                // slot is cleared regardless.
                for (int i = 0; i < 4; i++)
                {
                    if (asyncProfileFind[i] != null)
                    {
                        NetworkGamer gamer = (NetworkGamer)asyncProfileFind[i].AsyncState;
                        if (gamer != null)
                        {
                            try
                            {
                                gamer.EndGetProfile(asyncProfileFind[i]);
                            }
                            catch (Exception) { }
                        }
                        asyncProfileFind[i] = null;
                    }
                }

                netSession.Dispose();
                netSession = null;
                pairings = null;
                waitingForNewPlayerReadyToPlayIndices.Clear();
                NetworkInput.Instance.CloseSession();
                NetworkOutput.Instance.CloseSession();
                // Truncates every writer and the shared reader, so bytes queued for the old
                // session cannot be sent to, or read as part of, the next one.
                packetWriter.BaseStream.SetLength(0);
                ackPacketWriter.BaseStream.SetLength(0);
                ackGamer = null;
                for (int i = 0; i < 4; i++)
                {
                    individualPacketWriter[i].BaseStream.SetLength(0);
                    forwardPacketWriter[i].BaseStream.SetLength(0);
                    individualGamer[i] = null;
                    forwardSendGamer[i] = null;
                }
                packetReader.BaseStream.SetLength(0);
                closeSessionASAP = false;
                closing = false;
                Print("Closed");
            }
            // These resets run whether the close was immediate, deferred or skipped for lack of a
            // session. Setting the new-player slots to -1 marks them as empty.
            onPlayerJoinedLobby = null;
            onPlayerLeftLobby = null;
            onHostChangedInLobby = null;
            onSessionEndedInLobby = null;
            inFindLobby = false;
            waitingForGameState = false;
            newPlayerCount = 0;
            for (int i = 0; i < 4; i++)
            {
                newPlayerIndex[i] = -1;
                newGamers[i] = null;
            }
            hostMigrationComplete = false;
        }


        /// <summary>
        /// Skips everything if the session is already closing or disposed. Being removed by the
        /// host and unexpected reasons both produce a notification, while a host ending the session
        /// or a sign-out stay silent.
        /// </summary>
        void netSession_SessionEnded(object sender, NetworkSessionEndedEventArgs e)
        {
            Print("netSession_SessionEnded IsHost = {0}", IsHost());
            if (!ValidSession())
                return;

            switch (e.EndReason)
            {
                case NetworkSessionEndReason.RemovedByHost:
                    Notifications.Instance.AddNotification("Kicked by host", Color.White);
                    break;
                case NetworkSessionEndReason.HostEndedSession:
                case NetworkSessionEndReason.ClientSignedOut:
                    break;
                case NetworkSessionEndReason.Disconnected:
                default:
                    Notifications.Instance.AddNotification("Network trouble", Color.White);
                    break;
            }

            if (onSessionEndedInLobby != null)
            {
                onSessionEndedInLobby();
            }

            // This handler is raised from netSession.Update, so sessionUpdating is set and the
            // call only schedules the close for the next frame.
            CloseSession();
        }

        void netSession_GameEnded(object sender, GameEndedEventArgs e)
        {
            Print("netSession_GameEnded IsHost = {0}", IsHost());
            // The in-game callback receives the gameTime captured by the last Update. The
            // callbacks are cleared afterwards, so a repeated end event does not invoke it again.
            if (onGameEnded != null)
            {
                onGameEnded(gameTime);
            }
            ClearGameCallbacks();
        }

        void netSession_GameStarted(object sender, GameStartedEventArgs e)
        {
            Print("netSession_GameStarted IsHost = {0}", IsHost());
            // On non-host machines this is where the lobby callbacks are dropped, matching what
            // StartGame does on the host.
            onPlayerJoinedLobby = null;
            onPlayerLeftLobby = null;
            onHostChangedInLobby = null;
            onSessionEndedInLobby = null;
            inFindLobby = false;
        }

        void netSession_GamerLeft(object sender, GamerLeftEventArgs e)
        {
            Print("netSession_GamerLeft IsHost = {0}", IsHost());
            // The removal logic is shared with Update, which calls DoGamerLeft directly for gamers
            // that vanished while netSession.Update was failing.
            DoGamerLeft(e.Gamer.Gamertag, e.Gamer.Id);
        }

        void DoGamerLeft(string tag, byte id)
        {
            if (!ValidSession())
            {
                return;
            }

            // In the lobby only the lobby callback runs. In a playing game, the in-game callback
            // returns the player slot, and that slot is removed from the catch-up list and from
            // the pending-join queue.
            if (netSession.SessionState == NetworkSessionState.Lobby)
            {
                if (onPlayerLeftLobby != null)
                {
                    onPlayerLeftLobby(tag, id);
                }
            }
            else if (netSession.SessionState == NetworkSessionState.Playing)
            {
                if (onPlayerLeftGame != null)
                {
                    int playerIndex = onPlayerLeftGame(tag, id, netSession.Host.Id);
                    if (IsHost() && waitingForNewPlayerReadyToPlayIndices.Contains(playerIndex))
                    {
                        waitingForNewPlayerReadyToPlayIndices.Remove(playerIndex);
                    }
                    // Removes a gamer who joined and left before Update processed the queue. For
                    // example, with three queued entries and a match at index 0, entries 1 and 2
                    // shift down and the count drops to 2.
                    for (int i = 0; i < newPlayerCount; i++)
                    {
                        if (newGamers[i].Id == id)
                        {
                            for (int j = i; j < newPlayerCount - 1; j++)
                            {
                                newGamers[j] = newGamers[j + 1];
                                newPlayerIndex[j] = newPlayerIndex[j + 1];
                            }
                            newPlayerCount--;
                            Print("Player ID {0} joined and left in the same update", id);
                        }
                    }
                }
                // The departed gamer's slot becomes an AI player owned by the host, controlled by
                // controller 0. Only the host runs it locally, so remotePlayer is false there and
                // true everywhere else. Only the first matching pairing is converted.
                if (pairings != null)
                {
                    for (int i = 0; i < pairings.Length; i++)
                    {
                        if (pairings[i].netPlayerID == id)
                        {
                            global::BlockSlider.HUD.ControlPrompt.Instance.SetGamer(pairings[i].playerIndex, null, null);
                            pairings[i].controllerIndex = 0;
                            pairings[i].aiPlayer = true;
                            pairings[i].netPlayerID = netSession.Host.Id; //in case this player's house is empty
                            if (IsHost())
                            {
                                pairings[i].remotePlayer = false;
                            }
                            else
                            {
                                pairings[i].remotePlayer = true;
                            }
                            break;
                        }
                    }
                }
            }
        }

        void netSession_GamerJoined(object sender, GamerJoinedEventArgs e)
        {
            Print("netSession_GamerJoined IsHost = {0}", IsHost());

            // Returns immediately when there is no valid session.
            if (!ValidSession())
            {
                return;
            }

            // In the lobby the join is only reported. In a playing game, the logic's callback
            // chooses the player slot, and the matching pairing becomes a remote human with the
            // new gamer's id.
            if (netSession.SessionState == NetworkSessionState.Lobby)
            {
                if (onPlayerJoinedLobby != null)
                {
                    onPlayerJoinedLobby(e.Gamer.Gamertag, e.Gamer.Id);
                }
            }
            else if (netSession.SessionState == NetworkSessionState.Playing)
            {
                if (onPlayerJoinedGame != null)
                {
                    int playerIndex = onPlayerJoinedGame(e.Gamer.Gamertag, e.Gamer.Id, netSession.Host.Id);
                    for (int i = 0; i < pairings.Length; i++)
                    {
                        if (pairings[i].playerIndex == playerIndex)
                        {
                            pairings[i].controllerIndex = 0;
                            pairings[i].remotePlayer = true;
                            pairings[i].aiPlayer = false;
                            pairings[i].netPlayerID = e.Gamer.Id;
                            break;
                        }
                    }
                    // The profile lookup and the host's catch-up send are left to the next Update,
                    // which drains this queue.
                    newPlayerIndex[newPlayerCount] = playerIndex;
                    newGamers[newPlayerCount] = e.Gamer;
                    newPlayerCount++;
                }
            }
        }

        void netSession_HostChanged(object sender, HostChangedEventArgs e)
        {
            Print("netSession_HostChanged IsHost = {0}", IsHost());
            if (!ValidSession())
                return;

            // Becoming host here is what allows IsHost to turn true on a machine that joined
            // rather than created the session.
            if (netSession.IsHost)
            {
                hostMigrationComplete = true;
            }

            if (netSession.SessionState == NetworkSessionState.Lobby)
            {
                if (onHostChangedInLobby != null)
                {
                    onHostChangedInLobby();
                }
            }
            else if (netSession.SessionState == NetworkSessionState.Playing)
            {
                // Every pairing owned by the old host becomes an AI on the new host. This includes
                // the AI slots the old host was running, because AI pairings carry the host's id.
                // For example, the old host's human in slot 0 and AI in slot 3 both become AI
                // under the new host's id.
                if (onHostChangedInGame != null)
                {
                    onHostChangedInGame(e.OldHost.Gamertag, e.OldHost.Id, e.NewHost.Id);
                    for (int i = 0; i < pairings.Length; i++)
                    {
                        if (pairings[i].netPlayerID == e.OldHost.Id)
                        {
                            global::BlockSlider.HUD.ControlPrompt.Instance.SetGamer(pairings[i].playerIndex, null, null);

                            pairings[i].netPlayerID = e.NewHost.Id;
                            pairings[i].aiPlayer = true;
                            pairings[i].controllerIndex = 0;
                            if (IsHost())
                            {
                                pairings[i].remotePlayer = false;
                            }
                            else
                            {
                                pairings[i].remotePlayer = true;
                            }
                        }
                    }
                }
            }
        }

        public void netSession_InviteAccepted(object sender, InviteAcceptedEventArgs e)
        {
            Print("netSession_InviteAccepted IsHost = {0}", IsHost());
            // An invite to the session already joined is ignored.
            if (e.IsCurrentSession)
            {
                return;
            }


            if (ValidSession())
            {
                //make sure we get closed.
                sessionUpdating = false;
                CloseSession();
                sessionUpdating = true;
            }

            if (inFindLobby && asyncSessionFind != null)
            {
                //do our best to end the find session callback
                try
                {
                    NetworkSession.EndFind(asyncSessionFind);
                }
                catch (GamerPrivilegeException)
                {
                }
                asyncSessionFind = null;
                onSessionsCollected = null;

                finishedFindSessions = true;
                inFindLobby = false;
            }

            closeSessionASAP = false;
            List<SignedInGamer> netInvitedGamers = new List<SignedInGamer>(1);
            netInvitedGamers.Add(e.Gamer);
            localPlayer = e.Gamer.PlayerIndex;
            // Any failure to join leaves netSession null, and the check below returns without
            // touching the lobby.
            try
            {
                netSession = NetworkSession.JoinInvited(netInvitedGamers);
            }
            catch (NetworkSessionJoinException)
            {
                netSession = null;
            }
            catch (NetworkException)
            {
                netSession = null;
            }
            catch (ObjectDisposedException)
            {
                netSession = null;
            }
            catch (Exception)
            {
                netSession = null;
            }

            if (!ValidSession())
            {
                return;
            }

            // Casts the screen registered as "lobby" to LobbyScreen and wires its handlers as both
            // the lobby callbacks and the network game start callback.
            LobbyScreen lobby = (LobbyScreen)FrontEndController.Instance.GetScreen("lobby");
            ClearGameCallbacks();
            ClearLobbyCallbacks();
            HookSessionEvents();

            this.SetLobbyCallbacks(
                lobby.PlayerJoinedLobby,
                lobby.PlayerLeftLobby,
                lobby.OnSessionEndedInLobby,
                lobby.OnStartRemoteGame,
                lobby.OnHostChanged,
                lobby.OnAIPlayerCountInLobbyChanged,
                lobby.OnReceivedLevelPreview);

            // Joining a lobby shows the lobby screen with the local gamer not ready. Joining a
            // game already in progress instead waits for the host's 'U' game state.
            if (netSession.SessionState == NetworkSessionState.Lobby)
            {
                netSession.LocalGamers[0].IsReady = false;
                this.waitingForGameState = false;
                FrontEndController.Instance.ShowScreen("lobby");
            }
            else
            {
                this.waitingForGameState = true;
            }
        }

        /// <summary>
        /// Callback for getting a gamer profile for a given id.
        /// </summary>
        /// <param name="result"></param>
        public void netSession_FoundGamerProfile(IAsyncResult result)
        {
            // Ignores results that arrive after the session has closed.
            if (!ValidSession())
            {
                return;
            }

            int playerIndex = -1;
            // The slot whose stored result is this exact object gives the player index. A result
            // that no slot holds, such as one already cleared, is ignored.
            for (int i = 0; i < 4; i++)
            {
                if (asyncProfileFind[i] == result)
                {
                    playerIndex = i;
                    break;
                }
            }

            if (result != null && result.IsCompleted && playerIndex != -1)
            {

                NetworkGamer gamer = (NetworkGamer)result.AsyncState;
                if (gamer != null)
                {
                    // Shows the gamer's picture and tag. If reading the profile raises a privilege
                    // exception, only the tag is shown. The slot is cleared afterwards either way.
                    try
                    {
                        ControlPrompt.Instance.SetGamer(playerIndex, gamer.EndGetProfile(result).GamerPicture, gamer.Gamertag);
                    }
                    catch (GamerPrivilegeException)
                    {
                        ControlPrompt.Instance.SetGamer(playerIndex, null, gamer.Gamertag);
                    }
                }

                asyncProfileFind[playerIndex] = null;
            }
        }

        public void AsyncFindSession(NetworkSessionType networkType, PlayerIndex joiningPlayer, OnSessionsCollected sessionsCollected)
        {
            // Always closes any current session first. If a search is already pending, the call
            // does nothing further.
            CloseSession();
            if (asyncSessionFind == null)
            {
                List<SignedInGamer> joinPlayer = new List<SignedInGamer>(1);

                // Only a non-guest gamer on the requested controller can search. Without one, the
                // player is notified and CancelFindSession reports null to the callback stored
                // just above.
                for (int i = 0; i < SignedInGamer.SignedInGamers.Count; i++)
                {
                    if (SignedInGamer.SignedInGamers[i].PlayerIndex == joiningPlayer &&
                        !SignedInGamer.SignedInGamers[i].IsGuest)
                    {
                        localPlayer = joiningPlayer;
                        joinPlayer.Add(SignedInGamer.SignedInGamers[i]);
                        break;
                    }
                }


                onSessionsCollected = sessionsCollected;
                searchForType = networkType;

                if (joinPlayer.Count < 1)
                {
                    Notifications.Instance.AddNotification("You must be signed in to join a network game", Color.White);
                    //something is fishy, but still get out of this network function gracefully
                    CancelFindSession();
                    return;
                }
                //do the async callback
                asyncSessionFind = NetworkSession.BeginFind(networkType, joinPlayer, null, new AsyncCallback(netSession_SessionFound), null);
                inFindLobby = true;
            }
        }

        public void CancelFindSession()
        {
            // Ends any pending search and reports null to the search callback right away.
            // onSessionsCollected must be set when this runs. Because the callback is then
            // cleared, Update only resets finishedFindSessions.
            CloseSession();
            if (asyncSessionFind != null)
            {
                try
                {
                    NetworkSession.EndFind(asyncSessionFind);
                }
                catch (Exception)
                {

                }
            }

            asyncSessionFind = null;
            onSessionsCollected(null);
            onSessionsCollected = null;
            finishedFindSessions = true;
        }

        public void netSession_SessionFound(IAsyncResult result)
        {
            // Clears the previous results first. Completions that arrive when no search is active,
            // or after the search has been replaced, only set finishedFindSessions.
            goodSessions.Clear();
            if (inFindLobby && asyncSessionFind != null && asyncSessionFind.IsCompleted)
            {
                AvailableNetworkSessionCollection collection = null;
                try
                {
                    // If ending the search throws, the search state is dropped and the callback
                    // receives null through CancelFindSession.
                    collection = NetworkSession.EndFind(result);
                }
                catch (Exception)
                {
                    asyncSessionFind = null;
                    CancelFindSession();
                    return;
                }

                // Keeps only sessions with at least one open public or private slot, in the order
                // found, stopping at maxLobbies. For example, if 12 of 15 sessions have room, the
                // first 10 of those 12 are kept.
                for (int i = 0; i < collection.Count && goodSessions.Count < maxLobbies; i++)
                {
                    AvailableNetworkSession availableSession = collection[i];
                    int totalSlotsOpen = availableSession.OpenPublicGamerSlots + availableSession.OpenPrivateGamerSlots;

                    if (totalSlotsOpen > 0)
                    {
                        goodSessions.Add(availableSession);
                    }
                }

                asyncSessionFind = null;
            }
            // Always set, so the next Update without a session delivers goodSessions, which may be
            // empty, if a callback is still registered.
            finishedFindSessions = true;
        }

        public void SetLobbyCallbacks(OnPlayerJoinedLobby onPlayerJoinedLobby, OnPlayerLeftLobby onPlayerLeftLobby, OnSessionEnded onSessionEndedInLobby, OnStartNetworkGame onStartNetworkGame, OnHostChangedInLobby onHostChangedInLobby, OnSetAIPlayerCountInLobby setAIPlayerCountInLobby, OnReceivedLevelPreview onReceivedLevelPreview)
        {
            // Replaces all seven lobby-phase callbacks at once. Any of them may be null, except
            // onStartNetworkGame, which 'L' handling calls without checking.
            this.onPlayerJoinedLobby = onPlayerJoinedLobby;
            this.onPlayerLeftLobby = onPlayerLeftLobby;
            this.onSessionEndedInLobby = onSessionEndedInLobby;
            this.onStartNetworkGame = onStartNetworkGame;
            this.onHostChangedInLobby = onHostChangedInLobby;
            this.setAIPlayerCountInLobby = setAIPlayerCountInLobby;
            this.onReceivedLevelPreview = onReceivedLevelPreview;
        }

        public void ClearLobbyCallbacks()
        {
            onPlayerJoinedLobby = null;
            onPlayerLeftLobby = null;
            onSessionEndedInLobby = null;
            onStartNetworkGame = null;
            onHostChangedInLobby = null;
            setAIPlayerCountInLobby = null;
            onReceivedLevelPreview = null;
        }

        public bool JoinSession(AvailableNetworkSession session)
        {
            // A null session returns false without closing anything.
            if (session == null)
                return false;

            // Closes any current session and clears in-game and preview callbacks before joining.
            // Any exception from the join closes again and returns false.
            CloseSession();
            ClearGameCallbacks();
            onReceivedLevelPreview = null;

            closeSessionASAP = false;
            try
            {
                netSession = NetworkSession.Join(session);
            }
            catch (NetworkSessionJoinException)
            {
                CloseSession(); return false;
            }
            catch (NetworkException)
            {
                CloseSession(); return false;
            }
            catch (ObjectDisposedException)
            {
                CloseSession(); return false;
            }
            catch (InvalidOperationException)
            {
                CloseSession(); return false;
            }
            catch (Exception)
            {
                CloseSession();
                return false;
            }

            // In a lobby each local gamer starts not ready. In a game already playing, this
            // machine waits for the host's game state.
            for (int i = 0; i < netSession.LocalGamers.Count; i++)
            {
                LocalNetworkGamer gamer = netSession.LocalGamers[i];
                if (netSession.SessionState == NetworkSessionState.Lobby)
                {
                    gamer.IsReady = false;
                    this.waitingForGameState = false;
                }
                else if (netSession.SessionState == NetworkSessionState.Playing)
                {
                    this.waitingForGameState = true;
                }
            }

            // All lobby callbacks are cleared after joining, so the caller must call
            // SetLobbyCallbacks before any lobby events reach its screen.
            ClearLobbyCallbacks();
            HookSessionEvents();
            return ValidSession();
        }


        #endregion NetworkSession Functions

        #region Signed in gamer functions
        /// <summary>
        /// Ensures a gamer is signed in (most functions require that)
        /// </summary>
        public void EnsureSignedIn()
        {
            // Opens the sign-in pane for one profile, without requiring online profiles, only when
            // nobody is signed in and the Guide is not already showing.
            if (Gamer.SignedInGamers.Count == 0 && !Guide.IsVisible)
            {
                // If there are no profiles signed in, we cannot proceed.
                // Show the Guide so the user can sign in.                
                Guide.ShowSignIn(1, false);
            }
        }

        void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
        {
            // Finds a pairing table in this order: the network table, then the game logic's table
            // once past PreGame, then the local lobby screen's table, which also supplies
            // primaryPlayer.
            GameLogic.PlayerControllerPairing[] pairings = this.pairings;
            int[] primaryPlayer = null;
            if (pairings == null && logic.AccessGameState != GameLogic.GameState.PreGame)
            {
                pairings = logic.PlayerControllerPairings;
            }
            if (pairings == null)
            {
                LocalLobbyScreen screen = (LocalLobbyScreen)FrontEndController.Instance.GetScreen("chooseplayers");
                pairings = screen.Pairings;
                primaryPlayer = screen.PrimaryPlayer;
            }
            if (pairings != null)
            {
                bool gamerShown = false;
                // Only local human pairings on the controller that signed in are updated. The
                // first one shows the gamer's picture and tag, and any later ones on the same
                // controller have their prompt cleared. For example, if controller 1 drives
                // players 1 and 3, player 1 is shown, player 3 is cleared, and primaryPlayer[1]
                // becomes 1.
                for (int i = 0; i < pairings.Length; i++)
                {
                    if (pairings[i].controllerIndex == (int)e.Gamer.PlayerIndex &&
                        !pairings[i].aiPlayer && !pairings[i].remotePlayer)//this gamer is a local player
                    {
                        if (gamerShown)
                        {
                            ControlPrompt.Instance.SetGamer(pairings[i].playerIndex, null, null);
                            continue;
                        }
                        gamerShown = true;

                        if (primaryPlayer != null)
                        {
                            primaryPlayer[pairings[i].controllerIndex] = pairings[i].playerIndex;
                        }

                        ControlPrompt.Instance.SetGamer(pairings[i].playerIndex, e.Gamer.GetProfile().GamerPicture, e.Gamer.Gamertag);
                    }
                }
            }
        }

        void SignedInGamer_SignedOut(object sender, SignedOutEventArgs e)
        {
            // Uses the same order of pairing sources as the sign-in handler.
            GameLogic.PlayerControllerPairing[] pairings = this.pairings;
            int[] primaryPlayer = null;
            if (pairings == null && logic.AccessGameState != GameLogic.GameState.PreGame)
            {
                pairings = logic.PlayerControllerPairings;
            }
            if (pairings == null)
            {
                LocalLobbyScreen screen = (LocalLobbyScreen)FrontEndController.Instance.GetScreen("chooseplayers");
                pairings = screen.Pairings;
                primaryPlayer = screen.PrimaryPlayer;
            }
            if (pairings != null)
            {
                // Clears the prompt for every local human pairing on the signed-out controller and
                // marks that controller as having no primary player.
                for (int i = 0; i < pairings.Length; i++)
                {
                    if (pairings[i].controllerIndex == (int)e.Gamer.PlayerIndex &&
                        !pairings[i].aiPlayer && !pairings[i].remotePlayer)//this gamer is a local player
                    {
                        if (primaryPlayer != null)
                        {
                            primaryPlayer[pairings[i].controllerIndex] = -1;
                        }

                        ControlPrompt.Instance.SetGamer(pairings[i].playerIndex, null, null);

                    }
                }
            }
            if (logic.AccessGameState != GameLogic.GameState.PreGame)
            {
                // && binds tighter than ||, so the game ends when either of two things is true.
                // The first is a network game in which the session's local player signed out or
                // nobody is signed in any more. The second is that no pairing table was found.
                if (logic.HasNetworkPlayers && ((e.Gamer.PlayerIndex == localPlayer) ||
                    (SignedInGamer.SignedInGamers.Count == 0)) || pairings == null)
                {
                    logic.EndGame();
                    return;
                }
            }
            else
            {
                // Before a game starts, the main menu is shown only when the session's local
                // player signed out or no gamer remains signed in.
                if (e.Gamer.PlayerIndex == localPlayer || SignedInGamer.SignedInGamers.Count == 0)
                FrontEndController.Instance.ShowScreen("mainmenu");
            }
        }

        public bool IsSignedIn()
        {
            return SignedInGamer.SignedInGamers.Count > 0;
        }
        #endregion Signed in gamer functions

        #region Guide Functions

        public string GetSessionHostGamerTag()
        {
            // Returns null when there is no session or no host.
            if (!ValidSession() || netSession.Host == null)
            {
                return null;
            }

            return netSession.Host.Gamertag;
        }

        public byte GetLocalPlayerID()
        {
            if (!ValidSession() || netSession.LocalGamers.Count < 1)
            {
                // byte.MaxValue stands for "no id" when there is no session or local gamer;
                // KickPlayer compares ids against this result.
                return byte.MaxValue;
            }

            return netSession.LocalGamers[0].Id;
        }

        public string GetGamerName(byte networkID)
        {
            if (!ValidSession())
            {
                return null;
            }

            // Returns null for an unknown id, or for a gamer who has been disposed or has left.
            NetworkGamer gamer = netSession.FindGamerById(networkID);
            if (gamer != null && !gamer.IsDisposed && !gamer.HasLeftSession)
            {
                return gamer.Gamertag;
            }

            return null;
        }

        public void ShowGamerCard(PlayerIndex requester, byte networkIDToShow)
        {
            // Does nothing while the Guide is already open or when there is no session.
            if (Guide.IsVisible)
            {
                return;
            }
            if (!ValidSession())
            {
                return;
            }

            NetworkGamer gamer = netSession.FindGamerById(networkIDToShow);
            if (gamer != null && !gamer.IsDisposed && !gamer.HasLeftSession)
            {
                try
                {
                    Guide.ShowGamerCard(requester, gamer);
                }
                catch (GamerPrivilegeException)
                {
                    //must be a guest?
                    Notifications.Instance.AddNotification("Insufficient privileges to view this gamer card", Color.White);
                }
            }
        }

        public void KickPlayer(byte networkIDToKick)
        {
            // Only the host can kick, and never itself.
            if (!IsHost())
            {
                return;
            }
            if (networkIDToKick == GetLocalPlayerID())
            {
                return;
            }

            NetworkGamer gamer = netSession.FindGamerById(networkIDToKick);

            if (gamer != null && !gamer.IsDisposed && !gamer.HasLeftSession)
            {
                // Removes the gamer's whole machine from the session, so every gamer on that
                // machine leaves. Any exception is ignored.
                NetworkMachine machine = gamer.Machine;
                if (machine != null)
                {
                    try
                    {
                        machine.RemoveFromSession();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        #endregion Guide Functions

        #region Utility Functions

        public bool IsReadyToPlay()
        {
            // Always false on non-host machines. On the host it becomes true once every late
            // joiner has reported ready.
            if (IsHost())
            {
                if (waitingForNewPlayerReadyToPlayIndices.Count == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsHost()
        {
            // A machine whose session reports it as host still returns false until
            // hostMigrationComplete is set.
            return ValidSession() && netSession.IsHost && hostMigrationComplete;
        }

        public bool ValidSession()
        {
            // Also false while CloseSession is tearing down, which is when closing is set.
            return (netSession != null && !netSession.IsDisposed && !closing);
        }

        public bool IsHostInLobby()
        {
            return ValidSession() && netSession.SessionState == NetworkSessionState.Lobby;
        }

        public void SetLocalPlayerReady(bool ready)
        {
            if (!ValidSession())
                return;

            // Only the first local gamer's ready flag is changed.
            netSession.LocalGamers[0].IsReady = ready;
        }

        public void GetJoinedGamerTags(OnPlayerJoinedLobby playerJoinedLobby)
        {
            if (!ValidSession())
                return;

            // Replays every gamer in the session, local gamers included, through the given
            // callback, with gamertag and id.
            GamerCollection<NetworkGamer> allGamers = netSession.AllGamers;

            for (int i = 0; i < allGamers.Count; i++)
            {
                NetworkGamer gamer = allGamers[i];
                playerJoinedLobby(gamer.Gamertag, gamer.Id);
            }
        }
        #endregion Utility functions

        #region Data Sending/Receiving

        public void SendData()
        {
            // Sends the targeted writers first: individual, then acknowledgement, then forward,
            // and the broadcast writer last, all in order. A targeted writer whose recipient is
            // missing, disposed or gone has its bytes dropped instead. Only Update calls this, and
            // only while the session is valid.
            for (int i = 0; i < 4; i++)
            {
                if (individualPacketWriter[i].Length > 0)
                {
                    if (individualGamer[i] == null || individualGamer[i].IsDisposed || individualGamer[i].HasLeftSession)
                    {
                        individualPacketWriter[i].BaseStream.SetLength(0); //just state we don't want to send anymore
                    }
                    else
                    {
                        netSession.LocalGamers[0].SendData(individualPacketWriter[i], SendDataOptions.InOrder, individualGamer[i]);
                    }
                }
            }
            if (ackPacketWriter.Length > 0)
            {
                if (ackGamer == null || ackGamer.IsDisposed || ackGamer.HasLeftSession)
                {
                    ackPacketWriter.BaseStream.SetLength(0);
                }
                else
                {
                    netSession.LocalGamers[0].SendData(ackPacketWriter, SendDataOptions.InOrder, ackGamer);
                }
            }
            for (int i = 0; i < 4; i++)
            {
                if (forwardPacketWriter[i].Length > 0)
                {
                    if (forwardSendGamer[i] == null || forwardSendGamer[i].IsDisposed || forwardSendGamer[i].HasLeftSession)
                    {
                        forwardPacketWriter[i].BaseStream.SetLength(0);
                    }
                    else
                    {
                        netSession.LocalGamers[0].SendData(forwardPacketWriter[i], SendDataOptions.InOrder, forwardSendGamer[i]);
                    }
                }
            }
            if (packetWriter.Length > 0)
            {
                // Sending without a recipient delivers the packet to every gamer in the session.
                netSession.LocalGamers[0].SendData(packetWriter, SendDataOptions.InOrder);
            }
        }

        /// <summary>
        /// This function read incoming data
        /// </summary>
        /// <returns></returns>
        public NetworkGamer ReadData(LocalNetworkGamer receiver)
        {
            // Reads one packet into the shared packetReader and returns its sender. The reader's
            // contents stay valid only until the next call.
            NetworkGamer sender;
            receiver.ReceiveData(packetReader, out sender);
            return sender;
        }

        public GameLogic.PlayerControllerPairing[] InitPlayerControllerPairings(int aiPlayerCount)
        {
            // Only the host builds the pairings; everywhere else this returns null.
            if (!IsHost())
                return null;

            // Lowers the AI count until humans plus AI fit within maxPlayers. For example, 3
            // gamers with 3 AI becomes 3 with 1 AI, so the session limit is set to 4. The AI slots
            // are the room that mid-game joiners later take over.
            int count = netSession.AllGamers.Count;
            while (count + aiPlayerCount > maxPlayers)
            {
                aiPlayerCount--;
            }
            MaxGamers = count + aiPlayerCount;

            pairings = new GameLogic.PlayerControllerPairing[count + aiPlayerCount];

            GameLogic.PlayerControllerPairing pairing = new GameLogic.PlayerControllerPairing();
            // Slot 0 is always the host's first local gamer on its own controller. A failed
            // profile request shows the tag without a picture.
            pairings[0] = pairing;
            pairing.playerIndex = 0;
            pairing.controllerIndex = (int)localPlayer;
            pairing.remotePlayer = false;
            pairing.netPlayerID = netSession.LocalGamers[0].Id;
            pairing.aiPlayer = false;

            try
            {
                asyncProfileFind[0] = netSession.LocalGamers[0].BeginGetProfile(new AsyncCallback(netSession_FoundGamerProfile), netSession.LocalGamers[0]);
            }
            catch (Exception)
            {
                ControlPrompt.Instance.SetGamer(pairing.playerIndex, null, netSession.LocalGamers[0].Gamertag);
            }

            // Live remote gamers fill slots in order starting at 1, with no local controller (-1).
            // Each remote gamer's profile request is stored under its slot.
            int index = 1;
            for (int i = 0; i < netSession.RemoteGamers.Count; i++)
            {
                NetworkGamer gamer = netSession.RemoteGamers[i];
                if (gamer != null && !gamer.IsDisposed && !gamer.HasLeftSession)
                {
                    pairing = new GameLogic.PlayerControllerPairing();
                    pairings[index] = pairing;
                    pairing.playerIndex = index;
                    pairing.controllerIndex = -1;
                    pairing.remotePlayer = true;
                    pairing.netPlayerID = gamer.Id;
                    pairing.aiPlayer = false;

                    try
                    {
                        asyncProfileFind[index] = gamer.BeginGetProfile(new AsyncCallback(netSession_FoundGamerProfile), gamer);
                    }
                    catch (Exception)
                    {
                        ControlPrompt.Instance.SetGamer(pairing.playerIndex, null, gamer.Gamertag);
                    }

                    index++;
                }
            }

            // Remaining slots become AI players owned by the host's id on controller 0, with their
            // prompts cleared.
            for (int i = index; i < count + aiPlayerCount; i++)
            {
                pairing = new GameLogic.PlayerControllerPairing();
                pairings[i] = pairing;
                pairing.playerIndex = i;
                pairing.controllerIndex = 0;
                pairing.remotePlayer = false;
                pairing.netPlayerID = netSession.LocalGamers[0].Id;
                pairing.aiPlayer = true;
                ControlPrompt.Instance.SetGamer(i, null, null);
            }

            return pairings;
        }
        #endregion Data Sending/Receiving

        public void Update(GameTime gameTime)
        {
            // Stores the frame's time first, because handlers run during this call pass it on.
            this.gameTime = gameTime;
            if (ValidSession())
            {
                // A close requested while netSession.Update was running happens here, before
                // anything is sent.
                if (closeSessionASAP)
                {
                    CloseSession();
                }
                else
                {
                    // Queued writes are flushed before the session pump so they go out during this
                    // frame's netSession.Update.
                    SendData();
                    sessionUpdating = true;
                    try
                    {
                        netSession.Update();
                        sessionUpdating = false;
                    }
                    catch (InvalidOperationException e)
                    {
                        sessionUpdating = false;
                        Print("Bombed: {0}", e.Message);
                        for (int i = 0; pairings != null && i < pairings.Length; i++)
                        {
                            NetworkGamer gamer = netSession.FindGamerById(pairings[i].netPlayerID);
                            if (gamer == null)
                            {
                                Print("Found null gamer ID: {0}", pairings[i].netPlayerID);
                            }
                            else if (gamer.IsDisposed)
                            {
                                Print("Found disposed gamer ID: {0}", pairings[i].netPlayerID);
                            }
                            else if (gamer.HasLeftSession)
                            {
                                Print("Found HasLeftSession gamer ID: {0}", pairings[i].netPlayerID);
                            }
                            if (gamer == null || gamer.IsDisposed || gamer.HasLeftSession)
                            {
                                DoGamerLeft("Player", pairings[i].netPlayerID);
                            }
                        }
                    }
                }
            }
            else if (finishedFindSessions)
            {
                // Search results are delivered once; the flag is then cleared even if no callback
                // is set.
                if (onSessionsCollected != null)
                {
                    Print("netSession_SessionFound IsHost = {0}", IsHost());
                    onSessionsCollected(goodSessions);
                }
                finishedFindSessions = false;
            }

            if (ValidSession())
            {
                // Keeps the host's first local gamer marked ready every frame while in the lobby.
                if (IsHost() && netSession.SessionState == NetworkSessionState.Lobby)
                {
                    if (netSession.LocalGamers.Count > 0)
                    {
                        netSession.LocalGamers[0].IsReady = true;
                    }
                }
                // For each queued mid-game joiner, requests the profile for its slot. On the host
                // it then sends the pairings, the stored level and the current game state to that
                // joiner alone through its individual writer, and adds the joiner to the catch-up
                // list.
                if (newPlayerCount > 0)
                {
                    for (int i = 0; i < newPlayerCount; i++)
                    {
                        try
                        {
                            asyncProfileFind[newPlayerIndex[i]] = newGamers[i].BeginGetProfile(new AsyncCallback(netSession_FoundGamerProfile), newGamers[i]);
                        }
                        catch (Exception)
                        {
                            ControlPrompt.Instance.SetGamer(newPlayerIndex[i], null, newGamers[i].Gamertag);
                        }

                        if (IsHost())
                        {
                            // Routing to the joiner's individual writer must be reset to -1
                            // afterwards, or later broadcasts would go only to that joiner.
                            sendToIndividualIndex = newPlayerIndex[i];
                            individualGamer[sendToIndividualIndex] = newGamers[i];
                            NetworkOutput.Instance.SendPlayerControllerPairings(pairings);
                            NetworkOutput.Instance.SendNewLevel(levelName, levelRig, levelEnvironment, logic.GetGameSetup, false);
                            NetworkOutput.Instance.SendGameState(logic, gameTime);
                            sendToIndividualIndex = -1;
                            waitingForNewPlayerReadyToPlayIndices.Add(newPlayerIndex[i]);
                        }
                    }
                    newPlayerCount = 0;
                    for (int i = 0; i < 4; i++)
                    {
                        newPlayerIndex[i] = -1;
                        newGamers[i] = null;
                    }
                }

                // Packets from local senders, such as this machine's own broadcasts, are read and
                // dropped. Only remote packets are dispatched.
                for (int localGamerIndex = 0; localGamerIndex < netSession.LocalGamers.Count; localGamerIndex++)
                {
                    LocalNetworkGamer receiver = netSession.LocalGamers[localGamerIndex];

                    while (receiver.IsDataAvailable)
                    {
                        NetworkGamer sender = ReadData(receiver);

                        if (!sender.IsLocal)
                        {
                            HandleIncomingData(sender.Id);
                        }
                    }
                }
            }
        }

        public void AcknowledgedPlayerReadyToPlay(int playerIndex)
        {
            // Runs on the host only, and only for a slot still waiting. All recorded inputs go to
            // that joiner through the acknowledgement writer, and the slot leaves the list.
            if (IsHost())
            {
                if (waitingForNewPlayerReadyToPlayIndices.Contains(playerIndex))
                {
                    // Indexing pairings by player index works because InitPlayerControllerPairings
                    // gives each slot the same index as its array position.
                    ackGamer = netSession.FindGamerById(pairings[playerIndex].netPlayerID);
                    if (ackGamer != null && !ackGamer.IsDisposed && !ackGamer.HasLeftSession)
                    {
                        sendToAck = true;
                        NetworkOutput.Instance.ForwardAllInputs(logic);
                        sendToAck = false;
                    }

                    waitingForNewPlayerReadyToPlayIndices.Remove(playerIndex);

                    //if all gamers accounted for then 
                    if (waitingForNewPlayerReadyToPlayIndices.Count == 0)
                    {
                        for (int i = 0; i < pairings.Length; i++)
                        {
                            if (!pairings[i].aiPlayer && pairings[i].netPlayerID == GetLocalPlayerID())
                            {
                                NetworkOutput.Instance.IsReadyToPlay(i);
                                break;
                            }
                        }
                    }
                }
            }
        }

        public void ForwardInputsFromPlayerToAllJoining(int fromPlayerIndex)
        {
            if (IsHost())
            {
                Print("Forwarding from {0} :", fromPlayerIndex);
                // For each waiting joiner, looks up the gamer and, if it is still present, routes
                // NetworkOutput's forwarded inputs into that joiner's forward writer. A missing or
                // departed joiner's entry ends up null, so SendData drops anything left in its
                // writer.
                for (int i = 0; i < waitingForNewPlayerReadyToPlayIndices.Count; i++)
                {
                    int index = waitingForNewPlayerReadyToPlayIndices[i];
                    Print("    to ID: {0}", pairings[index].netPlayerID);
                    forwardSendGamer[index] = netSession.FindGamerById(pairings[index].netPlayerID);

                    if (forwardSendGamer[index] == null)
                    {
                        Print("        couldn't find them");
                    }                    
                    else if (forwardSendGamer[index].IsDisposed)
                    {
                        Print("        been disposed");
                        forwardSendGamer[index] = null;
                    }
                    else if (forwardSendGamer[index].HasLeftSession)
                    {
                        Print("        left session");
                        forwardSendGamer[index] = null;
                    }
                    else
                    {
                        forwardSendPlayerIndex = index;
                        NetworkOutput.Instance.ForwardInputsFrom(logic, fromPlayerIndex);
                        forwardSendPlayerIndex = -1;
                    }
                }
            }
        }

        public bool IsWaitingForNewPlayerReadyToPlay()
        {
            return (waitingForNewPlayerReadyToPlayIndices.Count > 0);
        }

        void HandleIncomingData(byte fromSenderId)
        {
            // A packet can carry several commands back to back, each starting with a character.
            // Reading continues until the reader is empty, and a character with no matching case
            // is simply consumed.
            while (packetReader.PeekChar() != -1)
            {
                char command = packetReader.ReadChar();

                switch (command)
                {
                    case 'P':
                        // A 'P' command is a count byte followed by, for each pairing, a player
                        // index byte, a network id byte and an AI flag. The whole local table is
                        // replaced.
                        bool foundSelf = false;
                        int numberOfPairings = packetReader.ReadByte();
                        Print("Receiving player-controller pairings, Count: {0}", numberOfPairings);
                        pairings = new GameLogic.PlayerControllerPairing[numberOfPairings];
                        for (int i = 0; i < numberOfPairings; i++)
                        {
                            GameLogic.PlayerControllerPairing pairing = new GameLogic.PlayerControllerPairing();
                            pairings[i] = pairing;
                            pairing.playerIndex = packetReader.ReadByte();
                            pairing.netPlayerID = packetReader.ReadByte();
                            pairing.aiPlayer = packetReader.ReadBoolean();

                            // The entry matching this machine's first local gamer becomes the
                            // local human on this machine's controller. Any other entry is remote,
                            // and one whose gamer is gone becomes an AI owned by the host.
                            if (netSession.LocalGamers[0].Id == pairing.netPlayerID)
                            {
                                Print("Local machine, ID {0}, is joining the game as player: {1}", pairing.netPlayerID, pairing.playerIndex);
                                pairing.controllerIndex = (int)localPlayer;
                                pairing.remotePlayer = false;

                                try
                                {
                                    asyncProfileFind[pairing.playerIndex] = netSession.LocalGamers[0].BeginGetProfile(new AsyncCallback(netSession_FoundGamerProfile), netSession.LocalGamers[0]);
                                }
                                catch (Exception)
                                {
                                    ControlPrompt.Instance.SetGamer(pairing.playerIndex, null, netSession.LocalGamers[0].Gamertag);
                                }
                                foundSelf = true;
                            }
                            else
                            {
                                NetworkGamer gamer = netSession.FindGamerById(pairing.netPlayerID);
                                if (gamer == null || gamer.IsDisposed || gamer.HasLeftSession)
                                {
                                    Print("    Could not FindGamerById ID {0}, player index {1}, assumed running on host as AI",
                                        pairing.netPlayerID, pairing.playerIndex);
                                    pairing.aiPlayer = true;
                                    pairing.netPlayerID = netSession.Host.Id; //in case this player's house is empty
                                }
                                pairing.controllerIndex = -1;
                                pairing.remotePlayer = true;

                            }
                        }
                        // A live remote gamer missing from the table takes the first AI slot owned
                        // by the host. For example, if slots 2 and 3 are host AI, that gamer
                        // becomes the human in slot 2.
                        for (int i = 0; i < netSession.RemoteGamers.Count; i++)
                        {
                            NetworkGamer gamer = netSession.RemoteGamers[i];
                            if (gamer != null && !gamer.IsDisposed && !gamer.HasLeftSession)
                            {
                                bool found = false;
                                for (int j = 0; j < pairings.Length; j++)
                                {
                                    if (gamer.Id == pairings[j].netPlayerID)
                                    {
                                        found = true;
                                        break;
                                    }
                                }
                                if (!found)//the gamer is in the game, put them where we find an AI on the hosts machine
                                {
                                    for (int j = 0; j < pairings.Length; j++)
                                    {
                                        if (pairings[j].netPlayerID == netSession.Host.Id
                                            && pairings[j].aiPlayer)
                                        {
                                            Print("Player in game but not in pairings: ID {0}, joining as Player {1}",
                                                gamer.Id, pairings[j].playerIndex);
                                            pairings[j].aiPlayer = false;
                                            pairings[j].netPlayerID = gamer.Id;
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // AI slots get empty prompts, and other remote humans get a profile
                        // request. The local entry already requested its profile above.
                        for (int i = 0; i < pairings.Length; i++)
                        {
                            GameLogic.PlayerControllerPairing pairing = pairings[i];
                            if (pairing.aiPlayer)
                            {
                                ControlPrompt.Instance.SetGamer(pairing.playerIndex, null, null);
                            }
                            else if (netSession.LocalGamers[0].Id != pairing.netPlayerID)
                            {
                                NetworkGamer gamer = netSession.FindGamerById(pairing.netPlayerID);
                                if (gamer != null && !gamer.IsDisposed && !gamer.HasLeftSession)
                                {
                                    try
                                    {
                                        asyncProfileFind[pairing.playerIndex] = gamer.BeginGetProfile(new AsyncCallback(netSession_FoundGamerProfile), gamer);
                                    }
                                    catch (Exception)
                                    {
                                        ControlPrompt.Instance.SetGamer(pairing.playerIndex, null, gamer.Gamertag);
                                    }

                                }
                            }

                            NetworkOutput.Print("\tPlayer Index: {0} Network ID: {1} AI: {2}", pairing.playerIndex, pairing.netPlayerID, pairing.aiPlayer);

                        }
                        // If this machine was not in the table, its first local gamer takes the
                        // first host-owned AI slot, in the same way as missing remote gamers.
                        if (!foundSelf)
                        {
                            Print("    Could not find self in pairings.  Expecting a new set of pairings.  But will try replacing the first AI on the host.");
                            if (netSession.LocalGamers.Count > 0)
                            {
                                LocalNetworkGamer localGamer = netSession.LocalGamers[0];
                                if (localGamer != null)
                                {
                                    for (int i = 0; i < pairings.Length; i++)
                                    {
                                        if (pairings[i].netPlayerID == netSession.Host.Id
                                            && pairings[i].aiPlayer)
                                        {
                                            Print("Local player in game but not in pairings: ID {0}, joining as Player {1}",
                                                localGamer.Id, pairings[i].playerIndex);
                                            pairings[i].aiPlayer = false;
                                            pairings[i].netPlayerID = localGamer.Id;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    case 'L':
                        // The 'L' fields, in order, are the level, rig and environment strings,
                        // then crate count, crates needed, time limit as a float, AI aggression,
                        // and a wait flag. The board is loaded and previewed, and the game begins
                        // with the current pairings.
                        levelName = packetReader.ReadString();
                        levelRig = packetReader.ReadString();
                        levelEnvironment = packetReader.ReadString();
                        int crates = packetReader.ReadByte();
                        int cratesToGetHome = packetReader.ReadByte();
                        float timeLimit = packetReader.ReadSingle();
                        byte aiAggressionLevel = packetReader.ReadByte();
                        bool waitForGameState = packetReader.ReadBoolean();
                        GameBoard board = new GameBoard();
                        board.LoadBoard(levelName, levelRig, levelEnvironment, content);
                        logic.PreviewBoard(board);
                        GameLogic.GameSetup gameSetup = new GameLogic.GameSetup();
                        gameSetup.totalNumberOfCrates = crates;
                        gameSetup.cratesToGetHome = cratesToGetHome;
                        gameSetup.roundTimeLimit = timeLimit;
                        gameSetup.aiAggressionLevel = aiAggressionLevel;
                        logic.BeginGame(pairings, gameSetup);
                        // onStartNetworkGame is called without a null check, so SetLobbyCallbacks
                        // must have set it. The in-game callbacks are then pointed at the game
                        // logic.
                        onStartNetworkGame();
                        SetPlayerLeftGameCallback(logic.PlayerLeftGame);
                        SetPlayerJoinedGameCallback(logic.PlayerJoinedGame);
                        SetOnHostChangedInGame(logic.HostChanged);
                        SetOnGameEnded(logic.NetworkGameEnded);

                        // When the flag is set, this machine reports its own player slot as ready
                        // immediately instead of waiting for a 'U' command.
                        if (waitForGameState)
                        {
                            for (int i = 0; i < pairings.Length; i++)
                            {
                                if (pairings[i].netPlayerID == GetLocalPlayerID())
                                {
                                    NetworkOutput.Instance.IsReadyToPlay(pairings[i].playerIndex);
                                    break;
                                }
                            }
                        }
                        break;
                    case 'm':
                        int count = packetReader.ReadByte();

                        // The lobby AI count is applied only on non-host machines, and only when a
                        // callback is set.
                        if (setAIPlayerCountInLobby != null && !IsHost())
                        {
                            setAIPlayerCountInLobby(count);
                        }
                        break;
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                        // The digit gives the player index, for example '2' gives 2. The next
                        // character is a subcommand that NetworkInput reads from the same reader.
                        byte playerIndex = (byte)(command - '0');
                        command = packetReader.ReadChar();
                        NetworkInput.Instance.HandlePlayerNetworkInput(command, packetReader, playerIndex);
                        break;
                    case 'U':
                        // After applying the host's full game state, this machine reports its own
                        // slot as ready and stops waiting for game state.
                        NetworkInput.Instance.ReceiveGameState(logic, packetReader, gameTime);
                        for (int i = 0; i < pairings.Length; i++)
                        {
                            if (pairings[i].netPlayerID == GetLocalPlayerID())
                            {
                                NetworkOutput.Instance.IsReadyToPlay(pairings[i].playerIndex);
                                break;
                            }
                        }
                        waitingForGameState = false;
                        break;
                    case 'W':
                        NetworkInput.Instance.ReceiveVerifyGameState(logic, packetReader);
                        break;
                    case 'X':
                        // A restart is ignored while this machine is still waiting for its first
                        // game state.
                        if (!waitingForGameState)
                        {
                            logic.RestartGame();
                        }
                        break;
                    case 'Y':
                        // A 'Y' command carries the level name, a full display name, the rig and
                        // the environment. The board is previewed, and the full name goes to the
                        // preview callback if one is set.
                        levelName = packetReader.ReadString();
                        string fullLevelName = packetReader.ReadString();
                        levelRig = packetReader.ReadString();
                        levelEnvironment = packetReader.ReadString();
                        GameBoard previewBoard = new GameBoard();
                        previewBoard.LoadBoard(levelName, levelRig, levelEnvironment, content);
                        logic.PreviewBoard(previewBoard);
                        if (onReceivedLevelPreview != null)
                        {
                            onReceivedLevelPreview(fullLevelName);
                        }
                        break;
                }
            }
        }



    }
}
