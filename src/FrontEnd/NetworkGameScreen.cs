using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Net;
using BlockSlider.Helpers;

namespace BlockSlider.FrontEnd
{
    /// <summary>
    /// Host and join options share one handler each. The session type each option stands for is
    /// carried in its Tag.
    /// </summary>
    class NetworkGameScreen : FrontEndScreen
    {
        Menu networkGameMenu;
        MenuOption hostSystemLinkOption;
        MenuOption joinSystemLinkOption;

        /// <summary>
        /// Constructor.
        /// </summary>
        public NetworkGameScreen()
        {
        }

        /// <summary>
        /// Initialize the screen, includes building the screen's contents.
        /// </summary>
        public override void Initialise(string name, FrontEndController controller)
        {
            base.Initialise(name, controller);

            // Initialise the menu screen's menu.
            networkGameMenu = new Menu(controller.CentreOfScreen, Color.White, Color.Red);

            networkGameMenu.AddMenuHeading("Network Game");

            hostSystemLinkOption = networkGameMenu.AddMenuOption("Host System Link Game",
                new OnSelected(HostGameSelected));
            // The handlers unbox Tag as NetworkSessionType, so every option using them needs this
            // Tag set.
            hostSystemLinkOption.Tag = NetworkSessionType.SystemLink;
            joinSystemLinkOption = networkGameMenu.AddMenuOption("Join System Link Game",
                new OnSelected(JoinGameSelected));
            joinSystemLinkOption.Tag = NetworkSessionType.SystemLink;
            MenuOption menuOption = networkGameMenu.AddMenuOption("Host LIVE Game",
                new OnSelected(HostGameSelected));
            menuOption.Tag = NetworkSessionType.PlayerMatch;
            menuOption = networkGameMenu.AddMenuOption("Join LIVE Game",
                new OnSelected(JoinGameSelected));
            menuOption.Tag = NetworkSessionType.PlayerMatch;
            
            // The heading is not selectable, so this highlights "Host System Link Game".
            networkGameMenu.HighlightFirstEnabled();
            // Set after all items are added, because Size depends on them. Example: Size.Y 120 and
            // centre Y 360 put the top at 360-60-40 = 260.
            networkGameMenu.Position = new Vector2(controller.CentreOfScreen.X,
                controller.CentreOfScreen.Y - networkGameMenu.Size.Y * .5f - 40);
        }

        /// <summary>
        /// Called when the screen is making itself the current screen.
        /// </summary>
        public override void Open()
        {
            base.Open();

            // Make sure we're signed in.
            NetworkHelper.Instance.EnsureSignedIn();

            networkGameMenu.Show();
            // Restores the highlight left from the previous visit rather than resetting it to the
            // first option.
            networkGameMenu.HighlightCurrent();
        }

        /// <summary>
        /// Begin hosting a network game.
        /// </summary>
        public void HostGameSelected(MenuOption option)
        {
            if (NetworkHelper.Instance.IsSignedIn())
            {
                LobbyScreen lobby = ((LobbyScreen)controller.GetScreen("lobby"));
                // The lobby's callbacks are registered before hosting. The screen switches only if
                // CreateSession returns true.
                if (NetworkHelper.Instance.CreateSession((NetworkSessionType)option.Tag,
                    option.ButtonPresser,
                    new OnPlayerJoinedLobby(lobby.PlayerJoinedLobby),
                    new OnPlayerLeftLobby(lobby.PlayerLeftLobby),
                    new OnSessionEnded(lobby.OnSessionEndedInLobby)
                    ))
                {
                    controller.ShowScreen("lobby");
                }
            }
            else
            {
                // Attempt to sign us in again.
                NetworkHelper.Instance.EnsureSignedIn();
            }
        }

        /// <summary>
        /// Begin joining a network game.
        /// </summary>
        public void JoinGameSelected(MenuOption option)
        {
            if (NetworkHelper.Instance.IsSignedIn())
            {
                ChooseLobbyScreen chooseLobby = ((ChooseLobbyScreen)controller.GetScreen("choose_lobby"));
                // The search is started before the screen is shown; ButtonPresser identifies the
                // controller that chose the option.
                chooseLobby.AsyncFindSession((NetworkSessionType)option.Tag, option.ButtonPresser);
                controller.ShowScreen("choose_lobby");
            }
            else
            {
                // Attempt to sign us in again.
                NetworkHelper.Instance.EnsureSignedIn();
            }
        }

        /// <summary>
        /// Called when the back button has been selected or escape has been pressed.
        /// </summary>
        public override void OnCancelSelected(MenuOption option)
        {
            // Go back to the main menu.
            controller.ShowScreen("mainmenu");
        }

        /// <summary>
        /// Allows the screen to run logic.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            // Under these test flags the handler is called directly every frame, with no input
            // needed.
            if (BlockSlider.Game.RunAITests)
            {
                if (BlockSlider.Game.RunNetworkTestsAsHost)
                {
                    HostGameSelected(hostSystemLinkOption);
                }
                else if (BlockSlider.Game.RunNetworkTestsAsClient)
                {
                    JoinGameSelected(joinSystemLinkOption);
                }
            }

            // Update the menu.
            networkGameMenu.Update(gameTime);

            base.Update(gameTime);
        }

        /// <summary>
        /// Lets the screen draw itself.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            // Draw the menu.
            networkGameMenu.Draw(spriteBatch, gameTime);

            base.Draw(spriteBatch, gameTime);
        }
    }
}
