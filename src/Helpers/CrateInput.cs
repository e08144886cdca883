/*
 * Turns pad and keyboard input into per-player game actions and keeps local and networked players
 * in step. AssociateControl maps each player slot to a pad and a network flag, and it must run
 * before any per-player query; Reset clears the mapping. In a networked session, a remote player's
 * actions come from NetworkInput, and each local player's result is both returned and passed to
 * NetworkOutput on every call. Outside a session only InputHelper is read. Zoom, pan, the prompt
 * toggle and vibration never go through the network classes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using static BlockSlider.GameLogic;

namespace BlockSlider.Helpers
{
    class CrateInput
    {
        #region Declarations
        /// <summary>
        /// Indexed by player slot, not by pairing order. Null until AssociateControl runs and again
        /// after Reset.
        /// </summary>
        private PlayerControl[] playerControls;
        /// <summary>
        /// Set by AssociateControl from whether a valid session existed at that moment. It does not
        /// change later on its own.
        /// </summary>
        private bool networkedGame;
        #endregion

        #region Singleton Implementation
        private static CrateInput instance;
        public CrateInput()
        {
        }

        /// <summary>
        /// Creates the shared instance on first use. The constructor is public, so other instances
        /// can exist alongside it.
        /// </summary>
        public static CrateInput Instance
        {
            get
            {
                if (instance == null)
                    instance = new CrateInput();
                return instance;
            }
        }
        #endregion

        #region Reseting
        /// <summary>
        /// Afterwards, per-player queries fail until AssociateControl is called again.
        /// </summary>
        public void Reset()
        {
            // The null test in the loop condition lets Reset run safely before any association has
            // been made.
            for (int i = 0; playerControls != null && i < playerControls.Length; i++)
            {
                playerControls[i] = null;
            }
            playerControls = null;
            networkedGame = false;
        }
        #endregion

        #region Associate Control
        /// <summary>
        /// Each pairing's playerIndex chooses its slot, so the indices must be distinct and below
        /// the number of pairings. A repeated index overwrites one entry and leaves another slot
        /// null. For example, pairings for players 1 then 0 give a two-entry array with player 0's
        /// entry at index 0.
        /// </summary>
        public void AssociateControl(PlayerControllerPairing[] pairings)
        {
            playerControls = new PlayerControl[pairings.Length];
            // Networked only when a NetworkHelper exists and reports a valid session.
            networkedGame = NetworkHelper.Instance != null && NetworkHelper.Instance.ValidSession() ? true : false;

            for (int i = 0; i < pairings.Length; i++)
            {
                PlayerControllerPairing pair = pairings[i];

                PlayerControl pCon = new PlayerControl();
                playerControls[pair.playerIndex] = pCon;
                // The pairing's controllerIndex is cast directly to a pad number.
                pCon.controller = (PlayerIndex)pair.controllerIndex;
                pCon.networkedPlayer = pair.remotePlayer;
                pCon.networkID = pair.netPlayerID;
            }

            if (networkedGame)
            {
                // The network input and output sides receive the same pairings, so both agree on
                // which players are remote.
                NetworkInput.Instance.AssociateControl(pairings);
                NetworkOutput.Instance.AssociateControl(pairings);
            }
        }
        #endregion

        /// <summary>
        /// The slot must have been filled by AssociateControl, otherwise this throws.
        /// </summary>
        public PlayerIndex GetPlayerController(int playerIndex)
        {
            return playerControls[playerIndex].controller;
        }

        /// <summary>
        /// Edits an existing slot in place and creates none. The network classes are not told about
        /// the change.
        /// </summary>
        public void UpdatePlayerControls(int playerIndex, bool networkedPlayer, byte networkID, int controller)
        {
            playerControls[playerIndex].networkedPlayer = networkedPlayer;
            playerControls[playerIndex].networkID = networkID;
            playerControls[playerIndex].controller = (PlayerIndex)controller;
        }

        #region Generic input methods that don't care about networked or not
        /// <summary>
        /// Checks every pad for Start and the keyboard for Space, ignoring the player mapping. The
        /// result is never sent over the network.
        /// </summary>
        public bool AnyContinuePressed()
        {
            return InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.Start) ||
                           InputHelper.Instance.WasKeyPressedThisFrame(Keys.Space);
        }
        #endregion

        #region Player specific Input Methods

        #region Start networked methods
        /// <summary>
        /// Each per-player button query below follows the same pattern. A remote player's answer
        /// comes from NetworkInput. A local player's answer comes from its mapped pad or a keyboard
        /// key, and in a networked game it is sent through NetworkOutput even when false, so the
        /// other side gets the state on every call. Here the pad button is X and the key is Space.
        /// </summary>
        public bool ContinuePressed(int player)
        {
            bool result = false;
            if (networkedGame)
            {
                if (playerControls[player].networkedPlayer)
                {
                    result = NetworkInput.Instance.ContinuePressed(player);
                }
                else
                {
                    // The keyboard is not tied to a slot, so Space counts for every local player
                    // that is queried.
                    result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.X) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.Space);
                                   
                    NetworkOutput.Instance.ContinuePressed(player, result);
                }
                return result;
            }
            else
            {
                result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.X) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.Space);
                return result;
            }
        }

        /// <summary>
        /// A on the pad or Space, the same inputs as AcceptMovePressed and
        /// PlaceNeutralBlockPressed. The caller's game state decides which action a press means.
        /// </summary>
        public bool NewCratePressed(int player)
        {
            bool result = false;
            if (networkedGame)
            {
                if (playerControls[player].networkedPlayer)
                {
                    result = NetworkInput.Instance.NewCratePressed(player);
                }
                else
                {
                    result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.A) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.Space);
                    NetworkOutput.Instance.NewCratePressed(player, result);
                }
                return result;
            }
            else
            {
                result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.A) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.Space);
                return result;
            }
        }

        /// <summary>
        /// A or Space, forwarded under its own NetworkOutput call.
        /// </summary>
        public bool AcceptMovePressed(int player)
        {
            bool result = false;
            if (networkedGame)
            {
                if (playerControls[player].networkedPlayer)
                {
                    result = NetworkInput.Instance.AcceptMovePressed(player);
                }
                else
                {
                    result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.A) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.Space);
                    NetworkOutput.Instance.AcceptMovePressed(player, result);
                }
                return result;
            }
            else
            {
                result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.A) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.Space);
                return result;
            }
        }

        /// <summary>
        /// X on the pad, C on the keyboard.
        /// </summary>
        public bool SelectNeutralBlockPressed(int player)
        {
            bool result = false;
            if (networkedGame)
            {
                if (playerControls[player].networkedPlayer)
                {
                    result = NetworkInput.Instance.SelectNeutralBlockPressed(player);
                }
                else
                {
                    result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.X) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.C);
                    NetworkOutput.Instance.SelectNeutralBlockPressed(player, result);
                }
                return result;
            }
            else
            {
                result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.X) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.C);
                return result;
            }
        }

        /// <summary>
        /// A on the pad or Space.
        /// </summary>
        public bool PlaceNeutralBlockPressed(int player)
        {
            bool result = false;
            if (networkedGame)
            {
                if (playerControls[player].networkedPlayer)
                {
                    result = NetworkInput.Instance.PlaceNeutralBlockPressed(player);
                }
                else
                {
                    result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.A) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.Space);
                    NetworkOutput.Instance.PlaceNeutralBlockPressed(player, result);
                }
                return result;
            }
            else
            {
                result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.A) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.Space);
                return result;
            }
        }

        /// <summary>
        /// B on the pad but C on the keyboard, the same key SelectNeutralBlockPressed uses.
        /// </summary>
        public bool CancelNeutralBlockPressed(int player)
        {
            bool result = false;
            if (networkedGame)
            {
                if (playerControls[player].networkedPlayer)
                {
                    result = NetworkInput.Instance.CancelNeutralBlockPressed(player);
                }
                else
                {
                    result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.B) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.C);
                    NetworkOutput.Instance.CancelNeutralBlockPressed(player, result);
                }
                return result;
            }
            else
            {
                result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.B) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.C);
                return result;
            }
        }

        /// <summary>
        /// Right shoulder on the pad, or the X key.
        /// </summary>
        public bool SelectNextPressed(int player)
        {
            bool result = false;
            if (networkedGame)
            {
                if (playerControls[player].networkedPlayer)
                {
                    result = NetworkInput.Instance.SelectNextPressed(player);
                }
                else
                {
                    result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.RightShoulder) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.X);
                    NetworkOutput.Instance.SelectNextPressed(player, result);
                }
                return result;
            }
            else
            {
                result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.RightShoulder) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.X);
                return result;
            }
        }

        /// <summary>
        /// Left shoulder on the pad, or the Z key.
        /// </summary>
        public bool SelectPreviousPressed(int player)
        {
            bool result = false;
            if (networkedGame)
            {
                if (playerControls[player].networkedPlayer)
                {
                    result = NetworkInput.Instance.SelectPreviousPressed(player);
                }
                else
                {
                    result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.LeftShoulder) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.Z);
                    NetworkOutput.Instance.SelectPreviousPressed(player, result);
                }
                return result;
            }
            else
            {
                result = InputHelper.Instance.WasGamePadButtonPressedThisFrame(playerControls[player].controller, Buttons.LeftShoulder) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.Z);
                return result;
            }
        }

        /// <summary>
        /// Arrow keys take priority over the stick and are checked in the order Up, Down, Left,
        /// Right, so only one axis is ever set from the keyboard. Holding Up and Left gives (0,
        /// -1). Up is negative Y here, the opposite of GetPanPosition. With no arrow key held, the
        /// left stick's cardinal direction is used.
        /// </summary>
        public Vector2 GetMoveDirection(int player)
        {
            Vector2 direction;
            if (networkedGame)
            {
                if (playerControls[player].networkedPlayer)
                {
                    direction = NetworkInput.Instance.GetMoveDirection(player);
                }
                else
                {
                    if (InputHelper.Instance.IsKeyDown(Keys.Up))
                    {
                        direction.X = 0;
                        direction.Y = -1;
                    }
                    else if (InputHelper.Instance.IsKeyDown(Keys.Down))
                    {
                        direction.X = 0;
                        direction.Y = 1;
                    }
                    else if (InputHelper.Instance.IsKeyDown(Keys.Left))
                    {
                        direction.X = -1;
                        direction.Y = 0;
                    }
                    else if (InputHelper.Instance.IsKeyDown(Keys.Right))
                    {
                        direction.X = 1;
                        direction.Y = 0;
                    }
                    else
                    {
                        direction = InputHelper.Instance.LeftStickCardinalDirection(playerControls[player].controller);
                    }
                    // The local direction is sent whichever source produced it, so the remote side
                    // sees the same move.
                    NetworkOutput.Instance.SetMoveDirection(player, direction);
                }
                return direction;
            }
            else
            {
                if (InputHelper.Instance.IsKeyDown(Keys.Up))
                {
                    direction.X = 0;
                    direction.Y = -1;
                }
                else if (InputHelper.Instance.IsKeyDown(Keys.Down))
                {
                    direction.X = 0;
                    direction.Y = 1;
                }
                else if (InputHelper.Instance.IsKeyDown(Keys.Left))
                {
                    direction.X = -1;
                    direction.Y = 0;
                }
                else if (InputHelper.Instance.IsKeyDown(Keys.Right))
                {
                    direction.X = 1;
                    direction.Y = 0;
                }
                else
                {
                    direction = InputHelper.Instance.LeftStickCardinalDirection(playerControls[player].controller);
                }
                return direction;
            }
        }

        /// <summary>
        /// Zoom, pan and the prompt toggle read a single local pad. Outside a session it is the
        /// player's own pad. In a session it is the first local player's pad whatever the argument
        /// is, or pad One if every slot is remote.
        /// </summary>
        public float GetZoomValue(int player)
        {
            PlayerIndex controller = PlayerIndex.One;
            if (networkedGame)
            {
                for (int i = 0; i < playerControls.Length; i++)
                {
                    if (playerControls[i].networkedPlayer == false)
                    {
                        controller = playerControls[i].controller;
                        break;
                    }
                }
            }
            else
            {
                controller = playerControls[player].controller;
            }

            // Right trigger minus left trigger, so the result lies between -1 and 1; for example,
            // 0.6 and 0.2 give 0.4. Holding RightControl or RightShift replaces this with -1 or 1,
            // and RightControl wins if both are held.
            float zoomValue = InputHelper.Instance.GetRightTrigger(controller) - InputHelper.Instance.GetLeftTrigger(controller);
            if (InputHelper.Instance.IsKeyDown(Keys.RightControl))
            {
                // Zoom in
                zoomValue = -1.0f;
            }
            else if (InputHelper.Instance.IsKeyDown(Keys.RightShift))
            {
                // Zoom out
                zoomValue = 1.0f;
            }

            return zoomValue;
        }

        /// <summary>
        /// Chooses its pad the same way GetZoomValue does.
        /// </summary>
        public Vector2 GetPanPosition(int player)
        {
            PlayerIndex controller = PlayerIndex.One;
            if (networkedGame)
            {
                for (int i = 0; i < playerControls.Length; i++)
                {
                    if (playerControls[i].networkedPlayer == false)
                    {
                        controller = playerControls[i].controller;
                        break;
                    }
                }
            }
            else
            {
                controller = playerControls[player].controller;
            }

            // Starts from the right stick. W, S, A and D then override it, checked in that order,
            // with a unit vector. W gives positive Y, matching stick-up.
            Vector2 direction = InputHelper.Instance.GetRightThumbStick(controller);
            if (InputHelper.Instance.IsKeyDown(Keys.W))
            {
                direction.X = 0;
                direction.Y = 1;
            }
            else if (InputHelper.Instance.IsKeyDown(Keys.S))
            {
                direction.X = 0;
                direction.Y = -1;
            }
            else if (InputHelper.Instance.IsKeyDown(Keys.A))
            {
                direction.X = -1;
                direction.Y = 0;
            }
            else if (InputHelper.Instance.IsKeyDown(Keys.D))
            {
                direction.X = 1;
                direction.Y = 0;
            }

            return direction;
        }

        /// <summary>
        /// Same pad choice as GetZoomValue. Y on the pad or V on the keyboard, never sent over the
        /// network.
        /// </summary>
        public bool ToggleControlPromptPressed(int player)
        {
            PlayerIndex controller = PlayerIndex.One;
            if (networkedGame)
            {
                for (int i = 0; i < playerControls.Length; i++)
                {
                    if (playerControls[i].networkedPlayer == false)
                    {
                        controller = playerControls[i].controller;
                        break;
                    }
                }
            }
            else
            {
                controller = playerControls[player].controller;
            }

            return InputHelper.Instance.WasGamePadButtonPressedThisFrame(controller, Buttons.Y) ||
                               InputHelper.Instance.WasKeyPressedThisFrame(Keys.V);
        }

        /// <summary>
        /// Uses the slot's mapped pad even for a remote player. Nothing is sent over the network.
        /// </summary>
        public void ThrobController(int player)
        {
            InputHelper.Instance.ThrobController(playerControls[player].controller);
        }
        #endregion
        #endregion

        /// <summary>
        /// One per player slot: whether that player's input arrives over the network, its network
        /// id, and the local pad it reads.
        /// </summary>
        class PlayerControl
        {
            public bool networkedPlayer;
            public byte networkID;
            public PlayerIndex controller;
        }
    }
}
