using System;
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
    /// Screen which allows clients on the network to ready up before the host starts the level
    /// </summary>
    class LobbyScreen : FrontEndScreen
    {
        #region Menus

        /// <summary>
        /// Menu at top of the screen
        /// </summary>
        private Menu lobbyMenu;
        /// <summary>
        /// Menu containing the heading "Connected Players"
        /// </summary>
        private Menu connectHeading;
        /// <summary>
        /// Menu with the gamertags of the connected players
        /// </summary>
        private Menu connectedPlayers;
        /// <summary>
        /// Menu with the ready state of the connected players
        /// </summary>
        private Menu readyLabels;
        #endregion

        /// <summary>
        /// Current active menu, to bias input to a specified menu.
        /// </summary>
        private Menu activeMenu;

        /// <summary>
        /// Heading option changing slightly depending if host or client
        /// </summary>
        private MenuOption heading;
        /// <summary>
        /// Starts the game as host (only visible when host)
        /// </summary>
        private MenuOption gameSetupOption;

        /// <summary>
        /// Adds an AI player (only visible when host)
        /// </summary>
        private MenuOption addAIPlayerOption;

        /// <summary>
        /// Removes an AI player (only visible when host and an AI player added)
        /// </summary>
        private MenuOption removeAIPlayerOption;

        /// <summary>
        /// Displays the name of the selected level (only visible when client)
        /// </summary>
        private MenuOption levelName;

        /// <summary>
        /// Ready state for the local player (only visible when a client)
        /// </summary>
        private MenuOption readyOption;
        /// <summary>
        /// Ready state for the local player (true = ready, false = not ready)
        /// </summary>
        private bool ready;

        /// <summary>
        /// Number of human network connected players in the lobby
        /// </summary>
        private int connectedPlayerCount;
        /// <summary>
        /// Number of AI players in the lobby
        /// </summary>
        private int aiPlayerCount;

        /// <summary>
        /// Names of the AI players
        /// </summary>
        private string[] aiPlayerNames = { "AI Player 1", "AI Player 2", "AI Player 3" };

        /// <summary>
        /// Counts the number of AI players
        /// </summary>
        public int AiPlayerCount { get { return this.aiPlayerCount; } set { this.aiPlayerCount = value; } }

        /// <summary>
        /// Role at the time the menus were last built. Update compares it with the live role to
        /// spot a host change and rebuild.
        /// </summary>
        private bool openedAsHost;

        /// <summary>
        /// Waiting for host to return to lobby to change menu, as the lobby indicies will be off by one
        /// </summary>
        private bool waitingForHostToReturnToLobby;

        /// <summary>
        /// Constructs a new lobby screen
        /// </summary>
        public LobbyScreen()
        {
        }

        /// <summary>
        /// Initialises the lobby screen by creating its menus
        /// </summary>
        /// <param name="name">Name of the screen</param>
        /// <param name="controller">Controller hosting this screen</param>
        public override void Initialise(string name, FrontEndController controller)
        {
            base.Initialise(name, controller);
            // A run of wide glyphs gives the gamertag column a width that long names are unlikely
            // to exceed.
            Vector2 nameSize = controller.MainFont.MeasureString("WWWWWWWWWWWWWWW");
            Vector2 readySize = controller.MainFont.MeasureString("Not Ready");
            float headingHeight = controller.MainHeadingFont.MeasureString("Connected Players").Y;
            // Both columns sit this far from centre, plus a 5 pixel gap. With a name width of 300
            // and a ready width of 100 the offset is 200, so names sit at centre - 205 and ready
            // labels at centre + 205.
            float columnOffset = (nameSize.X + readySize.X) / 2.0f;
            lobbyMenu = new Menu(new Vector2(controller.CentreOfScreen.X, 20.0f), Color.White, Color.Red);
            // connectedPlayers and readyLabels start at the same height and always get rows added
            // and removed together, so row i of one is always the label for row i of the other.
            // Index-based lookups across the two menus rely on this.
            connectedPlayers = new Menu(new Vector2(controller.CentreOfScreen.X - (columnOffset + 5.0f), 220.0f + headingHeight), Color.OldLace, Color.Red);
            readyLabels = new Menu(new Vector2(controller.CentreOfScreen.X + columnOffset + 5.0f, 220.0f + headingHeight), Color.OldLace, Color.Red);
            connectHeading = new Menu(new Vector2(controller.CentreOfScreen.X, 220.0f), Color.OldLace, Color.Red);
            connectHeading.AddMenuHeading("Connected Players");
            activeMenu = lobbyMenu;
        }

        /// <summary>
        /// Fills the menus when the screen is opened
        /// </summary>
        public override void Open()
        {
            base.Open();
            PopulateMenus();
            // Read after PopulateMenus so it matches the role the menus were built for.
            openedAsHost = NetworkHelper.Instance.IsHost();
        }

        /// <summary>
        /// Builds the host or client layout. Callers empty all three menus first (Close,
        /// OnHostChanged), because this only ever adds rows.
        /// </summary>
        private void PopulateMenus()
        {
            if (NetworkHelper.Instance.IsHost())
            {
                heading = lobbyMenu.AddMenuHeading("Waiting for Players to Join...");
                gameSetupOption = lobbyMenu.AddMenuOption("Game Setup", OnGameSetupSelected, OnLobbyMenuHighlight);
                // Stays disabled until PlayerJoinedLobby or an AI add brings the lobby past one
                // participant.
                gameSetupOption.Enabled = false;
                addAIPlayerOption = lobbyMenu.AddMenuOption("Add AI Player", OnAddAIPlayerSelected, OnLobbyMenuHighlight);
                removeAIPlayerOption = lobbyMenu.AddMenuOption("Remove AI Player", OnRemoveAIPlayerSelected, OnLobbyMenuHighlight);

                // Populate with gamer tags
                connectedPlayerCount = 0;
                // Each joined gamer is reported through PlayerJoinedLobby, which adds their row
                // and counts them again from zero.
                NetworkHelper.Instance.GetJoinedGamerTags(new OnPlayerJoinedLobby(PlayerJoinedLobby));

                // aiPlayerCount is kept from the last visit, so it is trimmed to leave room for
                // the humans who are now present. For example, 3 AI players and 2 humans become 2
                // AI players.
                while (aiPlayerCount + connectedPlayerCount > 4)
                {
                    aiPlayerCount--;
                }

                // AI rows are rebuilt inline rather than through AddAIPlayer, since aiPlayerCount
                // already holds the total and AddAIPlayer would increase it.
                for (int i = 0; i < aiPlayerCount; ++i)
                {
                    MenuOption option = connectedPlayers.AddMenuOption(aiPlayerNames[i]);
                    option.Align = Label.Alignment.Left;
                    option.Selectable = false;
                    // A null tag marks an AI row. The ready refresh, the kick check and the
                    // gamercard view all skip rows without a network ID.
                    option.Tag = null;
                    MenuOption readyLabel = readyLabels.AddMenuOption("Ready");
                    readyLabel.Align = Label.Alignment.Right;
                    readyLabel.Selectable = false;
                }
                removeAIPlayerOption.Enabled = (aiPlayerCount > 0);
                addAIPlayerOption.Enabled = ((connectedPlayerCount + aiPlayerCount) < 4);
                // Clients mirror this count through OnAIPlayerCountInLobbyChanged.
                NetworkOutput.Instance.SetAIPlayerCountInLobby(aiPlayerCount);
                lobbyMenu.HighlightFirstEnabled();
                lobbyMenu.Show();
                waitingForHostToReturnToLobby = false;
            }
            else
            {
                // Ready up
                heading = lobbyMenu.AddMenuHeading("Not all players are ready...");
                readyOption = lobbyMenu.AddMenuOption("Not Ready - Press A", OnReadySelected, OnLobbyMenuHighlight);
                if (NetworkHelper.Instance.IsHostInLobby())
                {
                    waitingForHostToReturnToLobby = false;
                }
                else
                {
                    readyOption.Text = "Waiting for host to return to lobby...";
                    readyOption.Enabled = false;
                    waitingForHostToReturnToLobby = true;
                }              
                ready = false;
                levelName = lobbyMenu.AddMenuOption("Level");
                levelName.Visible = false;
                levelName.Selectable = false;
                lobbyMenu.HighlightFirstEnabled();
                // Null on a client so the host-only updates in PlayerJoinedLobby and
                // PlayerLeftLobby skip it.
                gameSetupOption = null;
                connectedPlayerCount = 0;
                // A client starts with no AI rows and builds them from the count the host sends.
                aiPlayerCount = 0;
                // While the host is away, no players are listed. The list is fetched when
                // OnHostChanged rebuilds the menus on the host's return.
                if (!waitingForHostToReturnToLobby)
                {
                    NetworkHelper.Instance.GetJoinedGamerTags(new OnPlayerJoinedLobby(PlayerJoinedLobby));
                }
            }
            activeMenu = lobbyMenu;
        }

        /// <summary>
        /// Set's the player's ready state and updates accordingly
        /// </summary>
        /// <param name="option">Ready/not ready option</param>
        public void OnReadySelected(MenuOption option)
        {
            // Events arriving while the host is away are dropped. Once the host is back, the menus
            // are rebuilt first, which clears the waiting flag and resets ready to false before
            // the toggle below.
            if (waitingForHostToReturnToLobby)
            {
                if (NetworkHelper.Instance.IsHostInLobby())
                {
                    OnHostChanged();
                }
                else
                {
                    return;
                }
            }
            ready = !ready;
            // Readiness is only sent while the host is in the lobby. Otherwise the toggle is
            // undone so ready stays false.
            if (NetworkHelper.Instance.IsHostInLobby())
            {
                NetworkHelper.Instance.SetLocalPlayerReady(ready);
                if (ready)
                {
                    readyOption.Text = "Ready";
                }
                else
                {
                    readyOption.Text = "Not Ready - Press A";
                }
            }
            else
            {
                readyOption.Text = "Waiting for host to return to lobby...";
                ready = false;
            }
        }

        /// <summary>
        /// Called when the client receives an event from the host containing the level name
        /// </summary>
        /// <param name="levelName">Level name to display</param>
        public void OnReceivedLevelPreview(string levelName)
        {
            if (waitingForHostToReturnToLobby)
            {
                if (NetworkHelper.Instance.IsHostInLobby())
                {
                    OnHostChanged();
                }
                else
                {
                    return;
                }
            }
            this.levelName.Text = "Level: " + levelName;
            this.levelName.Visible = true;
        }

        /// <summary>
        /// Tidy up when the screen is closed
        /// </summary>
        public override void Close()
        {
            // aiPlayerCount is not cleared here, so a host reopening the lobby gets its AI players
            // back, trimmed by PopulateMenus.
            lobbyMenu.RemoveAll();
            connectedPlayers.RemoveAll();
            readyLabels.RemoveAll();
            connectedPlayerCount = 0;
            base.Close();
        }

        /// <summary>
        /// Called when each player joins the lobby
        /// </summary>
        /// <param name="playerName">Gamertag of the player</param>
        /// <param name="networkID">Network ID of the player</param>
        public void PlayerJoinedLobby(string playerName, byte networkID)
        {
            if (waitingForHostToReturnToLobby)
            {
                if (NetworkHelper.Instance.IsHostInLobby())
                {
                    OnHostChanged();
                }
                else
                {
                    return;
                }
            }
            // A null name is ignored, leaving the counts unchanged.
            if (playerName == null)
            {
                return;
            }
            // Add the player to the lobby and make the option selectable when host
            FrontEndController.Instance.GetSoundBank.PlayCue("MenuIncrement");
            MenuOption option = connectedPlayers.AddMenuOption(playerName, OnConnectedPlayerSelected, OnPlayerMenuHighlight);
            option.Align = Label.Alignment.Left;
            option.Selectable = true;
            // The network ID is used for ready lookups, kicking and showing the gamercard.
            option.Tag = networkID;
            MenuOption readyLabel = readyLabels.AddMenuOption("Not Ready");
            readyLabel.Align = Label.Alignment.Right;
            readyLabel.Selectable = false;
            connectedPlayerCount++;
            // A joining human takes the place of AI players to keep the total at four. If no AI
            // row can be found, the count is forced to zero so the loop ends.
            while (connectedPlayerCount + aiPlayerCount > 4 && aiPlayerCount > 0)
            {
                if (!RemoveAIPlayer())
                {
                    aiPlayerCount = 0;
                }
            }

            if (NetworkHelper.Instance.IsHost())
            {
                if (connectedPlayerCount + aiPlayerCount > 1 && gameSetupOption != null)
                {
                    gameSetupOption.Enabled = true;
                }
                if (connectedPlayerCount + aiPlayerCount >= 4 && addAIPlayerOption != null)
                {
                    addAIPlayerOption.Enabled = false;
                    if (addAIPlayerOption.IsHighlighted)
                    {
                        lobbyMenu.HighlightFirstEnabled();
                    }
                }
                // The AI count may have dropped above, so clients are sent it again.
                NetworkOutput.Instance.SetAIPlayerCountInLobby(aiPlayerCount);
            }
        }

        /// <summary>
        /// Called when each player leaves the lobby
        /// </summary>
        /// <param name="playerName">Gamertag of the player</param>
        /// <param name="networkID">Network ID of the player</param>
        public void PlayerLeftLobby(string playerName, byte networkID)
        {
            if (waitingForHostToReturnToLobby)
            {
                if (NetworkHelper.Instance.IsHostInLobby())
                {
                    OnHostChanged();
                }
                else
                {
                    return;
                }
            }
            if (playerName == null)
            {
                return;
            }
            FrontEndController.Instance.GetSoundBank.PlayCue("MenuDecrement");
            // Players are found by gamertag text. The same index is removed from readyLabels to
            // keep the rows paired.
            int index = connectedPlayers.GetMenuOptionIndex(playerName);
            if (index != -1)
            {
                connectedPlayers.RemoveMenuOption(index);
                readyLabels.RemoveMenuOption(index);
                connectedPlayerCount--;
                // The removed row may have been highlighted, so the highlight moves to a row that
                // still exists.
                if (activeMenu == connectedPlayers)
                {
                    activeMenu.HighlightFirstEnabled();
                }
                if (NetworkHelper.Instance.IsHost())
                {
                    if (connectedPlayerCount + aiPlayerCount < 4 && addAIPlayerOption != null)
                    {
                        addAIPlayerOption.Enabled = true;
                    }

                    if (connectedPlayerCount + aiPlayerCount <= 1 && gameSetupOption != null)
                    {
                        gameSetupOption.Enabled = false;
                        if (gameSetupOption.IsHighlighted)
                        {
                            lobbyMenu.HighlightFirstEnabled();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Leaves the lobby
        /// </summary>
        /// <param name="option">Back option</param>
        public override void OnCancelSelected(MenuOption option)
        {
            NetworkHelper.Instance.CloseSession();
            controller.ShowScreen("networkgame");
        }

        /// <summary>
        /// Sets up the lobby for a networked game and moves on to the level selection screen
        /// </summary>
        /// <param name="option">Game setup option</param>
        public void OnGameSetupSelected(MenuOption option)
        {
            // A game needs at least two participants, counting humans and AI.
            if (connectedPlayerCount + aiPlayerCount < 2)
            {
                return;
            }
            PlayerControllerPairing[] pairings = NetworkHelper.Instance.InitPlayerControllerPairings(this.aiPlayerCount);
            NetworkHelper.Instance.MaxGamers = pairings.Length;
            NetworkOutput.Instance.SendPlayerControllerPairings(pairings);
            ChooseLevelScreen chooseLevelScreen = (ChooseLevelScreen)controller.GetScreen("chooselevel");
            // The join and leave handlers are pointed at the level screen before it is shown, so
            // lobby changes during level selection update that screen rather than this one.
            NetworkHelper.Instance.SetOnPlayerJoinedLobby = new OnPlayerJoinedLobby(chooseLevelScreen.OnPlayerJoinedLobby);
            NetworkHelper.Instance.SetOnPlayerLeftLobby = new OnPlayerLeftLobby(chooseLevelScreen.OnPlayerLeftLobby);
            chooseLevelScreen.SetupLevelMenu(pairings);
            controller.ShowScreen("chooselevel");
        }

        /// <summary>
        /// Adds an AI Player into the lobby
        /// </summary>
        /// <param name="option">Add AI Player option</param>
        public void OnAddAIPlayerSelected(MenuOption option)
        {
            // Selection is ignored once the lobby holds four participants.
            if ((connectedPlayerCount + aiPlayerCount) >= 4)
            {
                return;
            }
            AddAIPlayer();
            NetworkOutput.Instance.SetAIPlayerCountInLobby(aiPlayerCount);
            removeAIPlayerOption.Enabled = true;
            gameSetupOption.Enabled = true;
            if ((connectedPlayerCount + aiPlayerCount) >= 4)
            {
                addAIPlayerOption.Enabled = false;
                // Moves the highlight off the option that has just been disabled.
                if (addAIPlayerOption.IsHighlighted)
                {
                    lobbyMenu.HighlightFirstEnabled();
                }
            }
        }

        /// <summary>
        /// Removes the last declared AI Player from the game
        /// </summary>
        /// <param name="option">Remove AI Player option</param>
        public void OnRemoveAIPlayerSelected(MenuOption option)
        {
            if (aiPlayerCount <= 0)
            {
                return;
            }
            RemoveAIPlayer();
            NetworkOutput.Instance.SetAIPlayerCountInLobby(aiPlayerCount);
            if ((connectedPlayerCount + aiPlayerCount) < 4)
            {
                    addAIPlayerOption.Enabled = true;
            }
            if ((connectedPlayerCount + aiPlayerCount) <= 1 && gameSetupOption != null)
            {
                gameSetupOption.Enabled = false;
            }
            if (aiPlayerCount <= 0)
            {
                removeAIPlayerOption.Enabled = false;
                // With no AI left the remove option is disabled, so the highlight moves to an
                // enabled option.
                lobbyMenu.HighlightFirstEnabled();
            }
        }

        /// <summary>
        /// Receives an event from the host of a change in number of AI players
        /// </summary>
        /// <param name="count">Updated count of AI players</param>
        public void OnAIPlayerCountInLobbyChanged(int count)
        {
            if (waitingForHostToReturnToLobby)
            {
                if (NetworkHelper.Instance.IsHostInLobby())
                {
                    OnHostChanged();
                }
                else
                {
                    return;
                }
            }
            // A client adds or removes AI rows until it matches the host's count. A failed removal
            // zeroes the count so the loop cannot spin.
            while (count > aiPlayerCount)
            {
                AddAIPlayer();
            }
            while (count < aiPlayerCount)
            {
                if (!RemoveAIPlayer())
                {
                    aiPlayerCount = 0;
                }
            }
        }

        /// <summary>
        /// Adds an AI player to the game
        /// </summary>
        private void AddAIPlayer()
        {
            // aiPlayerCount must be below the number of entries in aiPlayerNames here, since it
            // indexes the next free name.
            MenuOption option = connectedPlayers.AddMenuOption(aiPlayerNames[aiPlayerCount]);
            option.Align = Label.Alignment.Left;
            option.Selectable = false;
            option.Tag = null;
            MenuOption readyLabel = readyLabels.AddMenuOption("Ready");
            readyLabel.Align = Label.Alignment.Right;
            readyLabel.Selectable = false;
            aiPlayerCount++;
        }

        /// <summary>
        /// Removes the last declared AI player (or if this player is no longer visible, removes the first AI player it can find)
        /// </summary>
        /// <returns>True if successfully removed, false otherwise</returns>
        private bool RemoveAIPlayer()
        {
            // Called only with aiPlayerCount above zero. The newest AI name is tried first; if
            // that row is gone, the first AI name still listed is removed instead.
            int index = connectedPlayers.GetMenuOptionIndex(aiPlayerNames[aiPlayerCount - 1]);
            for (int i = 0; index == -1 && i < aiPlayerNames.Length; ++i)
            {
                index = connectedPlayers.GetMenuOptionIndex(aiPlayerNames[i]);
            }
            if (index != -1)
            {
                connectedPlayers.RemoveMenuOption(index);
                readyLabels.RemoveMenuOption(index);
                aiPlayerCount--;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Updates the lobby
        /// </summary>
        /// <param name="gameTime">Frame time information</param>
        public override void Update(GameTime gameTime)
        {
            // The role changed in either direction since the menus were built, so they are rebuilt
            // for the new role.
            if (openedAsHost && !NetworkHelper.Instance.IsHost())
            {
                OnHostChanged();
            }
            else if (!openedAsHost && NetworkHelper.Instance.IsHost())
            {
                OnHostChanged();
            }
            if (waitingForHostToReturnToLobby && NetworkHelper.Instance.IsHostInLobby())
            {
                OnHostChanged();
            }
            if (NetworkHelper.Instance.IsHost())
            {
                // Network test automation. Once enough humans have joined, it fills with AI up to
                // AiTestPlayers and goes straight to game setup.
                if (BlockSlider.Game.RunNetworkTestsAsHost)
                {
                    if (BlockSlider.Game.AiTestPlayers <= 4)
                    {
                        if (connectedPlayerCount >= BlockSlider.Game.NumberOfConnectedPlayersForTests)
                        {
                            while (connectedPlayerCount + aiPlayerCount < BlockSlider.Game.AiTestPlayers)
                            {
                                OnAddAIPlayerSelected(addAIPlayerOption);
                            }
                            lobbyMenu.HighlightOption(gameSetupOption.Index);
                            OnGameSetupSelected(gameSetupOption);
                        }
                    }
                    else if (BlockSlider.Game.AiTestPlayers == 5)
                    {
                        BlockSlider.TraceInformation("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
                        BlockSlider.TraceInformation("Finished Network Tests at: {0} seconds", gameTime.TotalGameTime.TotalSeconds);
                        BlockSlider.TraceInformation("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
                        // Moving past 5 makes the finish trace run only once.
                        BlockSlider.Game.AiTestPlayers = 6;
                    }
                }
            }
            else
            {
                // Get read status from host of each player and update/add prompt
                if (NetworkHelper.Instance.AllGamersReady())
                {
                    heading.Text = "Waiting for host to start the game...";
                }
                else
                {
                    heading.Text = "Not all players are ready...";
                }
                // The ready option follows the host's presence. Every change resets ready to
                // false, so readiness is never carried across a host absence.
                if (!readyOption.Enabled && NetworkHelper.Instance.IsHostInLobby())
                {
                    readyOption.Enabled = true;
                    readyOption.Text = "Not Ready - Press A";
                    ready = false;
                    lobbyMenu.HighlightFirstEnabled();
                }
                else if (readyOption.Enabled && !NetworkHelper.Instance.IsHostInLobby())
                {
                    readyOption.Enabled = false;
                    readyOption.Text = "Waiting for host to return to lobby...";
                    ready = false;
                }
                // During client tests, the player readies up automatically.
                if (readyOption.Enabled && !ready && BlockSlider.Game.RunNetworkTestsAsClient)
                {
                    OnReadySelected(readyOption);
                }
            }
            // Ready labels are refreshed from network state every frame. AI rows have no tag and
            // keep "Ready".
            for (int i = 0; i < connectedPlayers.Count; ++i)
            {
                object tag = connectedPlayers.GetMenuOptionTag(i);
                if (tag != null)
                {
                    byte id = (byte)tag;
                    if (NetworkHelper.Instance.IsReady(id))
                    {
                        readyLabels.SetMenuOptionText(i, "Ready");
                    }
                    else
                    {
                        readyLabels.SetMenuOptionText(i, "Not Ready");
                    }
                }
            }
            // Placeholder rows are cleared and re-added every frame so they stay below real
            // players. i is stepped back because removal shifts the later rows up.
            for (int i = 0; i < connectedPlayers.Count; ++i)
            {
                if (String.Equals(connectedPlayers.GetMenuOption(i).Text, "Empty Slot"))
                {
                    connectedPlayers.RemoveMenuOption(i);
                    readyLabels.RemoveMenuOption(i);
                    --i;
                }
            }
            // Pads the list to four rows. For example, 1 human and 1 AI get 2 "Empty Slot" rows.
            for (int i = aiPlayerCount + connectedPlayerCount; i < 4; ++i)
            {
                MenuOption option = connectedPlayers.AddMenuOption("Empty Slot");
                option.Align = Label.Alignment.Left;
                option.Enabled = false;
                option.Selectable = false;
                MenuOption readyLabel = readyLabels.AddMenuOption("N/A");
                readyLabel.Align = Label.Alignment.Right;
                readyLabel.Enabled = false;
                readyLabel.Selectable = false;
            }
            bool playSound = false;
            if (InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.DPadDown)
                || InputHelper.Instance.WasKeyPressedThisFrame(Keys.Down)
                || InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.LeftThumbstickDown))
            {
                // Pressing down on the last selectable option moves focus to the other menu's
                // first option. Pressing up on the first does the reverse, landing on the last
                // option.
                if (activeMenu.SelectedIndex == activeMenu.LastSelectableIndex())
                {
                    if (activeMenu == lobbyMenu)
                    {
                        lobbyMenu.UnhighlightOption();
                        activeMenu = connectedPlayers;
                        activeMenu.HighlightFirstEnabled();
                    }
                    else if (activeMenu == connectedPlayers)
                    {
                        connectedPlayers.UnhighlightOption();
                        activeMenu = lobbyMenu;
                        activeMenu.HighlightFirstEnabled();
                    }
                    playSound = true;
                }
            }
            if (InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.DPadUp)
                || InputHelper.Instance.WasKeyPressedThisFrame(Keys.Up)
                || InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.LeftThumbstickUp))
            {
                if (activeMenu.SelectedIndex == activeMenu.FirstSelectableIndex())
                {
                    if (activeMenu == lobbyMenu)
                    {
                        lobbyMenu.UnhighlightOption();
                        activeMenu = connectedPlayers;
                        activeMenu.HighlightLastEnabled();
                    }
                    else if (activeMenu == connectedPlayers)
                    {
                        connectedPlayers.UnhighlightOption();
                        activeMenu = lobbyMenu;
                        activeMenu.HighlightLastEnabled();
                    }
                    playSound = true;
                }
            }
            // On a frame where focus jumped menus, the menu's own update is skipped, so the press
            // that moved focus is not also passed to the menu.
            if (playSound)
            {
                FrontEndController.Instance.GetSoundBank.PlayCue("MenuChoose");
            }
            else
            {
                activeMenu.Update(gameTime);
            }
            if (activeMenu == connectedPlayers)
            {
                // Only the host can kick, and never from its own row. AI rows have a null tag and
                // cannot be kicked.
                object tag = activeMenu.GetMenuOptionTag(activeMenu.SelectedIndex);
                if (NetworkHelper.Instance.IsHost() && tag != null && (byte)tag != NetworkHelper.Instance.GetLocalPlayerID())
                {
                    if (InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.X)
                        || InputHelper.Instance.WasKeyPressedThisFrame(Keys.Delete))
                    {
                        NetworkHelper.Instance.KickPlayer((byte)tag);
                    }
                }
            }
            base.Update(gameTime);
        }

        /// <summary>
        /// Draws the lobby
        /// </summary>
        /// <param name="spriteBatch">Sprite batch to draw to</param>
        /// <param name="gameTime">Frame time information</param>
        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            lobbyMenu.Draw(spriteBatch, gameTime);
            // The player list is hidden while waiting for the host, as it is not populated then.
            if (!waitingForHostToReturnToLobby)
            {
                connectHeading.Draw(spriteBatch, gameTime);
                connectedPlayers.Draw(spriteBatch, gameTime);
                readyLabels.Draw(spriteBatch, gameTime);
            }
            
            base.Draw(spriteBatch, gameTime);
        }

        /// <summary>
        /// Transitions into the networked game screen
        /// </summary>
        public void OnStartRemoteGame()
        {
            GameScreen gameScreen = (GameScreen)controller.GetScreen("game");
            gameScreen.RestartInGameMusic();
            controller.ShowScreen("game");
        }

        /// <summary>
        /// Return to networked game screen due to session being removed
        /// </summary>
        public void OnSessionEndedInLobby()
        {
            controller.ShowScreen("networkgame");
        }

        /// <summary>
        /// New host so retrieve all connected players and adjust GUI accordingly
        /// </summary>
        public void OnHostChanged()
        {
            // Clears the rows before PopulateMenus adds new ones, then records the new role so
            // Update stops triggering this again.
            lobbyMenu.RemoveAll();
            connectedPlayers.RemoveAll();
            readyLabels.RemoveAll();
            PopulateMenus();
            openedAsHost = NetworkHelper.Instance.IsHost();
        }

        /// <summary>
        /// View a connected player's gamertag
        /// </summary>
        /// <param name="option">Gamertag option</param>
        public void OnConnectedPlayerSelected(MenuOption option)
        {
            if (option.Tag == null)
            {
                return;
            }
            // The gamercard is shown to whoever pressed the button, for the player with this row's
            // network ID.
            NetworkHelper.Instance.ShowGamerCard(option.ButtonPresser, (byte)option.Tag);
        }

        /// <summary>
        /// Allow host to kick a player at this point
        /// </summary>
        /// <param name="option">Player's menu option</param>
        public void OnPlayerMenuHighlight(MenuOption option)
        {
            // Assumes the tag holds a byte. Only human rows, which are tagged with a network ID,
            // register this highlight handler.
            if (NetworkHelper.Instance.IsHost() && (byte)option.Tag != NetworkHelper.Instance.GetLocalPlayerID())
            {
                 ShowXOption = true;
                 XString = "Kick Player";
            }
            else
            {
                ShowXOption = false;
            }
            SelectString = "Gamercard";
        }

        /// <summary>
        /// Adjust prompts when highlight an option
        /// </summary>
        /// <param name="option"></param>
        public void OnLobbyMenuHighlight(MenuOption option)
        {
            ShowXOption = false;
            SelectString = "Select";
        }
    }
}
