/*
 * Runs the rules of a turn-based sliding-crate board game as a state machine that Update steps
 * once per frame. Update reads gameState and hands off to one handler for local human input, one
 * for the local AI, or one that replays moves from remote players. Initialize must run once first.
 * BeginGame then builds the players, the ice blocks and the AI board from the controller pairings,
 * and Reset or FinishGameOver tears them down again. Moves, pushes, new crates and ice placements
 * share helpers that change the board, play positional sounds and adjust HUD counters. Networked
 * local actions are mirrored through NetworkOutput.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;

using SynapseGaming.LightingSystem.Rendering.Forward;
using SynapseGaming.LightingSystem.Rendering;

using BlockSlider.HUD;
using BlockSlider.FrontEnd;
using BlockSlider.Blocks;
using BlockSlider.Helpers;
using PlayerColour = BlockSlider.BlockSlider.PlayerColour;

namespace BlockSlider
{
    /// <summary>
    /// All match state lives in private fields. Many of them have public setters, so other classes
    /// can overwrite the current player, turn timing and pending push data directly, without going
    /// through the state handlers that normally keep them consistent.
    /// </summary>
    class GameLogic
    {
        #region Enums
        /// <summary>
        /// The declaration order matters. Update treats every state strictly after PreGame and
        /// before GameOver as an active match when it schedules the network test disconnects.
        /// Paused and GameEndedPrematurely come after GameOver, so they fall outside that range,
        /// and inserting a new state changes which states count as active.
        /// </summary>
        public enum GameState {
            PreGame,            // Pre game
            WaitForNetwork,
            Setup,              // Setup game
            NextPlayer,         // Determine the next player
            WaitForNextPlayer,  // Selected a Player block
            WaitForInput,       // Wait for input
            WaitForMove,        // Wait for move
            Move,               // Move blocks
            MovePushedBlock,    // Move a pushed block
            SelectNeutralBlock, // Player chooses which neutral block to place this turn
            PlaceNeutralBlock,  // Player chooses where to place the selected neutral block
            GameOver,            // Game is over
            Paused,
            GameEndedPrematurely
        }
        #endregion
        /// <summary>
        /// Update returns one of these each frame. Each value other than Continue is returned only
        /// after Reset has already cleared the match, so it tells the caller both that play is over
        /// and how it ended.
        /// </summary>
        public enum LogicExit
        {
            Continue,
            LocalGameEnded,
            NetworkedGameEndedAsHost,
            NetworkedGameEndedAsClient,
            NetworkedGameUserLeftGame
        }

        #region Class Definitions

        /// <summary>
        /// Links a player slot to its controller and owner. playerIndex is used directly as an
        /// index into the players array, whose length is the number of pairings. Every pairing
        /// therefore needs a distinct playerIndex below that count, or some slots are never
        /// configured.
        /// </summary>
        public class PlayerControllerPairing
        {
            public int playerIndex;
            public int controllerIndex;
            public bool remotePlayer;
            public bool aiPlayer;
            /// <summary>
            /// Compared with NetworkHelper's local player ID to decide whether this slot belongs to
            /// this machine. The value is also stored on the Player as its NetworkID.
            /// </summary>
            public byte netPlayerID;
        }

        /// <summary>
        /// Match options chosen before play. They are copied into the HUD, used for the turn clock
        /// and used for the victory test. A default instance has every field at zero, and Reset
        /// uses one to blank the HUD.
        /// </summary>
        public class GameSetup
        {
            public int totalNumberOfCrates;
            public int cratesToGetHome;
            /// <summary>
            /// Seconds allowed for one turn. UpdateWaitForNextPlayer adds it to the current game
            /// time to get turnExpiryTime, and Update also uses it as the upper clamp on the HUD
            /// countdown.
            /// </summary>
            public double roundTimeLimit;
            public int aiAggressionLevel;
        }

        /// <summary>
        /// Values the HUD reads after each Update. Every array has exactly four entries whatever
        /// the player count. The per-player arrays are indexed by player colour, while iceBlockAges
        /// is indexed by ice block number.
        /// </summary>
        public class GameLogicHUDUpdateInfo
        {
            public double timeRemaining;
            public bool showTurnTimer;
            public bool showControlPrompt;
            public bool[] showFullControls;
            public int playerNumber;
            public GameState gameState;
            public int winningPlayer;
            public bool playerBlockSelected;
            public int[] playerStartBlocksCount;
            public int[] playerHomeBlocksCount;
            public int numberOfPlayers;

            public int startBlocks;
            public int scoreTarget;
            public bool nextBlockIsStart;
            public bool previousBlockIsStart;
            public bool canCycleBlocks;
            public bool canSelectIceBlock;
            public bool canPlaceIceBlock;
            public int actionsRemaining;
            public int totalActions;

            /// <summary>
            /// Age written into iceBlockAges when an ice block is placed. BeginGame sets it to the
            /// player count plus one, and Init never resets it.
            /// </summary>
            public int maxIceBlockAge;
            public int[] iceBlockAges;

            public bool pushBlock;

            /// <summary>
            /// Seconds left in the pre-turn countdown. Only UpdateWaitForNextPlayer writes it,
            /// clamped at zero.
            /// </summary>
            public float timeTillTurnStart;

            public bool showControls;

            public string gameOverMessage;

            /// <summary>
            /// The arrays are allocated before Init because Init writes into them rather than
            /// creating them. Calling Init with a default GameSetup leaves the timer, start counts
            /// and score target at zero.
            /// </summary>
            public GameLogicHUDUpdateInfo()
            {
                playerStartBlocksCount = new int[4];
                playerHomeBlocksCount = new int[4];
                iceBlockAges = new int[4];
                showFullControls = new bool[4];

                Init( new GameSetup() );
            }

            /// <summary>
            /// Puts every HUD value back to its pre-game default, taking the timer, start crate
            /// count and score target from gameSetup. Each player's full control prompt starts
            /// switched on.
            /// </summary>
            public void Init( GameSetup gameSetup)
            {
                timeRemaining = gameSetup.roundTimeLimit;
                showTurnTimer = false;
                showControlPrompt = false;
                playerNumber = -1;
                gameState = GameState.Setup;
                winningPlayer = -1;
                playerBlockSelected = false;
                for( int i = 0; i < 4; i++ )
                {
                    playerStartBlocksCount[i] = gameSetup.totalNumberOfCrates;
                    playerHomeBlocksCount[i] = 0;
                    showFullControls[i] = true;
                    iceBlockAges[i] = 0;
                }

                startBlocks = gameSetup.totalNumberOfCrates;
                scoreTarget = gameSetup.cratesToGetHome;
                numberOfPlayers = 0;

                nextBlockIsStart = false;
                previousBlockIsStart = false;
                canCycleBlocks = false;
                canSelectIceBlock = false;
                canPlaceIceBlock = false;
                totalActions = 0;
                actionsRemaining = 0;

                showControls = false;

                gameOverMessage = "Congratulations, you are the winner!";
            }
        }

        /// <summary>
        /// A snapshot of host state that a client uses to correct itself. This class only sets
        /// received and verified. Once received is set, UpdateWaitForNextPlayer runs
        /// VerifyNetworkedGameState, which copies every mismatched value over local state and then
        /// clears received.
        /// </summary>
        public class VerifyState
        {
            public class VerifyPlayerState
            {
                public class VerifyCrateState
                {
                    public bool atHome;
                    public Vector2 position;

                    public VerifyCrateState() { position = Vector2.Zero; }
                }

                public int numberOfCrates;
                public int selectedCrate;

                public VerifyCrateState[] crateVerify;
                public VerifyPlayerState()
                {
                    // Seven crate slots are allocated per player. VerifyNetworkedGameState reads
                    // the first numberOfCrates of them, so the snapshot can only describe up to
                    // seven crates for each player.
                    crateVerify = new VerifyCrateState[7];
                    for (int i = 0; i < 7; ++i)
                    {
                        crateVerify[i] = new VerifyCrateState();
                    }

                }
            }

            public class VerifyNeutralsState
            {
                public Vector2 position;
                public int age;

                /// <summary>
                /// Age starts at -1 and position at the origin until a snapshot fills them in.
                /// </summary>
                public VerifyNeutralsState() { position = Vector2.Zero; age = -1; }
            }

            public int numberOfPlayers;
            public int playerNumber;
            public int turnNumber;

            public VerifyPlayerState[] playerVerify;
            public VerifyNeutralsState[] neutralVerify;

            /// <summary>
            /// verified false means a client still needs this turn's snapshot. received true means
            /// a snapshot has arrived and has not yet been applied.
            /// </summary>
            public bool verified;
            public bool received;

            public VerifyState()
            {
                playerVerify = new VerifyPlayerState[4];
                neutralVerify = new VerifyNeutralsState[4];
                for (int i = 0; i < 4; ++i)
                {
                    playerVerify[i]  = new VerifyPlayerState();
                    neutralVerify[i] = new VerifyNeutralsState();
                }
            }
        }

        #endregion

        #region Properties

        VerifyState netVerifyState = new VerifyState();
        public VerifyState NetVerifyState { get { return netVerifyState; } }

        public PlayerControllerPairing[] PlayerControllerPairings { get { return playerControllerPairings; } }

        public Player[] Players { get { return players; } }
        public NeutralBlock[] NeutralBlocks { get { return neutralBlocks; } }
        public GameSetup GetGameSetup { get { return gameSetup; } }
        public GameBoard Board { get { return board; } }

        GameLogicHUDUpdateInfo hudUpdateInfo = new GameLogicHUDUpdateInfo();
        public GameLogicHUDUpdateInfo HudUpdateInfo { get { return hudUpdateInfo; } }

        public GameState PreWaitForNetworkState { get { return preWaitForNetworkState; } }

        public int NumberOfPlayers
        {            
            get { return numberOfPlayers; }
            set { numberOfPlayers = value; }
        }
        public GameState AccessGameState
        {
            get { return gameState; }
            set { gameState = value; }
        }

        /// <summary>
        /// Setting this also switches currentPlayer, so players must already exist from BeginGame.
        /// Unlike UpdateNextPlayer, it does not touch HUD prompts, action counts or ice block ages.
        /// </summary>
        public PlayerColour PlayerNumber
        {
            get { return playerNumber; }
            set { playerNumber = value; currentPlayer = players[(int)playerNumber]; }
        }
        public int NeutralBlockToPlace
        {
            get { return neutralBlockToPlace; }
            set { neutralBlockToPlace = value; }
        }
        public Vector2 PlaceNeutralBlockPosition
        {
            get { return placeNeutralBlockPosition; }
            set { placeNeutralBlockPosition = value; }
        }
        public double TurnExpiryTime
        {
            get { return turnExpiryTime; }
            set { turnExpiryTime = value; }
        }
        public double TurnStartTime
        {
            get { return turnStartTime; }
            set { turnStartTime = value; }
        }
        public int TurnNumber
        {
            get { return turnNumber; }
            set { turnNumber = value; }
        }
        public bool PushBlock
        {
            get { return pushBlock; }
            set { pushBlock = value; }
        }

        public Vector2 PushFrom
        {
            get { return pushFrom; }
            set { pushFrom = value; }
        }
        public Vector2 PushTo
        {
            get { return pushTo; }
            set { pushTo = value; }
        }
        public Vector2 PushDirection
        {
            get { return pushDirection; }
            set { pushDirection = value; }
        }
        public int PushedPlayer
        {
            get { return pushedPlayer; }
            set { pushedPlayer = value; }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Saved at the start of each Update so that code running outside Update, such as network
        /// callbacks and PreviewBoard, can pass on a valid GameTime.
        /// </summary>
        GameTime lastUpdateGameTime;

        // Internal state
        GameState gameState;
        /// <summary>
        /// The state to return to when WaitForNetwork ends. While waiting, ApplyNetworkInputs and
        /// UpdateAIBoardWithMovingBlocks read it to find out whether a block was in mid-move.
        /// </summary>
        GameState preWaitForNetworkState;
        PlayerColour playerNumber;
        Player[] players;
        Player currentPlayer;
        NeutralBlock [] neutralBlocks;
        /// <summary>
        /// Index into neutralBlocks of the ice block being placed, or -1 when none is chosen.
        /// DoPlaceNeutralBlock and the network replay both reset it to -1 after placing.
        /// </summary>
        int neutralBlockToPlace;
        Vector2 placeNeutralBlockPosition;
        /// <summary>
        /// Game time in seconds before which the placement cursor ignores the stick, so it moves at
        /// most once every 0.1 seconds.
        /// </summary>
        float nextPlaceNeutralBlockStickInput;

        /// <summary>
        /// turnExpiryTime and turnStartTime are absolute game times in seconds, not durations.
        /// Pause and WaitForNetwork shift them forward by each frame's elapsed time so the turn
        /// clock stops.
        /// </summary>
        double turnExpiryTime;
        double turnStartTime;
        int turnNumber;

        // State relating to a pending push action
        bool pushBlock;
        /// <summary>
        /// Pending push: pushFrom holds the crate to push, pushTo is where it goes, and
        /// pushedPlayer indexes the owner in players. CheckPush, the AI and the network replay fill
        /// these fields, and DoPush consumes them.
        /// </summary>
        Vector2 pushFrom;
        Vector2 pushTo;
        Vector2 pushDirection;
        int pushedPlayer;

        /// <summary>
        /// The move direction from the previous frame. The OK and Bad move sounds play only when
        /// the stick direction changes, not on every frame it is held.
        /// </summary>
        Vector2 previousLeftStickDirection;

        // Game logic parameters, taken from the options screen
        int numberOfPlayers;
        GameBoard board;
        GameSetup gameSetup;
        PlayerControllerPairing[] playerControllerPairings;

        // Player sound emitter
        SoundBank blockSoundBank;
        AudioListener ear;
        AudioEmitter soundEmitter;
        /// <summary>
        /// The looping slide cue while a block is moving. It is stopped and set to null when
        /// movement ends, on Pause and on Reset. UpdateMove creates a new one if it finds null.
        /// </summary>
        Cue slideSound;

        bool networkedGame;

        // whether a player's next turn is delayed 
        // because there are still updates from the previous player
        bool delayedRemoteNextPlayer;

        /// <summary>
        /// aiPerformingAction marks an AI action that is started but not finished, such as choosing
        /// an ice block before placing it. While it is true, no new async search is started.
        /// </summary>
        bool aiPerformingAction;
        bool aiFoundAction;
        int aiActionBlock;
        Vector2 aiActionPosition = Vector2.Zero;
        Vector2 aiPreviousActionPosition = Vector2.Zero;

        /// <summary>
        /// Thinking means no action has been chosen yet. UpdateAIPlayer treats any other value as a
        /// decided action.
        /// </summary>
        AI.AIBoard.AIAction aiCurrentAction = AI.AIBoard.AIAction.Thinking; // NB. temporary action.

        /// <summary>
        /// Absolute game time until which the AI holds its next step so the camera can catch up,
        /// with -1 meaning no hold. The multiplier adds 0.1 seconds per board unit travelled. For
        /// example, a jump from (2,3) to (5,7) has length 5 and waits 0.5 seconds.
        /// </summary>
        double aiWaitForCamera = -1;
        double aiStandardWaitForCamera = 0.75;
        double aiWaitForCameraMult = 0.1;

        /// <summary>
        /// PlaceNeutralBlock is used as the value meaning no change is pending. Any other value is
        /// applied as gameState once the camera wait has passed, and then this is reset.
        /// </summary>
        GameState aiDelayedState = GameState.PlaceNeutralBlock;


        /// <summary>
        /// The state saved by Pause and restored by Resume. DrawMovingPlayerBlocks also reads it so
        /// a paused slide stays visible.
        /// </summary>
        GameState prePauseState;

        /// <summary>
        /// True only while this class has paused itself because the system Guide overlay opened.
        /// Update resumes play only in that case, not after a pause the player asked for.
        /// </summary>
        bool pausedForGuide = false;

        #endregion

        #region Initialization

        /// <summary>
        /// Constructor for game logic class
        /// </summary>
        public GameLogic()
        {
        }

        /// <summary>
        /// Must be called once before BeginGame or any Update. The four-element neutralBlocks array
        /// is allocated only here and reused by every later match.
        /// </summary>
        public void Initialize(GameBoard board, SoundBank blockSoundBank, AudioListener ear)
        {
            this.board = board;

            this.blockSoundBank = blockSoundBank;

            this.ear = ear;
            this.soundEmitter = new AudioEmitter();

            neutralBlocks = new NeutralBlock[4];

            gameState = GameState.PreGame;
            preWaitForNetworkState = GameState.PreGame;

            delayedRemoteNextPlayer = false;
            playerNumber = PlayerColour.None;
            currentPlayer = null;

            prePauseState = GameState.Paused;
        }
        
        /// <summary>
        /// Returns the logic to PreGame and drops every per-match object. Board.Reset runs last, so
        /// the board is still intact while the sound and ice blocks are being cleared.
        /// </summary>
        private void Reset()
        {
            gameState = GameState.PreGame;
            preWaitForNetworkState = GameState.PreGame;
            delayedRemoteNextPlayer = false;

            playerNumber = PlayerColour.None;
            currentPlayer = null;
            // The loop is bounded by numberOfPlayers, so it has to run before numberOfPlayers is
            // set to zero below.
            for (int i = 0; i < numberOfPlayers; ++i )
            {
                players[i] = null;
            }
            players = null;

            numberOfPlayers = 0;

            for( int i = 0; i < 4; ++i )
            {
                neutralBlocks[i] = null;
            }
            // Both the array slots and the shared NeutralBlock instance data are cleared.
            // BeginGame rebuilds both with CompileInstances.
            NeutralBlock.ClearInstances();

            hudUpdateInfo.Init(new GameSetup());

            turnNumber = 0;

            if( slideSound != null )
            {
                slideSound.Stop(AudioStopOptions.Immediate);
            }
            slideSound = null;

            board.Reset();
        }

        #endregion

        #region Updates

        /// <summary>
        /// Swaps in the board that the next BeginGame will use. If a match is already running, it
        /// is ended first: a networked client goes through NetworkGameEnded, which also changes
        /// front-end screens, and every other case only calls Reset.
        /// </summary>
        public void PreviewBoard(GameBoard board)
        {
            if (gameState != GameState.PreGame)
            {
                if (networkedGame && !NetworkHelper.Instance.IsHost())
                {
                    NetworkGameEnded(lastUpdateGameTime);
                }
                else
                {
                    Reset();
                }
            }

            this.board = board;
        }

        /// <summary>
        /// Builds a new match from the pairings. The HUD and board are initialised first, because
        /// each Player is given its start block from the board. Ownership and readiness flags are
        /// then set, four hidden ice blocks are created, an AI board is built if needed, and the
        /// first turn is set up for Blue.
        /// </summary>
        public void BeginGame(PlayerControllerPairing[] pairings, GameSetup gameSetup)
        {
            Print("BeginGame");

            this.gameSetup = gameSetup;

            playerControllerPairings = pairings;

            hudUpdateInfo.Init(gameSetup);

            board.Init( gameSetup );

            CrateInput.Instance.AssociateControl( pairings );

            numberOfPlayers = pairings.Length;

            hudUpdateInfo.numberOfPlayers = numberOfPlayers;
            players = new Player[numberOfPlayers];
            for (int i = 0; i < numberOfPlayers; i++)
            {
                // Each Player's colour equals its array index, which is why code elsewhere casts
                // between int and PlayerColour freely.
                players[i] = new Player((PlayerColour)i, board.GetStartBlock((PlayerColour)i), gameSetup);
            }

            bool hasAIPlayer = false;

            // player, controllerIndex pairings
            networkedGame = NetworkHelper.Instance != null && NetworkHelper.Instance.ValidSession();

            Notifications.Instance.ClearNotifications();

            foreach (PlayerControllerPairing pairing in pairings)
            {
                players[pairing.playerIndex].RemotePlayer = pairing.remotePlayer;
                players[pairing.playerIndex].NetworkID = pairing.netPlayerID;
                players[pairing.playerIndex].FakePlayer = false;

                // A slot becomes AI when its pairing asks for it. It also becomes AI when
                // RunAITests is set and neither network test flag is set, in which case every slot
                // in the match is AI.
                if ( ( BlockSlider.Game.RunAITests && (!(BlockSlider.Game.RunNetworkTestsAsHost || BlockSlider.Game.RunNetworkTestsAsClient) )) || pairing.aiPlayer )
                {
                    // An AI run by another machine is marked RemoteAIPlayer and is replayed like a
                    // remote player. Only a local AI sets hasAIPlayer.
                    if ( pairing.remotePlayer )
                    {
                        players[pairing.playerIndex].RemoteAIPlayer = true;
                        players[pairing.playerIndex].LocalAIPlayer = false;
                    }
                    else
                    {
                        players[pairing.playerIndex].RemoteAIPlayer = false;
                        players[pairing.playerIndex].LocalAIPlayer = true;
                        hasAIPlayer = true;
                    }
                    
                    // AI slots are ready at once. In a networked match, WaitForNetwork only waits
                    // for slots whose ReadyToPlay is still false.
                    players[pairing.playerIndex].ReadyToPlay = true;

                    Notifications.Instance.AddNotification("Player " + ((PlayerColour)pairing.playerIndex).ToString() + " is AI", BlockSlider.hudPlayerColours[pairing.playerIndex]);

                }
                else
                {
                    players[pairing.playerIndex].RemoteAIPlayer = false;
                    players[pairing.playerIndex].LocalAIPlayer = false;
                    // For a networked human slot, only the one owned by this machine is ready.
                    // Every other human slot stays not ready until NetworkInput reports it during
                    // WaitForNetwork.
                    if ( networkedGame )
                    {
                        if (pairing.netPlayerID == NetworkHelper.Instance.GetLocalPlayerID())
                        {
                            Notifications.Instance.AddNotification("You have joined the game as " + ((PlayerColour)pairing.playerIndex).ToString(), BlockSlider.hudPlayerColours[pairing.playerIndex]);
                            players[pairing.playerIndex].ReadyToPlay = true;

                            // With a network test flag set, the local slot is played by the AI but
                            // marked FakePlayer. Because of that, PlayerJoinedGame never hands it
                            // to a joining player and UpdateNextPlayer does not rumble its
                            // controller. Both disconnect timers are also cleared so Update
                            // schedules them again.
                            if (BlockSlider.Game.RunNetworkTestsAsClient || BlockSlider.Game.RunNetworkTestsAsHost)
                            {
                                players[pairing.playerIndex].LocalAIPlayer = true;
                                players[pairing.playerIndex].FakePlayer = true;

                                nextClientDisconnectTime = -1;
                                nextHostDisconnectTime = -1;
                            }
                        }
                        else
                        {
                            string gamerName = NetworkHelper.Instance.GetGamerName(pairing.netPlayerID);
                            if (gamerName != null)
                            {
                                Notifications.Instance.AddNotification(gamerName + " is playing as " + ((PlayerColour)pairing.playerIndex).ToString(), BlockSlider.hudPlayerColours[pairing.playerIndex]);
                            }
                            players[pairing.playerIndex].ReadyToPlay = false;
                        }
                    }
                }
            }

            NeutralBlock.ClearInstances();
            // Ice blocks get an age of one more than the player count. They start off the board at
            // (-1,-1), hidden, and become visible on the board only once placed.
            hudUpdateInfo.maxIceBlockAge = numberOfPlayers + 1;
            for (int i = 0; i < 4; ++i)
            {
                neutralBlocks[i] = new NeutralBlock(new Vector2(-1, -1), numberOfPlayers + 1);
                neutralBlocks[i].Visible = false;
            }
            NeutralBlock.CompileInstances();

            delayedRemoteNextPlayer = false;

            // The AI board is built when a local AI exists, and in every networked match. The
            // leave and host-change handlers later call AI.AIBoard.Instance when they turn a
            // departed player's slot into AI.
            if (hasAIPlayer)
            {
                new AI.AIBoard( board, this, gameSetup );
            }
            else if ( networkedGame )
            {
                new AI.AIBoard( board, this, gameSetup );
            }


            // The match starts with no snapshot pending. On a client, each UpdateNextPlayer clears
            // verified again so that the turn waits for the host's snapshot.
            netVerifyState.received = false;
            netVerifyState.verified = true;

            pausedForGuide = false;

            // Blue takes the first turn because UpdateNextPlayer does not advance the player while
            // turnNumber is zero.
            playerNumber = PlayerColour.Blue;
            hudUpdateInfo.playerNumber = (int)playerNumber;
            hudUpdateInfo.showControlPrompt = false;
            hudUpdateInfo.showTurnTimer = false;

            // Networked matches first wait until every slot is ready and then continue from Setup.
            // Local matches go straight to Setup.
            preWaitForNetworkState = GameState.Setup;
            if (networkedGame)
                gameState = GameState.WaitForNetwork;
            else
                gameState = GameState.Setup;
        }

        /// <summary>
        /// Stops the slide loop immediately, and sets slideSound to null so UpdateMove starts a new
        /// loop after Resume.
        /// </summary>
        public void Pause()
        {
            // A second Pause is ignored. Otherwise prePauseState would become Paused and Resume
            // could never leave the paused state.
            if (gameState == GameState.Paused)
                return;

            prePauseState = gameState;
            gameState = GameState.Paused;

            if (slideSound != null)
            {
                slideSound.Stop(AudioStopOptions.Immediate);
            }
            slideSound = null;

        }

        /// <summary>
        /// Restores the saved state and sets the HUD prompts using the same rules as
        /// UpdateNextPlayer. AI turns hide both prompts, remote humans show only the prompt, and
        /// local humans show the full controls. The controller is not rumbled again.
        /// </summary>
        public void Resume()
        {
            gameState = prePauseState;

            if (currentPlayer == null)
            {
                hudUpdateInfo.showControlPrompt = false;
                hudUpdateInfo.showControls = false;
            }
            else if (currentPlayer.LocalAIPlayer || currentPlayer.RemoteAIPlayer)
            {
                hudUpdateInfo.showControlPrompt = false;
                hudUpdateInfo.showControls = false;
            }
            else if (currentPlayer.RemotePlayer)
            {
                hudUpdateInfo.showControlPrompt = true;
                hudUpdateInfo.showControls = false;
            }
            else
            {
                hudUpdateInfo.showControlPrompt = true;
                hudUpdateInfo.showControls = true;
            }

            hudUpdateInfo.showTurnTimer = true;
        }

        // Is the current turn due to a move by the local player?
        public bool IsLocalPlayersTurn( PlayerIndex controllingPlayer )
        {
            if (currentPlayer == null)
            {
                return false;
            }

            if( networkedGame )
            {
                if( currentPlayer.NetworkID == NetworkHelper.Instance.GetLocalPlayerID() && !currentPlayer.LocalAIPlayer )
                {
                    return true;
                }
                return false;
            }
            else
            {
                if( currentPlayer.LocalAIPlayer ||
                    CrateInput.Instance.GetPlayerController( (int)currentPlayer.PlayerColour) != controllingPlayer )
                {
                    return false;
                }
                return true;
            }
        }

        #endregion

        #region Gameplay Options

        /// <summary>
        /// Ends the current turn on the next Update. In a networked match a timeout is sent under
        /// the current player's number so other machines advance too.
        /// </summary>
        public void SkipTurn()
        {
            gameState = GameState.NextPlayer;
            if( networkedGame )
            {
                NetworkOutput.Instance.TimedOut((int)playerNumber);
            }
        }

        /// <summary>
        /// Only sets the state. The next Update closes any session, ends the AI, calls Reset and
        /// returns the exit code.
        /// </summary>
        public void EndGame()
        {
            gameState = GameState.GameEndedPrematurely;
        }

        /// <summary>
        /// Starts a fresh match with the same pairings and setup. In a networked match, this
        /// machine then announces its own slot as ready, using the first pairing whose netPlayerID
        /// matches the local ID.
        /// </summary>
        public void RestartGame()
        {
            Reset();
            BeginGame( playerControllerPairings, gameSetup );

            if( networkedGame )
            {
                for( int i = 0; i < playerControllerPairings.Length; ++i )
                {
                    if (playerControllerPairings[i].netPlayerID == NetworkHelper.Instance.GetLocalPlayerID())
                    {
                        NetworkOutput.Instance.IsReadyToPlay(playerControllerPairings[i].playerIndex);
                        break;
                    }
                }
            }
        }

        #endregion

        #region Game Logic

        /// <summary>
        /// Advances the match by one frame. It handles Guide pausing and the network test timers,
        /// runs the handler for the current state, and then refreshes the HUD countdown. It returns
        /// Continue while play goes on; every other value is returned after Reset has already run.
        /// </summary>
        public LogicExit Update(GameTime gameTime)
        {
            lastUpdateGameTime = gameTime;

            // While the network helper is waiting for a game state, nothing advances and the
            // camera orbits. Even the HUD state copy below is skipped.
            if (networkedGame && NetworkHelper.Instance.WaitingForGameState)
            {
                UpdateCameraIdle(gameTime);
                return LogicExit.Continue;
            }

            hudUpdateInfo.gameState = gameState;
            hudUpdateInfo.playerBlockSelected = false;

            // Only local matches pause for the Guide overlay, because a networked match keeps
            // running for everyone else. Play resumes only when the state is still Paused, so a
            // pause the player started in the meantime is kept.
            if (!networkedGame
                && gameState != GameState.Paused
                && gameState != GameState.PreGame
                && Guide.IsVisible)
            {
                Pause();
                pausedForGuide = true;
            }
            else if (pausedForGuide && !Guide.IsVisible)
            {
                if (gameState == GameState.Paused)
                    Resume();
                pausedForGuide = false;
            }

            // The network test flags schedule a forced disconnect at a random time during active
            // play, using the same random source for client and host.
            if (gameState > GameState.PreGame && gameState < GameState.GameOver)
            {
                if (BlockSlider.Game.RunNetworkTestsAsClient)
                {
                    if (nextClientDisconnectTime == -1)
                    {
                        // A client leaves 30 seconds from now plus Rand.Next(-5,5), an offset from
                        // -5 to 4 seconds. For example, at time 100 with offset -5 it leaves at
                        // 125. Resetting the timer to -1 afterwards allows a new schedule.
                        nextClientDisconnectTime = (float)(gameTime.TotalGameTime.TotalSeconds + 30 + BlockSlider.Rand.Next(-5,5));
                        nextHostDisconnectTime = -1;
                    }
                    else if (gameTime.TotalGameTime.TotalSeconds > nextClientDisconnectTime)
                    {
                        Print("Client leaves game at {0}", (int)gameTime.TotalGameTime.TotalSeconds);
                        gameState = GameState.GameEndedPrematurely;
                        nextClientDisconnectTime = -1;
                    }
                }
                else if (BlockSlider.Game.RunNetworkTestsAsHost)
                {
                    if (nextHostDisconnectTime == -1)
                    {
                        // A host leaves 45 seconds from now plus an offset from -7 to 6 seconds.
                        // It waits until no joining player is still getting ready, and until at
                        // least one remote human is ready.
                        nextHostDisconnectTime = (float)(gameTime.TotalGameTime.TotalSeconds + 45 + BlockSlider.Rand.Next(-7, 7));
                        nextClientDisconnectTime = -1;
                    }
                    else if (gameTime.TotalGameTime.TotalSeconds > nextHostDisconnectTime
                        && !NetworkHelper.Instance.IsWaitingForNewPlayerReadyToPlay() )
                    {
                        for (int i = 0; i < players.Length; ++i)
                        {
                            if (players[i].RemotePlayer && !players[i].RemoteAIPlayer && players[i].ReadyToPlay)
                            {
                                Print("Host leaves game at {0}", (int)gameTime.TotalGameTime.TotalSeconds);
                                gameState = GameState.GameEndedPrematurely;

                                // The test flags swap roles, so after leaving as host this machine
                                // runs the client test schedule.
                                BlockSlider.Game.RunNetworkTestsAsHost = false;
                                BlockSlider.Game.RunNetworkTestsAsClient = true;
                                nextHostDisconnectTime = -1;
                                nextClientDisconnectTime = -1;
                                break;
                            }
                        }
                    }
                }
            }

            switch (gameState)
            {
                case GameState.PreGame:
                    hudUpdateInfo.showControlPrompt = false;
                    hudUpdateInfo.showControls = false;
                    UpdateCameraIdle(gameTime);
                    break;

                case GameState.Paused:
                    // Pushing the start and expiry times forward by each paused frame's length
                    // freezes the countdowns. The start time only matters when the pause began
                    // during the pre-turn countdown.
                    if (prePauseState == GameState.WaitForNextPlayer)
                    {
                        turnStartTime += gameTime.ElapsedGameTime.TotalSeconds;
                    }
                    turnExpiryTime += gameTime.ElapsedGameTime.TotalSeconds;

                    hudUpdateInfo.showControlPrompt = false;
                    hudUpdateInfo.showControls = false;
                    hudUpdateInfo.showTurnTimer = false;
                    UpdateCameraIdle(gameTime);
                    break;

                case GameState.WaitForNetwork:
                    // The camera stays on the current player's selected block while waiting, but
                    // only after the first player has been chosen.
                    if (currentPlayer != null)
                    {
                        UpdateCameraGameplay(currentPlayer.UserBlocks[currentPlayer.SelectedBlock]);
                    }

                    if (preWaitForNetworkState == GameState.WaitForNextPlayer)
                    {
                        turnStartTime += gameTime.ElapsedGameTime.TotalSeconds;
                    }
                    turnExpiryTime += gameTime.ElapsedGameTime.TotalSeconds;

                    // This triggers a message in the messages window, and exit of the WaitForNetwork state when all players are ready.
                    // Ideally this could be a modal dialog box.
                    for (int i = 0; i < players.Length; ++i)
                    {
                        if (!players[i].ReadyToPlay)
                        {
                            players[i].ReadyToPlay = NetworkInput.Instance.IsReadyToPlay(i);
                            if (players[i].ReadyToPlay)
                            {
                                NetworkHelper.Instance.AcknowledgedPlayerReadyToPlay(i);
                            }
                            return LogicExit.Continue;
                        }
                    }
                    gameState = preWaitForNetworkState;
                    break;

                // Setup lasts exactly one frame before the first NextPlayer.
                case GameState.Setup:
                    gameState = GameState.NextPlayer;
                    break;

                case GameState.NextPlayer:
                    UpdateNextPlayer(gameTime);
                    break;

                case GameState.WaitForNextPlayer:
                    UpdateWaitForNextPlayer(board, gameTime);
                    break;

                // A networked remote human or remote AI is replayed from network input, a local AI
                // is driven by UpdateAIPlayer, and anything else reads this machine's controller.
                case GameState.WaitForInput:
                    if (networkedGame && currentPlayer.RemotePlayer)
                    {
                        UpdateRemotePlayer(board, gameTime);
                    }
                    else if (currentPlayer.LocalAIPlayer)
                    {
                        UpdateAIPlayer(board, gameTime);
                    }
                    else
                    {
                        UpdateWaitForInput(board, gameTime);
                        UpdateBlockSelectedFlag();
                    }

                    UpdateCameraGameplay(currentPlayer.UserBlocks[currentPlayer.SelectedBlock]);
                    break;

                case GameState.WaitForMove:
                    if (networkedGame && currentPlayer.RemotePlayer)
                    {
                        UpdateRemotePlayer(board, gameTime);
                    }
                    else if (currentPlayer.LocalAIPlayer)
                    {
                        UpdateAIPlayer(board, gameTime);
                    }
                    else
                    {
                        UpdateWaitForMove(board, gameTime);
                        UpdateBlockSelectedFlag();
                    }

                    UpdateCameraGameplay(currentPlayer.UserBlocks[currentPlayer.SelectedBlock]);
                    break;

                // Move has no remote branch. Once a remote move has started, its slide is animated
                // locally by UpdateMove like any other move.
                case GameState.Move:
                    if (currentPlayer.LocalAIPlayer)
                    {
                        UpdateAIPlayer(board, gameTime);
                    }
                    else
                    {
                        UpdateMove(board, gameTime);
                    }

                    UpdateCameraGameplay(currentPlayer.UserBlocks[currentPlayer.SelectedBlock]);
                    break;

                case GameState.MovePushedBlock:
                    if (currentPlayer.LocalAIPlayer)
                    {
                        UpdateAIPlayer(board, gameTime);
                    }
                    else
                    {
                        UpdateMovePushedBlock(board, gameTime);
                    }
                    break;

                // Every player type shares this handler. It only picks a free ice block and sets
                // the starting cursor, then moves straight on to PlaceNeutralBlock or back to
                // WaitForInput.
                case GameState.SelectNeutralBlock:
                    UpdateSelectNeutralBlock(board, gameTime);

                    break;

                case GameState.PlaceNeutralBlock:
                    if (networkedGame && currentPlayer.RemotePlayer)
                    {
                        UpdateRemotePlayer(board, gameTime);
                    }
                    else if (currentPlayer.LocalAIPlayer)
                    {
                        UpdateAIPlayer(board, gameTime);
                    }
                    else
                    {
                        UpdatePlaceNeutralBlock(board, gameTime);
                    }

                    // During placement the camera follows the placement cursor rather than the
                    // selected crate.
                    UpdateCameraGameplay(board.GetBoardBlock(placeNeutralBlockPosition));
                    break;

                case GameState.GameOver:

                    hudUpdateInfo.showControlPrompt = true;
                    hudUpdateInfo.showControls = true;
                    
                    // The game-over screen closes on any continue press, at once during AI tests,
                    // or when a networked session has stopped playing. In each case FinishGameOver
                    // runs Reset before returning.
                    if (BlockSlider.Game.RunAITests || CrateInput.Instance.AnyContinuePressed() || (networkedGame && !NetworkHelper.Instance.IsGamePlaying()))
                    {
                        blockSoundBank.PlayCue("MenuSelect");

                        return FinishGameOver();
                    }
                    else
                    {
                        UpdateCameraGameplay(board.RenderCentre);
                    }
                    break;

                // Ending early clears the selection, closes any network session and stops the AI.
                // It then resets, and reports NetworkedGameUserLeftGame in a networked match or
                // LocalGameEnded otherwise.
                case GameState.GameEndedPrematurely:
                    {
                        LogicExit exit = LogicExit.LocalGameEnded;
                        if (currentPlayer != null)
                        {
                            currentPlayer.SelectNone();
                        }

                        hudUpdateInfo.showControlPrompt = true;
                        hudUpdateInfo.showControls = true;

                        if (networkedGame)
                        {
                            NetworkHelper.Instance.CloseSession();
                            exit = LogicExit.NetworkedGameUserLeftGame;
                        }

                        if (AI.AIBoard.Instance != null)
                        {
                            AI.AIBoard.Instance.EndGame();
                        }

                        Reset();
                        return exit;
                    }
            }

            // During active play the HUD shows the time left, clamped between zero and
            // roundTimeLimit. For example, with a limit of 30, an expiry of 112.5 and a time of
            // 100, it shows 12.5. Between turns and outside play it shows the full limit.
            if (gameState != GameState.PreGame &&
                gameState != GameState.Setup &&
                gameState != GameState.GameOver &&
                gameState != GameState.NextPlayer &&
                gameState != GameState.WaitForNextPlayer &&
                gameState != GameState.GameEndedPrematurely)
            {
                hudUpdateInfo.timeRemaining = (float)(turnExpiryTime - gameTime.TotalGameTime.TotalSeconds);
                if (hudUpdateInfo.timeRemaining <= 0.0)
                {
                    hudUpdateInfo.timeRemaining = 0.0;
                }
                else if (hudUpdateInfo.timeRemaining >= gameSetup.roundTimeLimit)
                {
                    hudUpdateInfo.timeRemaining = gameSetup.roundTimeLimit;
                }
            }
            else
            {
                hudUpdateInfo.timeRemaining = 0.0;
                if (gameSetup != null)
                {
                    hudUpdateInfo.timeRemaining = gameSetup.roundTimeLimit;
                }
            }

            return LogicExit.Continue;
        }

        #region GameState Updates

        /// <summary>
        /// Hands the turn to the next player. It clears the old selection, wraps the player index,
        /// sets HUD prompts and the action budget, starts a 5.5 second countdown and ages every
        /// placed ice block. It also prepares the AI, increments turnNumber, and in a networked
        /// match sends or awaits the host snapshot.
        /// </summary>
        private void UpdateNextPlayer(GameTime gameTime)
        {
            if (currentPlayer != null)
            {
                currentPlayer.SelectNone();
                if (networkedGame && !currentPlayer.RemotePlayer)
                {
                    // Only locally controlled slots clear their press outputs. A remote player's
                    // outputs belong to its own machine.
                    NetworkOutput.Instance.ClearPressOutputs((int)playerNumber);
                }
            }

            hudUpdateInfo.showTurnTimer = true;
            hudUpdateInfo.timeRemaining = 60.0;

            // On turn zero the index is not advanced, so BeginGame's Blue plays first. After that
            // the index moves on by one and wraps to Blue once it reaches the player count.
            if (turnNumber != 0)
            {
                playerNumber++;
            }
            if ((int)playerNumber >= numberOfPlayers)
            {
                playerNumber = PlayerColour.Blue;
            }

            currentPlayer = players[(int)playerNumber];

            if (currentPlayer.RemoteAIPlayer || currentPlayer.LocalAIPlayer)
            {
                hudUpdateInfo.showControlPrompt = false;
                hudUpdateInfo.showControls = false;
            }
            else if (currentPlayer.RemotePlayer)
            {
                hudUpdateInfo.showControlPrompt = true;
                hudUpdateInfo.showControls = false;
            }
            else
            {
                // A local human's controller rumbles to signal the new turn, unless the slot is a
                // test FakePlayer.
                if( !currentPlayer.FakePlayer )
                {
                    CrateInput.Instance.ThrobController((int)playerNumber);
                }

                hudUpdateInfo.showControlPrompt = true;
                hudUpdateInfo.showControls = true;
            }

            hudUpdateInfo.playerNumber = (int)playerNumber;

            // The first turns get fewer actions; afterwards each turn has five.
            currentPlayer.ActionsRemaining = Math.Min(turnNumber + (6 - numberOfPlayers), 5);
            hudUpdateInfo.totalActions = currentPlayer.ActionsRemaining;
            hudUpdateInfo.actionsRemaining = hudUpdateInfo.totalActions;

            // The turn starts 5.5 seconds from now unless the player presses continue earlier, or
            // the player is AI.
            turnStartTime = gameTime.TotalGameTime.TotalSeconds + 5.5;

            // i always equals n, so iceBlockAges lines up with the ice block indexes.
            int i = 0;
            for (int n = 0; n < neutralBlocks.Length; ++n)
            {
                NeutralBlock neutral = neutralBlocks[n];
                if (neutral.OnBoard)
                {
                    // The position is saved before DecrementAge because the block is no longer on
                    // the board afterwards. The saved position is needed to revert that board
                    // cell.
                    Vector2 position = neutral.Position;
                    neutral.DecrementAge();

                    hudUpdateInfo.iceBlockAges[i] = neutral.Age;

                    // When aging takes a block off the board, it melts: a positional sound plays,
                    // the board cell reverts, and the HUD age drops to zero.
                    if (!neutral.OnBoard)
                    {
                        soundEmitter.Position = neutral.RenderPosition;
                        Cue cue = blockSoundBank.GetCue("IceBlockMelts");
                        cue.Apply3D(ear, soundEmitter);
                        cue.Play();

                        board.RevertBlock(position);
                        hudUpdateInfo.iceBlockAges[i] = 0;
                    }
                }
                else
                {
                    hudUpdateInfo.iceBlockAges[i] = 0;
                }

                i++;
            }

            // The AI is prepared before turnNumber is incremented, so ResetAsync_Action receives
            // the number of the turn just finished.
            if (currentPlayer.LocalAIPlayer)
            {
                Print("AI Starts turn");
                
                UpdateAIForNewPlayer(gameTime);

            }

            turnNumber++;

            gameState = GameState.WaitForNextPlayer;

            // At every turn start the host sends a full snapshot. A client marks itself
            // unverified, so UpdateWaitForNextPlayer holds the turn until that snapshot has been
            // applied.
            if (networkedGame)
            {
                if (NetworkHelper.Instance.IsHost())
                {
                    NetworkOutput.Instance.SendVerifyGameState( this, gameTime );
                }
                else
                {
                    netVerifyState.verified = false;
                }
            }
        }

        /// <summary>
        /// Readies the local AI for a fresh turn. It rebuilds the AI board from the real board and
        /// marks blocks still in flight as occupied. It then restarts the async search and sets the
        /// camera wait from the distance between the last and new action positions.
        /// </summary>
        public void UpdateAIForNewPlayer(GameTime gameTime)
        {
            AI.AIBoard.Instance.Update(board);
            UpdateAIBoardWithMovingBlocks();

            AI.AIBoard.Instance.ResetAsync_Action(turnNumber);

            aiPerformingAction = false;
            aiFoundAction = false;
            aiActionBlock = currentPlayer.SelectedBlock;
            aiPreviousActionPosition = aiActionPosition;
            aiActionPosition = currentPlayer.UserBlocks[currentPlayer.SelectedBlock].Position;
            aiWaitForCamera = gameTime.TotalGameTime.TotalSeconds + (aiPreviousActionPosition - aiActionPosition).Length() * aiWaitForCameraMult;

            aiCurrentAction = AI.AIBoard.AIAction.Thinking; // NB. temporary action.
            aiDelayedState = GameState.PlaceNeutralBlock;

        }

        /// <summary>
        /// turnExpiryTime is recomputed on every frame of the countdown, so the turn clock only
        /// starts when play actually begins.
        /// </summary>
        private void UpdateWaitForNextPlayer(GameBoard board, GameTime gameTime)
        {
            turnExpiryTime = gameTime.TotalGameTime.TotalSeconds + gameSetup.roundTimeLimit; 

            UpdateCameraGameplay(currentPlayer.UserBlocks[currentPlayer.SelectedBlock]);

            // A remote player that times out during the countdown loses the whole turn.
            if (currentPlayer.RemotePlayer && NetworkInput.Instance.TimedOut((int)playerNumber))
            {
                Print("P{0} : Remote Timeout" , (int)playerNumber);
                gameState = GameState.NextPlayer;
                return;
            }

            // If we're networked and not the host, we must wait for a VerifyGameState
            // This will sync up our gamestate with the host's.
            if (networkedGame
              && !NetworkHelper.Instance.IsHost()
              && !netVerifyState.verified)
            {
                if (netVerifyState.received)
                {
                    VerifyNetworkedGameState(gameTime);
                }
                else
                {
                    return;
                }
            }

            // Indicate time until we can start to play this turn
            double timeTillTurnStart = Math.Max(turnStartTime - gameTime.TotalGameTime.TotalSeconds, 0);
            hudUpdateInfo.timeTillTurnStart = (float)timeTillTurnStart;

            TickLastFiveSeconds(gameTime, timeTillTurnStart);

            // The turn starts when the countdown ends, at once for a local AI, or when the player
            // presses continue. The current block is selected and, for locally owned slots in a
            // networked match, announced. A local AI also sends its continue press.
            if ( timeTillTurnStart <= 0 || currentPlayer.LocalAIPlayer || CrateInput.Instance.ContinuePressed((int)playerNumber) )
            {
                currentPlayer.SelectCurrentBlock();
                if( networkedGame && !currentPlayer.RemotePlayer )
                {
                    if( currentPlayer.LocalAIPlayer )
                    {
                        NetworkOutput.Instance.ContinuePressed((int)playerNumber, true);
                    }
                    NetworkOutput.Instance.SetCurrentBlock((int)playerNumber, currentPlayer.SelectedBlock);
                }
                gameState = GameState.WaitForInput;
            }
        }

        /// <summary>
        /// Handles a local human's turn before a move is committed. It updates HUD flags, checks
        /// the timeout, and then takes the first of these inputs that is pressed: new crate, ice
        /// block, next block, previous block or stick direction. Each input ends the frame.
        /// </summary>
        private void UpdateWaitForInput(GameBoard board, GameTime gameTime)
        {
            // SelectedBlock indexes UserBlocks, where 0 is the start block. A next or previous
            // index of 0 therefore means cycling lands on the start block.
            int nextBlock = currentPlayer.GetNextBlock();
            int prevBlock = currentPlayer.GetPreviousBlock();

            // Update full controls
            if (CrateInput.Instance.ToggleControlPromptPressed((int)playerNumber))
            {
                hudUpdateInfo.showFullControls[(int)playerNumber] = (!hudUpdateInfo.showFullControls[(int)playerNumber]);
            }

            hudUpdateInfo.nextBlockIsStart = (nextBlock == 0);
            hudUpdateInfo.previousBlockIsStart = (prevBlock == 0);

            // Cycling is shown as unavailable when the next index wraps back to the current
            // selection, meaning only one entry can be selected.
            if(currentPlayer.SelectedBlock == nextBlock)
            {
                hudUpdateInfo.canCycleBlocks = false;
            }
            else
            {
                hudUpdateInfo.canCycleBlocks = true;
            }

            // Check for at least one unused neutral block that can be selected
            hudUpdateInfo.canSelectIceBlock = false;
            for (int i = 0; i < neutralBlocks.Length; ++i)
            {
                NeutralBlock neutral = neutralBlocks[i];
                if (!neutral.OnBoard)
                {
                    hudUpdateInfo.canSelectIceBlock = true;
                    break;
                }
            }

            // Check for a timeout
            double timeRemaining = turnExpiryTime - gameTime.TotalGameTime.TotalSeconds;

            TickLastFiveSeconds(gameTime, timeRemaining);

            if ( timeRemaining <= 0 )
            {
                if( networkedGame && !currentPlayer.RemotePlayer )
                {
                    NetworkOutput.Instance.TimedOut((int)playerNumber);
                }
                blockSoundBank.PlayCue("Timeout");
                gameState = GameState.NextPlayer;
                return;
            }

            // Start Crate
            if (currentPlayer.SelectedBlock == 0)
            {
                // The new-crate press uses up the frame even when no crate can be placed.
                if (CrateInput.Instance.NewCratePressed((int)playerNumber))
                {
                    // A crate is added only when fewer than totalNumberOfCrates are on the board
                    // and the start square is clear. If this uses the last action, the turn ends
                    // at once.
                    if (currentPlayer.PlayerBlocks.Count() < gameSetup.totalNumberOfCrates
                        && board.IsStartClear(playerNumber))
                    {
                        DoPlaceNewCrate(gameTime);

                        if (networkedGame && !currentPlayer.RemotePlayer)
                        {
                            NetworkOutput.Instance.PlacedNewCrate((int)playerNumber);
                            NetworkOutput.Instance.SetCurrentBlock((int)playerNumber, currentPlayer.SelectedBlock);
                        }

                        if (currentPlayer.ActionsRemaining <= 0)
                        {
                            gameState = GameState.NextPlayer;
                        }
                    }

                    // Else - there are no crates left to place.

                    return;
                }
            }

            // Select Ice Block
            if (CrateInput.Instance.SelectNeutralBlockPressed((int)playerNumber))
            {
                // Choosing an ice block clears the crate selection. UpdateSelectNeutralBlock then
                // picks the block and sets the starting cursor.
                blockSoundBank.PlayCue("SelectIceBlock");
                currentPlayer.SelectNone();
                if (networkedGame && !currentPlayer.RemotePlayer)
                {
                    NetworkOutput.Instance.SelectedNeutralBlock((int)playerNumber);
                }
                gameState = GameState.SelectNeutralBlock;
                return;
            }

            // Select next block 
            if (CrateInput.Instance.SelectNextPressed((int)playerNumber))
            {
                blockSoundBank.PlayCue("SwitchCrate");
                currentPlayer.SelectedBlock = nextBlock;
                if( networkedGame && !currentPlayer.RemotePlayer )
                {
                    NetworkOutput.Instance.SetCurrentBlock((int)playerNumber, nextBlock);
                }
                return;
            }
            // Select previous block
            if (CrateInput.Instance.SelectPreviousPressed((int)playerNumber))
            {
                blockSoundBank.PlayCue("SwitchCrate");
                currentPlayer.SelectedBlock = prevBlock;
                if( networkedGame && !currentPlayer.RemotePlayer )
                {
                    NetworkOutput.Instance.SetCurrentBlock((int)playerNumber, prevBlock);
                }
                return;
            }

            // The remainder of the selections require a crate to be selected, so we skip this part
            // if the crate isn't already selected.
            if (currentPlayer.SelectedBlock == 0)
            {
                return;
            }

            // Check for move input
            Vector2 direction = CrateInput.Instance.GetMoveDirection((int)playerNumber);

            // Check for any valid move locations in that direction
            Vector2 destination = new Vector2();
            bool canMove = false, canPush = false;
            board.ClearHighlight();

            if (direction != Vector2.Zero)
            {
                // The code treats Highlight's result as whether the selected crate can slide in
                // that direction, with destination set to where it would stop. If it cannot slide,
                // the square one step beyond is checked for a pushable crate. For example, with
                // destination (3,4) and direction (1,0), the push check is at (4,4).
                canMove = board.Highlight(currentPlayer.GetSelectedBlockPosition(), direction, playerNumber, out destination);

                if (!canMove)
                {
                    canPush = CheckPush(destination + direction, direction);
                }
            }

            // A valid direction only moves to WaitForMove. Nothing is committed until the accept
            // button is pressed there.
            if (canMove || canPush)
            {
                blockSoundBank.PlayCue("OKMove");
                gameState = GameState.WaitForMove;
            }
            else if (direction != Vector2.Zero && direction != previousLeftStickDirection)
                blockSoundBank.PlayCue("BadMove");

            hudUpdateInfo.pushBlock = canPush;

            previousLeftStickDirection = direction;
        }

        /// <summary>
        /// Holds a chosen direction until the player accepts, changes it or lets go. The highlight
        /// and the push check are redone every frame from the current stick, so accepting uses
        /// whatever direction is held at that moment.
        /// </summary>
        private void UpdateWaitForMove(GameBoard board, GameTime gameTime)
        {
            // Check for a direction change
            Vector2 direction = CrateInput.Instance.GetMoveDirection((int)playerNumber);

            // Check for any valid move locations in that direction
            Vector2 destination = new Vector2();
            bool canMove = false, canPush = false;
            board.ClearHighlight();
            if (direction != Vector2.Zero)
            {
                canMove = board.Highlight(currentPlayer.GetSelectedBlockPosition(), direction, playerNumber, out destination);
                if (!canMove)
                {
                    canPush = CheckPush(destination + direction, direction);
                }
            }

            hudUpdateInfo.pushBlock = canPush;

            // Update full controls
            if (CrateInput.Instance.ToggleControlPromptPressed((int)playerNumber))
            {
                hudUpdateInfo.showFullControls[(int)playerNumber] = (!hudUpdateInfo.showFullControls[(int)playerNumber]);
            }

            // Check for staying still
            bool accept = CrateInput.Instance.AcceptMovePressed((int)playerNumber);

            // Check for a timeout
            double timeRemaining = turnExpiryTime - gameTime.TotalGameTime.TotalSeconds;

            TickLastFiveSeconds(gameTime, timeRemaining);

            // The timeout is checked before accept, so a press on the frame time runs out is lost.
            // canPush is only tried when canMove is false, so at most one of the two accept
            // branches can run.
            if (timeRemaining <= 0)
            {
                if( networkedGame && !currentPlayer.RemotePlayer )
                {
                    NetworkOutput.Instance.TimedOut((int)playerNumber);
                }
                blockSoundBank.PlayCue("Timeout");
                board.ClearHighlight();
                gameState = GameState.NextPlayer;
            }
            else if (canPush && accept)
            {
                if( networkedGame && !currentPlayer.RemotePlayer )
                {
                    NetworkOutput.Instance.DoPush((int)playerNumber, pushFrom, pushTo);
                }
                // A push costs its action at once. A slide's action is taken later in UpdateMove,
                // when the crate stops.
                hudUpdateInfo.actionsRemaining--;
                currentPlayer.DecrementActionCount();

                DoPush();

                gameState = GameState.MovePushedBlock;
            }
            else if (canMove && accept)
            {
                Vector2 movingBlockPosition = currentPlayer.GetSelectedBlockPosition();

                // Accept and start the move
                if( networkedGame && !currentPlayer.RemotePlayer )
                {
                    NetworkOutput.Instance.DoMove((int)playerNumber, movingBlockPosition, destination);
                }
                // DoMove also checks the square beyond the destination. If a crate is there,
                // pushBlock is set and that crate is pushed when the slide ends.
                DoMove(movingBlockPosition, destination, direction);
                gameState = GameState.Move;
            }
            else if ((canMove || canPush) && direction != previousLeftStickDirection)
            {
                blockSoundBank.PlayCue("OKMove");
            }
            else if (!canMove && !canPush)
            {
                if (direction != Vector2.Zero && direction != previousLeftStickDirection)
                    blockSoundBank.PlayCue("BadMove");

                // When the stick is centred or points nowhere valid, the state falls back to
                // WaitForInput.
                gameState = GameState.WaitForInput;
            }
            previousLeftStickDirection = direction;
        }

        /// <summary>
        /// Animates the current player's sliding crate. When the crate stops, it updates the board,
        /// counts a crate reaching home, takes the action and then decides what comes next:
        /// victory, a push caused by the slide, the next player, or more input.
        /// </summary>
        private void UpdateMove(GameBoard board, GameTime gameTime)
        {
            // Update sound
            soundEmitter.Position = currentPlayer.GetSelectedBlockRenderPosition();
            // slideSound is null after a Pause or after a move started by network replay, so the
            // loop is created here if it is missing.
            if (slideSound == null)
            {
                slideSound = blockSoundBank.GetCue("SlideLoop");
                slideSound.Apply3D(ear, soundEmitter);
                slideSound.Play();
            }
            slideSound.Apply3D(ear, soundEmitter);

            // Update the block(s)
            currentPlayer.Update(gameTime);

            // Update full controls
            if (CrateInput.Instance.ToggleControlPromptPressed((int)playerNumber))
            {
                hudUpdateInfo.showFullControls[(int)playerNumber] = (!hudUpdateInfo.showFullControls[(int)playerNumber]);
            }

            if (!currentPlayer.IsMoving())
            {
                // Stop moving sound, play stop sound.
                slideSound.Stop(AudioStopOptions.Immediate);
                slideSound = null;
                Cue stopCue = blockSoundBank.GetCue("SlideStop");
                stopCue.Apply3D(ear, soundEmitter);
                stopCue.Play();

                // Block(s) have finished their move. Update the board.
                bool atHome = board.UpdatePlayerBlockPositions(playerNumber, currentPlayer.PlayerBlocks);
                if (atHome)
                {
                    Cue atHomeCue = blockSoundBank.GetCue("CrateHome");
                    atHomeCue.Apply3D(ear, soundEmitter);
                    atHomeCue.Play();

                    hudUpdateInfo.playerHomeBlocksCount[(int)playerNumber]++;
                    currentPlayer.SelectedBlock = currentPlayer.GetNextBlock();
                    if( networkedGame && !currentPlayer.RemotePlayer )
                    {
                        NetworkOutput.Instance.SetCurrentBlock((int)playerNumber, currentPlayer.SelectedBlock);
                    }
                }

                hudUpdateInfo.actionsRemaining--;
                bool turnEnds = currentPlayer.DecrementActionCount();

                // Check for a victory
                if (CheckVictory(board, playerNumber))
                {
                    DoVictory((int)playerNumber);
                }
                // Check for a push
                else if (!atHome && pushBlock)
                {
                    DoPush();
                    gameState = GameState.MovePushedBlock;
                }
                else
                {
                    if (turnEnds)
                    {
                        // Player's turn is over.
                        gameState = GameState.NextPlayer;

                        // If the move was remotely executed, and there are further
                        // actions, wait until the next update to do the actions so
                        // that the next play can be determined correctly. It's OK
                        // to do that because there are further move updates to be processed.
                        if (networkedGame && currentPlayer.RemotePlayer && NetworkInput.Instance.HasUpdateWork((int)playerNumber))
                        {
                            delayedRemoteNextPlayer = true;
                            gameState = GameState.WaitForInput;
                        }
                    }
                    else
                    {
                        gameState = GameState.WaitForInput;
                    }
                }
            }
        }

        /// <summary>
        /// Animates a crate being pushed, which may belong to any player. When it stops, the board
        /// and that player's home count are updated. The pushed player can win on someone else's
        /// turn.
        /// </summary>
        private void UpdateMovePushedBlock(GameBoard board, GameTime gameTime)
        {
            // Update sound
            soundEmitter.Position = players[pushedPlayer].GetMovingBlockRenderPosition();
            if (slideSound == null)
            {
                slideSound = blockSoundBank.GetCue("SlideLoop");
                slideSound.Apply3D(ear, soundEmitter);
                slideSound.Play();
            }
            slideSound.Apply3D(ear, soundEmitter);

            // Update the block(s)
            players[pushedPlayer].Update(gameTime);

            // Update full controls
            if (CrateInput.Instance.ToggleControlPromptPressed((int)playerNumber))
            {
                hudUpdateInfo.showFullControls[(int)playerNumber] = (!hudUpdateInfo.showFullControls[(int)playerNumber]);
            }

            if (!players[pushedPlayer].IsMoving())
            {
                // Stop moving sound, play stop sound.
                slideSound.Stop(AudioStopOptions.Immediate);
                slideSound = null;
                Cue stopCue = blockSoundBank.GetCue("SlideStop");
                stopCue.Apply3D(ear, soundEmitter);
                stopCue.Play();

                // Block(s) have finished their move. Update the board.
                bool atHome = board.UpdatePlayerBlockPositions((PlayerColour)pushedPlayer, players[pushedPlayer].PlayerBlocks);
                if (atHome)
                {
                    Cue atHomeCue = blockSoundBank.GetCue("CrateHome");
                    atHomeCue.Apply3D(ear, soundEmitter);
                    atHomeCue.Play();

                    hudUpdateInfo.playerHomeBlocksCount[pushedPlayer]++;
                }

                // Check for a victory
                if (CheckVictory(board, (PlayerColour)pushedPlayer))
                {
                    DoVictory(pushedPlayer);
                }
                else
                {
                    // The current player's action was already taken when the push began. That is
                    // why the remaining count is read here instead of being decremented again.
                    if (currentPlayer.ActionsRemaining <= 0)
                    {
                        gameState = GameState.NextPlayer;

                        // If the move was remotely executed, and there are further
                        // actions, wait until the next update to do the actions so
                        // that the next play can be determined correctly. It is OK
                        // to do that because there are further move updates to be processed.
                        if (networkedGame && currentPlayer.RemotePlayer && NetworkInput.Instance.HasUpdateWork((int)playerNumber))
                        {
                            delayedRemoteNextPlayer = true;
                            gameState = GameState.WaitForInput;
                        }
                    }
                    else
                    {
                        gameState = GameState.WaitForInput;
                    }
                }
            }
        }

        /// <summary>
        /// Picks the first ice block that is off the board and moves to PlaceNeutralBlock with a
        /// cursor next to the selected crate. If every ice block is on the board, the current crate
        /// is selected again and play returns to WaitForInput.
        /// </summary>
        private void UpdateSelectNeutralBlock(GameBoard board, GameTime gameTime)
        {
            // Make sure we can place a block
            // Use next one.
            neutralBlockToPlace = -1;
            // ix always equals j, so neutralBlockToPlace is simply the index of the first block
            // that is off the board.
            int ix = 0;
            for (int j = 0; j < neutralBlocks.Length; ++j)
            {
                NeutralBlock neutral = neutralBlocks[j];
                if (!neutral.OnBoard)
                {
                    neutralBlockToPlace = ix;
                    break;
                }
                ix++;
            }

            if (neutralBlockToPlace != -1)
            {
                gameState = GameState.PlaceNeutralBlock;
                // The cursor starts one square along +Y from the selected block at (x,y). Failing
                // that, it tries (x-1,y), then (x+1,y), and finally falls back to (x,y) itself,
                // each step testing WithinBoardBounds.
                placeNeutralBlockPosition = currentPlayer.GetSelectedBlockPosition();
                placeNeutralBlockPosition.Y++;

                if (!board.WithinBoardBounds(placeNeutralBlockPosition))
                {
                    placeNeutralBlockPosition.X--;
                    placeNeutralBlockPosition.Y--;

                    if (!board.WithinBoardBounds(placeNeutralBlockPosition))
                    {
                        placeNeutralBlockPosition.X += 2;

                        if (!board.WithinBoardBounds(placeNeutralBlockPosition))
                        {
                            placeNeutralBlockPosition.X--;
                        }
                    }
                }

                board.ClearHighlight();
                // The local AI is not given a highlight here. UpdateAIPlayer draws its own
                // highlight at the AI's chosen position.
                if (!currentPlayer.LocalAIPlayer)
                {
                    board.ClearHighlight(placeNeutralBlockPosition);
                    board.Highlight(placeNeutralBlockPosition, playerNumber);
                }

                // The throttle time is set to now, so the first stick input is accepted
                // immediately.
                nextPlaceNeutralBlockStickInput = (float)gameTime.TotalGameTime.TotalSeconds;
            }
            else
            {
                // No spares left
                currentPlayer.SelectCurrentBlock();
                if( networkedGame && !currentPlayer.RemotePlayer )
                {
                    NetworkOutput.Instance.SetCurrentBlock((int)playerNumber, currentPlayer.SelectedBlock);
                }
                gameState = GameState.WaitForInput;
            }
        }

        /// <summary>
        /// Moves the ice block cursor with the stick at most every 0.1 seconds and keeps it inside
        /// the board. For networked locally owned slots it sends the cursor position every frame.
        /// It then places the block on accept, rejects accept on an invalid square, or cancels back
        /// to crate selection.
        /// </summary>
        private void UpdatePlaceNeutralBlock(GameBoard board, GameTime gameTime)
        {
            Vector2 direction = new Vector2(0, 0);
            bool canPlace = false;

            // Check for a timeout
            double timeRemaining = turnExpiryTime - gameTime.TotalGameTime.TotalSeconds;

            TickLastFiveSeconds(gameTime, timeRemaining);

            // Update full controls
            if (CrateInput.Instance.ToggleControlPromptPressed((int)playerNumber))
            {
                hudUpdateInfo.showFullControls[(int)playerNumber] = (!hudUpdateInfo.showFullControls[(int)playerNumber]);
            }

            if (timeRemaining <= 0)
            {
                if( networkedGame && !currentPlayer.RemotePlayer )
                {
                    NetworkOutput.Instance.TimedOut((int)playerNumber);
                }
                blockSoundBank.PlayCue("Timeout");
                board.ClearHighlight(placeNeutralBlockPosition);
                currentPlayer.SelectCurrentBlock();
                if( networkedGame && !currentPlayer.RemotePlayer )
                {
                    NetworkOutput.Instance.SetCurrentBlock((int)playerNumber, currentPlayer.SelectedBlock);
                }
                gameState = GameState.NextPlayer;
                return;
            }

            // When the throttle has not expired, direction stays zero, so the cursor holds still.
            // For example, with input read at 10.0 seconds, the next reading can happen at 10.1
            // seconds.
            if (gameTime.TotalGameTime.TotalSeconds >= nextPlaceNeutralBlockStickInput)
            {
                direction = CrateInput.Instance.GetMoveDirection((int)playerNumber);
                nextPlaceNeutralBlockStickInput = (float)gameTime.TotalGameTime.TotalSeconds + 0.1f;
            }

            board.ClearHighlight(placeNeutralBlockPosition);

            // Move the block if it is still in bounds.
            if (board.WithinBoardBounds(placeNeutralBlockPosition + direction))
            {
                placeNeutralBlockPosition += direction;
            }

            // Look for placing the block on the player's selected square
            bool accept = CrateInput.Instance.PlaceNeutralBlockPressed((int)playerNumber);

            // The code treats Highlight's result as whether the block can be placed on that
            // square.
            canPlace = board.Highlight(placeNeutralBlockPosition, playerNumber);
            if( networkedGame && !currentPlayer.RemotePlayer )
            {
                NetworkOutput.Instance.PlaceNeutralBlockPosition((int)playerNumber, placeNeutralBlockPosition);
            }

            hudUpdateInfo.canPlaceIceBlock = canPlace;

            if (canPlace)
            {
                if (accept)
                {
                    if( networkedGame && !currentPlayer.RemotePlayer )
                    {
                        NetworkOutput.Instance.DoPlaceNeutralBlock((int)playerNumber, placeNeutralBlockPosition);
                    }
                    DoPlaceNeutralBlock();

                    // Placing an ice block is an action. When actions remain, the crate selection
                    // comes back for further input.
                    if (currentPlayer.ActionsRemaining <= 0)
                    {
                        gameState = GameState.NextPlayer;
                    }
                    else
                    {
                        currentPlayer.SelectCurrentBlock();
                        if( networkedGame && !currentPlayer.RemotePlayer )
                        {
                            NetworkOutput.Instance.SetCurrentBlock((int)playerNumber, currentPlayer.SelectedBlock);
                        }
                        gameState = GameState.WaitForInput;
                    }
                    return;
                }
            }
            else
            {
                // Accepting on an invalid square plays an error sound and returns, so a cancel
                // press in the same frame is ignored.
                if (accept)
                {
                    blockSoundBank.PlayCue("BadMove");
                    return;
                }
            }

            if (CrateInput.Instance.CancelNeutralBlockPressed((int)playerNumber))
            {
                if( networkedGame && !currentPlayer.RemotePlayer )
                {
                    NetworkOutput.Instance.CancelPlaceNeutralBlock((int)playerNumber);
                }
                blockSoundBank.PlayCue("SwitchCrate");
                board.ClearHighlight(placeNeutralBlockPosition);
                currentPlayer.SelectCurrentBlock();
                if( networkedGame && !currentPlayer.RemotePlayer )
                {
                    NetworkOutput.Instance.SetCurrentBlock((int)playerNumber, currentPlayer.SelectedBlock);
                }
                gameState = GameState.WaitForInput;
            }
        }

        /// <summary>
        /// Checks the block positions of the players and updates the hud flag if any are
        /// selected.
        /// </summary>
        private void UpdateBlockSelectedFlag()
        {
            // Stops at the first selected crate of any player. Update clears the flag at the start
            // of each frame.
            for (int pn = 0; pn < players.Length; ++pn)
            {
                for (int ix = 0; ix < players[pn].PlayerBlocks.Count; ++ix)
                {
                    if (players[pn].PlayerBlocks[ix].Selected)
                    {
                        hudUpdateInfo.playerBlockSelected = true;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Replays a remote player's turn from NetworkInput. It mirrors that player's selected
        /// block and ice block cursor, then applies at most one queued action per frame, rejecting
        /// any action that does not match the local board. Queued updates can hold back the
        /// next-player switch.
        /// </summary>
        private void UpdateRemotePlayer( GameBoard board, GameTime gameTime )
        {
            // Update full controls
            if (CrateInput.Instance.ToggleControlPromptPressed((int)playerNumber))
            {
                hudUpdateInfo.showFullControls[(int)playerNumber] = (!hudUpdateInfo.showFullControls[(int)playerNumber]);
            }

            // returnToState starts as the current state, so a frame with no remote action leaves
            // the state unchanged.
            GameState returnToState = gameState;

            // Check for a timeout
            double timeRemaining = turnExpiryTime - gameTime.TotalGameTime.TotalSeconds;

            TickLastFiveSeconds(gameTime, timeRemaining);

            int currentBlock = NetworkInput.Instance.CurrentBlock((int)playerNumber);
            // An index outside UserBlocks is ignored rather than applied, and the switch sound
            // only plays when the selection actually changes.
            if (currentBlock < currentPlayer.UserBlocks.Count && currentPlayer.SelectedBlock != currentBlock)
            {
                currentPlayer.SelectedBlock = currentBlock;
                blockSoundBank.PlayCue("SwitchCrate");
            }

            board.ClearHighlight();

            Vector2 prevNeutralPos = placeNeutralBlockPosition;
            placeNeutralBlockPosition = NetworkInput.Instance.PlaceNeutralBlockPosition((int)playerNumber);
            Vector2 neutralPos = Vector2.Zero;
            if (gameState == GameState.PlaceNeutralBlock || gameState == GameState.SelectNeutralBlock)
            {
                board.ClearHighlight(prevNeutralPos);
                board.Highlight(placeNeutralBlockPosition, playerNumber);
            }

            Vector2 direction = CrateInput.Instance.GetMoveDirection((int)playerNumber);
            Vector2 currentPos = Vector2.Zero;
            Vector2 destination = Vector2.Zero;
            bool canMove = false, canPush = false;
            // The local highlight is only used for sound feedback. Remote moves themselves arrive
            // through DidMove or DidPush.
            if (direction != Vector2.Zero)
            {
                if (gameState == GameState.WaitForInput || gameState == GameState.WaitForMove)
                {
                    canMove = board.Highlight(currentPlayer.GetSelectedBlockPosition(), direction, playerNumber, out destination);

                    if (!canMove)
                    {
                        canPush = CheckPush(destination + direction, direction);
                    }
                }
            }

            // Check for a new crate
            if ( board.GetBlock(board.GetPlayerStartPosition(playerNumber)) is StartBlock
                && NetworkInput.Instance.PlacedNewCrate( (int)playerNumber ) )
            {
                Print("P{0} : Remote PlacedNewCrate" , (int)playerNumber);
                DoPlaceNewCrate( gameTime );
                currentPlayer.SelectedBlock = NetworkInput.Instance.CurrentBlock( (int)playerNumber );
                if( currentPlayer.ActionsRemaining <= 0 )
                {
                    returnToState = GameState.NextPlayer;
                }
            }
            else if ((gameState != GameState.PlaceNeutralBlock || neutralBlockToPlace == -1)
                && NetworkInput.Instance.SelectedNeutralBlock((int)playerNumber))
            {
                Print("P{0} : Remote SelectIceBlock" , (int)playerNumber);
                blockSoundBank.PlayCue("SelectIceBlock");
                currentPlayer.SelectNone();
                returnToState = GameState.SelectNeutralBlock;
            }
            else if (NetworkInput.Instance.DidPlaceNeutralBlock((int)playerNumber, out neutralPos))
            {
                placeNeutralBlockPosition = neutralPos;
                // If no ice block was chosen, for example because the selection arrived on an
                // earlier frame, the first block that is off the board is used.
                if (neutralBlockToPlace == -1)
                {
                    // Find the next available neutral
                    int ix = 0;
                    for (int j = 0; j < neutralBlocks.Length; ++j)
                    {
                        NeutralBlock neutral = neutralBlocks[j];
                        if (!neutral.OnBoard)
                        {
                            neutralBlockToPlace = ix;
                            break;
                        }
                        ix++;
                    }
                }
                // A placement is applied only onto an EmptyBlock square. Anything else is logged
                // and dropped without using an action.
                if (neutralBlockToPlace != -1 && board.GetBlock(placeNeutralBlockPosition) is EmptyBlock)
                {
                    Print("P{0} : Remote DoPlaceNeutralBlock ({1}, {2})" , (int)playerNumber, (int)placeNeutralBlockPosition.X, (int)placeNeutralBlockPosition.Y);
                    DoPlaceNeutralBlock();
                    if (currentPlayer.ActionsRemaining <= 0)
                    {
                        returnToState = GameState.NextPlayer;
                    }
                    else
                    {
                        currentPlayer.SelectCurrentBlock();
                        returnToState = GameState.WaitForInput;
                    }
                }
                else
                {
                    Print("Ignored P{0} : Remote DoPlaceNeutralBlock ({1}, {2})" , (int)playerNumber, (int)placeNeutralBlockPosition.X, (int)placeNeutralBlockPosition.Y);
                }
            }
            else if (NetworkInput.Instance.DidPush((int)playerNumber, out pushFrom, out pushTo))
            {
                // A push is applied only when the source square holds a crate. The owner is read
                // from that crate, so pushedPlayer does not depend on the sender.
                if (board.GetBlock(pushFrom) is PlayerBlock)
                {
                    Print("P{0} : Remote Pushed ({1}, {2}) -> ({3}, {4})" , (int)playerNumber, (int)pushFrom.X, (int)pushFrom.Y, (int)pushTo.X, (int)pushTo.Y );
                    hudUpdateInfo.actionsRemaining--;
                    currentPlayer.DecrementActionCount();

                    PlayerBlock pb = (PlayerBlock)board.GetBlock(pushFrom);
                    pushedPlayer = pb.PlayerNumber;

                    DoPush();
                    returnToState = GameState.MovePushedBlock;
                }
                else
                {
                    Print("Ignored P{0} : Remote Pushed ({1}, {2}) -> ({3}, {4})" , (int)playerNumber, (int)pushFrom.X, (int)pushFrom.Y, (int)pushTo.X, (int)pushTo.Y );
                }
            }
            else if (NetworkInput.Instance.DidMove((int)playerNumber, out currentPos, out destination))
            {
                if (board.GetBlock(currentPos) is PlayerBlock)
                {
                    Print("P{0} : Remote Moved ({1}, {2}) -> ({3}, {4})" , (int)playerNumber, (int)currentPos.X, (int)currentPos.Y, (int)destination.X, (int)destination.Y);
                    PlayerBlock block = (PlayerBlock)board.GetBlock(currentPos);
                    // AiPosition is set to the destination before the slide starts, so the AI sees
                    // the crate where it will end up.
                    block.AiPosition = destination;

                    // The direction is rebuilt from the two positions because the message only
                    // carries start and destination.
                    DoMove(currentPos, destination, board.DirectionFromStartAndEnd(currentPos, destination));
                    returnToState = GameState.Move;
                }
                else
                {
                    Print("Ignored P{0} : Remote Moved ({1}, {2}) -> ({3}, {4})" , (int)playerNumber, (int)currentPos.X, (int)currentPos.Y, (int)destination.X, (int)destination.Y);
                }
            }
            else if (NetworkInput.Instance.DidCancelNeutralBlock((int)playerNumber))
            {
                Print("P{0} : Remote CancelledPlaceNeutralBlock" , (int)playerNumber);
                blockSoundBank.PlayCue("SwitchCrate");
                board.ClearHighlight(placeNeutralBlockPosition);
                currentPlayer.SelectCurrentBlock();
                returnToState = GameState.WaitForInput;
            }
            else if (NetworkInput.Instance.AIDecrementAction((int)playerNumber))
            {
                Print("P{0} : Remote AIDecrementAction" , (int)playerNumber);
                hudUpdateInfo.actionsRemaining--;
                currentPlayer.DecrementActionCount();

                if (currentPlayer.ActionsRemaining <= 0)
                {
                    returnToState = GameState.NextPlayer;
                }
            }
            else if (NetworkInput.Instance.PlacedNewCrate((int)playerNumber))
            {
                if (board.GetBlock(board.GetPlayerStartPosition(playerNumber)) is StartBlock)
                {
                    Print("P{0} : Remote PlacedNewCrate" , (int)playerNumber);
                    DoPlaceNewCrate(gameTime);
                    currentPlayer.SelectedBlock = NetworkInput.Instance.CurrentBlock((int)playerNumber);
                    if (currentPlayer.ActionsRemaining <= 0)
                    {
                        returnToState = GameState.NextPlayer;
                    }
                }
                else
                {
                    Print("Ignored P{0} : Remote PlacedNewCrate" , (int)playerNumber);
                }
            }
            else if (NetworkInput.Instance.TimedOut((int)playerNumber))
            {
                Print("P{0} : Remote Timeout" , (int)playerNumber);
                if (gameState == GameState.PlaceNeutralBlock || gameState == GameState.SelectNeutralBlock)
                {
                    board.ClearHighlight(prevNeutralPos);
                    board.ClearHighlight(placeNeutralBlockPosition);
                }
                blockSoundBank.PlayCue("Timeout");
                returnToState = GameState.NextPlayer;
            }
            else if ( gameState == GameState.WaitForInput || gameState == GameState.WaitForMove )
            {
                // When no remote action arrived, the stick still gives sound feedback. On a frame
                // where the selected crate has no valid direction, the state drops back to
                // WaitForInput.
                if (currentPlayer.SelectedBlock != 0 && (canMove || canPush) && direction != previousLeftStickDirection)
                {
                    blockSoundBank.PlayCue("OKMove");
                }
                else if (currentPlayer.SelectedBlock != 0 && !canMove && !canPush)
                {
                    if (direction != Vector2.Zero && direction != previousLeftStickDirection)
                        blockSoundBank.PlayCue("BadMove");

                    returnToState = GameState.WaitForInput;
                }
            }

            // If the turn would end while updates are still queued, the state stays as it is so
            // those updates are replayed first. Once the flag is set, the next frame that lands in
            // a waiting or next-player state completes the delayed switch and clears the flag.
            if (returnToState == GameState.NextPlayer && NetworkInput.Instance.HasUpdateWork((int)playerNumber))
            {
                // Delay the next player update since they have another move update to process first.
                delayedRemoteNextPlayer = true;
                returnToState = gameState; // This should be the appropriate wait for state.
            }
            else if (delayedRemoteNextPlayer)
            {
                if (returnToState == GameState.WaitForInput
                    || returnToState == GameState.WaitForMove
                    || returnToState == GameState.PlaceNeutralBlock
                    || returnToState == GameState.NextPlayer)
                {
                    returnToState = GameState.NextPlayer;
                    delayedRemoteNextPlayer = false;
                }
            }

            gameState = returnToState;
            previousLeftStickDirection = direction;
        }

        /// <summary>
        /// The setter overrides the value BeginGame derived from the session. Every network branch
        /// in this class follows it.
        /// </summary>
        public bool HasNetworkPlayers
        {
            get { return networkedGame; }
            set { networkedGame = value; }
        }

        /// <summary>
        /// Drives a local AI turn. A background search picks an action, and camera waits space out
        /// the steps. A crate or ice placement may need two visits: one to select and one to act.
        /// While a move or push is animating, this method only calls the normal movement handlers.
        /// </summary>
        private void UpdateAIPlayer(GameBoard board, GameTime gameTime)
        {
            Vector2 direction = Vector2.Zero;

            // Update the actions, setting expected action to decrement.
            int actionsRemaining = currentPlayer.ActionsRemaining;
            // In Move, the slide's action has not been taken yet, so one is subtracted to avoid
            // searching for an action that will not exist.
            if (gameState == GameState.Move)
            {
                actionsRemaining--;
            }

            // Check for a timeout
            double timeRemaining = turnExpiryTime - gameTime.TotalGameTime.TotalSeconds;


            // Kick off a thread to determine the action
            if (!aiPerformingAction && !aiFoundAction && actionsRemaining > 0)
            {
                int iceBlockCount = NeutralBlockCount();

                aiPreviousActionPosition = aiActionPosition;


                aiCurrentAction = AI.AIBoard.Instance.DetermineAction_Async(
                                        currentPlayer,
                                        board.GetPlayerStartPosition(playerNumber),
                                        board.GetPlayerHomePosition(playerNumber),
                                        actionsRemaining,
                                        iceBlockCount,
                                        (float)timeRemaining,
                                        out aiActionPosition,
                                        out aiActionBlock);
            }

            // Check if found an action, also check if the AI is Thinking
            aiFoundAction = !(aiCurrentAction == AI.AIBoard.AIAction.Thinking);

            // Animation is handled before the timeout check, so a running slide or push always
            // finishes even after the turn clock expires.
            if (gameState == GameState.Move)
            {
                UpdateMove(board, gameTime);
                return;
            }
            else if (gameState == GameState.MovePushedBlock)
            {
                UpdateMovePushedBlock(board, gameTime);
                return;
            }

            TickLastFiveSeconds(gameTime, timeRemaining);

            // On timeout the async search is reset, the delayed state is cleared, and in a
            // networked match the timeout is sent to other machines.
            if (timeRemaining <= 0)
            {
                Print("P{0} : AI Timeout" , (int)playerNumber);
                blockSoundBank.PlayCue("Timeout");

                // Reset temp block
                AI.AIBoard.Instance.ResetAsync_Action(turnNumber);                
                gameState = GameState.NextPlayer;
                aiDelayedState = GameState.PlaceNeutralBlock;

                if (networkedGame)
                {
                    NetworkOutput.Instance.TimedOut((int)playerNumber);
                }
                return;
            }

            // Wait for camera positioning 
            if (aiWaitForCamera > 0)
            {
                if (gameTime.TotalGameTime.TotalSeconds < aiWaitForCamera)
                {
                    if (gameState == GameState.PlaceNeutralBlock)
                    {
                        // Don't lose the highlight of the block.
                        placeNeutralBlockPosition = aiActionPosition;
                        if (aiPerformingAction)
                        {
                            board.ClearHighlight(placeNeutralBlockPosition);
                            board.Highlight(placeNeutralBlockPosition, playerNumber);
                        }
                    }
                    return;
                }
            }


            // A state set after an ice placement takes effect only once the camera wait has
            // passed, giving the placement a visible pause.
            if (aiDelayedState != GameState.PlaceNeutralBlock)
            {
                gameState = aiDelayedState;
                aiDelayedState = GameState.PlaceNeutralBlock;
                return;
            }

            // Check if the block needs to change
            if (currentPlayer.SelectedBlock != aiActionBlock)
            {
                currentPlayer.SelectedBlock = aiActionBlock;
                blockSoundBank.PlayCue("SwitchCrate");
                aiWaitForCamera = gameTime.TotalGameTime.TotalSeconds + (aiPreviousActionPosition - aiActionPosition).Length() * aiWaitForCameraMult;
                if( networkedGame )
                {
                    NetworkOutput.Instance.SetCurrentBlock((int)playerNumber, currentPlayer.SelectedBlock );
                }

                if (aiCurrentAction != AI.AIBoard.AIAction.PlaceNeutralBlock)
                {
                    aiPerformingAction = true;
                    return;
                }
            }

            aiFoundAction = false;

            // Update block selection positions
            board.ClearHighlight();

            // Perform the selected action
            placeNeutralBlockPosition = aiActionPosition;

            if (gameState == GameState.PlaceNeutralBlock)
            {
                board.ClearHighlight( placeNeutralBlockPosition );
                board.Highlight(placeNeutralBlockPosition, playerNumber);
            }

            Vector2 startPosition = currentPlayer.UserBlocks[currentPlayer.SelectedBlock].Position;
            Vector2 destination = aiActionPosition;

            // A MoveCrate onto a square that holds a crate means a push. For example, from (2,2)
            // to (3,2) pushes the crate at (3,2) to (4,2).
            if (aiCurrentAction == AI.AIBoard.AIAction.MoveCrate)
            {
                if (board.GetBlock( destination ) is PlayerBlock)
                {
                    Print("P{0} : AI Push {1}: ({2}, {3}) -> ({4}, {5})", (int)playerNumber, currentPlayer.SelectedBlock, (int)startPosition.X, (int)startPosition.Y, (int)destination.X, (int)destination.Y);
                    pushFrom = destination;
                    pushTo = pushFrom + (destination - startPosition);


                    PlayerBlock pb = (PlayerBlock)board.GetBlock(pushFrom);
                    pushedPlayer = pb.PlayerNumber;

                    DoPush();
                    if (networkedGame)
                    {
                        NetworkOutput.Instance.DoPush((int)playerNumber, pushFrom, pushTo);
                    }
                    // As with a human push, the action is taken when the push begins.
                    hudUpdateInfo.actionsRemaining--;
                    currentPlayer.DecrementActionCount();

                    gameState = GameState.MovePushedBlock;
                }
                else
                {
                    Print("P{0} : AI Move {1}: ({2}, {3}) -> ({4}, {5})", (int)playerNumber, currentPlayer.SelectedBlock, (int)startPosition.X, (int)startPosition.Y, (int)destination.X, (int)destination.Y);
                    // The AI board is updated right away: the vacated square gets its hidden block
                    // back, and the destination is marked PlayerBlocked unless it is this player's
                    // home.
                    AI.AIBoard.Instance.Update(startPosition, board.GetHiddenBlock(startPosition) );
                    Vector2 aiChangePosition = board.GetPlayerHomePosition(playerNumber);
                    if (destination != aiChangePosition)
                    {
                        AI.AIBoard.Instance.Update(destination, Algorithms.PathFinder.PlayerBlocked);
                    }
                    // PlayerBlocks is offset by one from UserBlocks because index 0 of UserBlocks
                    // is the start block.
                    currentPlayer.PlayerBlocks[currentPlayer.SelectedBlock - 1].AiPosition = destination;

                    direction = board.DirectionFromStartAndEnd(startPosition, destination);
                    DoMove(startPosition, destination, direction);

                    // DoMove has just run CheckPush. If a push will follow the slide, the pushed
                    // crate's source and target are updated on the AI board now too, unless the
                    // target is that player's home.
                    if (pushBlock && destination != aiChangePosition)
                    {
                        AI.AIBoard.Instance.Update(pushFrom, board.GetHiddenBlock(pushFrom));
                        aiChangePosition = board.GetPlayerHomePosition((PlayerColour)pushedPlayer);
                        if (pushTo != aiChangePosition)
                        {
                            AI.AIBoard.Instance.Update(pushTo, Algorithms.PathFinder.PlayerBlocked);
                        }
                        if (pushedPlayer == (int)playerNumber)
                        {
                            PlayerBlock pb = (PlayerBlock)board.GetBlock(pushFrom);
                            pb.AiPosition = pushTo;
                        }
                    }
                    if (networkedGame)
                    {
                        NetworkOutput.Instance.DoMove((int)playerNumber, startPosition, destination);
                    }
                    gameState = GameState.Move;
                }

                aiPerformingAction = false;
                return;
            }

            else if (aiCurrentAction == AI.AIBoard.AIAction.PlaceNeutralBlock)
            {
                // First Select Neutrals
                if (!aiPerformingAction)
                {
                    Print("P{0} : AI SelectNeutralBlock" , (int)playerNumber);
                    gameState = GameState.SelectNeutralBlock;
                    aiPerformingAction = true;
                    aiWaitForCamera = gameTime.TotalGameTime.TotalSeconds + (aiPreviousActionPosition - aiActionPosition).Length() * aiWaitForCameraMult;
                    if( networkedGame )
                    {
                        NetworkOutput.Instance.SelectedNeutralBlock((int)playerNumber);
                        NetworkOutput.Instance.PlaceNeutralBlockPosition((int)playerNumber, aiActionPosition );
                    }
                }
                else
                {
                    Print("P{0} : AI PlaceNeutralBlock ({1}, {2})" , (int)playerNumber, (int)placeNeutralBlockPosition.X, (int)placeNeutralBlockPosition.Y);
                    board.ClearHighlight(placeNeutralBlockPosition);
                    // The AI board marks the placed ice square as TempBlocked rather than treating
                    // it as a permanent wall.
                    AI.AIBoard.Instance.Update(placeNeutralBlockPosition, Algorithms.PathFinder.TempBlocked);
                    DoPlaceNeutralBlock();

                    if (networkedGame)
                    {
                        NetworkOutput.Instance.DoPlaceNeutralBlock((int)playerNumber, aiActionPosition);
                    }

                    if (currentPlayer.ActionsRemaining <= 0)
                    {
                        // Reset the temporary block now that the AI is done.
                        AI.AIBoard.Instance.ResetAsync_Action(turnNumber);
                        aiDelayedState = GameState.NextPlayer;
                    }
                    else
                    {
                        currentPlayer.SelectCurrentBlock();
                        aiDelayedState = GameState.WaitForInput;
                    }
                    aiPerformingAction = false;
                    aiCurrentAction = AI.AIBoard.AIAction.Thinking;
                    // After an ice placement the AI always pauses for 0.75 seconds, and
                    // aiDelayedState takes effect when that pause ends.
                    aiWaitForCamera = gameTime.TotalGameTime.TotalSeconds + aiStandardWaitForCamera;
                }
                return;
            }
            else if (aiCurrentAction == AI.AIBoard.AIAction.PlaceNewCrate)
            {
                Print("P{0} : AI PlacedNewCrate" , (int)playerNumber);
                DoPlaceNewCrate(gameTime);
                if (networkedGame)
                {
                    NetworkOutput.Instance.PlacedNewCrate((int)playerNumber);
                    NetworkOutput.Instance.SetCurrentBlock((int)playerNumber, currentPlayer.SelectedBlock);
                }
                aiPerformingAction = false;

                if (currentPlayer.ActionsRemaining <= 0)
                {
                    // Reset the temporary block now that the AI is done.
                    AI.AIBoard.Instance.ResetAsync_Action(turnNumber);
                    gameState = GameState.NextPlayer;
                }
                aiWaitForCamera = gameTime.TotalGameTime.TotalSeconds + (aiPreviousActionPosition - aiActionPosition).Length() * aiWaitForCameraMult;
            }
            else if (aiCurrentAction == AI.AIBoard.AIAction.SkipTurn)
            {
                currentPlayer.DecrementActionCount();
                hudUpdateInfo.actionsRemaining--;
                if (networkedGame)
                {
                    NetworkOutput.Instance.AIDecrementAction((int)playerNumber);
                }

                if (currentPlayer.ActionsRemaining <= 0)
                {
                    // Reset the temporary block now that the AI is done.
                    AI.AIBoard.Instance.ResetAsync_Action(turnNumber);
                    gameState = GameState.NextPlayer;
                    return;
                }
                aiCurrentAction = AI.AIBoard.AIAction.Thinking;

                gameState = GameState.WaitForInput;
                aiPerformingAction = false;
            }
            else
            {
                gameState = GameState.WaitForInput;
            }
        }

        /// <summary>
        /// Applies every queued network update for one player at once, with no animation or sound.
        /// It is used when a slot changes owner mid-game. If that player's crate or pushed crate is
        /// still sliding, the slide is finished first. Afterwards the state is restored, either
        /// directly or through preWaitForNetworkState while waiting.
        /// </summary>
        private void ApplyNetworkInputs( PlayerColour fromPlayerIdx )
        {
            if( !NetworkInput.Instance.HasUpdateWork( (int)fromPlayerIdx ) )
            {
                return;
            }

            Player fromPlayer = players[(int)fromPlayerIdx];
            Vector2 position = Vector2.Zero;
            Vector2 destination = Vector2.Zero;
            GameState returnToState = gameState;

            // During WaitForNetwork the interrupted state is taken from preWaitForNetworkState, so
            // a move paused by the wait is still found.
            bool waitingForNetwork = gameState == GameState.WaitForNetwork;
            bool completedMove = false;

            if (waitingForNetwork)
            {
                returnToState = preWaitForNetworkState;
            }

            // Complete any animations before applying updates.
            if (returnToState == GameState.Move && fromPlayerIdx == playerNumber)
            {
                completedMove = true;

                PlayerBlock movingBlock = null;
                for (int i = 0; i < currentPlayer.PlayerBlocks.Count; ++i)
                {
                    if (currentPlayer.PlayerBlocks[i].IsMoving)
                    {
                        movingBlock = currentPlayer.PlayerBlocks[i];
                        break;
                    }
                }

                // CompleteMoves moves the blocks straight to their destinations. UpdateMove then
                // does the end-of-slide bookkeeping using the last frame's time: home count,
                // action, victory or a follow-up push.
                players[(int)playerNumber].CompleteMoves();

                UpdateMove(board, lastUpdateGameTime);

                if (!movingBlock.AtHome)
                {
                    AI.AIBoard.Instance.Update(movingBlock.Position, Algorithms.PathFinder.PlayerBlocked);
                }
                returnToState = gameState;
            }
            if (returnToState == GameState.MovePushedBlock && fromPlayerIdx == playerNumber)
            {
                completedMove = true;

                PlayerBlock movingBlock = null;
                for (int i = 0; i < players[pushedPlayer].PlayerBlocks.Count; ++i)
                {
                    if (players[pushedPlayer].PlayerBlocks[i].IsMoving)
                    {
                        movingBlock = players[pushedPlayer].PlayerBlocks[i];
                        break;
                    }
                }
                players[pushedPlayer].CompleteMoves();

                UpdateMovePushedBlock(board, lastUpdateGameTime);

                if (!movingBlock.AtHome)
                {
                    AI.AIBoard.Instance.Update(movingBlock.Position, Algorithms.PathFinder.PlayerBlocked);
                }

                returnToState = gameState;
            }

            // If a move was completed while waiting for the network, the state it produced is
            // saved as the return state, highlights are cleared, and the wait continues.
            if (completedMove && waitingForNetwork)
            {
                Print("ApplyNetworkInputs while waiting for network: State is : {0}", returnToState.ToString());

                // This needs to capture something in the WaitForNetwork state flow
                // so that there is no audio or input queued up.
                preWaitForNetworkState = returnToState;
                board.ClearHighlight();

                if (gameState == GameState.PlaceNeutralBlock || gameState == GameState.SelectNeutralBlock)
                {
                    board.ClearHighlight(placeNeutralBlockPosition);
                }
                gameState = GameState.WaitForNetwork;
            }

            // Each pass handles one queued update through the same chain of checks as
            // UpdateRemotePlayer. Board cells, the AI board and crate flags are changed directly
            // instead of starting slides.
            while (NetworkInput.Instance.HasUpdateWork((int)fromPlayerIdx))
            {
                // Check for block selection
                if (board.GetBlock(board.GetPlayerStartPosition(fromPlayerIdx)) is StartBlock
                    && NetworkInput.Instance.PlacedNewCrate((int)fromPlayerIdx))
                {
                    Print("P{0} : Apply Remote PlacedNewCrate" , (int)fromPlayerIdx);
                    // Without DoPlaceNewCrate there is no sound. The HUD counters only change when
                    // the player being replayed is the one whose turn it is.
                    PlayerBlock pblock = board.AddBlock(fromPlayerIdx);
                    pblock.UpdateInstancedData();
                    fromPlayer.AddBlock(pblock);

                    // No sound for this while playing remote crates
                    fromPlayer.DecrementActionCount();
                    if (fromPlayerIdx == playerNumber)
                    {
                        // Update start counter
                        hudUpdateInfo.playerStartBlocksCount[(int)playerNumber]--;
                        hudUpdateInfo.actionsRemaining--;
                    }
                    fromPlayer.SelectedBlock = NetworkInput.Instance.CurrentBlock((int)fromPlayerIdx);
                    if (fromPlayer.ActionsRemaining <= 0)
                    {
                        returnToState = GameState.NextPlayer;
                    }
                }
                else if ((gameState != GameState.PlaceNeutralBlock || neutralBlockToPlace == -1)
                    && NetworkInput.Instance.SelectedNeutralBlock((int)fromPlayerIdx))
                {
                    Print("P{0} : Apply Remote SelectIceBlock" , (int)fromPlayerIdx);
                    neutralBlockToPlace = -1;

                    int ix = 0;
                    for (int j = 0; j < neutralBlocks.Length; ++j)
                    {
                        // find an unassigned block yet to be put on the board
                        NeutralBlock neutral = neutralBlocks[j];
                        if (!neutral.OnBoard)
                        {
                            neutralBlockToPlace = ix;
                            break;
                        }
                        ix++;
                    }
                }
                else if (NetworkInput.Instance.DidPlaceNeutralBlock((int)fromPlayerIdx, out placeNeutralBlockPosition))
                {
                    if (neutralBlockToPlace == -1)
                    {
                        int ix = 0;
                        for (int j = 0; j < neutralBlocks.Length; ++j)
                        {
                            NeutralBlock neutral = neutralBlocks[j];
                            if (!neutral.OnBoard)
                            {
                                neutralBlockToPlace = ix;
                                break;
                            }
                            ix++;
                        }
                    }
                    if (neutralBlockToPlace != -1 && board.GetBlock(placeNeutralBlockPosition) is EmptyBlock)
                    {
                        Print("P{0} : Apply Remote DoPlaceNeutralBlock ({1}, {2})" , (int)fromPlayerIdx, (int)placeNeutralBlockPosition.X, (int)placeNeutralBlockPosition.Y);
                        fromPlayer.DecrementActionCount();
                        board.ClearHighlight(placeNeutralBlockPosition);
                        // The ice block is placed straight onto the board and the AI board. Its
                        // HUD age is set to the maximum, as DoPlaceNeutralBlock would set it.
                        board.SetBlock(placeNeutralBlockPosition, neutralBlocks[neutralBlockToPlace]);
                        AI.AIBoard.Instance.Update(placeNeutralBlockPosition, neutralBlocks[neutralBlockToPlace]);
                        neutralBlocks[neutralBlockToPlace].OnBoard = true;
                        hudUpdateInfo.iceBlockAges[neutralBlockToPlace] = hudUpdateInfo.maxIceBlockAge;
                        if (fromPlayerIdx == playerNumber)
                        {
                            hudUpdateInfo.actionsRemaining--;
                        }

                        neutralBlockToPlace = -1;

                        if (fromPlayer.ActionsRemaining <= 0)
                        {
                            returnToState = GameState.NextPlayer;
                        }
                        else
                        {
                            fromPlayer.SelectCurrentBlock();
                            returnToState = GameState.WaitForInput;
                        }
                    }
                    else
                    {
                        Print("Ignoring: P{0} : Apply Remote DoPlaceNeutralBlock ({1}, {2})" , (int)fromPlayerIdx, (int)placeNeutralBlockPosition.X, (int)placeNeutralBlockPosition.Y);
                    }
                }


                // Check for push/pull
                else if (NetworkInput.Instance.DidPush((int)fromPlayerIdx, out pushFrom, out pushTo))
                {
                    if (board.GetBlock(pushFrom) is PlayerBlock)
                    {
                        Print("P{0} : Apply Remote Pushed ({1}, {2}) -> ({3}, {4})" , (int)fromPlayerIdx, (int)pushFrom.X, (int)pushFrom.Y, (int)pushTo.X, (int)pushTo.Y);
                        if (fromPlayerIdx == playerNumber)
                        {
                            hudUpdateInfo.actionsRemaining--;
                        }
                        fromPlayer.DecrementActionCount();

                        PlayerBlock pb = (PlayerBlock)board.GetBlock(pushFrom);
                        pushedPlayer = pb.PlayerNumber;

                        // The source square reverts to its hidden block on both boards. A crate
                        // pushed onto its owner's home square is marked AtHome and is not put back
                        // on the board.
                        AI.AIBoard.Instance.Update(pushFrom, board.GetHiddenBlock(pushFrom));
                        board.RevertBlock(pushFrom);

                        Vector2 potentialHomePosition = board.GetPlayerHomePosition((PlayerColour)pushedPlayer);
                        if (pushTo == potentialHomePosition)
                        {
                            Print("P{0} Pushing P{1} into home" , (int)fromPlayerIdx, pushedPlayer);
                            pb.AtHome = true;
                            pb.Position = potentialHomePosition;
                        }
                        else
                        {
                            board.SetBlock(pushTo, pb);
                            AI.AIBoard.Instance.Update(pushTo, Algorithms.PathFinder.PlayerBlocked);
                        }
                        returnToState = GameState.WaitForInput;
                    }
                    else
                    {
                        Print("Ignoring: P{0} : Apply Remote Pushed ({1}, {2}) -> ({3}, {4})" , (int)fromPlayerIdx, (int)pushFrom.X, (int)pushFrom.Y, (int)pushTo.X, (int)pushTo.Y);
                    }
                }
                else if (NetworkInput.Instance.DidMove((int)fromPlayerIdx, out position, out destination))
                {
                    if (board.GetBlock(position) is PlayerBlock)
                    {
                        Print("P{0} : Apply Remote Moved ({1}, {2}) -> ({3}, {4})" , (int)fromPlayerIdx, (int)position.X, (int)position.Y, (int)destination.X, (int)destination.Y);

                        PlayerBlock block = (PlayerBlock)board.GetBlock(position);
                        block.AiPosition = destination;

                        AI.AIBoard.Instance.Update(position, board.GetHiddenBlock(position));
                        board.RevertBlock(position);

                        Vector2 potentialHomePosition = board.GetPlayerHomePosition(fromPlayerIdx);
                        // A crate moved onto its own home square is marked AtHome and placed at
                        // the home position instead of a board cell.
                        if (destination == potentialHomePosition)
                        {
                            Print("P{0} apply moving into home" , (int)fromPlayerIdx);
                            block.AtHome = true;
                            block.Position = potentialHomePosition;
                        }
                        else
                        {
                            board.SetBlock(destination, block);
                            AI.AIBoard.Instance.Update(destination, Algorithms.PathFinder.PlayerBlocked);
                        }
                        returnToState = GameState.WaitForInput;
                    }
                    else
                    {
                        Print("Ignoring: P{0} : Apply Remote Moved ({1}, {2}) -> ({3}, {4})" , (int)fromPlayerIdx, (int)position.X, (int)position.Y, (int)destination.X, (int)destination.Y);
                    }
                }
                else if (NetworkInput.Instance.AIDecrementAction((int)fromPlayerIdx))
                {
                    Print("P{0} : Apply Remote AIDecrementAction" , (int)fromPlayerIdx);
                    if (fromPlayerIdx == playerNumber)
                    {
                        hudUpdateInfo.actionsRemaining--;
                    }

                    fromPlayer.DecrementActionCount();
                    if (fromPlayer.ActionsRemaining <= 0)
                    {
                        returnToState = GameState.NextPlayer;
                    }
                }
                else if (NetworkInput.Instance.PlacedNewCrate((int)fromPlayerIdx))
                {
                    if (board.GetBlock(board.GetPlayerStartPosition(fromPlayerIdx)) is StartBlock)
                    {
                        Print("P{0} : Apply Remote PlacedNewCrate" , (int)fromPlayerIdx);
                        PlayerBlock pblock = board.AddBlock(fromPlayerIdx);
                        pblock.UpdateInstancedData();
                        fromPlayer.AddBlock(pblock);

                        // No sound for this while playing remote crates
                        fromPlayer.DecrementActionCount();
                        if (fromPlayerIdx == playerNumber)
                        {
                            // Update start counter
                            hudUpdateInfo.playerStartBlocksCount[(int)playerNumber]--;
                            hudUpdateInfo.actionsRemaining--;
                        }
                        fromPlayer.SelectedBlock = NetworkInput.Instance.CurrentBlock((int)fromPlayerIdx);
                        if (fromPlayer.ActionsRemaining <= 0)
                        {
                            returnToState = GameState.NextPlayer;
                        }
                    }
                    else
                    {
                        Print("Ignoring: P{0} : Remote PlacedNewCrate" , (int)playerNumber);
                    }
                }
                else if (NetworkInput.Instance.TimedOut((int)fromPlayerIdx))
                {
                    Print("P{0} : Apply Remote Timeout" , (int)fromPlayerIdx);
                    returnToState = GameState.NextPlayer;
                }
            }

            // Now handle audio and moves for local, HUD state changes for everyone
            // for remote players
            if (fromPlayerIdx == playerNumber)
            {
                if (waitingForNetwork)
                {
                    board.ClearHighlight();
                    if (gameState == GameState.PlaceNeutralBlock || gameState == GameState.SelectNeutralBlock)
                    {
                        board.ClearHighlight(placeNeutralBlockPosition);
                    }
                    gameState = GameState.WaitForNetwork;

                    if ( preWaitForNetworkState != GameState.NextPlayer
                        && preWaitForNetworkState != GameState.Setup )
                    {
                        preWaitForNetworkState = returnToState;
                    }
                }
                else if( gameState != GameState.NextPlayer && gameState != GameState.Setup )
                {
                    gameState = returnToState;
                }
            }
        }

        /// <summary>
        /// Handles a departed network player. The first remote slot with that network ID is given
        /// to the host's ID. On the host the slot becomes a local AI; on a client it becomes a
        /// remote AI. Its queued inputs are then drained. Returns the slot index, or -1 when no
        /// remote slot had that ID.
        /// </summary>
        public int PlayerLeftGame(string playerName, byte networkID, byte hostNetworkID)
        {
            Print("Player left game {0}", networkID);
            bool isHost = NetworkHelper.Instance.IsHost();
            for (int i = 0; i < players.Length; ++i)
            {
                Player player = players[i];
                if (player.RemotePlayer && player.NetworkID == networkID)
                {
                    player.NetworkID = hostNetworkID;
                    player.ReadyToPlay = true;

                    if (isHost)
                    {
                        Print("Player {0} becomes AI", i);
                        player.RemotePlayer = false;
                        player.LocalAIPlayer = true;
                        player.RemoteAIPlayer = false;

                        // If it was the departed player's turn, the AI state is reset so the AI
                        // continues from the current selection with no camera wait.
                        if (i == (int)playerNumber)
                        {
                            aiPerformingAction = false;
                            aiFoundAction = false;
                            aiActionBlock = player.SelectedBlock;
                            aiPreviousActionPosition = player.UserBlocks[player.SelectedBlock].Position;
                            aiActionPosition = player.UserBlocks[player.SelectedBlock].Position;
                            aiWaitForCamera = -1;
                            aiCurrentAction = AI.AIBoard.AIAction.Thinking;
                            aiDelayedState = GameState.PlaceNeutralBlock;


                            // Reset temp block
                            AI.AIBoard.Instance.ResetAsync_Action(turnNumber);
                        }
                        // The AI board is rebuilt from the real board, including crates still in
                        // flight, before the new AI plans anything.
                        AI.AIBoard.Instance.Update(board);
                        UpdateAIBoardWithMovingBlocks();

                        CrateInput.Instance.UpdatePlayerControls(i, false, hostNetworkID, 0);
                    }
                    else
                    {
                        player.RemotePlayer = true;
                        player.LocalAIPlayer = false;
                        player.RemoteAIPlayer = true;

                        CrateInput.Instance.UpdatePlayerControls(i, true, hostNetworkID, -1);
                    }

                    if (i == (int)playerNumber)
                    {
                        hudUpdateInfo.showControlPrompt = false;
                        hudUpdateInfo.showControls = false;


                        board.ClearHighlight();
                        if (gameState == GameState.PlaceNeutralBlock || gameState == GameState.SelectNeutralBlock)
                        {
                            board.ClearHighlight(placeNeutralBlockPosition);
                        }
                    }

                    // While this host is waiting for the network, the departed player's inputs are
                    // forwarded to players who are still joining.
                    if (isHost && gameState == GameState.WaitForNetwork)
                    {
                        NetworkHelper.Instance.ForwardInputsFromPlayerToAllJoining(i);
                    }

                    ApplyNetworkInputs((PlayerColour)i);

                    NetworkInput.Instance.NewRemotePlayer(i, hostNetworkID, player.SelectedBlock, isHost);
                    Notifications.Instance.AddNotification(playerName + " has left the game", BlockSlider.hudPlayerColours[i]);
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Gives a newly joined network player a slot. On the host it takes the first local AI slot
        /// that is not a FakePlayer. On a client it takes the first remote AI slot, which becomes
        /// local when the ID is this machine's. The match then waits in WaitForNetwork until the
        /// player is ready. Returns the slot index, or -1.
        /// </summary>
        public int PlayerJoinedGame(string playerName, byte networkID, byte hostNetworkID)
        {
            Print("Player joined game ID: {0}", networkID);
            bool isHost = NetworkHelper.Instance.IsHost();
            int playerIdx = -1;

            for (int i = 0; i < players.Length; ++i)
            {
                Player player = players[i];
                if (isHost && player.LocalAIPlayer && !player.FakePlayer)
                {
                    Print("Player {0} is the new player on host", i);

                    player.LocalAIPlayer = false;
                    player.RemoteAIPlayer = false;
                    player.RemotePlayer = true;
                    player.NetworkID = networkID;
                    player.ReadyToPlay = false;

                    playerIdx = i;
                    break;
                }
                else if (!isHost && player.RemoteAIPlayer)
                {
                    Print("Player {0} is the new player on client", i);
                    player.LocalAIPlayer = false;
                    player.RemoteAIPlayer = false;
                    if (networkID == NetworkHelper.Instance.GetLocalPlayerID())
                    {
                        player.RemotePlayer = false;
                    }
                    else
                    {
                        player.RemotePlayer = true;
                    }

                    player.NetworkID = networkID;
                    player.ReadyToPlay = false;

                    playerIdx = i;
                    break;
                }
            }
            if (playerIdx != -1)
            {
                Notifications.Instance.AddNotification(playerName + " has joined the game as " + ((PlayerColour)playerIdx).ToString(), BlockSlider.hudPlayerColours[playerIdx]);
                ApplyNetworkInputs((PlayerColour)playerIdx);
                NetworkInput.Instance.NewRemotePlayer(playerIdx, networkID, players[playerIdx].SelectedBlock, false);

                CrateInput.Instance.UpdatePlayerControls(playerIdx, true, networkID, -1);

                // If the joining player takes over the current turn, any half-made move or ice
                // placement is rolled back to WaitForInput.
                if (playerIdx == (int)playerNumber)
                {
                    SanitizeGameState();
                    hudUpdateInfo.showControlPrompt = true;
                    hudUpdateInfo.showControls = false;
                }

                // The state to resume after the wait is stored unless a wait is already under way.
                // Setup is stored as NextPlayer instead.
                if (gameState != GameState.WaitForNetwork)
                {
                    if (gameState == GameState.Setup)
                    {
                        gameState = GameState.NextPlayer;
                    }
                    preWaitForNetworkState = gameState;
                }

                // A client also marks the host's human slot as not ready, so its wait also covers
                // the host's confirmation.
                if (!isHost)
                {
                    for (int i = 0; i < players.Length; ++i)
                    {
                        if (players[i].NetworkID == hostNetworkID && !players[i].RemoteAIPlayer)
                        {
                            players[i].ReadyToPlay = false;
                            break;
                        }
                    }
                }

                board.ClearHighlight();
                if (gameState == GameState.PlaceNeutralBlock || gameState == GameState.SelectNeutralBlock)
                {
                    board.ClearHighlight(placeNeutralBlockPosition);
                }

                // Entering WaitForNetwork never replaces GameEndedPrematurely, so a match that is
                // already ending still shuts down.
                if (gameState != GameState.GameEndedPrematurely)
                {
                    gameState = GameState.WaitForNetwork;
                }
            }
            return playerIdx;
        }

        /// <summary>
        /// Moves every remote slot owned by the old host to the new host. On the new host those
        /// slots become local AI; on other clients they become remote AI. Their queued inputs are
        /// drained, and the new host takes over the join and leave callbacks.
        /// </summary>
        public void HostChanged(string oldHostPlayerName, byte oldHostGamerID, byte newHostGamerID)
        {
            Print("Host Changed from {0} to {1}", oldHostGamerID, newHostGamerID);

            bool localPlayerAI = false;
            bool localSelectionChanged = false;
            bool isHost = NetworkHelper.Instance.IsHost();
            if (isHost)
            {
                Print("This is the host");
            }
            for (int i = 0; i < players.Length; ++i)
            {

                Player player = players[i];
                if (player.RemotePlayer && player.NetworkID == oldHostGamerID)
                {
                    if (!player.RemoteAIPlayer)
                    {
                        Notifications.Instance.AddNotification(oldHostPlayerName + " has left the game", BlockSlider.hudPlayerColours[i]);
                    }
                    player.NetworkID = newHostGamerID;

                    // When the old host held the current turn, the HUD prompts are hidden because
                    // the slot is no longer human controlled.
                    if (i == (int)playerNumber)
                    {
                        hudUpdateInfo.showControlPrompt = false;
                        hudUpdateInfo.showControls = false;
                    }

                    player.ReadyToPlay = true;

                    if (isHost)
                    {
                        Print("Player {0} becomes AI", i);
                        player.RemotePlayer = false;
                        player.RemoteAIPlayer = false;
                        player.LocalAIPlayer = true;

                        localPlayerAI = true;

                        if (i == (int)playerNumber)
                        {
                            aiPerformingAction = false;
                            aiFoundAction = false;
                            aiActionBlock = player.SelectedBlock;
                            aiPreviousActionPosition = player.UserBlocks[player.SelectedBlock].Position;
                            aiActionPosition = player.UserBlocks[player.SelectedBlock].Position;
                            aiWaitForCamera = -1;
                            aiCurrentAction = AI.AIBoard.AIAction.Thinking;
                            aiDelayedState = GameState.PlaceNeutralBlock;

                            localSelectionChanged = true;
                        }

                        CrateInput.Instance.UpdatePlayerControls(i, false, newHostGamerID, 0);
                    }
                    else
                    {
                        player.RemotePlayer = true;
                        player.RemoteAIPlayer = true;
                        player.LocalAIPlayer = false;

                        CrateInput.Instance.UpdatePlayerControls(i, true, newHostGamerID, -1);
                    }

                    if (i == (int)playerNumber)
                    {
                        SanitizeGameState();
                    }

                    ApplyNetworkInputs((PlayerColour)i);

                    NetworkInput.Instance.NewRemotePlayer(i, newHostGamerID, player.SelectedBlock, isHost);
                }
            }
            if (isHost)
            {
                NetworkHelper.Instance.SetPlayerLeftGameCallback(PlayerLeftGame);
                NetworkHelper.Instance.SetPlayerJoinedGameCallback(PlayerJoinedGame);
                NetworkHelper.Instance.SetOnGameEnded(null);

                // The AI board is rebuilt only when this machine now runs at least one former host
                // slot. The async search is reset as well if it was that slot's turn.
                if (localPlayerAI)
                {
                    AI.AIBoard.Instance.Update(board);
                    UpdateAIBoardWithMovingBlocks();
                    if (localSelectionChanged)
                    {
                        AI.AIBoard.Instance.ResetAsync_Action(turnNumber);
                    }
                }

                // Under network testing, the machine that becomes host switches to the host test
                // schedule.
                if (BlockSlider.Game.RunNetworkTestsAsClient)
                {
                    BlockSlider.Game.RunNetworkTestsAsClient = false;
                    BlockSlider.Game.RunNetworkTestsAsHost = true;
                }
            }
        }

        /// <summary>
        /// Called when the host ends a networked match before this client left normally. It
        /// finishes the game over, which resets the logic, then opens the lobby if the session is
        /// still valid, the lobby search if the player is signed in, or otherwise the network game
        /// screen.
        /// </summary>
        public void NetworkGameEnded(GameTime gameTime)
        {
            if (gameState == GameState.PreGame)
                return;

            Print("Networked game ended by host before client could exit the game normally.");
            gameState = GameState.GameOver;
            // FinishGameOver's exit code is discarded because the screen change happens right
            // here.
            FinishGameOver();

            LobbyScreen lobby = (LobbyScreen)FrontEndController.Instance.GetScreen("lobby");
            if (NetworkHelper.Instance != null && NetworkHelper.Instance.ValidSession())
            {
                NetworkHelper.Instance.SetLobbyCallbacks(
                    lobby.PlayerJoinedLobby,
                    lobby.PlayerLeftLobby,
                    lobby.OnSessionEndedInLobby,
                    lobby.OnStartRemoteGame,
                    lobby.OnHostChanged,
                    lobby.OnAIPlayerCountInLobbyChanged,
                    lobby.OnReceivedLevelPreview);

                FrontEndController.Instance.ShowScreen("lobby");
            }
            else if (NetworkHelper.Instance != null && NetworkHelper.Instance.IsSignedIn())
            {
                ChooseLobbyScreen chooseLobby = (ChooseLobbyScreen)FrontEndController.Instance.GetScreen("choose_lobby");
                chooseLobby.AsyncFindSession(NetworkHelper.Instance.SearchForType, NetworkHelper.Instance.LocalPlayer);

                FrontEndController.Instance.ShowScreen("choose_lobby");
            }
            else
            {
                FrontEndController.Instance.ShowScreen("networkgame");
            }

            hudUpdateInfo.showControlPrompt = false;
            hudUpdateInfo.showTurnTimer = false;           
        }

        /// <summary>
        /// Marks the destination of every crate still sliding as PlayerBlocked on the AI board, so
        /// a rebuilt AI board treats the target square as occupied. Only the current player's
        /// crates in Move, or the pushed player's crates in MovePushedBlock, are checked.
        /// Destinations that are the owner's home are not marked.
        /// </summary>
        public void UpdateAIBoardWithMovingBlocks()
        {
            GameState movingState = gameState;

            if (gameState == GameState.WaitForNetwork)
            {
                movingState = preWaitForNetworkState;
            }

            if (movingState == GameState.Move)
            {
                Print("UpdateAIBoardWithMovingBlocks: current player - moving");

                Player player = players[(int)playerNumber];
                Vector2 homePosition = board.GetPlayerHomePosition(playerNumber);
                for (int i = 0; i < player.PlayerBlocks.Count; i++)
                {
                    PlayerBlock block = player.PlayerBlocks[i];
                    if (block.IsMoving)
                    {
                        if (block.Destination == homePosition)
                        {
                            Print("    Player {0} Crate {1} is moving from ({2}, {3}) to home", (int)playerNumber, i, (int)block.Position.X, (int)block.Position.Y);
                        }
                        else
                        {
                            Print("    Player {0} Crate {1} is moving from ({2}, {3}) to ({4}, {5})", (int)playerNumber, i, (int)block.Position.X, (int)block.Position.Y, (int)block.Destination.X, (int)block.Destination.Y);
                            Print("    Updating AI Board at destination to PlayerBlocked");
                            AI.AIBoard.Instance.Update(block.Destination, Algorithms.PathFinder.PlayerBlocked);
                        }
                    }
                }
            }
            else if (movingState == GameState.MovePushedBlock)
            {
                Print("UpdateAIBoardWithMovingBlocks: pushed player");
                Player player = players[pushedPlayer];
                Vector2 homePosition = board.GetPlayerHomePosition((PlayerColour)pushedPlayer);
                for (int i = 0; i < player.PlayerBlocks.Count; i++)
                {
                    PlayerBlock block = player.PlayerBlocks[i];
                    if (block.IsMoving)
                    {
                        if (block.Destination == homePosition)
                        {
                            Print("    Player {0} Crate {1} is being pushed from ({2}, {3}) to home", pushedPlayer, i, (int)block.Position.X, (int)block.Position.Y);
                        }
                        else
                        {
                            Print("    Player {0} Crate {1} is being pushed from ({2}, {3}) to ({4}, {5})", pushedPlayer, i, (int)block.Position.X, (int)block.Position.Y, (int)block.Destination.X, (int)block.Destination.Y);
                            Print("    Updating AI Board at destination to PlayerBlocked");
                            AI.AIBoard.Instance.Update(block.Destination, Algorithms.PathFinder.PlayerBlocked);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Rolls a waiting-for-direction state or an ice block selection back to WaitForInput and
        /// clears its highlight. Every other state is left unchanged.
        /// </summary>
        private void SanitizeGameState()
        {
            switch (gameState)
            {
                case GameState.WaitForMove:
                    board.ClearHighlight();
                    gameState = GameState.WaitForInput;
                    break;

                case GameState.SelectNeutralBlock:
                case GameState.PlaceNeutralBlock:
                    board.ClearHighlight(placeNeutralBlockPosition);
                    gameState = GameState.WaitForInput;
                    break;
            }
        }

        /// <summary>
        /// Overwrites client state with the host snapshot. Any state that differs is changed to
        /// match the host: player count, the current player, missing crates, each crate's home flag
        /// and position, ice block ages and positions, and the turn number. The AI board is rebuilt
        /// when anything changed, and the snapshot is then marked applied.
        /// </summary>
        private void VerifyNetworkedGameState(GameTime gameTime)
        {
            bool boardVerified = false;

            if (netVerifyState.numberOfPlayers != numberOfPlayers)
            {
                Print("VerifyNetworkedGameState: Incorrect number of players {0} -> {1}", numberOfPlayers, netVerifyState.numberOfPlayers);
                numberOfPlayers = netVerifyState.numberOfPlayers;
                boardVerified = true;
            }

            if (netVerifyState.playerNumber != (int)playerNumber)
            {
                Print("VerifyNetworkedGameState: Incorrect player number {0} -> {1}", playerNumber, netVerifyState.playerNumber);

                // Next Player until we're done
                while (netVerifyState.playerNumber != (int)playerNumber)
                {
                    UpdateNextPlayer(gameTime);
                }
                boardVerified = true;
            }

            for (int i = 0; i < numberOfPlayers; ++i)
            {
                VerifyState.VerifyPlayerState player = netVerifyState.playerVerify[i];
                Player clientPlayer = players[i];
                Vector2 playerStartPos = board.GetPlayerStartPosition((PlayerColour)i);

                // Make sure we've got enough crates
                while (clientPlayer.PlayerBlocks.Count < player.numberOfCrates)
                {
                    Print("VerifyNetworkedGameState: Adding new block for player {0}", i);
                    if (board.GetBlock(playerStartPos) is PlayerBlock)
                    {
                        board.RevertBlock(playerStartPos);
                    }
                    PlayerBlock block = board.AddBlock((PlayerColour)i);
                    clientPlayer.AddBlock(block);
                    board.RevertBlock(block.Position);
                    boardVerified = true;
                }

                for (int j = 0; j < player.numberOfCrates; j++)
                {
                    VerifyState.VerifyPlayerState.VerifyCrateState crate = player.crateVerify[j];
                    PlayerBlock block = clientPlayer.PlayerBlocks[j];

                    // A crate the host has at home is lifted off the board and moved to the home
                    // position. A crate the host has off home is put back on the board at the
                    // snapshot position.
                    if (crate.atHome && !block.AtHome)
                    {
                        Print("VerifyNetworkedGameState: Crate {0} of P{1} should be at home.", j, i);
                        block.AtHome = true;
                        if (board.GetBlock(block.Position) is PlayerBlock)
                        {
                            board.RevertBlock(block.Position);
                        }
                        block.Position = board.GetPlayerHomePosition((PlayerColour)i);
                                               
                        boardVerified = true;
                    }
                    else if (!crate.atHome && block.AtHome)
                    {
                        Print("VerifyNetworkedGameState: Crate {0} of P{1} should NOT be at home.", j, i);
                        block.AtHome = false;
                        if (board.GetBlock(block.Position) is PlayerBlock)
                        {
                            board.RevertBlock(block.Position);
                        }
                        block.Position = crate.position;

                        board.SetBlock(block.Position, block);
                        boardVerified = true;
                    }

                    // The position check also runs after a home fix, so the snapshot position
                    // always ends up being the one used.
                    if (block.Position != crate.position)
                    {
                        Print("VerifyNetworkedGameState: Crate {0} of P{1} has incorrect position.", j, i);
                        if (board.GetBlock(block.Position) is PlayerBlock)
                        {
                            board.RevertBlock(block.Position);
                        }
                        block.Position = crate.position;

                        board.SetBlock(block.Position, block);
                        boardVerified = true;
                    }
                }

            }

            for (int i = 0; i < 4; ++i)
            {
                VerifyState.VerifyNeutralsState neutral = netVerifyState.neutralVerify[i];
                NeutralBlock neutralBlock = neutralBlocks[i];

                if (neutralBlock.Age != neutral.age)
                {
                    Print("VerifyNetworkedGameState: Neutral {0} has incorrect age {1} -> {2}", i, neutralBlock.Age, neutral.age);
                    neutralBlock.Age = neutral.age;
                    boardVerified = true;
                }

                // An ice block's position is only corrected while it is on the board. Its board
                // cell is not rewritten here.
                if (neutralBlock.Position != neutral.position && neutralBlock.OnBoard)
                {
                    Print("VerifyNetworkedGameState: Neutral {0} has incorrect position", i);
                    neutralBlock.Position = neutral.position;
                    boardVerified = true;
                }
            }


            // This also undoes the extra turn increments from the catch-up loop above.
            if (netVerifyState.turnNumber != turnNumber)
            {
                Print("VerifyNetworkedGameState: Incorrect turn number {0} -> {1}", turnNumber, netVerifyState.turnNumber);
                turnNumber = netVerifyState.turnNumber;
                boardVerified = true;
            }

            if (boardVerified && AI.AIBoard.Instance != null)
            {
                AI.AIBoard.Instance.Update(board);
            }

            netVerifyState.verified = true;
            netVerifyState.received = false;
        }
        #endregion
        #endregion
        #region Camera/Rendering

        private void UpdateCameraGameplay(GObject lookTarget)
        {
            UpdateCameraGameplay(lookTarget.RenderPosition);
        }

        /// <summary>
        /// Switches the camera to manual, looks at the target, applies the current player's pan
        /// input, and zooms about the block at the middle of the board.
        /// </summary>
        private void UpdateCameraGameplay(Vector3 lookTarget)
        {
            BlockSlider.MainCamera.CamMode = Camera.CameraMode.Manual;

            BlockSlider.MainCamera.SetLookTarget(lookTarget);
            BlockSlider.MainCamera.SetEyeTargetOffset(lookTarget);

            Vector2 camPan = CrateInput.Instance.GetPanPosition((int)playerNumber);

            BlockSlider.MainCamera.Pan(camPan.X, camPan.Y);

            BlockSlider.MainCamera.Zoom(CrateInput.Instance.GetZoomValue((int)playerNumber), board.GetBlock(new Vector2(board.Width / 2, board.Height / 2)).RenderPosition);

        }

        /// <summary>
        /// Orbits the camera around the centre block of the board. The value passed grows by 0.15
        /// for every second of game time.
        /// </summary>
        private void UpdateCameraIdle(GameTime gameTime)
        {
            BlockSlider.MainCamera.CamMode = Camera.CameraMode.Orbit;

            int midWidth = board.Width / 2;
            int midHeight = board.Height / 2;

            BlockSlider.MainCamera.Orbit(board.GetBoardBlock(new Vector2(midWidth, midHeight)), ((float)gameTime.TotalGameTime.TotalSeconds * 0.15f));
        }

        /// <summary>
        /// Draws only the blocks that are mid-slide, including while paused during a slide. A slide
        /// takes priority over a push.
        /// </summary>
        public void DrawMovingPlayerBlocks(RenderManager renderManager, GameTime gameTime)
        {
            if (gameState == GameState.Move ||
                (gameState == GameState.Paused && prePauseState == GameState.Move) )
            {
                currentPlayer.Draw(renderManager, gameTime);
                return;
            }

            if (gameState == GameState.MovePushedBlock ||
                (gameState == GameState.Paused && prePauseState == GameState.MovePushedBlock) )
            {
                players[pushedPlayer].Draw(renderManager, gameTime);
            }
        }

        #endregion

        #region HelperMethods
        /// <summary>
        /// Plays one tick when the countdown crosses a whole second from 6 down to 1 during the
        /// last frame. For example, with 4.99 seconds left after a 0.016 second frame, 4.99 is
        /// below 5 and 5.006 is above it, so one tick plays.
        /// </summary>
        private void TickLastFiveSeconds(GameTime gameTime, double timeRemaining)
        {
            for (int i = 6; i > 0; --i)
            {
                if (timeRemaining < i)
                {
                    if (timeRemaining + gameTime.ElapsedGameTime.TotalSeconds > i)
                    {
                        blockSoundBank.PlayCue("Tick");
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a crate at the player's start square and uses one action. It lowers the HUD start
        /// count and action count, and plays the sound at the newly selected crate.
        /// </summary>
        private void DoPlaceNewCrate(GameTime gameTime)
        {
            PlayerBlock newBlock = board.AddBlock(playerNumber);
            newBlock.Update(gameTime);
            currentPlayer.AddBlock(newBlock);
            currentPlayer.DecrementActionCount();

            hudUpdateInfo.playerStartBlocksCount[(int)playerNumber]--;
            hudUpdateInfo.actionsRemaining--;

            // Play a sound
            soundEmitter.Position = currentPlayer.GetSelectedBlockRenderPosition();
            Cue cue = blockSoundBank.GetCue("NewCrate");
            cue.Apply3D(ear, soundEmitter);
            cue.Play();
        }

        /// <summary>
        /// Uses one action and puts the chosen ice block on the board, at its maximum HUD age.
        /// neutralBlockToPlace must be a valid index on entry and is -1 afterwards.
        /// </summary>
        private void DoPlaceNeutralBlock()
        {
            currentPlayer.DecrementActionCount();

            // Play a sound
            soundEmitter.Position = board.GetBoardBlock(placeNeutralBlockPosition).RenderPosition;
            Cue cue = blockSoundBank.GetCue("PlaceIceBlock");
            cue.Apply3D(ear, soundEmitter);
            cue.Play();

            board.ClearHighlight(placeNeutralBlockPosition);
            board.SetBlock(placeNeutralBlockPosition, neutralBlocks[neutralBlockToPlace]);
            neutralBlocks[neutralBlockToPlace].OnBoard = true;
            hudUpdateInfo.iceBlockAges[neutralBlockToPlace] = hudUpdateInfo.maxIceBlockAge;
            hudUpdateInfo.actionsRemaining--;
            neutralBlockToPlace = -1;
        }

        /// <summary>
        /// Starts the sound and the board slide for the current player. It then calls CheckPush one
        /// square past the destination, which sets the push fields UpdateMove reads when the slide
        /// ends.
        /// </summary>
        private void DoMove(Vector2 start, Vector2 destination, Vector2 direction)
        {
            board.ClearHighlight();

            // Play a sound
            soundEmitter.Position = currentPlayer.GetSelectedBlockRenderPosition();
            Cue cue = blockSoundBank.GetCue("SlideStart");
            cue.Apply3D(ear, soundEmitter);
            cue.Play();
            slideSound = blockSoundBank.GetCue("SlideLoop");
            slideSound.Apply3D(ear, soundEmitter);
            slideSound.Play();

            board.StartMove(start, destination, playerNumber);

            CheckPush(destination + direction, direction);
        }

        /// <summary>
        /// Starts the push slide using the push fields. Before the board move begins, it updates
        /// the AI board: the source reverts to its hidden block and the target is marked
        /// PlayerBlocked unless it is the pushed player's home.
        /// </summary>
        private void DoPush()
        {
            // Play a sound
            soundEmitter.Position = board.GetBlock(pushFrom).RenderPosition;
            Cue cue = blockSoundBank.GetCue("BumpCrate");
            cue.Apply3D(ear, soundEmitter);
            cue.Play();
            slideSound = blockSoundBank.GetCue("SlideLoop");
            slideSound.Apply3D(ear, soundEmitter);
            slideSound.Play();

            Print("P{0} : Doing Push: Pushing player {1}, from ({2}, {3}) -> ({4}, {5})", (int)playerNumber, pushedPlayer, (int)pushFrom.X, (int)pushFrom.Y, (int)pushTo.X, (int)pushTo.Y);

            // Update AI board for push block
            if (AI.AIBoard.Instance != null)
            {
                AI.AIBoard.Instance.Update(pushFrom, board.GetHiddenBlock(pushFrom));
                Vector2 homePosition = board.GetPlayerHomePosition((PlayerColour)pushedPlayer);
                if (pushTo != homePosition)
                {
                    AI.AIBoard.Instance.Update(pushTo, Algorithms.PathFinder.PlayerBlocked);
                }
                else
                {
                    Print("P{0} Pushing P{1} into home" , (int)playerNumber, pushedPlayer);
                }
                
                // Only the current player's own crate gets a new AiPosition when pushed.
                if (pushedPlayer == (int)playerNumber)
                {
                    PlayerBlock pb = (PlayerBlock)board.GetBlock(pushFrom);
                    pb.AiPosition = pushTo;
                }
            }

            board.StartMove(pushFrom, pushTo, (PlayerColour)pushedPlayer);
        }

        /// <summary>
        /// A player wins once the number of their crates at home reaches cratesToGetHome. With a
        /// target of zero, the first check for any player would pass.
        /// </summary>
        private bool CheckVictory(GameBoard board, PlayerColour playerNumber)
        {
            return players[(int)playerNumber].BlocksAtHomeCount() >= gameSetup.cratesToGetHome;
        }

        /// <summary>
        /// Stops game screen sounds, clears the winner's selection and sets the game-over message.
        /// The message congratulates only a human winner who is local to this machine.
        /// </summary>
        private void DoVictory(int winningPlayer)
        {
            // Notify game screen that game is over to short-circuit sound playing
            GameScreen gameScreen = (GameScreen)FrontEndController.Instance.GetScreen("game");
            gameScreen.GameOver();

            blockSoundBank.PlayCue("Winner");
            players[winningPlayer].SelectNone();

            hudUpdateInfo.playerNumber = winningPlayer;
            hudUpdateInfo.winningPlayer = winningPlayer;
            hudUpdateInfo.gameOverMessage = "Congratulations, you are the winner!";
            if (players[winningPlayer].LocalAIPlayer || players[winningPlayer].RemoteAIPlayer)
            {
                hudUpdateInfo.gameOverMessage = "Commiserations, the " + ((PlayerColour)winningPlayer).ToString() + " player is the winner.";
            }
            else if (networkedGame && players[winningPlayer].NetworkID != NetworkHelper.Instance.GetLocalPlayerID())
            {
                hudUpdateInfo.gameOverMessage = "Commiserations, the " + ((PlayerColour)winningPlayer).ToString() + " player is the winner.";
            }
            else
            {
                hudUpdateInfo.gameOverMessage = "Congratulations, you are the winner!";
            }

            gameState = GameState.GameOver;
        }

        /// <summary>
        /// Checks for a possible push for block at 'pushFrom'
        /// </summary>
        /// <param name="pushPosition"></param>
        /// <param name="direction"></param>
        /// <returns></returns>
        private bool CheckPush(Vector2 pushPosition, Vector2 direction)
        {
            // Resets pushBlock and overwrites pushFrom and pushTo on every call, even when no push
            // is possible. Callers that rely on an earlier result must not call this in between.
            pushBlock = false;
            pushFrom = pushPosition;
            pushTo = pushFrom + direction;

            GObject pushTarget = board.GetBlock(pushFrom);
            if (pushTarget != null && pushTarget is PlayerBlock)
            {
                if (board.OnBoard(pushTo))
                {
                    PlayerBlock block = (PlayerBlock)pushTarget;
                    pushedPlayer = block.PlayerNumber;
                    // A push needs a crate at the source and a target on the board that is either
                    // clear or the pushed crate's own home.
                    if (board.IsClear(pushTo) || board.IsHomePosition(pushTo, pushedPlayer))
                    {
                        pushBlock = true;
                        pushDirection = direction;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the number of available neutral blocks
        /// </summary>
        /// <returns></returns>
        public int NeutralBlockCount()
        {
            int neutralBlockCount = 0;
            for (int i = 0; i < neutralBlocks.Length; ++i)
            {
                NeutralBlock neutral = neutralBlocks[i];
                if (!neutral.OnBoard)
                {
                    neutralBlockCount++;
                }
            }
            return neutralBlockCount;
        }

        #region Game Over
        /// <summary>
        /// Picks the exit code from the session role, ends the network game and the AI, and resets
        /// the logic.
        /// </summary>
        private LogicExit FinishGameOver()
        {
            LogicExit exit = LogicExit.LocalGameEnded;

            if (networkedGame)
            {
                if (NetworkHelper.Instance.IsHost())
                {
                    exit = LogicExit.NetworkedGameEndedAsHost;
                }
                else
                {
                    exit = LogicExit.NetworkedGameEndedAsClient;
                }
                NetworkHelper.Instance.EndGame();
            }

            if (AI.AIBoard.Instance != null)
            {
                AI.AIBoard.Instance.EndGame();
            }

            Reset();
            return exit;
        }

        #endregion

        /// <summary>
        /// Absolute game times in seconds for the scheduled test disconnects, with -1 meaning none
        /// is scheduled.
        /// </summary>
        private float nextHostDisconnectTime = -1;
        private float nextClientDisconnectTime = -1;

        #region debug output

        public static void Print(string s) { }

        public static void Print(string s, params object[] args) { }
        #endregion

        #endregion
    }
}
