using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using BlockSlider.Helpers;

namespace BlockSlider.FrontEnd
{
    /// <summary>
    /// Lists the network sessions found and joins the one the player chooses.
    /// </summary>
    class ChooseLobbyScreen : FrontEndScreen
    {
        /// <summary>
        /// Heading followed by one option per session found
        /// </summary>
        private Menu sessionMenu;
        /// <summary>
        /// Says whether we are searching, found nothing or failed to join
        /// </summary>
        private Label status;
        /// <summary>
        /// True while a search has not yet reported back
        /// </summary>
        private bool searching;

        /// <summary>
        /// Does nothing beyond the base constructor; the menus and labels are built in Initialise.
        /// </summary>
        public ChooseLobbyScreen() : base()
        {
        }

        public override void Initialise(string name, FrontEndController controller)
        {
            base.Initialise(name, controller);

            sessionMenu = new Menu(controller.CentreOfScreen, Color.White, Color.Red);
            status = new Label("", null, controller.CentreOfScreen);
            status.Align = Label.Alignment.Centered;
            // Lays out a heading-only menu so Update and Draw have something valid before any
            // search is started.
            ShowSessions(null, "");
        }

        /// <summary>
        /// Starts looking for sessions of the given type for the given player.
        /// </summary>
        public void AsyncFindSession(NetworkSessionType sessionType, PlayerIndex player)
        {
            // Set before starting the search, so a callback that arrives straight away still
            // leaves this false.
            searching = true;
            ShowSessions(null, "Searching for games...");
            NetworkHelper.Instance.AsyncFindSession(sessionType, player, new OnSessionsCollected(OnSessionsCollected));
        }

        /// <summary>
        /// Called with the sessions found, or null when the search failed or was cancelled.
        /// </summary>
        public void OnSessionsCollected(List<AvailableNetworkSession> sessions)
        {
            // Cleared as soon as results arrive, so cancelling afterwards does not call
            // CancelFindSession.
            searching = false;
            if (sessions == null || sessions.Count == 0)
            {
                ShowSessions(null, "No games found.");
            }
            else
            {
                ShowSessions(sessions, "");
            }
        }

        private void ShowSessions(List<AvailableNetworkSession> sessions, string statusText)
        {
            // Rebuilt from scratch on every call, so repeated searches never stack old options.
            sessionMenu.RemoveAll();
            sessionMenu.AddMenuHeading("Choose a Game");
            if (sessions != null)
            {
                for (int i = 0; i < sessions.Count; i++)
                {
                    // Counts both kinds of free slot; 2 public plus 1 private shows "(3 open)".
                    int openSlots = sessions[i].OpenPublicGamerSlots + sessions[i].OpenPrivateGamerSlots;
                    MenuOption option = sessionMenu.AddMenuOption(sessions[i].HostGamertag + " (" + openSlots + " open)", OnSessionSelected);
                    // OnSessionSelected casts this tag back to the session to join.
                    option.Tag = sessions[i];
                }
                sessionMenu.HighlightFirstEnabled();
            }
            // Placed after the options are added because Size depends on them; centre Y 360 with
            // height 200 puts the top at 220.
            sessionMenu.Position = new Vector2(controller.CentreOfScreen.X, controller.CentreOfScreen.Y - sessionMenu.Size.Y / 2f - 40);

            status.Text = statusText;
            // Hangs 20 below the menu's bottom edge, so the menu must be positioned first.
            status.Position = new Vector2(controller.CentreOfScreen.X, sessionMenu.Position.Y + sessionMenu.Size.Y + 20);
        }

        /// <summary>
        /// Joins the chosen session and moves on to the lobby.
        /// </summary>
        public void OnSessionSelected(MenuOption option)
        {
            if (NetworkHelper.Instance.JoinSession((AvailableNetworkSession)option.Tag))
            {
                LobbyScreen lobbyScreen = (LobbyScreen)controller.GetScreen("lobby");
                // Lobby callbacks are only wired once the join has succeeded, and before the lobby
                // screen is shown.
                NetworkHelper.Instance.SetLobbyCallbacks(
                    new OnPlayerJoinedLobby(lobbyScreen.PlayerJoinedLobby),
                    new OnPlayerLeftLobby(lobbyScreen.PlayerLeftLobby),
                    new OnSessionEnded(lobbyScreen.OnSessionEndedInLobby),
                    new OnStartNetworkGame(lobbyScreen.OnStartRemoteGame),
                    new OnHostChangedInLobby(lobbyScreen.OnHostChanged),
                    new OnSetAIPlayerCountInLobby(lobbyScreen.OnAIPlayerCountInLobbyChanged),
                    new OnReceivedLevelPreview(lobbyScreen.OnReceivedLevelPreview));
                controller.ShowScreen("lobby");
            }
            else
            {
                // Stays on this screen with the same list so another game can be picked.
                status.Text = "Could not join that game.";
            }
        }

        /// <summary>
        /// Stops the search and returns to the network game screen.
        /// </summary>
        public override void OnCancelSelected(MenuOption option)
        {
            // CancelFindSession calls back without a null check; our callback is only sure to be set while searching
            if (searching)
            {
                NetworkHelper.Instance.CancelFindSession();
            }
            controller.ShowScreen("networkgame");
        }

        public override void Update(GameTime gameTime)
        {
            sessionMenu.Update(gameTime);
            base.Update(gameTime);
        }

        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            sessionMenu.Draw(spriteBatch, gameTime);
            status.Draw(spriteBatch, gameTime);
            base.Draw(spriteBatch, gameTime);
        }
    }
}
