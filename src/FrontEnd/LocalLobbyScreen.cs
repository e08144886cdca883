using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BlockSlider.HUD;
using BlockSlider.Helpers;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Microsoft.Xna.Framework.GamerServices;
using static BlockSlider.GameLogic;

namespace BlockSlider.FrontEnd
{
    /// <summary>
    /// Local lobby screen to allow local players to customise their session without displaying any networking connection screens.
    /// </summary>
    class LocalLobbyScreen : FrontEndScreen
    {
        /// <summary>
        /// Options for this lobby
        /// </summary>
        private Menu lobby;

        /// <summary>
        /// Pairings between controllers and players
        /// </summary>
        private PlayerControllerPairing[] pairings = null;

        /// <summary>
        /// Number of players playing
        /// </summary>
        private int numberOfPlayers;

        /// <summary>
        /// Pairing of controllers to players
        /// </summary>
        private OptionLabel[] players = null;

        /// <summary>
        /// Used to determin if to updat the pairings or not
        /// </summary>
        private bool activeControllerSelected = false;

        /// <summary>
        /// Signed in players for player profile
        /// </summary>
        private bool[] shownSignIn = new bool[4];

        /// <summary>
        /// Primary player for each controller
        /// </summary>
        private int[] primaryPlayer = new int[4];

        /// <summary>
        /// Pairings between controllers and players
        /// </summary>
        public PlayerControllerPairing[] Pairings
        {
            get { return pairings; }
        }

        /// <summary>
        /// Primary player for each controller
        /// </summary>
        public int[] PrimaryPlayer
        {
            get { return primaryPlayer; }
            set { primaryPlayer = value; }
        }

        /// <summary>
        /// Constructs a new local lobby screen
        /// </summary>
        public LocalLobbyScreen()
        {
        }

        /// <summary>
        /// Initialises the local lobby screen by setting up its options/menu
        /// </summary>
        /// <param name="name">Name of the screen</param>
        /// <param name="controller">Controller hosting this screen</param>
        public override void Initialise(string name, FrontEndController controller)
        {
            lobby = new Menu(new Vector2(controller.CentreOfScreen.X, 30), Color.White, Color.Red);

            // Setup up heading
            lobby.AddMenuHeading("Player Setup");

            // Each slot offers "Off", "AI" and "Controller 1" to "Controller 4";
            // EnableAvailableOptions and OnPlay find these options by their exact text.
            players = new OptionLabel[4];
            string[] playerOptions = new string[2] { "Off", "AI" };

            for (int i = 0; i < 4; ++i)
            {
                players[i] = lobby.AddOptionLabel("Player " + (i + 1) + ": ", playerOptions);

                for (int j = 0; j < 4; ++j)
                {
                    MenuOption controllerOption = players[i].AddOption("Controller " + (j + 1), null);
                    // The tag carries the PlayerIndex, so OnPlay can read the pad from the
                    // selected option without parsing its label.
                    controllerOption.Tag = (PlayerIndex)j;
                }

                // Later slots are still null at this point; AreAnySubsequentSlotsFilled counts a
                // null slot as "Off".
                EnableAvailableOptions(i, players[i]);
            }

            lobby.AddMenuOption("Play!", OnPlay);

            // Size is only known once every option has been added, so the menu is placed last:
            // centred vertically, then lifted 40 pixels.
            lobby.Position = new Vector2(controller.CentreOfScreen.X, controller.CentreOfScreen.Y - lobby.Size.Y / 2.0f - 40.0f);
            // Runs after selectability has been set, so the highlight lands on a choice the player
            // can actually pick.
            lobby.HighlightFirstEnabled();

            base.Initialise(name, controller);
        }

        /// <summary>
        /// Plays the game with the current controller and player setup
        /// </summary>
        /// <param name="option">Play!</param>
        private void OnPlay(MenuOption option)
        {
            // Everything is rebuilt from scratch, so returning early for a sign-in prompt leaves
            // nothing stale for the next press of Play.
            numberOfPlayers = 0;
            for (int i = 0; i < players.Length; ++i)
            {
                if (players[i].Selected.Text != "Off")
                {
                    numberOfPlayers++;
                }
            }

            // Pairings are indexed by slot below. "Off" is only offered to trailing slots 3 and 4,
            // so the slots in use are expected to form a prefix of length numberOfPlayers.
            pairings = new PlayerControllerPairing[numberOfPlayers];
            for (int i = 0; i < numberOfPlayers; ++i)
            {
                pairings[i] = new PlayerControllerPairing();
            }

            for (int i = 0; i < 4; ++i)
            {
                // -1 means no slot has claimed this controller's profile yet; the array is indexed
                // by controller, not by slot.
                primaryPlayer[i] = -1;
            }
            for (int i = 0; i < players.Length; ++i)
            {
                if (players[i].Selected.Text == "AI")
                {
                    pairings[i].controllerIndex = 0;
                    pairings[i].playerIndex = i;
                    pairings[i].aiPlayer = true;
                    pairings[i].remotePlayer = false;
                    ControlPrompt.Instance.SetGamer(i, null, null);
                }
                else if (players[i].Selected.Text.StartsWith("Controller "))
                {
                    PlayerIndex playerID = (PlayerIndex)players[i].Selected.Tag;
                    bool playerIsSignedIn = false;
                    SignedInGamer gamer = null;
                    // If no match is found, gamer still holds the last gamer checked, or null when
                    // nobody is signed in. It must only be used when playerIsSignedIn is true.
                    for (int gamerID = 0; gamerID < Gamer.SignedInGamers.Count; ++gamerID)
                    {
                        gamer = Gamer.SignedInGamers[gamerID];
                        if (gamer.PlayerIndex == playerID)
                        {
                            playerIsSignedIn = true;
                            break;
                            
                        }
                    }
                    // The first Play press for an unsigned pad opens the sign-in guide and aborts.
                    // shownSignIn stops it from prompting twice, so the next press carries on
                    // without a profile.
                    if (!playerIsSignedIn && !shownSignIn[i])
                    {
                        shownSignIn[i] = true;
                        Guide.ShowSignIn(4, false);
                        return;
                    }

                    // Short-circuit order keeps gamer from being dereferenced when nobody matched.
                    // Guests, and any second slot on an already claimed controller, get no picture
                    // or gamertag.
                    if (!playerIsSignedIn || gamer.IsGuest || primaryPlayer[(int)playerID] != -1)
                    {
                        ControlPrompt.Instance.SetGamer(i, null, null);
                    }
                    else
                    {
                        primaryPlayer[(int)playerID] = i;
                        ControlPrompt.Instance.SetGamer(i, gamer.GetProfile().GamerPicture, gamer.Gamertag);
                    }

                    pairings[i].controllerIndex = (int)playerID;
                    pairings[i].playerIndex = i;
                    pairings[i].aiPlayer = false;
                    pairings[i].remotePlayer = false;
                }
            }
            // Reset so the next visit to this lobby prompts for sign-in again.
            Array.Clear(shownSignIn, 0, shownSignIn.Length);
            // The cast requires "chooselevel" to be registered as a ChooseLevelScreen.
            ChooseLevelScreen chooseLevelScreen = (ChooseLevelScreen)controller.ShowScreen("chooselevel");
            chooseLevelScreen.SetupLevelMenu(pairings);
        }

        /// <summary>
        /// Updates the lobby options and menu
        /// </summary>
        /// <param name="gameTime">Frame time information</param>
        public override void Update(GameTime gameTime)
        {
            if(BlockSlider.Game.RunAITests){
                // Test mode presses Play on every frame; OnPlay never reads its argument, so null
                // is accepted.
                OnPlay(null);
            }
            // Runs only on the first Update of this instance. Slot 1 is pre-set to the pad that
            // pressed Start on the main menu.
            if (!activeControllerSelected)
            {
                activeControllerSelected = true;
                for (int i = 0; i < players.Length; ++i)
                {
                    EnableAvailableOptions(i, players[i]);
                }
                PlayerIndex activeController = BlockSlider.Game.ActiveController;
                // PlayerIndex is zero-based, so PlayerIndex.Two gives "Controller 2", matching the
                // labels built in Initialise.
                string id = "Controller " + (int)(activeController + 1);
                players[0].HighLightOption(id);
            }
            // Re-evaluated every frame, so plugging or unplugging a pad, or changing another slot,
            // updates the choices at once.
            for (int i = 0; i < players.Length; ++i)
            {
                EnableAvailableOptions(i, players[i]);
            }
            lobby.Update(gameTime);
            base.Update(gameTime);
        }

        /// <summary>
        /// Draws the local lobby screen
        /// </summary>
        /// <param name="spriteBatch">Sprite batch to draw to</param>
        /// <param name="gameTime">Frame time information</param>
        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            lobby.Draw(spriteBatch, gameTime);
            base.Draw(spriteBatch, gameTime);
        }

        /// <summary>
        /// Checks whether any slot after the given one is in use
        /// </summary>
        private bool AreAnySubsequentSlotsFilled(int slot)
        {
            for (int i = slot + 1; i < players.Length; ++i)
            {
                // A null slot counts as off, because this is also called while Initialise is still
                // creating the later slots.
                if (players[i] != null && players[i].Selected.Text != "Off")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Makes only the currently valid choices selectable for a player slot
        /// </summary>
        private void EnableAvailableOptions(int slot, OptionLabel option)
        {
            for (int i = 0; i < option.Count; ++i)
            {
                // Start with everything disabled and re-enable only what is valid this frame.
                option[i].Selectable = false;
            }
            // "Off" is only for players 3 and 4, and only when every later slot is off, so at
            // least two players always remain.
            if (!AreAnySubsequentSlotsFilled(slot) && slot >= 2)
            {
                option.FindOption("Off").Selectable = true;
            }
            PlayerIndex[] controllers = FindAvailableControllers();
            for (int i = 0; i < controllers.Length; ++i)
            {
                // Only pads connected right now can be chosen.
                option.FindOption("Controller " + (int)(controllers[i] + 1)).Selectable = true;
            }
            option.FindOption("AI").Selectable = true;
            // If the current pick became invalid, such as an unplugged pad or a forbidden "Off",
            // the slot falls back to "AI", which is always selectable.
            if (!option.Selected.Selectable)
            {
                option.HighLightOption("AI");
            }
        }

        /// <summary>
        /// Checks whether a controller is already assigned to a player slot
        /// </summary>
        private bool IsPlayerAlreadyAssigned(PlayerIndex index)
        {
            for (int i = 0; i < players.Length; ++i)
            {
                if (players[i] != null)
                {
                    if (players[i].Selected != null && players[i].Selected.Tag is PlayerIndex)
                    {
                        if ((PlayerIndex)players[i].Selected.Tag == index)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Finds the controllers that are currently connected
        /// </summary>
        private PlayerIndex[] FindAvailableControllers()
        {
            List<PlayerIndex> controllerList = new List<PlayerIndex>();
            for (int playerID = 0; playerID < 4; ++playerID)
            {
                PlayerIndex player = (PlayerIndex)playerID;
                if (InputHelper.Instance.IsGamePadConnected(player))
                {
                    controllerList.Add(player);
                }
            }
            return controllerList.ToArray();
        }

        /// <summary>
        /// Transitions back to the main menu
        /// </summary>
        /// <param name="option">Back option</param>
        public override void OnCancelSelected(MenuOption option)
        {
            controller.ShowScreen("mainmenu");
        }
    }
}
