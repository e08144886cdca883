/*
 * Runs the front-end step where the player count is chosen and each player slot is bound to a
 * controller or to the AI. Picking a count in the menu calls PlayersSelected, which allocates one
 * pairing per player and resets the sign-in tracking. Update then fills the pairings one slot per
 * button press, from gamepad or keyboard, and prompts a controller that is not signed in to sign
 * in once per slot. When every slot is filled, it opens the "chooselevel" screen and passes the
 * pairings on. A numberOfPlayers of zero means the menu phase is active. In AI test mode the menu
 * is bypassed and each slot is filled with AI, one per frame.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BlockSlider.FrontEnd
{
    class ChoosePlayersScreen : FrontEndScreen
    {
        /// <summary>
        /// Offers two, three or four players; hidden once a count is picked.
        /// </summary>
        Menu numberOfPlayersMenu;

        /// <summary>
        /// Indexed by player slot; replaced whenever a count is chosen, and exposed through
        /// Pairings for later screens.
        /// </summary>
        GameLogic.PlayerControllerPairing[] pairings;

        /// <summary>
        /// Zero while the count menu is active; once set, it is the number of slots to fill.
        /// </summary>
        int numberOfPlayers = 0;
        /// <summary>
        /// Both the index of the slot being assigned next and the count of slots already assigned.
        /// </summary>
        int numberOfPlayersChosen = 0;

        Label playerTitle;
        Label pressAOnSelectedController;
        Label pressYForAIPlayer;

        public GameLogic.PlayerControllerPairing[] Pairings
        {
            get { return pairings; }
        }


        /// <summary>
        /// Indexed by player slot: whether the sign-in guide has already been shown for that slot.
        /// </summary>
        bool[] shownSignIn = new bool[4];
        /// <summary>
        /// Indexed by controller (cast PlayerIndex): the first slot given to a signed-in non-guest
        /// gamer on that controller, or -1 if there is none yet.
        /// </summary>
        int[] primaryPlayer = new int[4];
        public int[] PrimaryPlayer
        {
            get { return primaryPlayer; }
            set { primaryPlayer = value; }
        }

        public override void Initialise(string name, FrontEndController controller)
        {
            // Create the number of players menu //
            numberOfPlayersMenu = new Menu(controller.CentreOfScreen, Color.White, Color.Red);
            numberOfPlayersMenu.AddMenuHeading("Number of Players");
            // Tag carries the player count that PlayersSelected unboxes.
            numberOfPlayersMenu.AddMenuOption("Two!", new OnSelected(PlayersSelected)).Tag = 2;
            numberOfPlayersMenu.AddMenuOption("Three!", new OnSelected(PlayersSelected)).Tag = 3;
            numberOfPlayersMenu.AddMenuOption("Four!", new OnSelected(PlayersSelected)).Tag = 4;
            numberOfPlayersMenu.HighlightFirstEnabled();

            // Position the menu above the centre, so when we choose a controller we don't overlap //
            numberOfPlayersMenu.Position = new Vector2(controller.CentreOfScreen.X,
                controller.CentreOfScreen.Y - (numberOfPlayersMenu.Size.Y / 2) - 40);

            // Position the titles and buttons //
            Vector2 position = controller.CentreOfScreen;
            // Height of three text lines, used to centre the title and both prompts vertically,
            // then raised by 40 like the menu.
            Vector2 sizeOfStrings = controller.MainFont.MeasureString("X\nX\nX");

            position.Y = controller.CentreOfScreen.Y - (sizeOfStrings.Y / 2) - 40;

            playerTitle = new Label("Player One",null, position);
            playerTitle.Font = controller.MainHeadingFont;
            playerTitle.TextColour = Color.DeepSkyBlue;
            playerTitle.Align = Label.Alignment.Centered;

            // The prompts sit 50 and then 90 pixels below the title.
            position.Y += 50;
            pressAOnSelectedController = new Label("Press A to assign to a Controller", null, position);
            pressAOnSelectedController.Align = Label.Alignment.Centered;

            position.Y += 40;
            pressYForAIPlayer = new Label("Press Y to assign to Computer AI", null, position);
            pressYForAIPlayer.Align = Label.Alignment.Centered;

            // Finished //
            base.Initialise(name, controller);
        }

        public override void Open()
        {
            base.Open();
            // The labels stay hidden until a count is picked; pairings from an earlier visit stay
            // until a new count replaces them.
            numberOfPlayersMenu.HighlightCurrent();
            numberOfPlayersMenu.Show();

            playerTitle.Visible = false;
            pressAOnSelectedController.Visible = false;
            pressYForAIPlayer.Visible = false;

            // Returns Update to the menu phase.
            numberOfPlayers = 0;
            numberOfPlayersChosen = 0;
        }

        public void PlayersSelected(MenuOption option)
        {
            // Every option's Tag is an int (2, 3 or 4), so the unboxing cast holds for options
            // built in Initialise.
            numberOfPlayers = (int)option.Tag;
            numberOfPlayersChosen = 0;
            numberOfPlayersMenu.Hide();

            // Create the pairings data //
            pairings = new GameLogic.PlayerControllerPairing[numberOfPlayers];
            for (int n = 0; n < numberOfPlayers; n++)
            {
                pairings[n] = new GameLogic.PlayerControllerPairing();
            }


            // Resets tracking for all four slots and controllers; -1 marks a controller with no
            // primary slot yet.
            for (int i = 0; i < 4; i++)
            {
                shownSignIn[i] = false;
                primaryPlayer[i] = -1;
            }
        }

        public static void LoadContent(ContentManager content)
        {

        }

        /// <summary>
        /// Update the common screen transition logic, as well as this screens functionality.
        /// </summary>
        /// <param name="gameTime"></param>
        public override void Update(GameTime gameTime)
        {
            // Select the controllers depending on how many players we have //
            if (numberOfPlayers > 0)
            {
                // Reached when the last slot is filled; returning skips the menu and base updates
                // for this frame.
                if (numberOfPlayers == numberOfPlayersChosen)
                {
                    // If we have chosen everything, move to the next screen //
                    ChooseLevelScreen screen = (ChooseLevelScreen)controller.ShowScreen("chooselevel");
                    screen.SetupLevelMenu(pairings);
                    return;
                }
                else
                {
                    // Show the text so the user knows which player theyre assigning //
                    playerTitle.Visible = true;
                    // PlayerNames is indexed by slot, so the first slot shows PlayerNames[0].
                    playerTitle.Text = string.Format("Player {0}", BlockSlider.PlayerNames[numberOfPlayersChosen]);
                    pressAOnSelectedController.Visible = true;
                    pressYForAIPlayer.Visible = true;
                    
                    // This value is kept only when the gamepad query is short-circuited, as in AI
                    // test mode; otherwise the query's out value is used, also when the press came
                    // from the keyboard.
                    PlayerIndex index = PlayerIndex.One;

                    // Y is tested before A, so a frame with both pressed assigns an AI. In test
                    // mode this is true every frame, so one slot is filled per frame.
                    if (BlockSlider.Game.RunAITests || global::BlockSlider.Helpers.InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.Y, out index) || global::BlockSlider.Helpers.InputHelper.Instance.WasKeyPressedThisFrame(Keys.Y))
                    {
                        // Set the next starting player equal to the controller index that called it //
                        pairings[numberOfPlayersChosen].controllerIndex = (int) index;
                        // Player index always equals the slot position in the array.
                        pairings[numberOfPlayersChosen].playerIndex = numberOfPlayersChosen;
                        pairings[numberOfPlayersChosen].aiPlayer = true;
                        pairings[numberOfPlayersChosen].remotePlayer = false;
                        // A null picture and name clear the HUD identity for this slot.
                        global::BlockSlider.HUD.ControlPrompt.Instance.SetGamer(numberOfPlayersChosen, null, null);

                        FrontEndController.Instance.GetSoundBank.PlayCue("MenuChoose");
                        // Moves on to the next slot; when it reaches numberOfPlayers, the next
                        // Update leaves the screen.
                        ++numberOfPlayersChosen;
                    }

                    // check if its the user
                    else if (global::BlockSlider.Helpers.InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.A, out index) || global::BlockSlider.Helpers.InputHelper.Instance.WasKeyPressedThisFrame(Keys.A)
                        || global::BlockSlider.Helpers.InputHelper.Instance.WasKeyPressedThisFrame(Keys.Enter))
                    {
                        // The loop below leaves gamer at the last signed-in gamer checked even
                        // without a match, so gamer is only read when alreadySignedIn is true.
                        bool alreadySignedIn = false;
                        SignedInGamer gamer = null;

                        for (int i = 0; i < Gamer.SignedInGamers.Count; ++i)
                        {
                            gamer = Gamer.SignedInGamers[i];
                            if (gamer.PlayerIndex == index)
                            {
                                alreadySignedIn = true;
                                break;
                            }
                        }

                        // The first A press from a controller with no signed-in gamer opens the
                        // sign-in guide once for this slot and assigns nothing. A later press
                        // assigns the slot even if sign-in did not happen.
                        if (!alreadySignedIn && !shownSignIn[numberOfPlayersChosen])
                        {
                            // Prompt the player to sign in.
                            shownSignIn[numberOfPlayersChosen] = true;
                            Guide.ShowSignIn(4, false);
                            return;
                        }
                        else if (alreadySignedIn && !gamer.IsGuest && primaryPlayer[(int)index] == -1)
                        {
                            // Only the first slot taken by a signed-in non-guest gamer on a
                            // controller shows that gamer's picture and tag. Guests, and later
                            // slots on the same controller, get a cleared identity.
                            primaryPlayer[(int)index] = numberOfPlayersChosen;
                            global::BlockSlider.HUD.ControlPrompt.Instance.SetGamer(numberOfPlayersChosen, gamer.GetProfile().GamerPicture, gamer.Gamertag);
                        }
                        else
                        {
                            global::BlockSlider.HUD.ControlPrompt.Instance.SetGamer(numberOfPlayersChosen, null, null);
                        }

                        // Set the next starting player equal to the controller index that called it //
                        pairings[numberOfPlayersChosen].controllerIndex = (int)index;
                        // Same fields as the AI branch, with aiPlayer false, so a controller can
                        // own several human slots.
                        pairings[numberOfPlayersChosen].playerIndex = numberOfPlayersChosen;
                        pairings[numberOfPlayersChosen].aiPlayer = false;
                        pairings[numberOfPlayersChosen].remotePlayer = false;

                        // Human assignment plays a different cue from AI assignment.
                        FrontEndController.Instance.GetSoundBank.PlayCue("MenuSelect");
                        ++numberOfPlayersChosen;
                    }

                }
            }
           
        
            // Test script for speed runs //
            else
            {
                // The test path only runs in the menu phase, that is, before a count is set.
                if (BlockSlider.Game.RunAITests)
                {
                    // An AiTestPlayers value of 4 or less starts a run of that many slots, which
                    // the AI branch then fills one per frame. For example, 3 gives three pairings,
                    // filled over the next three frames.
                    if (BlockSlider.Game.AiTestPlayers <= 4)
                    {
                        numberOfPlayers = BlockSlider.Game.AiTestPlayers;
                        numberOfPlayersChosen = 0;
                        numberOfPlayersMenu.Hide();

                        // Create the pairings data //
                        pairings = new GameLogic.PlayerControllerPairing[numberOfPlayers];
                        for (int n = 0; n < numberOfPlayers; n++)
                        {
                            pairings[n] = new GameLogic.PlayerControllerPairing();
                        }
                    }
                    else if (BlockSlider.Game.AiTestPlayers == 5)
                    {
                        // A value of 5 logs the elapsed game time once; moving to 6 stops any
                        // further logging.
                        BlockSlider.TraceInformation("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
                        BlockSlider.TraceInformation("Finished AI Tests at: {0} seconds", gameTime.TotalGameTime.TotalSeconds);
                        BlockSlider.TraceInformation("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
                        BlockSlider.Game.AiTestPlayers = 6;
                    }
                }
            }

            // Not reached on the frame that switches to "chooselevel" or opens the sign-in guide.
            numberOfPlayersMenu.Update(gameTime);
            base.Update(gameTime);
        }

        /// <summary>
        /// Draw the choose players screen content and then draw the menu transisitions.
        /// </summary>
        /// <param name="spriteBatch"></param>
        /// <param name="gameTime"></param>
        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            // The menu and labels are drawn first, so the base transition is drawn over them.
            numberOfPlayersMenu.Draw(spriteBatch, gameTime);
            playerTitle.Draw(spriteBatch, gameTime);
            pressAOnSelectedController.Draw(spriteBatch, gameTime);
            pressYForAIPlayer.Draw(spriteBatch, gameTime);
            base.Draw(spriteBatch, gameTime);
        }

        public override void OnCancelSelected(MenuOption option)
        {
            // Cancel goes straight back to the main menu, whatever the slot progress.
            controller.ShowScreen("mainmenu");
        }
    }
}
