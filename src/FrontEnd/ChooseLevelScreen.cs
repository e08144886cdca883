/*
 * Builds the level-selection menu for a 2, 3 or 4 player game, previews the highlighted level on
 * the live game board, gathers the match settings and hands them to controller.Logic.BeginGame.
 * SetupLevelMenu must run before Draw, Update or any menu callback, because it creates the menu,
 * the option labels and playOption that all the other methods read. When NetworkHelper.Instance is
 * the host, the Play option stays disabled until every gamer is ready, level previews are pushed
 * to the other machines, and lobby join and leave events rebuild the player pairings with a new AI
 * count. Update also drives an automated run through every level when the game's AI-test settings
 * are on.
 */
using System;
using System.Linq;

using static BlockSlider.GameLogic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using BlockSlider.Helpers;

namespace BlockSlider.FrontEnd
{
    internal class ChooseLevelScreen : FrontEndScreen
    {
        // A convenient wrapper class that holds all of the individual pieces
        // of data that we need to know about each level, including a reference
        // to the corresponding MenuOption object.
        public class LevelData
        {
            /// <summary>
            /// The two-argument constructor fills rig and environment with the day rig paths; both
            /// are passed to LoadBoard and NetworkHelper.StartGame together with filename.
            /// </summary>
            public string rig;
            public string environment;
            public string name;
            public string filename;
            /// <summary>
            /// Stays null until SetupLevelMenu adds the level to the menu; the AI-test branch of
            /// Update reads its Index to highlight the level.
            /// </summary>
            public MenuOption menuItem;

            public LevelData(string name, string filename)
            {
                this.name = name;
                this.filename = filename;
                this.rig = "default_rigs/day_rig";
                this.environment = "default_rigs/day_environment";
                this.menuItem = null;
            }

            public LevelData(string name, string filename, string rig, string environment)
            {
                this.name = name;
                this.filename = filename;
                this.rig = rig;
                this.environment = environment;
                this.menuItem = null;
            }
        }

        // A list of all available levels. Note that they do not all currently
        // use different rigs/environments, but there are only a few available
        // at the moment since only the Default Rig and Default Environment
        // currently exist to be used. =)
        public static LevelData[] twoPlayerLevels = 
        {
            new LevelData( "New Crates on the Block", "2p1" ),
            new LevelData( "He's the Cratest Dancer!", "2p4" ),
            new LevelData( "Blocktogenarian", "2p21" ),
            new LevelData( "Crates and Ladders", "2p2" ),
            new LevelData( "Crate White Shark", "2p3" ),
            new LevelData( "Charlie and the Chocrate Factory", "2p5" ),
            new LevelData( "School of Hard Blocks", "2p6" ),
            new LevelData( "Cratos", "2p7" ),
            new LevelData( "Aww, so Cube!", "2p8" ),
            new LevelData( "Call of Cratethulhu", "2p9" ),
            new LevelData( "Robin of Blocksley", "2p10" ),
            new LevelData( "Can't Crate, Won't Crate", "2p11" ),
            new LevelData( "Block Party", "2p12" ),
            new LevelData( "A Crate Worse than Death", "2p13" ),
            new LevelData( "Block, Stock and Two Smoking Crates", "2p14" ),
            new LevelData( "Crate Suzette", "2p15" ),
            new LevelData( "Blocktopus", "2p16" ),
            new LevelData( "Sir Francis Crate", "2p17" ),
            new LevelData( "Pregnancy Cratings", "2p18" ),
            new LevelData( "Good Things Come to Those Who Crate", "2p19" ),
            new LevelData( "Mate's Crates", "2p20" ),
            new LevelData( "Knickerblockerglory", "2p22" ),
            new LevelData( "Companion Crate", "2p23" ),
            new LevelData( "Crate Minds think Alike", "2p24" )

        };

        /// <summary>
        /// The menu lists levels in array order, not by the number in the filename, and the AI-test
        /// run in Update walks this same order.
        /// </summary>
        public static LevelData[] threePlayerLevels = 
        {
            new LevelData( "Smooth Opecrater", "3p19" ),
            new LevelData( "Crime Scene Investicraters", "3p20" ),
            new LevelData( "Concencrate", "3p12" ),
            new LevelData( "The Pearly Crates", "3p1" ),
            new LevelData( "Crates and Ladders", "3p2" ),
            new LevelData( "Thinking Inside the Blocks", "3p3" ),
            new LevelData( "I've Crated a Monster!", "3p4" ),
            new LevelData( "The Crate Gatsby", "3p5" ),
            new LevelData( "Kiss Me, Crate", "3p6" ),
            new LevelData( "Scotch on the Blocks", "3p7" ),
            new LevelData( "Can't Crate My Eyes Off You", "3p8" ),
            new LevelData( "A Crate Worse than Death", "3p9" ),
            new LevelData( "A-maze-ing Crates", "3p10" ),
            new LevelData( "Socrates", "3p11" ),
            new LevelData( "Crate Balls of Fire!", "3p13" ),
            new LevelData( "Blocktogenarian", "3p14" ),
            new LevelData( "Fall From Crates", "3p15" ),
            new LevelData( "Block and Awe", "3p16" ),
            new LevelData( "Between a Block and a Hard Crate", "3p17" ),
            new LevelData( "Intoxicrated", "3p18" )
        };

        public static LevelData[] fourPlayerLevels = 
        {
          new LevelData( "Crateing on Thin Ice", "4p25" ),
            new LevelData( "Crate Scott!", "4p4" ),
            new LevelData( "Worst Crates Scenario", "4p23" ),
            new LevelData( "Crates on a Plane", "4p1" ),
            new LevelData( "The Crate Blockworld In The Sky", "4p2" ),
            new LevelData( "How Cube you do this to Me?", "4p3" ),
            new LevelData( "One of Life's Crate Mysteries", "4p5" ),
            new LevelData( "Alexander the Crate", "4p6" ),
            new LevelData( "Caught in the Blockhairs", "4p7" ),
            new LevelData( "The Crate Escape", "4p8" ),
            new LevelData( "The Watercrate Scandal", "4p9" ),
            new LevelData( "Under Block and Key", "4p10" ),
            new LevelData( "A Crate Worse than Death", "4p11" ),
            new LevelData( "Chickenblocks", "4p12" ),
            new LevelData( "With Crate Power Comes Crate Responsibility", "4p13" ),
            new LevelData( "Lost the Block", "4p14" ),
            new LevelData( "For the Crater Good", "4p15" ),
            new LevelData( "Blocktagon", "4p16" ),
            new LevelData( "Crate Invaders", "4p17" ),
            new LevelData( "Such Crates, Such Beauty...", "4p18" ),
            new LevelData( "Around the World in Cratey Days", "4p19" ),
            new LevelData( "Block Block! Who's There?", "4p20" ),
            new LevelData( "Chip Off the Old Block", "4p21" ),
            new LevelData( "Crate Balls of Fire", "4p22" ),
            new LevelData( "The Crate Outdoors", "4p24" ),
        };

        // Control widgets/variables
        private Menu levels;
        /// <summary>
        /// Kept for the life of the screen: OnCancelSelected writes the current selections back
        /// into it, so the next SetupLevelMenu highlights the same settings again.
        /// </summary>
        private GameLogic.GameSetup gameSetup = new GameLogic.GameSetup();
        private OptionLabel cratesToWinOption;
        private OptionLabel cratesOption;
        private OptionLabel turnTimerOption;
        private OptionLabel levelOption;
        private OptionLabel aiAggressionOption;
        private MenuOption playOption;
        /// <summary>
        /// Starts empty, so Length is 0 until SetupLevelMenu picks one of the static tables.
        /// </summary>
        private LevelData[] levelList = new LevelData[0];

        /// <summary>
        /// One entry per player, so its length picks the level table; kept so ChoseLevel can pass
        /// it to BeginGame.
        /// </summary>
        private GameLogic.PlayerControllerPairing[] pairings;

        public ChooseLevelScreen()
        {
            // These defaults also pick the first highlighted options: aggression index 2 is
            // "Regular", and 7 crates maps to option index 6 because the crate options start at 1.
            gameSetup.aiAggressionLevel = 2;
            gameSetup.cratesToGetHome = 5;
            gameSetup.totalNumberOfCrates = 7;
            gameSetup.roundTimeLimit = 45;
        }

        public void SetupLevelMenu(GameLogic.PlayerControllerPairing[] pairings)
        {
            this.pairings = pairings;

            // The menu is rebuilt from scratch on every call, so earlier callbacks and highlights
            // are dropped.
            levels = new Menu(new Vector2(controller.CentreOfScreen.X, 30), Color.White, Color.Red);
            levels.AddMenuHeading("Choose a Level");
            
            var numberOfPlayers = pairings.Length;

            // There is no default case, so a player count outside 2 to 4 leaves levelList at its
            // previous value.
            switch (numberOfPlayers)
            {
                case 2:
                    levelList = twoPlayerLevels;
                    break;

                case 3:
                    levelList = threePlayerLevels;
                    break;

                case 4:
                    levelList = fourPlayerLevels;
                    break;
            }

            //Fill out the items on the Levels Menu with our custom, dynamic
            //list of available levels.
            levelOption = levels.AddOptionLabel(null, null);
            for (int i = 0; i < levelList.Length; i++)
            {
                MenuOption item = levelOption.AddOption( levelList[i].name
                    , new OnHighlighted( OnHighlighted ) );
                levelList[i].menuItem = item;
                // The LevelData goes into Tag so that OnHighlighted, ChoseLevel and
                // SendLevelPreview can cast it back from the selected option.
                item.Tag = levelList[i];

                // In trial mode only indices 0 and 1 stay enabled.
                if (Guide.IsTrialMode && i > 1)
                {
                    item.Enabled = false;
                }
            }

            levels.AddMenuOption("Random", RandomLevel);
            levels.AddMenuHeading("Game Settings");
            turnTimerOption = levels.AddOptionLabel("Turn Time: ", null);
            // The tags are boxed doubles because ChoseLevel unboxes them with (double), and
            // unboxing only works back to the exact boxed type.
            turnTimerOption.AddOption("15", null).Tag = 15.0d;
            turnTimerOption.AddOption("30", null).Tag = 30.0d;
            turnTimerOption.AddOption("45", null).Tag = 45.0d;
            turnTimerOption.AddOption("60", null).Tag = 60.0d;
            turnTimerOption.AddOption("90", null).Tag = 90.0d;

            cratesOption = levels.AddOptionLabel("Crates: ", null);
            // Adds options "1" through "7" with int tags; choosing one calls CrateOptionsChanged
            // to rebuild the delivery-quota choices.
            for( int i=1; i<8; ++i )
            {
                cratesOption.AddOption(String.Format("{0}", i), CrateOptionsChanged).Tag = i;
            }
            
            // Created with no options; only CrateOptionsChanged adds them, limited to the chosen
            // crate count.
            cratesToWinOption = levels.AddOptionLabel("Delivery Quota: ", null);

            var aiOptionList = new string[] { "Buddha", "Affable", "Regular", "Irritating", "Malicious" };

            // These options carry no tags, which is why ChoseLevel and OnCancelSelected read the
            // aggression level from Index.
            aiAggressionOption = levels.AddOptionLabel("AI Aggression: ", aiOptionList);

            aiAggressionOption.HighLightOption(gameSetup.aiAggressionLevel);
            // The turn timer is matched by its text, e.g. 45 becomes "45", and the crate labels by
            // index, which is the value minus one.
            turnTimerOption.HighLightOption(gameSetup.roundTimeLimit.ToString());
            cratesOption.HighLightOption(gameSetup.totalNumberOfCrates - 1);
            cratesToWinOption.HighLightOption(gameSetup.cratesToGetHome - 1);

            // The host starts with Play disabled; Update enables it once AllGamersReady reports
            // true.
            if (NetworkHelper.Instance != null && NetworkHelper.Instance.IsHost())
            {
                playOption = levels.AddMenuOption("Not all players are ready to play...", ChoseLevel);
                playOption.Enabled = false;
            }
            else
            {
                playOption = levels.AddMenuOption("Play!", ChoseLevel);
            }

            // Make the first enabled item the default selection
            levels.HighlightFirstEnabled();

            // Position the Menu widget to fit onto the screen properly
            // regardless of how many items it has.
            levels.Position = new Vector2(controller.CentreOfScreen.X,
                controller.CentreOfScreen.Y - levels.Size.Y / 2.0f - 40);
        }

        /// <summary>
        /// Draws the menu before the base screen content, so the base draws on top.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            levels.Draw(spriteBatch, gameTime);

            base.Draw(spriteBatch, gameTime);
        }

        /// <summary>
        /// Rebuilds the delivery-quota choices as 1 to the new crate count and keeps the earlier
        /// quota when it still fits. For example, a quota of 5 with crates changed to 3 highlights
        /// index 2, i.e. "3". With nothing selected yet, the previous value stays int.MaxValue, so
        /// the largest quota is highlighted.
        /// </summary>
        public void CrateOptionsChanged(MenuOption option)
        {
            int prevCratesToGetHome = int.MaxValue;

            if (cratesToWinOption.Selected != null)
            {
                prevCratesToGetHome = (int)cratesToWinOption.Selected.Tag;
            }

            // The crate option tags are the ints 1 to 7, so this is also the number of quota
            // options to create.
            int maxCratesToGetHome = (int)option.Tag;

            cratesToWinOption.Clear();

            for (int i = 1; i <= maxCratesToGetHome; i++)
            {
                cratesToWinOption.AddOption(String.Format("{0}", i), null).Tag = i;
            }

            if (prevCratesToGetHome <= maxCratesToGetHome)
            {
                cratesToWinOption.HighLightOption(prevCratesToGetHome - 1);
            }
            else
            {
                cratesToWinOption.HighLightOption(maxCratesToGetHome - 1);
            }

            cratesToWinOption.IsHighlighted = false;
        }

        /// <summary>
        /// Runs whenever a level entry is highlighted, and RandomLevel also calls it directly. It
        /// builds and loads a fresh GameBoard from the level's file, rig and environment and shows
        /// it through PreviewBoard. It returns early when that file is already on the board, which
        /// avoids a reload.
        /// </summary>
        public void OnHighlighted( MenuOption option )
        {
            // Preview the level under the cursor
            var lvlData = ((LevelData)option.Tag);
            string fileName = lvlData.filename;

            //Just return if the current level is also the level under the cursor
            if (controller.Logic.Board.LevelName == fileName) { return; }

            var gameBoard = new GameBoard();
            gameBoard.LoadBoard(lvlData.filename, lvlData.rig, lvlData.environment, controller.Content);
            controller.Logic.PreviewBoard(gameBoard);

            if (NetworkHelper.Instance != null && NetworkHelper.Instance.IsHost())
            {
                SendLevelPreview();
            }

            // Trial gating here uses option.Index > 2 and changes the Play text so the player sees
            // why it is disabled.
            if (Guide.IsTrialMode && option.Index > 2)
            {
                playOption.Enabled = false;
                playOption.Text = "Buy the Game to Play this Level!";
            }
            else
            {
                playOption.Enabled = true;
                playOption.Text = "Play!";
            }
        }

        /// <summary>
        /// For the host, the Play option's text and state are set again every frame from
        /// AllGamersReady. While the host is not in the lobby, the method returns before the menu
        /// and base updates run, so input is ignored.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            if (NetworkHelper.Instance != null && NetworkHelper.Instance.IsHost())
            {
                if (NetworkHelper.Instance.AllGamersReady())
                {
                    this.playOption.Text = "Play!";
                    this.playOption.Enabled = true;
                }
                else
                {
                    this.playOption.Text = "Not all players are ready to play...";
                    this.playOption.Enabled = false;
                }

                if (!NetworkHelper.Instance.IsHostInLobby())
                {
                    // not ready to go yet!
                    return;
                }
            }

            // AI-test run: the counter for the current player count sits at index AiTestPlayers -
            // 2, so 2 players use slot 0. It rises once per started level. With 24 two-player
            // levels, counts 1 to 24 highlight levelList[0] to levelList[23] and start them, and
            // count 25 moves on to 3 players and leaves through OnCancelSelected.
            if (this.playOption.Enabled)
            {
                if (BlockSlider.Game.RunAITests && BlockSlider.Game.AiTestPlayers <= 4)
                {
                    BlockSlider.Game.aiTestLevelsPlayed[BlockSlider.Game.AiTestPlayers - 2]++;

                    if (BlockSlider.Game.aiTestLevelsPlayed[BlockSlider.Game.AiTestPlayers - 2] > levelList.Length)
                    {
                        BlockSlider.Game.AiTestPlayers++;
                        this.OnCancelSelected(cancelOption);
                    }
                    else
                    {
                        levelOption.HighLightOption(levelList[BlockSlider.Game.aiTestLevelsPlayed[BlockSlider.Game.AiTestPlayers - 2] - 1].menuItem.Index);
                        ChoseLevel(null);
                    }
                }
            }

            

            // The Y button starts the selected level without moving the cursor to Play.
            if (this.playOption.Enabled && InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.Y))
            {
                ChoseLevel(null);
            }

            levels.Update(gameTime);
            base.Update(gameTime);
        }

        /// <summary>
        /// Hosts do nothing until all gamers are ready. The selected level and settings are copied
        /// into gameSetup before BeginGame, so the game runs with what the menu shows. The option
        /// argument is unused, which lets Update call this with null.
        /// </summary>
        public void ChoseLevel(MenuOption option)
        {
            if (NetworkHelper.Instance != null && NetworkHelper.Instance.IsHost())
            {
                if (!NetworkHelper.Instance.AllGamersReady())
                {
                    return;
                }
            }

            var lvlData = ((LevelData)levelOption.Selected.Tag);
            string fileName = lvlData.filename;

            gameSetup.totalNumberOfCrates = (int)cratesOption.Selected.Tag;
            gameSetup.cratesToGetHome = (int)cratesToWinOption.Selected.Tag;
            gameSetup.roundTimeLimit = (double)turnTimerOption.Selected.Tag;
            // Index of the highlighted aggression name, from 0 for "Buddha" to 4 for "Malicious".
            gameSetup.aiAggressionLevel = aiAggressionOption.Selected.Index;

            GameScreen game = (GameScreen)controller.GetScreen("game");
            game.RestartInGameMusic();
            controller.ShowScreen("game");

            controller.Logic.BeginGame(pairings, gameSetup);

            if (NetworkHelper.Instance != null && NetworkHelper.Instance.IsHost())
            {
                // The host's callbacks move from the lobby handlers to the game logic, so joins
                // and leaves during play reach PlayerLeftGame and PlayerJoinedGame.
                NetworkHelper.Instance.SetPlayerLeftGameCallback(controller.Logic.PlayerLeftGame);
                NetworkHelper.Instance.SetPlayerJoinedGameCallback(controller.Logic.PlayerJoinedGame);
                NetworkHelper.Instance.SetOnGameEnded(null);

                NetworkHelper.Instance.StartGame(fileName, lvlData.rig, lvlData.environment, gameSetup);

                // Only the first pairing that matches the local network ID is marked ready to
                // play.
                for (int i = 0; i < pairings.Length; ++i)
                {
                    if (pairings[i].netPlayerID == NetworkHelper.Instance.GetLocalPlayerID())
                    {
                        NetworkOutput.Instance.IsReadyToPlay(pairings[i].playerIndex);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// RandomOption changes the selection without going through the highlight callback here, so
        /// OnHighlighted is called by hand to refresh the preview.
        /// </summary>
        public void RandomLevel(MenuOption option)
        {
            this.levelOption.RandomOption();
            OnHighlighted(this.levelOption.Selected);
        }

        /// <summary>
        /// Saves the current selections into gameSetup so they come back when the screen is shown
        /// again.
        /// </summary>
        public override void OnCancelSelected(MenuOption option)
        {
            gameSetup.totalNumberOfCrates = (int)cratesOption.Selected.Tag;
            gameSetup.cratesToGetHome = (int)cratesToWinOption.Selected.Tag;
            gameSetup.roundTimeLimit = (double)turnTimerOption.Selected.Tag;
            gameSetup.aiAggressionLevel = aiAggressionOption.Selected.Index;

            // The host returns to the lobby with its AI count taken from the current pairings and
            // sets the lobby's join and leave handlers again; other players return to the
            // player-choice screen.
            if (NetworkHelper.Instance != null && NetworkHelper.Instance.IsHost())
            {
                LobbyScreen lobby = (LobbyScreen)controller.GetScreen("lobby");

                if (this.pairings != null)
                {
                    int aiCount = 0;

                    for (int i = 0; i < this.pairings.Length; ++i)
                    {
                        if (this.pairings[i].aiPlayer)
                        {
                            aiCount++;
                        }
                    }

                    lobby.AiPlayerCount = aiCount;
                }

                NetworkHelper.Instance.SetOnPlayerJoinedLobby = lobby.PlayerJoinedLobby;
                NetworkHelper.Instance.SetOnPlayerLeftLobby = lobby.PlayerLeftLobby;

                controller.ShowScreen("lobby");
            }
            else
            {
                controller.ShowScreen("chooseplayers");
            }
        }

        /// <summary>
        /// A human joining takes one AI slot: with two AI pairings, the list is rebuilt with one
        /// AI. The new pairings and count are sent out, and then the current level preview, so the
        /// new player sees the selected level.
        /// </summary>
        public void OnPlayerJoinedLobby(string playerName, byte networkID)
        {
            //When person joins the game, make a player
            int aiCount = 0;

            for (int i = 0; i < this.pairings.Length; ++i)
            {
                if (this.pairings[i].aiPlayer)
                {
                    aiCount++;
                }
            }

            // Requires pairings to hold at least one AI; it is not checked here.
            aiCount--;
            this.pairings = NetworkHelper.Instance.InitPlayerControllerPairings(aiCount);
            NetworkOutput.Instance.SetAIPlayerCountInLobby(aiCount);
            NetworkOutput.Instance.SendPlayerControllerPairings(this.pairings);
            SendLevelPreview();
        }

        /// <summary>
        /// A human leaving is replaced by one more AI: with one AI pairing, the list is rebuilt
        /// with two. Unlike a join, no level preview is sent.
        /// </summary>
        public void OnPlayerLeftLobby(string playerName, byte networkID)
        {
            //When a person leaves, need to add an Ai player.
            int aiCount = 0;

            for (int i = 0; i < this.pairings.Length; ++i)
            {
                if (this.pairings[i].aiPlayer)
                {
                    aiCount++;
                }
            }

            aiCount++;
            this.pairings = NetworkHelper.Instance.InitPlayerControllerPairings(aiCount);
            NetworkOutput.Instance.SetAIPlayerCountInLobby(aiCount);
            NetworkOutput.Instance.SendPlayerControllerPairings(this.pairings);
        }

        /// <summary>
        /// Sends the currently selected level's file, name, rig and environment, so levelOption
        /// must already have a selection.
        /// </summary>
        private void SendLevelPreview()
        {
            var lvlData = ((LevelData)levelOption.Selected.Tag);

            NetworkOutput.Instance.SendPreviewLevel(lvlData.filename, lvlData.name,
                lvlData.rig, lvlData.environment);
        }
    }
}
