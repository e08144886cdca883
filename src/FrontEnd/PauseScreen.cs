/*
 * Pause menu shown over a running game, for both local and networked matches. Open sets the
 * options for the session type: in a network game only the host may restart, the heading is hidden
 * and the game logic keeps running; a local game pauses the logic. Each frame, Update re-enables
 * or disables Skip Turn according to whether it is this controller's turn, and removes the unlock
 * option once the game is no longer in trial mode. The handlers return to the "game" screen or
 * open another screen, and resume or skip a local game so that it is not left paused.
 * ControllingPlayer has to be set before Open, because the turn checks use it.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using BlockSlider.Helpers;
using static BlockSlider.GameLogic;

namespace BlockSlider.FrontEnd
{
    class PauseScreen : FrontEndScreen
    {
        Menu pauseMenu;

        /// <summary>
        /// These options are kept so their Enabled state can change after the menu is built.
        /// </summary>
        MenuOption restartGameOption;
        MenuOption heading;
        MenuOption skipTurnOption;
        MenuOption unlockOption;

        /// <summary>
        /// The controller the pause belongs to; the turn checks and Skip Turn use it.
        /// </summary>
        PlayerIndex controllingPlayer;
        public PlayerIndex ControllingPlayer
        {
            get { return controllingPlayer; }
            set { controllingPlayer = value; }
        }

        /// <summary>
        /// Initialise the pause screen, intermediate between game and front end.
        /// </summary>
        /// <param name="name"></param>
        /// <param name="controller"></param>
        public override void Initialise(string name, FrontEndController controller)
        {
            base.Initialise(name, controller);

            // Create the menu //
            pauseMenu = new Menu(controller.CentreOfScreen, Color.White, Color.Red);
            heading = pauseMenu.AddMenuHeading("Game Paused");
            pauseMenu.AddMenuOption("Resume", OnResume);
            skipTurnOption = pauseMenu.AddMenuOption("Skip Turn", OnSkip);
            pauseMenu.AddMenuOption("Help & Options", HelpSelected);
            unlockOption = pauseMenu.AddMenuOption("Unlock Full Version!", Unlock);
            restartGameOption = pauseMenu.AddMenuOption("Restart Game", OnRestart);
            pauseMenu.AddMenuOption("Leave Game", OnLeave);
            pauseMenu.HighlightFirstEnabled();
            // Raised by half the menu height plus 40 pixels above the screen centre.
            pauseMenu.Position = new Vector2(controller.CentreOfScreen.X,
                 controller.CentreOfScreen.Y - (pauseMenu.Size.Y / 2) - 40);
            
            

            
        }

        public override void Open()
        {
            base.Open();
            // In a network game the logic is not paused, so play continues for other participants.
            if (controller.Logic.HasNetworkPlayers)
            {
                // Only the session host may restart.
                restartGameOption.Enabled = NetworkHelper.Instance.IsHost();
                heading.Visible = false;

                // Disable if it's not this player's turn.
                skipTurnOption.Enabled = controller.Logic.IsLocalPlayersTurn(controllingPlayer);
            }
            else
            {
                restartGameOption.Enabled = true;
                heading.Visible = true;
                // Paired with the Resume calls in OnResume and OnSkip.
                controller.Logic.Pause();
            }
            pauseMenu.HighlightCurrent();
        }

        public override void Update(GameTime gameTime)
        {
            // Handle trial mode.
            if (!Guide.IsTrialMode && unlockOption != null)
            {
                // Runs once after the game leaves trial mode: nulling unlockOption stops the check
                // repeating, and the menu is laid out and highlighted again because an option has
                // gone.
                pauseMenu.RemoveMenuOption(unlockOption.Index);
                unlockOption = null;
                pauseMenu.Relayout();
                pauseMenu.HighlightFirstEnabled();
            }

            // Read before Enabled changes, so a newly disabled option can be seen as the one that
            // held the highlight.
            bool highlighted = skipTurnOption.IsHighlighted;

            // Disable the skip turn option if it's not the networked player's turn.
            skipTurnOption.Enabled = controller.Logic.IsLocalPlayersTurn(controllingPlayer);

            // Moves the highlight off Skip Turn when its turn ends while it is highlighted.
            if (highlighted && !skipTurnOption.Enabled)
            {
                // If we've disabled the highlighted skip turn option, then 
                // make sure that the first enabled option is highlighted.
                pauseMenu.HighlightFirstEnabled();
            }

            pauseMenu.Update(gameTime);

            // The Back button behaves like cancel and resumes the game.
            if (global::BlockSlider.Helpers.InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.Back))
            {
                OnResume(null);
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// Called when we leave the screen.
        /// </summary>
        public override void Close()
        {

            base.Close();
        }


        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
          
            pauseMenu.Draw(spriteBatch, gameTime);
            base.Draw(spriteBatch, gameTime);
        }

        private void OnResume(MenuOption menuOption)
        {
            // Switches screens first, then restarts the logic that Open paused for a local game.
            controller.ShowScreen("game");
            if (!controller.Logic.HasNetworkPlayers)
            {
                controller.Logic.Resume();
            }
        }

        private void OnLeave(MenuOption menuOption)
        {
            // No screen change happens here; only EndGame is called.
            controller.Logic.EndGame();
        }

        private void OnRestart(MenuOption menuOption)
        {
            // The host sends the restart to the session before restarting locally; outside a valid
            // hosted session only the local game restarts.
            if (NetworkHelper.Instance != null && NetworkHelper.Instance.ValidSession()
                && NetworkHelper.Instance.IsHost())
            {
                NetworkOutput.Instance.SendRestartGame();
            }

            controller.Logic.RestartGame();

            // Assumes the "game" screen is a GameScreen so its music can be restarted.
            GameScreen screen = (GameScreen)controller.GetScreen("game");
            screen.RestartInGameMusic();

            controller.ShowScreen("game");
        }

        private void OnSkip(MenuOption menuOption)
        {
            // A local game is resumed before the turn is skipped, so it is never left paused after
            // the skip.
            if (!controller.Logic.HasNetworkPlayers)
            {
                controller.Logic.Resume();
            }

            controller.Logic.SkipTurn();
            controller.ShowScreen("game");
        }

        public void Unlock(MenuOption option)
        {
            bool alreadySignedIn = false;
            SignedInGamer gamer = null;

            // Looks for a Live-signed-in gamer on the same controller that chose the option.
            // Without one, the sign-in guide opens, limited to online profiles, instead of the
            // marketplace.
            for (int i = 0; i < Gamer.SignedInGamers.Count; ++i)
            {
                gamer = Gamer.SignedInGamers[i];
                if (gamer.IsSignedInToLive && gamer.PlayerIndex == option.ButtonPresser)
                {
                    alreadySignedIn = true;
                    break;
                }
            }

            if (!alreadySignedIn)
            {
                // Prompt the player to sign in to Live.
                Guide.ShowSignIn(4, true);
            }
            else
            {
                // Show the marketplace.
                Guide.ShowMarketplace(option.ButtonPresser);
            }
        }

        public override void OnCancelSelected(MenuOption option)
        {
            // Cancel acts like choosing Resume.
            OnResume(null);
        }

        public void HelpSelected(MenuOption option)
        {
            // Opens the help and options screen without resuming the game.
            controller.ShowScreen("helpandoptions");
        }
    }
}
