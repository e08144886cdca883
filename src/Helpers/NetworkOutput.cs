/*
 * Writes lobby setup, full game state snapshots, state checks and per-player input events into the
 * PacketWriter held by NetworkHelper.Instance, each message led by a one-character tag. Lobby and
 * state messages start with a letter tag, while per-player messages start with the player's index
 * as a digit character ('0' for player 0) and then a letter tag. For four player slots it caches
 * the last value written for each press, stick direction, place position and selected crate, so
 * those wrappers write only on change; one-off events such as moves, pushes and timeouts are
 * written on every call. ForwardAllInputs replays input gathered by NetworkInput back through
 * these wrappers, and Clear or CloseSession resets the caches to their defaults. No method here
 * sends or flushes the writer, so calls append in order to whatever packet is being built.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using BlockSlider.Blocks;

namespace BlockSlider.Helpers
{
    class NetworkOutput
    {

        /// <summary>
        /// Set by the constructor, so it stays null until the first NetworkOutput is created, and a
        /// later construction replaces it.
        /// </summary>
        private static NetworkOutput instance;
        public static NetworkOutput Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Field initialisers run before this body, so netOutputs already holds a four-element
        /// array when the loop fills it. The cached wrappers index this array, so they throw for
        /// any player index outside 0 to 3.
        /// </summary>
        public NetworkOutput()
        {
            instance = this;
            for (int i = 0; i < 4; i++)
            {
                netOutputs[i] = new PlayerNetworkOutput();
            }
        }

        /// <summary>
        /// One cache per player slot, holding the values last written by the change-detecting
        /// wrappers.
        /// </summary>
        private PlayerNetworkOutput[] netOutputs = new PlayerNetworkOutput[4];

        /// <summary>
        /// Ending a session only resets the caches; nothing is written to the packet.
        /// </summary>
        public void CloseSession()
        {
            Clear();
        }
        /// <summary>
        /// After this, a wrapper writes a value only if it differs from the defaults set in Init.
        /// For example ContinuePressed(0, true) is written but ContinuePressed(0, false) is not.
        /// </summary>
        public void Clear()
        {
            for (int i = 0; i < 4; i++)
                netOutputs[i].Init();
        }

        //Used by the lobby host to tell the lobby the controller-player pairings
        public void SendPlayerControllerPairings(GameLogic.PlayerControllerPairing[] pairings)
        {
            // Layout: 'P', a byte count, then per pairing a byte player index, the network ID and
            // the AI flag. The count and index are cast to byte, so only their low eight bits go
            // out, and a reader has to consume the fields in exactly this order.
            PacketWriter pw = NetworkHelper.Instance.PacketWriter;
            Print("Sending player-controller pairings");
            pw.Write('P');
            pw.Write((byte)pairings.Length);
            Print("Player count: {0}", pairings.Length);
            for (int i = 0; i < pairings.Length; i++)
            {
                GameLogic.PlayerControllerPairing pair = pairings[i];
                Print("\tPlayer Index: {0} Network ID: {1} AI: {2}", pair.playerIndex, pair.netPlayerID, pair.aiPlayer);
                pw.Write((byte)pair.playerIndex);
                pw.Write(pair.netPlayerID);
                pw.Write(pair.aiPlayer);
            }
        }

        public void SendPreviewLevel(string levelName, string fullLevelName, string levelRig, string levelEnvironment)
        {
            // Layout: 'Y' followed by four strings in the order name, full name, rig, environment,
            // with no player digit before the tag.
            PacketWriter pw = NetworkHelper.Instance.PacketWriter;
            pw.Write('Y');
            pw.Write(levelName);
            pw.Write(fullLevelName);
            pw.Write(levelRig);
            pw.Write(levelEnvironment);
        }
        //Used by the lobby host to tell the lobby the settings for the game
        public void SendNewLevel(string levelName, string levelRig, string levelEnvironment, GameLogic.GameSetup gameSetup, bool startNow)
        {
            // Layout: 'L', three strings, then the crate total and crates-to-home as bytes, the
            // round time limit as a float, the AI aggression level as a byte and the startNow
            // flag. Each byte field keeps only the low eight bits of its value.
            PacketWriter pw = NetworkHelper.Instance.PacketWriter;
            pw.Write('L');
            pw.Write(levelName);
            pw.Write(levelRig);
            pw.Write(levelEnvironment);
            pw.Write((byte)gameSetup.totalNumberOfCrates);
            pw.Write((byte)gameSetup.cratesToGetHome);
            pw.Write((float)gameSetup.roundTimeLimit);
            pw.Write((byte)gameSetup.aiAggressionLevel);
            pw.Write(startNow);
        }

        public void SendRestartGame()
        {
            // A bare 'X' tag with no payload.
            PacketWriter pw = NetworkHelper.Instance.PacketWriter;
            pw.Write('X');
        }

        //Used by the game host (in GameLogic.cs) to tell the game the relevant things about the game state
        public void SendGameState(GameLogic logic, GameTime gameTime)
        {
            // Writes a full snapshot in a fixed order that a reader must follow field by field:
            // 'U' and the player count, 'C' and the current player number, each player's crates,
            // the neutral blocks, 'T' with turn data, 'S' with the state and its extras, and a
            // closing 'V'. Print does nothing, but its arguments are still evaluated, so
            // BlocksAtStartCount and BlocksAtHomeCount each run twice per player.
            PacketWriter pw = NetworkHelper.Instance.PacketWriter;
            Print("Sending Game State");
            pw.Write('U');
            pw.Write((byte)logic.NumberOfPlayers);
            Print("    Number of Players: {0}", logic.NumberOfPlayers);
            pw.Write('C');
            // Cast through int to sbyte, so a negative player number such as -1 is written as -1
            // instead of wrapping to 255 as a byte would.
            pw.Write((sbyte)(int)logic.PlayerNumber);
            Print("    Player Number: {0}", logic.PlayerNumber);
            for (int i = 0; i < logic.NumberOfPlayers; i++)
            {
                Player player = logic.Players[i];
                Print("    Player {0}", i);
                // Three byte counts lead each player's section: crates owned, crates at start and
                // crates at home.
                pw.Write((byte)player.PlayerBlocks.Count);
                Print("        has {0} crates", player.PlayerBlocks.Count);
                pw.Write((byte)player.BlocksAtStartCount(logic.GetGameSetup));
                Print("        has {0} crates at Start", player.BlocksAtStartCount(logic.GetGameSetup));
                pw.Write((byte)player.BlocksAtHomeCount());
                Print("        has {0} crates at Home", player.BlocksAtHomeCount());
                for (int id = 0; id < player.PlayerBlocks.Count; id++)
                {
                    Print("        Crate {0}", id);
                    PlayerBlock playerBlock = player.PlayerBlocks[id];
                    // Each crate gets one tag chosen by priority: 'H' with no position if at home,
                    // else 'M' with position, destination, moving position, direction and move
                    // duration if moving, else 'N' with its position. A crate that is both at home
                    // and moving is sent as 'H'.
                    if (playerBlock.AtHome)
                    {
                        pw.Write('H');
                        Print("            is at home");
                    }
                    else if (playerBlock.IsMoving)
                    {
                        pw.Write('M');
                        pw.Write(playerBlock.Position);
                        pw.Write(playerBlock.Destination);
                        pw.Write(playerBlock.MovingPosition);
                        pw.Write(playerBlock.Direction);
                        pw.Write(playerBlock.MoveDuration);
                        Print("            is moving from ({0}, {1}) to ({2}, {3})", playerBlock.Position.X, playerBlock.Position.Y, playerBlock.Destination.X, playerBlock.Destination.Y);
                    }
                    else
                    {
                        pw.Write('N');
                        pw.Write(playerBlock.Position);
                        Print("            is at ({0}, {1})", playerBlock.Position.X, playerBlock.Position.Y);
                    }
                }
                // The selected crate index comes after the crate list and closes each player's
                // section.
                pw.Write((byte)player.SelectedBlock);
                Print("        has crate {0} selected", player.SelectedBlock);
            }
            
            // No count is written for neutral blocks, so a reader must already know the length of
            // NeutralBlocks. On-board slots are 'O', the age as a byte, then the position;
            // off-board slots are a bare 'I'.
            for (int i = 0; i < logic.NeutralBlocks.Length; i++)
            {
                Print("    Neutral block {0}", i);
                NeutralBlock neutralBlock = logic.NeutralBlocks[i];
                if (neutralBlock.OnBoard)
                {
                    pw.Write('O');
                    pw.Write((byte)neutralBlock.Age);
                    pw.Write(neutralBlock.Position);
                    Print("        is on the board at ({0}, {1}), aged {2}", neutralBlock.Position.X, neutralBlock.Position.Y, neutralBlock.Age);
                }
                else
                {
                    pw.Write('I');
                    Print("        is not on the board");
                }
            }
            pw.Write('T');
            pw.Write(logic.TurnNumber);
            Print("    Turn Number {0}", logic.TurnNumber);
            // Players is indexed with PlayerNumber here, so PlayerNumber must be a valid player
            // index by this point. That player's selected crate and remaining actions follow the
            // turn number as bytes.
            pw.Write((byte)logic.Players[(int)logic.PlayerNumber].SelectedBlock);
            Print("    Current player crate is {0}", logic.Players[(int)logic.PlayerNumber].SelectedBlock);
            pw.Write((byte)logic.Players[(int)logic.PlayerNumber].ActionsRemaining);
            Print("    Current player has {0} actions remaining", logic.Players[(int)logic.PlayerNumber].ActionsRemaining);
            pw.Write('S');
            // The state written is PreWaitForNetworkState. The switch below appends extra fields
            // only for the states it names; any other state is followed directly by 'V'.
            pw.Write((byte)logic.PreWaitForNetworkState);
            Print("    Game State is {0}", logic.PreWaitForNetworkState.ToString());
            switch (logic.PreWaitForNetworkState)
            {
                case GameLogic.GameState.WaitForNextPlayer:
                    // Sent as time left relative to this frame's game time, not as an absolute
                    // time: with TurnStartTime 125.0 and TotalSeconds 122.5 the float written is
                    // 2.5.
                    pw.Write((float)(logic.TurnStartTime - gameTime.TotalGameTime.TotalSeconds));
                    Print("    Time tile turn start is {0}", (int)(logic.TurnStartTime - gameTime.TotalGameTime.TotalSeconds));
                    Print("       gameTime.TotalGameTime.TotalSeconds = {0}", gameTime.TotalGameTime.TotalSeconds);
                    break;
                case GameLogic.GameState.WaitForInput:
                case GameLogic.GameState.WaitForMove:
                case GameLogic.GameState.Move:
                case GameLogic.GameState.MovePushedBlock:
                case GameLogic.GameState.SelectNeutralBlock:
                case GameLogic.GameState.PlaceNeutralBlock:
                    // The six in-turn states share one layout: seconds left before TurnExpiryTime,
                    // the neutral block to place as an sbyte, its place position, PushBlock, push
                    // from and to, push direction and the pushed player as a byte. The same fields
                    // are written whichever of the six states is current.
                    pw.Write((float)(logic.TurnExpiryTime - gameTime.TotalGameTime.TotalSeconds));
                    Print("    Time remaining is {0}", (int)(logic.TurnExpiryTime - gameTime.TotalGameTime.TotalSeconds));
                    Print("       gameTime.TotalGameTime.TotalSeconds = {0}", gameTime.TotalGameTime.TotalSeconds);
                    pw.Write((sbyte)logic.NeutralBlockToPlace);
                    Print("       Neutral block to place is {0}", logic.NeutralBlockToPlace);
                    pw.Write(logic.PlaceNeutralBlockPosition);
                    Print("       Neutral block place position is ({0}, {1})", logic.PlaceNeutralBlockPosition.X, logic.PlaceNeutralBlockPosition.Y);
                    pw.Write(logic.PushBlock);
                    Print("       Push block is {0}", logic.PushBlock);
                    pw.Write(logic.PushFrom);
                    pw.Write(logic.PushTo);
                    Print("       Push from ({0}, {1}) to ({2}, {3})", logic.PushFrom.X, logic.PushFrom.Y, logic.PushTo.X, logic.PushTo.Y);
                    pw.Write(logic.PushDirection);
                    pw.Write((byte)logic.PushedPlayer);
                    Print("       Pushed player is {0}", logic.PushedPlayer);
                    break;
                case GameLogic.GameState.GameOver:
                    // For GameOver only the winning player follows, as a byte.
                    pw.Write((byte)logic.HudUpdateInfo.winningPlayer);
                    Print("       Winning player is {0}", logic.HudUpdateInfo.winningPlayer);
                    break;
            }
            // 'V' closes the snapshot.
            pw.Write('V');
            Print("Finished sending Game State");
        }

        public void ForwardAllInputs(GameLogic logic)
        {
            // Replays each player's received input in player order, from 0 up to NumberOfPlayers -
            // 1, so each player's messages form one contiguous run.
            Print("Forwarding:");
            for (int i = 0; i < logic.NumberOfPlayers; i++)
            {
                ForwardInputsFrom(logic, i);
            }
            Print("Finished Forwarding");
        }

        public void ForwardInputsFrom(GameLogic logic, int playerIndex)
        {
            Print("Forwarding from {0}", playerIndex);
            // Reads the input that NetworkInput recorded for this player and rewrites it through
            // the wrappers of Instance. Instance is the same object as this only when this is the
            // most recently constructed NetworkOutput.
            NetworkInput.PlayerNetworkInput networkInput = NetworkInput.Instance.NetInputs[playerIndex];

            // Held-button states go through the change-detecting wrappers, so a press already
            // forwarded with the same value is not written again.
            Instance.AcceptMovePressed(playerIndex, networkInput.acceptMovePressed);
            Instance.CancelNeutralBlockPressed(playerIndex, networkInput.cancelNeutralBlockPressed);
            Instance.ContinuePressed(playerIndex, networkInput.continuePressed);
            Instance.NewCratePressed(playerIndex, networkInput.newCratePressed);
            Instance.SelectNeutralBlockPressed(playerIndex, networkInput.selectNeutralBlockPressed);
            Instance.PlaceNeutralBlockPressed(playerIndex, networkInput.placeNeutralBlockPressed);
            Instance.SelectNextPressed(playerIndex, networkInput.selectNextPressed);
            Instance.SelectPreviousPressed(playerIndex, networkInput.selectPreviousPressed);
            // moveDirection is turned back into a vector through directionVectors, so
            // SetMoveDirection can match it to the same index again.
            Instance.SetMoveDirection(playerIndex, NetworkHelper.directionVectors[(int)networkInput.moveDirection]);

            // Counted events are re-sent once per recorded occurrence, grouped by kind in this
            // order: AI decrements, cancels, moves, pushes, timeouts, new crates, neutral
            // selections and neutral placements. Events of different kinds lose their relative
            // order in the forwarded stream.
            for (int i = 0; i < networkInput.aiDecrementAction.Count; i++)
            {
                Instance.AIDecrementAction(playerIndex);
            }
            for (int i = 0; i < networkInput.cancelledNeutralBlock.Count; i++)
            {
                Instance.CancelPlaceNeutralBlock(playerIndex);
            }
            // The positions are copied to arrays so they can be indexed. didMove.Count decides how
            // many moves are sent, so moveFrom and moveTo must each hold at least that many
            // entries, or the indexing throws.
            Vector2[] tempMoveFrom = networkInput.moveFrom.ToArray();
            Vector2[] tempMoveTo = networkInput.moveTo.ToArray();
            for (int i = 0; i < networkInput.didMove.Count; i++)
            {
                Instance.DoMove(playerIndex, tempMoveFrom[i], tempMoveTo[i]);
            }
            // Same pairing rule for pushes: didPush.Count entries are read from pushFrom and from
            // pushTo.
            Vector2[] tempPushFrom = networkInput.pushFrom.ToArray();
            Vector2[] tempPushTo = networkInput.pushTo.ToArray();
            for (int i = 0; i < networkInput.didPush.Count; i++)
            {
                Instance.DoPush(playerIndex, tempPushFrom[i], tempPushTo[i]);
            }
            for (int i = 0; i < networkInput.timedOut.Count; i++)
            {
                Instance.TimedOut(playerIndex);
            }
            for (int i = 0; i < networkInput.placedNewCrate.Count; i++)
            {
                Instance.PlacedNewCrate(playerIndex);
            }
            for (int i = 0; i < networkInput.selectedNeutralBlock.Count; i++)
            {
                Instance.SelectedNeutralBlock(playerIndex);
            }
            // placedNeutralBlockPosition must hold at least placedNeutralBlock.Count entries for
            // the loop below.
            Vector2[] tempPlaceNeutralBlock = networkInput.placedNeutralBlockPosition.ToArray();
            for (int i = 0; i < networkInput.placedNeutralBlock.Count; i++)
            {
                Instance.DoPlaceNeutralBlock(playerIndex, tempPlaceNeutralBlock[i]);
            }
            // The selected crate is forwarded only when the received crate differs from this
            // player's SelectedBlock in the local logic. SetCurrentBlock then also skips it if its
            // cache already holds that value.
            if (networkInput.currentCrate != logic.Players[playerIndex].SelectedBlock)
            {
                Instance.SetCurrentBlock(playerIndex, networkInput.currentCrate);
            }
            Print("Finished Forwarding from {0}", playerIndex);
        }

        //Used by each player (in GameLogic.cs) to tell the host the relevant things they think are true about the gamestate
        //This is a rough check to verify that the players own logic is consistant with the host.
        public void SendVerifyGameState(GameLogic logic, GameTime gameTime)
        {
            // Writes a smaller check of the local view: 'W', the player count, the current player
            // number as an sbyte with no 'C' tag before it, each player's crates and selection,
            // each neutral block, the turn number, then 'V'. Unlike SendGameState it carries no
            // movement, timer or state fields.
            PacketWriter pw = NetworkHelper.Instance.PacketWriter;
            Print("Sending Verification of Game State");
            pw.Write('W');
            pw.Write((byte)logic.NumberOfPlayers);
            Print("    Number of Players is {0}", logic.NumberOfPlayers);
            pw.Write((sbyte)(int)logic.PlayerNumber);
            Print("    Current player is {0}", logic.PlayerNumber);
            for (int i = 0; i < logic.NumberOfPlayers; i++)
            {
                Player player = logic.Players[i];
                Print("    Player {0}", i);
                pw.Write((byte)player.PlayerBlocks.Count);
                Print("        has {0} crates", player.PlayerBlocks.Count);
                for (int id = 0; id < player.PlayerBlocks.Count; id++)
                {
                    Print("        Crate {0}", id);
                    PlayerBlock playerBlock = player.PlayerBlocks[id];
                    // Both branches write a bool at-home flag followed by the position, so every
                    // crate entry has the same layout and size.
                    if (playerBlock.AtHome)
                    {
                        pw.Write(true);
                        pw.Write(playerBlock.Position);
                        Print("            is at Home");
                    }
                    else
                    {
                        pw.Write(false);
                        pw.Write(playerBlock.Position);
                        Print("            is at ({0}, {1})", playerBlock.Position.X, playerBlock.Position.Y);
                    }
                }
                pw.Write((byte)player.SelectedBlock);
                Print("        has crate {0} selected", player.SelectedBlock);
            }
            // Each neutral slot writes its position first, then an sbyte age, or -1 when off the
            // board. An on-board age is cast to sbyte, so it stays distinct from the -1 marker
            // only while it is between 0 and 127.
            for (int i = 0; i < logic.NeutralBlocks.Length; i++)
            {
                Print("    Neutral block {0}", i);
                NeutralBlock neutralBlock = logic.NeutralBlocks[i];
                pw.Write(neutralBlock.Position);
                if (neutralBlock.OnBoard)
                {
                    pw.Write((sbyte)neutralBlock.Age);
                    Print("        is on the board at ({0}, {1}), aged {2}", neutralBlock.Position.X, neutralBlock.Position.Y, neutralBlock.Age);
                }
                else
                {
                    pw.Write((sbyte)-1);
                    Print("        is not on the board");
                }
            }
            // The turn number is written with no 'T' tag, straight after the neutral blocks.
            pw.Write(logic.TurnNumber);
            Print("    Turn Number {0}", logic.TurnNumber);
            pw.Write('V');
            Print("Finished sending Verification of Game State");
        }

        public void AssociateControl(GameLogic.PlayerControllerPairing[] pairings)
        {

        }

        //These wrappers keep track of the current output of each endpoint, and only send network messages on change.
        #region Stream IO Wrapper

        public void ClearPressOutputs(int playerNumber)
        {
            //These publish presses
            ContinuePressed(playerNumber, false);
            // Together with the ContinuePressed call above, each of these writes a release only
            // where the cache still holds true, so a player with nothing held produces no messages
            // and the cache ends all false.
            NewCratePressed(playerNumber, false);
            AcceptMovePressed(playerNumber, false);
            SelectNeutralBlockPressed(playerNumber, false);
            PlaceNeutralBlockPressed(playerNumber, false);
            CancelNeutralBlockPressed(playerNumber, false);
            SelectNextPressed(playerNumber, false);
            SelectPreviousPressed(playerNumber, false);

            //Send a reset to the direction of move selection
            SetMoveDirection(playerNumber, Vector2.Zero);
        }

        /// <summary>
        /// Pattern shared by the press wrappers: compare with the cached value, write the player
        /// digit, a tag ('S' here) and the bool only on change, then store the value. For player 0,
        /// a true while the cache is false writes '0', 'S', true, and a second true writes nothing.
        /// </summary>
        public void ContinuePressed(int playerIndex, bool pressed)
        {
            PlayerNetworkOutput netOut = netOutputs[playerIndex];
            if (pressed != netOut.continuePressed)
            {
                // '0' + playerIndex gives the characters '0' to '3' for the four slots.
                NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
                NetworkHelper.Instance.PacketWriter.Write('S');
                NetworkHelper.Instance.PacketWriter.Write(pressed);
                Print("{0} Send: ContinuePressed to {1}", playerIndex, pressed);
            }
            netOut.continuePressed = pressed;
        }

        /// <summary>
        /// Same change-only rule, with tag 'N'.
        /// </summary>
        public void NewCratePressed(int playerIndex, bool pressed)
        {
            PlayerNetworkOutput netOut = netOutputs[playerIndex];
            if (pressed != netOut.newCratePressed)
            {
                NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
                NetworkHelper.Instance.PacketWriter.Write('N');
                NetworkHelper.Instance.PacketWriter.Write(pressed);
                Print("{0} Send: NewCratePressed to {1}", playerIndex, pressed);
            }
            netOut.newCratePressed = pressed;
        }

        /// <summary>
        /// Same change-only rule, with tag 'A'.
        /// </summary>
        public void AcceptMovePressed(int playerIndex, bool pressed)
        {
            PlayerNetworkOutput netOut = netOutputs[playerIndex];
            if (pressed != netOut.acceptMovePressed)
            {
                NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
                NetworkHelper.Instance.PacketWriter.Write('A');
                NetworkHelper.Instance.PacketWriter.Write(pressed);
                Print("{0} Send: AcceptMovePressed to {1}", playerIndex, pressed);
            }
            netOut.acceptMovePressed = pressed;
        }

        /// <summary>
        /// Same change-only rule, with tag 'I'.
        /// </summary>
        public void SelectNeutralBlockPressed(int playerIndex, bool pressed)
        {
            PlayerNetworkOutput netOut = netOutputs[playerIndex];
            if (pressed != netOut.selectNeutralBlockPressed)
            {
                NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
                NetworkHelper.Instance.PacketWriter.Write('I');
                NetworkHelper.Instance.PacketWriter.Write(pressed);
                Print("{0} Send: SelectNeutralBlockPressed to {1}", playerIndex, pressed);
            }
            netOut.selectNeutralBlockPressed = pressed;
        }

        /// <summary>
        /// Same change-only rule, with tag 'B'.
        /// </summary>
        public void PlaceNeutralBlockPressed(int playerIndex, bool pressed)
        {
            PlayerNetworkOutput netOut = netOutputs[playerIndex];
            if (pressed != netOut.placeNeutralBlockPressed)
            {
                NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
                NetworkHelper.Instance.PacketWriter.Write('B');
                NetworkHelper.Instance.PacketWriter.Write(pressed);
                Print("{0} Send: PlaceNeutralBlockPressed to {1}", playerIndex, pressed);
            }
            netOut.placeNeutralBlockPressed = pressed;
        }

        /// <summary>
        /// Same change-only rule, with tag 'C'.
        /// </summary>
        public void CancelNeutralBlockPressed(int playerIndex, bool pressed)
        {
            PlayerNetworkOutput netOut = netOutputs[playerIndex];
            if (pressed != netOut.cancelNeutralBlockPressed)
            {
                NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
                NetworkHelper.Instance.PacketWriter.Write('C');
                NetworkHelper.Instance.PacketWriter.Write(pressed);
                Print("{0} Send: CancelNeutralBlockPressed to {1}", playerIndex, pressed);
            }
            netOut.cancelNeutralBlockPressed = pressed;
        }

        /// <summary>
        /// Tag is lowercase 'n'; tags are compared as characters, so this is distinct from the 'N'
        /// used by NewCratePressed.
        /// </summary>
        public void SelectNextPressed(int playerIndex, bool pressed)
        {
            PlayerNetworkOutput netOut = netOutputs[playerIndex];
            if (pressed != netOut.selectNextPressed)
            {
                NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
                NetworkHelper.Instance.PacketWriter.Write('n');
                NetworkHelper.Instance.PacketWriter.Write(pressed);
                Print("{0} Send: SelectNextPressed to {1}", playerIndex, pressed);
            }
            netOut.selectNextPressed = pressed;
        }

        /// <summary>
        /// Tag is lowercase 'p'; otherwise the same change-only rule.
        /// </summary>
        public void SelectPreviousPressed(int playerIndex, bool pressed)
        {
            PlayerNetworkOutput netOut = netOutputs[playerIndex];
            if (pressed != netOut.selectPreviousPressed)
            {
                NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
                NetworkHelper.Instance.PacketWriter.Write('p');
                NetworkHelper.Instance.PacketWriter.Write(pressed);
                Print("{0} Send: SelectPreviousPressed to {1}", playerIndex, pressed);
            }
            netOut.selectPreviousPressed = pressed;
        }

        //Complex for quantisation.
        public void SetMoveDirection(int playerIndex, Vector2 newStickDirection)
        {
            // The vector is matched by exact equality against directionVectors entries 0 to 4. The
            // first entry that equals it and differs from the cached direction is written as a
            // byte index after tag 'M', the cache is updated, and the method returns. A vector
            // matching no entry, or matching only the cached direction, writes nothing and leaves
            // the cache as it was, so stick input must already be snapped to one of these vectors.
            PlayerNetworkOutput netOut = netOutputs[playerIndex];
            for (int i = 0; i <= 4; i++)
            {
                if ((int)netOut.stickDirection != i && newStickDirection == NetworkHelper.directionVectors[i])
                {
                    NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
                    NetworkHelper.Instance.PacketWriter.Write('M');
                    NetworkHelper.Instance.PacketWriter.Write((byte)i);
                    netOut.stickDirection = (NetworkHelper.Direction)i;
                    Print("{0} Send: SetMoveDirection to {1}", playerIndex, i.ToString());
                    return;
                }
            }
        }

        //Used by remote players to tell the host that they believe their timer has run out.
        public void TimedOut(int playerIndex)
        {
            // No cache: every call writes the player digit and 'T', so calling it twice reports
            // two timeouts.
            NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
            NetworkHelper.Instance.PacketWriter.Write('T');
            Print("{0} Send: TimedOut", playerIndex);
        }

        public void PlaceNeutralBlockPosition(int playerIndex, Vector2 newPosition)
        {
            // Change-only like the press wrappers, comparing the whole vector, with tag 'i'
            // followed by the position. The cache starts at Vector2.Zero, so a first position of
            // (0, 0) is not written.
            PlayerNetworkOutput netOut = netOutputs[playerIndex];
            if (netOut.placeNeutralBlockPosition != newPosition)
            {
                NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
                NetworkHelper.Instance.PacketWriter.Write('i');
                NetworkHelper.Instance.PacketWriter.Write(newPosition);
                Print("{0} Send: PlaceNeutralBlockPosition at ({1},{2})", playerIndex, (int)newPosition.X, (int)newPosition.Y);
            }
            netOut.placeNeutralBlockPosition = newPosition;
        }

        public void PlacedNewCrate(int playerIndex)
        {
            // An event with no payload, tag 'c', written on every call.
            NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
            NetworkHelper.Instance.PacketWriter.Write('c');
            Print("{0} Send: PlacedNewCrate", playerIndex);
        }


        public void SelectedNeutralBlock(int playerIndex)
        {
            // An event with no payload, tag 'd', written on every call.
            NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
            NetworkHelper.Instance.PacketWriter.Write('d');
            Print("{0} Send: SelectedNeutralBlock", playerIndex);
        }

        public void SetCurrentBlock(int playerIndex, int blockIndex)
        {
            // Change-only, with the index written as a byte after tag 'e'. The cache starts at 0
            // after Init, so selecting crate 0 first writes nothing.
            PlayerNetworkOutput netOut = netOutputs[playerIndex];
            if (netOut.currentBlock != blockIndex)
            {
                NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
                NetworkHelper.Instance.PacketWriter.Write('e');
                NetworkHelper.Instance.PacketWriter.Write((byte)blockIndex);
                Print("{0} Send: SetCurrentBlock to {1}", playerIndex, blockIndex);
            }
            netOut.currentBlock = blockIndex;
        }

        public void DoPush(int playerIndex, Vector2 pushFrom, Vector2 pushTo)
        {
            // Push event: tag 'f' followed by the from and to cells, written on every call.
            NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
            NetworkHelper.Instance.PacketWriter.Write('f');
            NetworkHelper.Instance.PacketWriter.Write(pushFrom);
            NetworkHelper.Instance.PacketWriter.Write(pushTo);
            Print("{0} Send: DoPush from ({1},{2}) to ({3},{4})", playerIndex, (int)pushFrom.X, (int)pushFrom.Y, (int)pushTo.X, (int)pushTo.Y);
        }

        public void DoMove(int playerIndex, Vector2 moveFrom, Vector2 moveTo)
        {
            // Move event: tag 'g' followed by the from and to cells, written on every call.
            NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
            NetworkHelper.Instance.PacketWriter.Write('g');
            NetworkHelper.Instance.PacketWriter.Write(moveFrom);
            NetworkHelper.Instance.PacketWriter.Write(moveTo);
            Print("{0} Send: DoMove from ({1},{2}) to ({3},{4})", playerIndex, (int)moveFrom.X, (int)moveFrom.Y, (int)moveTo.X, (int)moveTo.Y);
        }

        public void DoPlaceNeutralBlock(int playerIndex, Vector2 position)
        {
            // Placement event: tag 'h' followed by the position, written on every call.
            NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
            NetworkHelper.Instance.PacketWriter.Write('h');
            NetworkHelper.Instance.PacketWriter.Write(position);
            Print("{0} Send: DoPlaceNeutralBlock at ({1},{2})", playerIndex, (int)position.X, (int)position.Y);
        }

        public void CancelPlaceNeutralBlock(int playerIndex)
        {
            // An event with no payload, tag 'j', written on every call.
            NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
            NetworkHelper.Instance.PacketWriter.Write('j');
            Print("{0} Send: CancelPlaceNeutralBlock", playerIndex);
        }

        public void AIDecrementAction(int playerIndex)
        {
            // An event with no payload, tag 'k', written once per call; ForwardInputsFrom calls it
            // once per recorded decrement.
            NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
            NetworkHelper.Instance.PacketWriter.Write('k');
            Print("{0} Send: AIDecrementAction", playerIndex);
        }

        public void SetAIPlayerCountInLobby(int count)
        {
            // A lobby-wide value, so no player digit comes before the 'm' tag; the count is cut to
            // a byte.
            NetworkHelper.Instance.PacketWriter.Write('m');
            NetworkHelper.Instance.PacketWriter.Write((byte)count);
        }

        public void IsReadyToPlay(int playerIndex)
        {
            // An event with no payload, tag 'o', written on every call with no cache.
            NetworkHelper.Instance.PacketWriter.Write((char)('0' + playerIndex));
            NetworkHelper.Instance.PacketWriter.Write('o');
            Print("{0} Send: IsReadyToPlay", playerIndex);
        }

        #endregion

        /// <summary>
        /// Both Print overloads have empty bodies, so every log call in this class writes nothing,
        /// though callers still build and pass their arguments.
        /// </summary>
        public static void Print(string s)
        {
        }
        public static void Print(string s, params object[] args)
        {
        }

        /// <summary>
        /// Per-player record of the values last written, read and updated by the change-detecting
        /// wrappers.
        /// </summary>
        class PlayerNetworkOutput
        {
            public PlayerNetworkOutput()
            {
                // Starting from Init means a new slot and a cleared slot hold the same defaults.
                Init();
            }

            public void Init()
            {
                continuePressed = false;
                newCratePressed = false;
                acceptMovePressed = false;
                selectNeutralBlockPressed = false;
                placeNeutralBlockPressed = false;
                cancelNeutralBlockPressed = false;
                selectNextPressed = false;
                selectPreviousPressed = false;
                stickDirection = NetworkHelper.Direction.None;
                placeNeutralBlockPosition = Vector2.Zero;
                currentBlock = 0;
            }
            public bool continuePressed;
            public bool newCratePressed;
            public bool acceptMovePressed;
            public bool selectNeutralBlockPressed;
            public bool placeNeutralBlockPressed;
            public bool cancelNeutralBlockPressed;
            public bool selectNextPressed;
            public bool selectPreviousPressed;

            /// <summary>
            /// Holds the index into directionVectors last written by SetMoveDirection, and starts
            /// as Direction.None.
            /// </summary>
            public NetworkHelper.Direction stickDirection;

            public Vector2 placeNeutralBlockPosition = Vector2.Zero;

            public int currentBlock;
        }
    }
}
