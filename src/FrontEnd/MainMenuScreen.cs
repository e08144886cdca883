/*
 * Runs the timed intro for the title screen and then hosts the main menu and the quit
 * confirmation. On the first frame the screen is open, Update records a start time and, from the
 * seconds since then, drives the fades of a white overlay, a developer logo and a game logo, and
 * then a flashing prompt. A Start or Enter press records the controlling player. The logo then
 * slides up once StartMovingLogo has also been called, and the main or quit menu is shown and
 * updated according to quitPressed. The menu handlers start games or switch screens through the
 * controller. The static flags and the slide start time are shared by every instance, so the
 * first-open timing and the forced collection happen once per process.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using BlockSlider.Helpers;
using BlockSlider.HUD;

namespace BlockSlider.FrontEnd
{
    /// <summary>
    /// A class representing the main menu.
    /// Presents the game logo, the developer logo
    /// and the intial menu.
    /// </summary>
    class MainMenuScreen : FrontEndScreen
    {
        // Some Labels and a menu to render and interact with
        private Label devLogo;
        private Label gameLogo;
        private Label whiteOut;
        /// <summary>
        /// These static textures are shared by all instances and are set by LoadContent, which must
        /// run before Initialise because the labels are sized from them.
        /// </summary>
        static private Texture2D devLogoTex;
        static private Texture2D gameLogoTex;
        static private Texture2D whiteTex;
        private Label pressStart;
        private Menu menu;
        private Menu quitMenu;

        private Vector2 gameLogoStartPos;
        private Vector2 gameLogoEndPos;
        /// <summary>
        /// Zero means the slide has not started; the first Update after StartMovingLogo writes the
        /// current game time here.
        /// </summary>
        static double gameLogoMoveStart = 0;
        private double nextFlashTime;
        /// <summary>
        /// Because these are static, only the first instance updated while open records openTime,
        /// and the forced collection runs once overall.
        /// </summary>
        private static bool firstOpen = true;
        private static bool doneCleanUp = false;
        private double openTime;
        private static bool startMovingLogo = false;
        /// <summary>
        /// Intro timeline in seconds from openTime: the dev logo fades in from 1 to 2, holds, and
        /// fades out from 5 to 6. The game logo fades in from 7 to 8 while the white overlay fades
        /// out from 8 to 10, and the prompt starts flashing after 10.
        /// </summary>
        private double devLogoFadeInStart = 1.0;
        private double devLogoFadeInStop = 2.0;
        private double devLogoFadeOutStart = 5.0;
        private double devLogoFadeOutStop = 6.0;

        private double gameLogoFadeInStart = 7.0;
        private double gameLogoFadeInStop = 8.0;
        private double whiteFadeOutStart = 8.0;
        private double whiteFadeOutStop = 10.0;
        /// <summary>
        /// Seconds the logo takes to slide from the screen centre to its top position.
        /// </summary>
        private double gameLogoMoveDuration = 0.5;

        private bool startPressed;
        private bool quitPressed;

        /// <summary>
        /// Set after Quick Match's first sign-in prompt, so a later attempt proceeds without a
        /// profile instead of prompting again.
        /// </summary>
        private bool shownSignIn;

        /// <summary>
        /// Kept so Update can disable network play in trial mode and remove the unlock entry in the
        /// full version.
        /// </summary>
        private MenuOption unlockOption;
        private MenuOption networkPlayOption;

        public MainMenuScreen()
            : base()
        {
            
        }

        public override void Initialise(string name, FrontEndController controller)
        {
            base.Initialise(name, controller);

            startPressed = false;
            quitPressed = false;

            // White out on startup.
            whiteOut = new Label(null, whiteTex, new Vector2( 0, 0 ));
            // Stretches the texture over the whole screen; for example, a 64x64 texture on a
            // 1280x720 screen gets a scale of (20, 11.25).
            whiteOut.Scale = controller.ScreenSize / whiteOut.Size;

            // Logo positions etc
            devLogo = new Label(null, devLogoTex, controller.CentreOfScreen);
            devLogo.Align = Label.Alignment.Centered;
            // Align Centered sets only a horizontal origin, so it is replaced with the full
            // half-size to centre the logo on both axes at CentreOfScreen. This line must come
            // after the Align assignment, which would otherwise overwrite it.
            devLogo.Origin = devLogo.Size / 2;
            
            // Dev logo should be scaled if we're running in tiny mode
            if (devLogo.Size.X > controller.ScreenSize.X)
            {
                // This fit-to-width scale is replaced by a fixed 0.6 below whenever the screen
                // height equals the tiny-mode height.
                devLogo.Scale = new Vector2( controller.ScreenSize.X / devLogo.Size.X);
            }
            if (controller.ScreenSize.Y == FrontEndController.TINY_MODE_SCREEN_SIZE.Y)
            {
                devLogo.Scale = new Vector2(0.6f);
            }

            devLogo.Visible = false;
            devLogo.Alpha = 0;

            gameLogo = new Label(null, gameLogoTex, controller.CentreOfScreen);
            gameLogo.Align = Label.Alignment.Centered;
            gameLogo.Origin = gameLogo.Size / 2;
            if (gameLogo.Size.X > controller.ScreenSize.X)
            {
                gameLogo.Scale = new Vector2(controller.ScreenSize.X / gameLogo.Size.X);
            }
            if (controller.ScreenSize.Y == FrontEndController.TINY_MODE_SCREEN_SIZE.Y)
            {
                gameLogo.Scale = new Vector2(0.6f);
            }

            gameLogoStartPos = controller.CentreOfScreen;
            // With the centred origin, a Y of 20 plus half the scaled height puts the logo's top
            // edge 20 pixels below the top of the screen; a 200-pixel-high logo at scale 1 ends at
            // Y 120.
            gameLogoEndPos = new Vector2(controller.CentreOfScreen.X, 20 + (gameLogo.Size.Y * gameLogo.Scale.Y) / 2);
            gameLogo.Position = gameLogoStartPos;

            gameLogo.Visible = false;
            gameLogo.Alpha = 0;

            // Press start ready to flash up after logo fades in
            pressStart = new Label("Press Start...", null, new Vector2( controller.ScreenSize.X / 2, controller.ScreenSize.Y - 100));          
            pressStart.Align = Label.Alignment.Centered;
            pressStart.Visible = false;
            // Zero makes the first check after the intro turn the prompt on straight away.
            nextFlashTime = 0.0;

            // Get our primary menu ready with all its entries; we'll need to hook this up to events
            // for each and every one as we go along
            menu = new Menu(new Vector2(controller.CentreOfScreen.X, (gameLogo.Size.Y * gameLogo.Scale.Y + 60)), Color.White, Color.Red);
            menu.AddMenuOption("Quick Match", new OnSelected(QuickPlaySelected));
            menu.AddMenuOption("Local Game", new OnSelected(PlaySelected));
            networkPlayOption = menu.AddMenuOption("Network Game", new OnSelected(NetworkGameSelected));
            unlockOption = menu.AddMenuOption("Unlock Full Version", new OnSelected(Unlock));
            menu.AddMenuOption("Help & Options", new OnSelected(HelpSelected));
            menu.AddMenuOption("Quit", new OnSelected(QuitSelected));
            menu.HighlightFirstEnabled();
            // Stays hidden until the logo slide finishes, when Update shows it.
            menu.Hide();

            // confirm quit to dashboard
            quitMenu = new Menu(new Vector2(controller.CentreOfScreen.X, (gameLogo.Size.Y * gameLogo.Scale.Y + 60)), Color.White, Color.Red);
            quitMenu.AddMenuHeading("Quit to Dashboard?");
            quitMenu.AddMenuOption("Yes", new OnSelected(QuitConfirmSelected));
            quitMenu.AddMenuOption("No", new OnSelected(QuitCancelSelected));
            quitMenu.Hide();
        }

        static public void LoadContent(ContentManager content)
        {
             //Load the textures we need for this screen
            devLogoTex = content.Load< Texture2D >("MaterialSrc/haiku_logo");
            gameLogoTex = content.Load< Texture2D >("MaterialSrc/ce_logo");
            whiteTex = content.Load< Texture2D >("MaterialSrc/white");
        }

        public override void Open()
        {
            base.Open();
            // Reapplies the stored highlight each time the screen is opened again.
            menu.HighlightCurrent();
        }

        public void SkipStart()
        {
            // Used for automated testing - this simulates
            // pressing start and displays the menu
            startPressed = true;
            // Draw now shows the menu, but Update only drives it once StartMovingLogo has been
            // called and the slide has finished.
            menu.Show();
        }

        public override void Draw(SpriteBatch spriteBatch, GameTime gameTime)
        {
            // The draw order sets the layering: overlay, dev logo, game logo, then either the
            // prompt or one menu. Hidden labels return early from their own Draw.
            whiteOut.Draw(spriteBatch,gameTime);
            devLogo.Draw(spriteBatch, gameTime);
            gameLogo.Draw(spriteBatch, gameTime);
            
            if( startPressed == false )
            {
                pressStart.Draw(spriteBatch, gameTime);
            }
            else
            {
                if (quitPressed)
                {
                    quitMenu.Draw(spriteBatch, gameTime);
                    // The base screen draws only while the quit confirmation is showing.
                    base.Draw(spriteBatch, gameTime);
                }
                else
                {
                    menu.Draw(spriteBatch, gameTime);
                }
            }
        }

        public override void Update(GameTime gameTime)
        {
            // Checked every frame, so a change to the full version takes effect while the menu is
            // running. The unlock entry is removed once, and the null check stops it being removed
            // again.
            if (Guide.IsTrialMode)
            {
                networkPlayOption.Enabled = false;
            }
            else
            {
                // Guide not in trial mode, full version, disable option to unlock
                networkPlayOption.Enabled = true;
                if (unlockOption != null)
                {
                    menu.RemoveMenuOption(unlockOption.Index);
                    unlockOption = null;
                    // Removing an entry shifts the remaining entries, so the layout and the
                    // highlight are rebuilt.
                    menu.Relayout();
                    menu.HighlightFirstEnabled();
                }
            }

            // Until this first open frame, openTime is zero, so elapTime equals the total game
            // time.
            if (IsOpen == true && firstOpen == true)
            {
                firstOpen = false;
                openTime = gameTime.TotalGameTime.TotalSeconds;
            }

            double elapTime = gameTime.TotalGameTime.TotalSeconds - openTime;
            // First we control the dev logo appearing
            if(elapTime < devLogoFadeOutStop)
            {
                if( elapTime < devLogoFadeOutStart )
                {
                    if( elapTime < devLogoFadeInStop )
                    {
                        if( elapTime < devLogoFadeInStart )
                        {
                            devLogo.Visible = false;
                            devLogo.Alpha = 0;
                        }
                        else
                        {
                            devLogo.Visible = true;
                            // A linear ramp over the one-second window; at 1.5 seconds this is 255
                            // × 0.5 = 127.5, which the byte cast truncates to 127.
                            devLogo.Alpha = (byte) (255.0 / (devLogoFadeInStop - devLogoFadeInStart) * (elapTime - devLogoFadeInStart) );
                        }
                    }
                    else
                    {
                        devLogo.Alpha = 255;
                        // Because doneCleanUp is static, the forced collection runs only once,
                        // during the hold while the dev logo is fully shown.
                        if(doneCleanUp == false)
                        {
                           GC.Collect();
                           doneCleanUp = true;
                        }
                    }
                }
                else
                {
                    // Mirrors the fade-in: at 5.5 seconds, 255 − 127.5 gives 127.
                    devLogo.Alpha = (byte) (255.0 - 255.0 / (devLogoFadeOutStop - devLogoFadeOutStart) * (elapTime - devLogoFadeOutStart));
                }
            }
            else
            {
                devLogo.Visible = false;
                devLogo.Alpha = 0;
            }

            // The game logo is hidden before 7, fades in from 7 to 8, and then stays visible and
            // opaque.
            if(elapTime < gameLogoFadeInStop)
            {
                if(elapTime < gameLogoFadeInStart)
                {
                    gameLogo.Visible = false;
                    gameLogo.Alpha = 0;
                }
                else
                {
                    gameLogo.Visible = true;
                    gameLogo.Alpha = (byte) (255.0 / (gameLogoFadeInStop - gameLogoFadeInStart) * ( elapTime - gameLogoFadeInStart)) ;
                }
            }
            else
            {
                gameLogo.Visible = true;
                gameLogo.Alpha = 255;
            }

            // The overlay stays opaque up to 8 and then fades over two seconds; at 9 seconds, 255
            // − 127.5 × 1 gives 127. After 10 it is hidden and the interactive phase begins.
            if(elapTime < whiteFadeOutStop)
            {
                whiteOut.Alpha = 255;
                if( elapTime > whiteFadeOutStart)
                {
                    whiteOut.Alpha = (byte) (255 - 255 / ( whiteFadeOutStop - whiteFadeOutStart ) * (elapTime - whiteFadeOutStart)) ;
                }
            }
            else
            {
                whiteOut.Alpha = 0;
                whiteOut.Visible = false;
                // Get down to business, flash press start...
                if( gameTime.TotalGameTime.TotalSeconds > nextFlashTime )
                {
                    // Alternates one second visible with half a second hidden.
                    pressStart.Visible = !pressStart.Visible;
                    if(pressStart.Visible == true)
                    {
                        nextFlashTime = gameTime.TotalGameTime.TotalSeconds + 1.0;
                    }
                    else
                    {
                        nextFlashTime = gameTime.TotalGameTime.TotalSeconds + 0.5;
                    }
                }


                // The slide clock starts on the first frame after StartMovingLogo, and only once,
                // because the zero check fails afterwards.
                if(startMovingLogo == true && gameLogoMoveStart == 0.0)
                {
                    gameLogoMoveStart = gameTime.TotalGameTime.TotalSeconds;
                }

                // The slide needs both the Start press and StartMovingLogo, and the menus receive
                // updates only after it completes.
                if(startPressed == true && startMovingLogo == true)
                {
                    // Handle the interaction with the press start logo and the rest of the menus
                    // move the logo up the screen nicly, then present the rest of the menu
                    if( gameTime.TotalGameTime.TotalSeconds < gameLogoMoveStart + gameLogoMoveDuration)
                    {
                        // Move the logo up the screen quick sharpish
                        Vector2 gameLogoDeltaPos = gameLogoStartPos - gameLogoEndPos;
                        double gameLogoDeltaTime = gameTime.TotalGameTime.TotalSeconds - gameLogoMoveStart;
                        // Linear interpolation from start to end: a centre Y of 360 and an end Y
                        // of 120 give a delta of 240, so at 0.25 of 0.5 seconds the logo sits at Y
                        // 240.
                        gameLogo.Position = gameLogoStartPos - (gameLogoDeltaPos * (float) (gameLogoDeltaTime / gameLogoMoveDuration));
                    }
                    else
                    {
                        gameLogo.Position = gameLogoEndPos;
                        // Only one menu receives input per frame, and the main menu is re-shown
                        // every frame it is active.
                        if( quitPressed == true)
                        {
                            quitMenu.Update(gameTime);
                            base.Update(gameTime);
                        }
                        else
                        {
                            menu.Show();
                            menu.Update(gameTime);
                        }
                    }
                }


                // Possibly start the game?
                PlayerIndex index = PlayerIndex.One;
                // Start on any pad or Enter on the keyboard is accepted only while startPressed is
                // false. The gamepad check runs first, so index holds whatever that check
                // reported.
                if(startPressed == false && ( InputHelper.Instance.WasAnyGamePadButtonPressedThisFrame(Buttons.Start, out index) == true
                    || InputHelper.Instance.WasKeyPressedThisFrame(Keys.Enter) == true ) )
                {
                    FrontEndController.Instance.GetSoundBank.PlayCue("MenuSelect");
                    startPressed = true;
                    // Select the controlling player based on the controller that pressed start
                    BlockSlider.Game.SaveDevice.ControllingPlayer = index;
                    BlockSlider.Game.ActiveController = index;
                    BlockSlider.Game.SaveDevice.PromptForDevice();
                }
            }

            // In test runs this skips the menu on each update. The handlers are passed null, which
            // is fine because neither reads the option. Network tests wait until a player is
            // signed in.
            if(BlockSlider.Game.RunAITests == true)
            {
                if (BlockSlider.Game.RunNetworkTestsAsHost || BlockSlider.Game.RunNetworkTestsAsClient)
                {
                    if (NetworkHelper.Instance.IsSignedIn() == true)
                    {
                        BlockSlider.TraceInformation("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
                        BlockSlider.TraceInformation("Started Network Tests at: {0} seconds", gameTime.TotalGameTime.TotalSeconds);
                        BlockSlider.TraceInformation("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
                        NetworkGameSelected(null);
                    }
                }
                else
                {
                    BlockSlider.TraceInformation("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
                    BlockSlider.TraceInformation("Started AI Tests at: {0} seconds", gameTime.TotalGameTime.TotalSeconds);
                    BlockSlider.TraceInformation("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");

                    // start the AI Game
                    PlaySelected(null);
                }
            }
        }

        /// <summary>
        /// Looks for a signed-in gamer who is online (IsSignedInToLive) and whose PlayerIndex
        /// matches the controller that chose the option. If one is found, the marketplace opens for
        /// that controller; otherwise a four-pane, online-only sign-in prompt appears.
        /// </summary>
        public void Unlock(MenuOption option)
        {
            bool playerSignedIn = false;
            SignedInGamer inGamer = null;

            for (int index = 0; index < Gamer.SignedInGamers.Count; index++)
            {
                inGamer = Gamer.SignedInGamers[index];

                if (inGamer.IsSignedInToLive == true)
                {
                    if (inGamer.PlayerIndex == option.ButtonPresser)
                    {
                        playerSignedIn = true;
                        break;
                    }
                }
            }

            if (playerSignedIn == false)
            {
                // No player signed in to live, bug them please.
                Guide.ShowSignIn(4, true);
            }
            else
            {
                // Bring up marketplace
                Guide.ShowMarketplace(option.ButtonPresser);
            }
        }

        /// <summary>
        /// Checks for a signed-in profile on the presser's controller. Without one, the first press
        /// only opens sign-in, and later presses start anyway with an empty prompt profile. It then
        /// builds a fixed setup, a random player count and a random level, previews the board and
        /// switches to the game screen.
        /// </summary>
        public void QuickPlaySelected(MenuOption option)
        {
            //summary of what this is doing - trying to find the player
            //trying to log them into the games settings as the active user
            //trying to show the game screen
            bool playerSignedIn = false;
            SignedInGamer inGamer = null;
            for (int index = 0; index < Gamer.SignedInGamers.Count; index++)
            {
                inGamer = Gamer.SignedInGamers[index];
                if (inGamer.PlayerIndex == option.ButtonPresser)
                {
                    playerSignedIn = true;
                    break;
                }
            }
            if (!playerSignedIn && !shownSignIn)
            {
                shownSignIn = true;
                Guide.ShowSignIn(4, false);
            }
            else
            {
                if (playerSignedIn)
                {
                    // inGamer is the matching profile here, because the loop breaks on the match.
                    ControlPrompt.Instance.SetGamer(0, inGamer.GetProfile().GamerPicture, inGamer.Gamertag);
                }
                else
                {
                    ControlPrompt.Instance.SetGamer(0, null, null);
                }

                // Start Quick Match with 4 players on preset setup
                GameLogic.GameSetup gameSetup = new GameLogic.GameSetup();
                gameSetup.totalNumberOfCrates = 7;
                gameSetup.cratesToGetHome = 5;
                gameSetup.roundTimeLimit = 45.0;
                gameSetup.aiAggressionLevel = 2;

                // Pick a random number of players
                int i;
                // Random.Next excludes its upper bound, so the match has 2, 3 or 4 players, and
                // the switch below always assigns a level list.
                GameLogic.PlayerControllerPairing[] players = new GameLogic.PlayerControllerPairing[BlockSlider.Rand.Next(2, 5)];
                for (i = 0; i < players.Length; i++)
                {
                    players[i] = new GameLogic.PlayerControllerPairing();
                    players[i].playerIndex = i;
                    // Every slot uses the presser's controller; slot 0 is the human player and the
                    // rest are AI.
                    players[i].controllerIndex = (int) option.ButtonPresser;
                    players[i].remotePlayer = false;
                    if(i == 0)
                    {
                        players[i].aiPlayer = false;
                    }
                    else
                    {
                        players[i].aiPlayer = true;
                    }
                }

                // Create Quick Level to play on :)
                GameBoard gameBoard = new GameBoard();
                ChooseLevelScreen.LevelData[] levels = null;
                switch (players.Length)
                {
                    case 2: levels = ChooseLevelScreen.twoPlayerLevels;
                        break;
                    case 3: levels = ChooseLevelScreen.threePlayerLevels;
                        break;
                    case 4: levels = ChooseLevelScreen.fourPlayerLevels;
                        break;
                }
                int levelToPlay = BlockSlider.Rand.Next(0, levels.Length);
                // In trial mode the pick is limited to the first three levels of the chosen list.
                if (Guide.IsTrialMode)
                {
                    levelToPlay = BlockSlider.Rand.Next(0, 3);
                }
                gameBoard.LoadBoard(levels[levelToPlay].filename, "default_rigs/day_rig", "default_rigs/day_environment", controller.Content);

                // Load the preview
                controller.Logic.PreviewBoard(gameBoard);

                // Kick on play
                GameScreen gameScreen = (GameScreen)controller.GetScreen("game");
                gameScreen.RestartInGameMusic();
                controller.ShowScreen("game");
                controller.Logic.BeginGame(players, gameSetup);
            }
        }

        public void PlaySelected(MenuOption option)
        {
            // Start the player setup menu
            controller.ShowScreen("chooseplayers");
        }

        public void HelpSelected(MenuOption option)
        {
            controller.ShowScreen("helpandoptions");
        }

        public void QuitSelected(MenuOption option)
        {
            // Exit to dashboard?
            quitPressed = true;
            // Draw and Update branch on quitPressed, so the flag and the menu visibility are
            // changed together.
            menu.Hide();
            quitMenu.Show();
            quitMenu.HighlightFirstEnabled();
        }

        public void QuitConfirmSelected(MenuOption option)
        {
            BlockSlider.Game.Exit();
        }

        public void QuitCancelSelected(MenuOption option)
        {
            // Reverses QuitSelected and highlights the first enabled main menu entry again.
            quitPressed = false;
            quitMenu.Hide();
            menu.Show();
            menu.HighlightFirstEnabled();
        }

        public void NetworkGameSelected(MenuOption option)
        {
            controller.ShowScreen("networkgame");
        }

        public override void OnCancelSelected(MenuOption option)
        {
            // Cancel on this screen closes the quit confirmation and returns to the main menu.
            QuitCancelSelected(null);
        }

        public void StartMovingLogo()
        {
            // The flag is static, so it affects every instance; the slide begins on the next
            // Update once Start has been pressed and the intro has finished.
            startMovingLogo = true;
        }
    }
}
