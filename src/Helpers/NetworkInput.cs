/*
 * Holds what remote players have sent, with one PlayerNetworkInput per player slot.
 * HandlePlayerNetworkInput fills the slots as packets arrive, and the per-player query methods
 * drain them. Button and value commands overwrite the previous value. Events are appended and
 * later taken one at a time from the front, so game logic must ask for them in the order they
 * happened. ReceiveGameState and ReceiveVerifyGameState read whole-state packets field by field,
 * so their read order must match the sender's write order exactly.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using BlockSlider.Blocks;
using PlayerColour = BlockSlider.BlockSlider.PlayerColour;

namespace BlockSlider.Helpers
{
    // The receiving side of NetworkOutput: per-player presses and events, and the 'U' and 'W' game states.
    class NetworkInput
    {
        /// <summary>
        /// Set by the constructor, so it stays null until a NetworkInput is created, and a later
        /// construction replaces it.
        /// </summary>
        private static NetworkInput instance;
        public static NetworkInput Instance
        {
            get
            {
                return instance;
            }
        }

        public NetworkInput()
        {
            instance = this;
            for (int i = 0; i < 4; i++)
            {
                NetInputs[i] = new PlayerNetworkInput();
            }
        }

        /// <summary>
        /// Indexed by player number 0 to 3; any other index throws IndexOutOfRangeException in
        /// every query and handler below.
        /// </summary>
        public PlayerNetworkInput[] NetInputs = new PlayerNetworkInput[4];

        public void CloseSession()
        {
            Clear();
        }
        public void Clear()
        {
            for (int i = 0; i < 4; i++)
                NetInputs[i].Init(0);
        }

        // Called from BeginGame: a new game starts with nothing received.
        public void AssociateControl(GameLogic.PlayerControllerPairing[] pairings)
        {
            Clear();
        }

        public void NewRemotePlayer(int playerIndex, byte networkID, int selectedBlock, bool isHost)
        {
            // Only the slot's starting crate comes from the arguments; everything else, including
            // any queued events, is reset.
            NetInputs[playerIndex].Init(selectedBlock);
        }

        /// <summary>
        /// Reads the payload of one command for the given player; a letter with no case reads
        /// nothing further from the packet.
        /// </summary>
        public void HandlePlayerNetworkInput(char command, PacketReader reader, byte playerIndex)
        {
            PlayerNetworkInput input = NetInputs[playerIndex];
            switch (command)
            {
                // Upper- and lower-case letters are separate commands: 'N' is new crate while 'n'
                // is select next, and 'I' is a button while 'i' carries a position.
                case 'S': input.continuePressed = reader.ReadBoolean(); break;
                case 'N': input.newCratePressed = reader.ReadBoolean(); break;
                case 'A': input.acceptMovePressed = reader.ReadBoolean(); break;
                case 'I': input.selectNeutralBlockPressed = reader.ReadBoolean(); break;
                case 'B': input.placeNeutralBlockPressed = reader.ReadBoolean(); break;
                case 'C': input.cancelNeutralBlockPressed = reader.ReadBoolean(); break;
                case 'n': input.selectNextPressed = reader.ReadBoolean(); break;
                case 'p': input.selectPreviousPressed = reader.ReadBoolean(); break;
                // The byte is cast straight to Direction, and GetMoveDirection later uses that
                // value as an index into NetworkHelper.directionVectors.
                case 'M': input.moveDirection = (NetworkHelper.Direction)reader.ReadByte(); break;
                case 'i': input.placeNeutralBlockPosition = reader.ReadVector2(); break;
                case 'e': input.currentCrate = reader.ReadByte(); break;
                // 'o' has no payload; the flag stays set until IsReadyToPlay reads and clears it.
                case 'o': input.readyToPlay = true; break;
                case 'f':
                case 'g':
                    // Push and move events carry from and to positions, read in that order.
                    input.events.Add(new NetworkEvent(command, reader.ReadVector2(), reader.ReadVector2()));
                    break;
                case 'h':
                    // A neutral block placement carries only its position, kept in from; to stays
                    // zero.
                    input.events.Add(new NetworkEvent(command, reader.ReadVector2(), Vector2.Zero));
                    break;
                case 'T':
                case 'c':
                case 'd':
                case 'j':
                case 'k':
                    input.events.Add(new NetworkEvent(command, Vector2.Zero, Vector2.Zero));
                    break;
            }
        }

        #region Per-player queries

        public bool ContinuePressed(int player) { return NetInputs[player].continuePressed; }
        public bool NewCratePressed(int player) { return NetInputs[player].newCratePressed; }
        public bool AcceptMovePressed(int player) { return NetInputs[player].acceptMovePressed; }
        public bool SelectNeutralBlockPressed(int player) { return NetInputs[player].selectNeutralBlockPressed; }
        public bool PlaceNeutralBlockPressed(int player) { return NetInputs[player].placeNeutralBlockPressed; }
        public bool CancelNeutralBlockPressed(int player) { return NetInputs[player].cancelNeutralBlockPressed; }
        public bool SelectNextPressed(int player) { return NetInputs[player].selectNextPressed; }
        public bool SelectPreviousPressed(int player) { return NetInputs[player].selectPreviousPressed; }

        public Vector2 GetMoveDirection(int player)
        {
            // Before any 'M' arrives the slot holds Direction.None, so that value's entry in
            // directionVectors is what gets returned.
            return NetworkHelper.directionVectors[(int)NetInputs[player].moveDirection];
        }

        public int CurrentBlock(int player) { return NetInputs[player].currentCrate; }
        public Vector2 PlaceNeutralBlockPosition(int player) { return NetInputs[player].placeNeutralBlockPosition; }

        public bool IsReadyToPlay(int player)
        {
            // Reading consumes the flag: a second call returns false until another 'o' arrives, so
            // each 'o' is reported once.
            bool ready = NetInputs[player].readyToPlay;
            NetInputs[player].readyToPlay = false;
            return ready;
        }

        // Events are applied in the order received: each query takes the oldest event, and only if it is of its kind.
        public bool HasUpdateWork(int player)
        {
            // ApplyNetworkInputs has no case for a cancelled ice placement (which changes nothing on the board),
            // so one at the head would stop its loop from ending.
            List<NetworkEvent> events = NetInputs[player].events;
            while (events.Count > 0 && events[0].command == 'j')
            {
                events.RemoveAt(0);
            }
            // Only 'j' entries at the front are dropped; a 'j' further back stays queued until it
            // reaches the front.
            return events.Count > 0;
        }

        /// <summary>
        /// Returns null and leaves the queue untouched when the queue is empty or its oldest event
        /// has another command; otherwise removes and returns that event. With a queue of [g, f],
        /// Take(p, 'f') returns null, and the queue drains only as Take(p, 'g') followed by Take(p,
        /// 'f').
        /// </summary>
        NetworkEvent Take(int player, char command)
        {
            List<NetworkEvent> events = NetInputs[player].events;
            if (events.Count == 0 || events[0].command != command)
            {
                return null;
            }
            NetworkEvent e = events[0];
            events.RemoveAt(0);
            return e;
        }

        /// <summary>
        /// Each of these checks for and consumes one event, so a true result must be acted on
        /// because the event is gone.
        /// </summary>
        public bool TimedOut(int player) { return Take(player, 'T') != null; }
        public bool PlacedNewCrate(int player) { return Take(player, 'c') != null; }
        public bool SelectedNeutralBlock(int player) { return Take(player, 'd') != null; }
        public bool DidCancelNeutralBlock(int player) { return Take(player, 'j') != null; }
        public bool AIDecrementAction(int player) { return Take(player, 'k') != null; }

        public bool DidPlaceNeutralBlock(int player, out Vector2 position)
        {
            NetworkEvent e = Take(player, 'h');
            // Without an event, position falls back to the last 'i' value rather than zero.
            position = e != null ? e.from : NetInputs[player].placeNeutralBlockPosition;
            return e != null;
        }

        public bool DidPush(int player, out Vector2 from, out Vector2 to)
        {
            return TakeMove(player, 'f', out from, out to);
        }

        public bool DidMove(int player, out Vector2 from, out Vector2 to)
        {
            return TakeMove(player, 'g', out from, out to);
        }

        bool TakeMove(int player, char command, out Vector2 from, out Vector2 to)
        {
            NetworkEvent e = Take(player, command);
            from = e != null ? e.from : Vector2.Zero;
            to = e != null ? e.to : Vector2.Zero;
            return e != null;
        }

        #endregion

        //The 'U' packet from NetworkOutput.SendGameState, sent by the host to a player joining a game in progress.
        //The joiner has just run BeginGame, so its board and players are fresh.
        public void ReceiveGameState(GameLogic logic, PacketReader reader, GameTime gameTime)
        {
            GameBoard board = logic.Board;
            GameLogic.GameLogicHUDUpdateInfo hud = logic.HudUpdateInfo;

            // Read order: player count, a 'C' marker, the current player's colour, per-player
            // crates, neutral blocks, a 'T' turn section, an 'S' state section and a final 'V'
            // marker. The marker characters are read but not compared.
            int numberOfPlayers = reader.ReadByte();
            reader.ReadChar(); // 'C'
            // Read before the crates so the loop can tell the current player, who keeps a
            // selection, from the others.
            logic.PlayerNumber = (PlayerColour)reader.ReadSByte();
            for (int i = 0; i < numberOfPlayers; i++)
            {
                Player player = logic.Players[i];
                // Per player: crate count, start and home counts for the HUD, each crate's state,
                // then the selected crate.
                int crateCount = reader.ReadByte();
                hud.playerStartBlocksCount[i] = reader.ReadByte();
                hud.playerHomeBlocksCount[i] = reader.ReadByte();
                for (int id = 0; id < crateCount; id++)
                {
                    PlayerBlock block = board.AddBlock((PlayerColour)i);
                    player.AddBlock(block);
                    board.RevertBlock(block.Position);

                    char crateState = reader.ReadChar();
                    // 'H' crates go to the player's home position and are not set on the board
                    // grid; 'M' crates are mid-slide; any other letter is followed by a board
                    // square.
                    if (crateState == 'H')
                    {
                        block.AtHome = true;
                        block.Position = board.GetPlayerHomePosition((PlayerColour)i);
                    }
                    else if (crateState == 'M')
                    {
                        // Off the board while it slides, as after GameBoard.StartMove.
                        block.Position = reader.ReadVector2();
                        // A moving crate sends five values in this order: position, destination,
                        // moving position, direction and duration.
                        block.Destination = reader.ReadVector2();
                        block.MovingPosition = reader.ReadVector2();
                        block.Direction = reader.ReadVector2();
                        block.MoveDuration = reader.ReadSingle();
                    }
                    else
                    {
                        board.SetBlock(reader.ReadVector2(), block);
                    }
                }
                // Every player's selected crate is read, but only the current player keeps a
                // selection; the others get SelectNone.
                player.SelectedBlock = reader.ReadByte();
                if (i != (int)logic.PlayerNumber)
                {
                    player.SelectNone();
                }
                // The joiner plays on at once; nobody else sends it an 'o'.
                player.ReadyToPlay = true;
            }

            // Each neutral block slot starts with a marker character; only 'O' is followed by an
            // age byte and a board position, and other slots stay as BeginGame left them.
            for (int i = 0; i < logic.NeutralBlocks.Length; i++)
            {
                if (reader.ReadChar() == 'O')
                {
                    NeutralBlock neutral = logic.NeutralBlocks[i];
                    int age = reader.ReadByte();
                    board.SetBlock(reader.ReadVector2(), neutral);
                    neutral.OnBoard = true;
                    neutral.Age = age;
                    hud.iceBlockAges[i] = age;
                }
            }

            reader.ReadChar(); // 'T'
            logic.TurnNumber = reader.ReadInt32();
            Player current = logic.Players[(int)logic.PlayerNumber];
            // The turn section sends the current player's selected crate again, overriding the
            // value read in the crate loop, then its actions left.
            current.SelectedBlock = reader.ReadByte();
            current.ActionsRemaining = reader.ReadByte();
            hud.playerNumber = (int)logic.PlayerNumber;
            hud.actionsRemaining = current.ActionsRemaining;
            // With 4 players, turn 1 gives min(0 + 2, 5) = 2 and turn 5 gives min(4 + 2, 5) = 5,
            // so the total grows by one per turn until it reaches five.
            hud.totalActions = Math.Min(logic.TurnNumber - 1 + (6 - numberOfPlayers), 5);
            hud.showTurnTimer = true;
            // The control prompt shows only for a non-AI player, and the controls only when that
            // player is also not marked RemotePlayer.
            hud.showControlPrompt = !current.LocalAIPlayer && !current.RemoteAIPlayer;
            hud.showControls = hud.showControlPrompt && !current.RemotePlayer;

            reader.ReadChar(); // 'S'
            GameLogic.GameState state = (GameLogic.GameState)reader.ReadByte();
            // Times are sent as seconds remaining and turned into absolute times on this machine's
            // game clock, so the two machines' clocks need not agree.
            double now = gameTime.TotalGameTime.TotalSeconds;
            // Waiting for the next player sets only the turn start time; the in-turn states set
            // the expiry time and the whole pending push and neutral placement state.
            switch (state)
            {
                case GameLogic.GameState.WaitForNextPlayer:
                    logic.TurnStartTime = now + reader.ReadSingle();
                    break;
                case GameLogic.GameState.WaitForInput:
                case GameLogic.GameState.WaitForMove:
                case GameLogic.GameState.Move:
                case GameLogic.GameState.MovePushedBlock:
                case GameLogic.GameState.SelectNeutralBlock:
                case GameLogic.GameState.PlaceNeutralBlock:
                    logic.TurnExpiryTime = now + reader.ReadSingle();
                    logic.NeutralBlockToPlace = reader.ReadSByte();
                    logic.PlaceNeutralBlockPosition = reader.ReadVector2();
                    logic.PushBlock = reader.ReadBoolean();
                    logic.PushFrom = reader.ReadVector2();
                    logic.PushTo = reader.ReadVector2();
                    logic.PushDirection = reader.ReadVector2();
                    logic.PushedPlayer = reader.ReadByte();
                    break;
                case GameLogic.GameState.GameOver:
                    hud.winningPlayer = reader.ReadByte();
                    // Game over also points hud.playerNumber at the winner.
                    hud.playerNumber = hud.winningPlayer;
                    hud.gameOverMessage = "Commiserations, the " + ((PlayerColour)hud.winningPlayer).ToString() + " player is the winner.";
                    break;
            }
            // States without a case carry no payload, so the 'V' marker follows the state byte
            // directly.
            reader.ReadChar(); // 'V'

            // The state is set only after the board is complete; the AI board is then rebuilt from
            // the board and updated for moving blocks.
            logic.AccessGameState = state;
            AI.AIBoard.Instance.Update(board);
            logic.UpdateAIBoardWithMovingBlocks();
        }

        //The 'W' packet from NetworkOutput.SendVerifyGameState, applied by GameLogic.VerifyNetworkedGameState.
        public void ReceiveVerifyGameState(GameLogic logic, PacketReader reader)
        {
            // Fills the shared VerifyState in place and sets received last, so a true flag means
            // every field of this packet has been stored.
            GameLogic.VerifyState verify = logic.NetVerifyState;
            verify.numberOfPlayers = reader.ReadByte();
            verify.playerNumber = reader.ReadSByte();
            // playerVerify and crateVerify are indexed with counts taken from the packet, so those
            // counts must fit the arrays' sizes.
            for (int i = 0; i < verify.numberOfPlayers; i++)
            {
                GameLogic.VerifyState.VerifyPlayerState player = verify.playerVerify[i];
                player.numberOfCrates = reader.ReadByte();
                for (int id = 0; id < player.numberOfCrates; id++)
                {
                    player.crateVerify[id].atHome = reader.ReadBoolean();
                    player.crateVerify[id].position = reader.ReadVector2();
                }
                player.selectedCrate = reader.ReadByte();
            }
            // Unlike the game state packet, every neutral block slot is sent here with a position
            // and an age, and there is no marker character.
            for (int i = 0; i < verify.neutralVerify.Length; i++)
            {
                verify.neutralVerify[i].position = reader.ReadVector2();
                verify.neutralVerify[i].age = reader.ReadSByte();
            }
            verify.turnNumber = reader.ReadInt32();
            reader.ReadChar(); // 'V'
            verify.received = true;
        }

        public class NetworkEvent
        {
            public char command;
            public Vector2 from;
            public Vector2 to;

            public NetworkEvent(char command, Vector2 from, Vector2 to)
            {
                this.command = command;
                this.from = from;
                this.to = to;
            }
        }

        public class PlayerNetworkInput
        {
            public PlayerNetworkInput()
            {
                Init(0);
            }

            /// <summary>
            /// Resets the slot for a new game or player: selectedBlock becomes currentCrate and
            /// queued events are discarded.
            /// </summary>
            public void Init(int selectedBlock)
            {
                continuePressed = false;
                newCratePressed = false;
                acceptMovePressed = false;
                selectNeutralBlockPressed = false;
                placeNeutralBlockPressed = false;
                cancelNeutralBlockPressed = false;
                selectNextPressed = false;
                selectPreviousPressed = false;
                moveDirection = NetworkHelper.Direction.None;
                placeNeutralBlockPosition = Vector2.Zero;
                currentCrate = selectedBlock;
                readyToPlay = false;
                events.Clear();
            }
            public bool continuePressed;
            public bool newCratePressed;
            public bool acceptMovePressed;
            public bool selectNeutralBlockPressed;
            public bool placeNeutralBlockPressed;
            public bool cancelNeutralBlockPressed;
            public bool selectNextPressed;
            public bool selectPreviousPressed;

            public NetworkHelper.Direction moveDirection;

            public Vector2 placeNeutralBlockPosition;

            public int currentCrate;

            public bool readyToPlay;

            // Events received and not yet applied, oldest first; NetworkOutput.ForwardInputsFrom replays them to joiners.
            public List<NetworkEvent> events = new List<NetworkEvent>();

            /// <summary>
            /// FindAll builds a new list, so each property below returns a fresh filtered copy on
            /// every call, and changing that list leaves the queue as it was.
            /// </summary>
            List<NetworkEvent> Of(char command) { return events.FindAll(e => e.command == command); }

            public List<NetworkEvent> timedOut { get { return Of('T'); } }
            public List<NetworkEvent> placedNewCrate { get { return Of('c'); } }
            public List<NetworkEvent> selectedNeutralBlock { get { return Of('d'); } }
            public List<NetworkEvent> cancelledNeutralBlock { get { return Of('j'); } }
            public List<NetworkEvent> aiDecrementAction { get { return Of('k'); } }
            public List<NetworkEvent> didPush { get { return Of('f'); } }
            public List<NetworkEvent> didMove { get { return Of('g'); } }
            public List<NetworkEvent> placedNeutralBlock { get { return Of('h'); } }
            /// <summary>
            /// The position lists follow NetworkEvent's layout: from and to for 'f' and 'g', from
            /// only for 'h'.
            /// </summary>
            public List<Vector2> pushFrom { get { return Of('f').ConvertAll(e => e.from); } }
            public List<Vector2> pushTo { get { return Of('f').ConvertAll(e => e.to); } }
            public List<Vector2> moveFrom { get { return Of('g').ConvertAll(e => e.from); } }
            public List<Vector2> moveTo { get { return Of('g').ConvertAll(e => e.to); } }
            public List<Vector2> placedNeutralBlockPosition { get { return Of('h').ConvertAll(e => e.from); } }
        }
    }
}
