using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.IO;

using BlockSlider.HUD;
using BlockSlider.Blocks;
using BlockSlider.FrontEnd;

using SynapseGaming.LightingSystem.Core;
using SynapseGaming.LightingSystem.Rendering;
using SynapseGaming.LightingSystem.Models;
using SynapseGaming.LightingSystem.Effects;
using SynapseGaming.LightingSystem.Effects.Forward;
using SynapseGaming.LightingSystem.Rendering.Forward;
using BlockSlider.Helpers;
using System.Xml.Serialization;
using System.Xml;
using EasyStorage;
using Microsoft.Xna.Framework.Net;

//<summary>
// The standard XNA game class.
// Loads the default board and then displays the frontend menus.
//
// Controls:
//     Arrow, WASD - move the debug camera
//     O           - turn on/off debug camera
//     P           - freeze debug camera
//     F10         - turn the HUD on/off
//</summary>
namespace BlockSlider {
    /// <summary> Main game class</summary>
    public class BlockSlider : Microsoft.Xna.Framework.Game {
        #region Constants

        /// <summary>
        /// Number of water normal map textures in the source rotating waves visual
        /// effect animation.
        /// </summary>
        const int waterNormalMapCount = 100;

        /// <summary>
        /// Speed rate used for the water animation and the debug camera movement
        /// </summary>
        const float moveScale = 15;
        #endregion

        /// <summary>Standard XNA graphics device manager</summary>
        GraphicsDeviceManager graphics;

        /// <summary>Standard XNA sprite batch</summary>
        SpriteBatch spriteBatch;

        /// <summary> Central game logic component </summary>
        GameLogic logic;

        #region These feed into logic

        /// <summary>User setting to run as an AI test</summary>        
        bool runAITests;
        public bool RunAITests { get { return runAITests; } }

        /// <summary>Number of players in an AI test</summary>
        int aiTestPlayers = 4;
        public int AiTestPlayers { get { return aiTestPlayers; } set { aiTestPlayers = value; } }

        /// <summary>Levels played in an AI test</summary>
        public int[] aiTestLevelsPlayed = new int[3];
        public int[] AiTestLevelsPlayed { get { return aiTestLevelsPlayed; } set { aiTestLevelsPlayed = value; } }

        public bool RunNetworkTestsAsHost { get { return runNetworkTestsAsHost; } set { runNetworkTestsAsHost = value; } }

        /// <summary>User setting to run the network tests as host</summary>   
        bool runNetworkTestsAsHost;
        public bool RunNetworkTestsAsClient { get { return runNetworkTestsAsClient; } set { runNetworkTestsAsClient = value; } }

        /// <summary>User setting to run the network tests as client</summary>   
        bool runNetworkTestsAsClient;

        /// <summary>User setting to run as a number of connected players in a network test</summary>   
        int numberOfConnectedPlayersForTests = 4;
        public int NumberOfConnectedPlayersForTests { get { return numberOfConnectedPlayersForTests; } set { numberOfConnectedPlayersForTests = value; } }
        #endregion

        /// <summary>The class that handles all front end (menu display/navigation etc)</summary>
        FrontEndController frontEndController;

        /// <summary>True if we have shown the mainmenu already. Used to startup the game to the main menu the first time.</summary>
        bool hasShownFrontEndForTheFirstTime;

        #region LightingSystem specific elements

        /// <summary>Lighting system manager</summary>
        LightingSystemManager lightingSystemManager;

        /// <summary>Rendering manager for the game</summary>
        static RenderManager renderManager;

        /// <summary>SceneState holds the transient (updated every frame) rendering state of the scene</summary>
        SceneState sceneState;
        #endregion

        /// <summary>Managed rendering preferences</summary>
        static LightingSystemPreferences preferences;

        /// <summary>XNA component to display the start/loading splash screen</summary>
        SplashScreenGameComponent splashScreenGameComponent;

        #region refraction and reflection render target data

        /// <summary>Size of the water reflection/refraction targets</summary>
        int reflectionRefractionTargetSize;

        ///<summary>Water reflection/refraction target settings - multisample preference</summary>
        int reflectionRefractionTargetMultiSampleType;

        ///<summary>Water refraction target</summary>
        RenderTargetHelper refractionTarget;

        ///<summary>Water reflection target</summary>
        RenderTargetHelper waterReflectionTarget;

        ///<summary>Additive water blending (XNA 3.1's SourceBlend/DestinationBlend One)</summary>
        static readonly BlendState OneOne = new BlendState { ColorSourceBlend = Blend.One, ColorDestinationBlend = Blend.One, AlphaSourceBlend = Blend.One, AlphaDestinationBlend = Blend.One };
        #endregion

        #region scene geometry instance data

        ///<summary>Arbitrary sky background sphere</summary>
        Model skySphere;

        ///<summary>World matrix of skySphere model</summary>
        Matrix skySphereMatrix;

        ///<summary>Arbitrary 'sea plane' model</summary>
        Model seaPlane;

        ///<summary>Arbitrary 'seaplane border' - kinda like Atlantis from afar?</summary>
        Model terrainRing;

        ///<summary>World matrix of seaPlane model</summary>
        Matrix seaPlaneMatrix;

        ///<summary>World matrix of terrain (ring) model</summary>
        Matrix terrainRingMatrix;
        public Matrix SeaPlaneMatrix { get { return seaPlaneMatrix; } set { seaPlaneMatrix = value; } }
        public Matrix TerrainRingMatrix { get { return terrainRingMatrix; } set { terrainRingMatrix = value; } }


        ///<summary>Arbitrary 'water' geometry scene</summary>
        Model waterScene;

        ///<summary>Extracted reference to water specific geometry</summary>
        ModelMesh water;

        ///<summary>Normal plane located at the 'water level'. Point normal points down.</summary>
        Plane waterWorldPlane;

        ///<summary>Effect used to render the water</summary>
        SasEffect waterEffect;

        ///<summary>World matrix of waterScene model</summary>
        Matrix sceneWorld = Matrix.Identity;
        public Matrix SceneWorld { get { return sceneWorld; } set { sceneWorld = value; } }


        ///<summary>Returns the matrix that can move positions and directions from water in object space to world space</summary>
        Matrix waterMeshToObject = Matrix.Identity;

        ///<summary>Animated water 'normal map' frames</summary>
        List<Texture2D> waterNormalMaps = new List<Texture2D>();

        ///<summary>Reduced render settings used for the reflection/refraction targets</summary>
        LightingSystemPreferences refractionPreferences;
        #endregion

        #region other instance state

        ///<summary>SaveDevice - handles saving settings on the player's storage device</summary>
        ISaveDevice saveDevice;
        public ISaveDevice SaveDevice { get { return saveDevice; } }


        /// <summary>Active controller - unless we're getting wiped out (or have other players) you probably want
        /// to use this to direct your menu inputs etc.</summary>
        PlayerIndex activeController;

        /// <summary>Display rendering statistics overlay</summary>
        bool displayRenderStats;

        /// <summary>Save a screenshot</summary>
        bool snapAScreenShot;

        /// <summary>Used to incrementally name each subsequent screenshot</summary>
        int screenShotIndex;

        /// <summary>Draw the HUD if true</summary>
        bool drawHud;

        bool lockDebugCamera;

        ///<summary>SynapseGaming.LightingSystem 'quality' (we need to update
        /// associated render states in shadow/refraction functions)</summary>
        DetailPreference renderQuality = DetailPreference.Off;
        #endregion

        #region Audio

        AudioEngine audioEngine;
        WaveBank waveBank;
        SoundBank blockSoundBank;

        AudioCategory musicCategory;
        AudioCategory sfxCategory;

        AudioListener audioListener;
        #endregion

        /// <summary>
        /// Strings "0" to "119", so callers can reuse them without formatting; an index of 120 or
        /// more throws.
        /// </summary>
        private static readonly string[] numbersAsStrings = new string[120];
        public static string[] NumbersAsStrings { get { return numbersAsStrings; } }

        /// <summary>Self reference</summary>
        static BlockSlider game;

        /// <summary>Saved Settings</summary>
        public static SavedSettings settings;

        /// <summary> Network helper singleton </summary>
        NetworkHelper netHelper;

        /// <summary>True if we are registered for network invites</summary>
        bool registeredForInvites;

        private static SceneEnvironment environment = null;

        #region Camera stuff

        /// <summary>True until the mouse has been sampled once to initialize camera control</summary>
        bool firstMouseSample = true;
        Vector3 viewPosition;
        Vector3 viewRotation;
        Vector3 viewUp = Vector3.Up;
        static Camera mainCamera;
        static Camera debugCamera;
        static bool enableDebugCamera = false;

        /// <summary>
        /// Created on first use, so it exists even when read before Initialize.
        /// </summary>
        public static Camera MainCamera {
            get {
                if ( mainCamera == null ) {
                    mainCamera = new Camera();

                }
                return mainCamera;
            }
        }

        /// <summary>
        /// Created on first use and put in Debug mode only then.
        /// </summary>
        public static Camera DebugCamera {
            get {
                if ( debugCamera == null ) {
                    debugCamera = new Camera();
                    debugCamera.CamMode = Camera.CameraMode.Debug;
                }
                return debugCamera;
            }
        }
        #endregion
        /// <summary>Static randoms for random levels</summary>
        public static Random FixedRand = new Random(123456);
        /// <summary>
        /// FixedRand has a constant seed, so it gives the same sequence every run; Rand is
        /// clock-seeded and differs per run.
        /// </summary>
        public static Random Rand = new Random();

        #region Colour data

        /// <summary>
        /// None is -1 and the colours count from 0, so any colour but None indexes playerColours,
        /// hudPlayerColours and PlayerNames directly.
        /// </summary>
        public enum PlayerColour { None = -1, Blue, Red, Yellow, Green };
        public static string[] PlayerNames = new string[] { "One", "Two", "Three", "Four" };

        /// <summary>
        /// Player colours
        /// </summary>
        public static Color[] playerColours = new Color[4] { Color.Blue, Color.Red, Color.Yellow, Color.Green };
        /// <summary>
        /// Lighter versions of playerColours, in the same order.
        /// </summary>
        public static Color[] hudPlayerColours = new Color[4] 
        { 
            new Color(108,199,255,255), 
            new Color(247,105,110,255), 
            new Color(255,224,98,255), 
            new Color(131,245,103,255) 
        };
        #endregion

        /// <summary>Global settings filenames</summary>
        public static readonly string userPreferencesFile = "UserPreferences.xml";
        public static readonly string settingsFile = "settings.xml";

        public BlockSlider() {
            // The static array is rewritten by every BlockSlider constructor; entries are null
            // until the first one runs.
            for ( int i = 0; i < numbersAsStrings.Length; i++ ) {
                numbersAsStrings[i] = string.Format( "{0}", i );
            }

            graphics = new GraphicsDeviceManager( this );
            Content.RootDirectory = "Content";

            // Flushes after every Trace write so output is not left in a buffer.
            Trace.AutoFlush = true;
            TraceIndent();

            // Set before NetworkHelper and anything else that may read BlockSlider.Game.
            game = this;

            netHelper = new NetworkHelper( this );

            #region Graphics device management setup

            graphics.GraphicsProfile = GraphicsProfile.HiDef;

            #region Device setup and overall render preferences
            graphics.SynchronizeWithVerticalRetrace = true;
            // Hooked before the device is created so the first device gets this render target
            // usage.
            graphics.PreparingDeviceSettings += new EventHandler<PreparingDeviceSettingsEventArgs>( PrepareDeviceSettings );

            // 24-bit depth plus an 8-bit stencil buffer.
            graphics.PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8;
            #endregion

            splashScreenGameComponent = new SplashScreenGameComponent( this, graphics );
            this.Components.Add( splashScreenGameComponent );

            // frame preferences

            lightingSystemManager = new LightingSystemManager( ( IServiceProvider )this.Services );
            // Three LOD range hints, set in increasing order.
            renderManager = new RenderManager( graphics );
            renderManager.ShadowManager.ShadowLODRangeHints[0] = 0.32f;
            renderManager.ShadowManager.ShadowLODRangeHints[1] = 0.5f;
            renderManager.ShadowManager.ShadowLODRangeHints[2] = 1.0f;

            // Runs before any device is chosen, so settings starts as the defaults and is replaced
            // when LoadSettings runs.
            InitialiseStorage();
            settings = SavedSettings.Defaults();

            // these do NOT require a restart
            sceneState = new SceneState();
            preferences = new LightingSystemPreferences();

            renderQuality = DetailPreference.Low;

            // water reflection / refraction target settings
            reflectionRefractionTargetSize = 256;
            // Targets are size × size, so 256 gives 256×256; size and sample type are read only in
            // LoadContent, so later changes need the targets rebuilt.
            reflectionRefractionTargetMultiSampleType = 2;
            graphics.PreferMultiSampling = false; // MonoGame can't fall back as XNA did where no multisampled visual exists (Xvfb)


            #region Graphics device settings

            graphics.PreferredBackBufferWidth = 1280;
            graphics.PreferredBackBufferHeight = 720;

            #endregion

            // EffectDetail follows renderQuality here; ApplyPreferences copies it the other way.
            preferences.EffectDetail = renderQuality;
            preferences.MaxAnisotropy = 2;
            preferences.PostProcessingDetail = DetailPreference.Off;
            preferences.ShadowDetail = DetailPreference.High;
            preferences.ShadowQuality = 1;
            preferences.TextureQuality = DetailPreference.Medium;
            preferences.TextureSampling = SamplingPreference.Anisotropic;


            #endregion

            displayRenderStats = false;
            snapAScreenShot = false;

            drawHud = true;
        }

        public void LoadSettings() {
            // No saved file means fresh defaults, which also drops values loaded earlier.
            if ( saveDevice.FileExists( settingsFile ) ) {
                saveDevice.Load( settingsFile, Read );
            }
            else {
                settings = SavedSettings.Defaults();
            }

            // special case - move the logo in the main menu after loading the settings if we are there
            if ( frontEndController != null && frontEndController.GetScreen( "mainmenu" ) != null ) {
                ( ( MainMenuScreen ) frontEndController.GetScreen( "mainmenu" ) ).StartMovingLogo();
            }
        }

        public void SaveSettings() {
            try {
                // Only InvalidOperationException is swallowed; other exceptions reach the caller.
                saveDevice.Save( settingsFile, Save );
            }
            catch ( System.InvalidOperationException ) {
                // possible to call save even after the back button was pressed to
                // provide a save dialog. This should never happen, just ignore it
            }
        }


        public void Read( Stream stream ) {
            XmlSerializer serializer = new XmlSerializer( typeof( SavedSettings ) );
            // Replaces settings as a whole, then reapplies the saved volumes, which must index
            // levelToVolume and need the categories from Initialize.
            settings = ( SavedSettings ) serializer.Deserialize( XmlReader.Create( stream ) );
            stream.Close();

            // set the sound volumes to be what we saved
            musicCategory.SetVolume( SoundOptionsScreen.levelToVolume[settings.musicVolume] );
            sfxCategory.SetVolume( SoundOptionsScreen.levelToVolume[settings.sfxVolume] );
        }

        public void Save( Stream stream ) {
            XmlSerializer serializer = new XmlSerializer( typeof( SavedSettings ) );
            serializer.Serialize( stream, settings );
            stream.Close();
        }

        public void InitialiseStorage() {
            // The name is the storage container name; changing it hides files saved under the old
            // one.
            SharedSaveDevice device = new SharedSaveDevice( "Crate Expectations" );

            Components.Add( device );

            // load the settings once a storage device has been chosen
            device.DeviceSelected += delegate { LoadSettings(); };
            // Prompt asks the player to choose again; the menu logo starts moving just as after a
            // load.
            device.DeviceSelectorCanceled += delegate( object s, SaveDeviceEventArgs e ) {
                // ask the player whether to choose a device again
                e.Response = SaveDeviceEventResponse.Prompt;
                if ( frontEndController != null && frontEndController.GetScreen( "mainmenu" ) != null ) {
                    ( ( MainMenuScreen ) frontEndController.GetScreen( "mainmenu" ) ).StartMovingLogo();
                }
            };
            device.DeviceDisconnected += delegate( object s, SaveDeviceEventArgs e ) {
                // ask the player whether to choose a device again
                e.Response = SaveDeviceEventResponse.Prompt;
            };
            // Kept as ISaveDevice; it also stays in Components, which drives its prompts.
            saveDevice = device;
        }

        /// <summary>
        /// Update the current reflection/refraction target settings
        /// </summary>
        void UpdateReflectionRefractionSettings() {
            switch ( renderQuality ) {
                // high looks OK
                case DetailPreference.High:
                    reflectionRefractionTargetSize = 512;
                    reflectionRefractionTargetMultiSampleType = 2;
                    graphics.PreferMultiSampling = true;
                    break;
                // 256 is pretty blocky
                case DetailPreference.Medium:
                    reflectionRefractionTargetSize = 256;
                    reflectionRefractionTargetMultiSampleType = 2;
                    graphics.PreferMultiSampling = true;
                    break;
                // 512 with no MSAA is too pixelly
                case DetailPreference.Low:
                    reflectionRefractionTargetSize = 128;
                    reflectionRefractionTargetMultiSampleType = 2;
                    graphics.PreferMultiSampling = false;
                    break;
                case DetailPreference.Off:
                    reflectionRefractionTargetSize = 128;
                    reflectionRefractionTargetMultiSampleType = 0;
                    graphics.PreferMultiSampling = false;
                    break;

            }
        }
        #region Device Management

        void PrepareDeviceSettings( object sender, PreparingDeviceSettingsEventArgs e ) {
            // PlatformContents leaves it to the platform whether the back buffer keeps its
            // contents while a render target is set and unset, which happens twice per Draw for
            // the water targets.
            e.GraphicsDeviceInformation.PresentationParameters.RenderTargetUsage = RenderTargetUsage.PlatformContents;
        }
        #endregion
        /// <summary>Runs prior to all contents (and sub-component) load calls, use
        /// this for general initialisation and settings</summary>
        protected override void Initialize() {
            // Displays 800 pixels wide or narrower get 800×600 in place of the 1280×720 asked for
            // in the constructor; ApplyChanges is needed because the device already exists.
            if ( graphics.GraphicsDevice.DisplayMode.Width <= 800 ) {
                graphics.PreferredBackBufferWidth = 800;
                graphics.PreferredBackBufferHeight = 600;
                graphics.ApplyChanges();
            }

            #region Audio stuff

            // These paths are relative to the working directory, not Content.RootDirectory.
            audioEngine = new AudioEngine( "Content/Sound/BlockSlider.xgs" );
            waveBank = new WaveBank( audioEngine, "Content/Sound/Wave Bank.xwb" );
            blockSoundBank = new SoundBank( audioEngine, "Content/Sound/Sound Bank.xsb" );
            audioListener = new AudioListener();
            #endregion

            // base.Initialize runs the component initialisers and LoadContent, so the render
            // targets, water and sky exist after this line.
            base.Initialize();



            #region Audio stuff part 2

            //GetCategory will throw an invalid parameter exception
            //if the category doesn't exist in the engine.
            musicCategory = audioEngine.GetCategory( "Music" );
            // Category names must match those in the .xgs project; SoundOptionsScreen is handed
            // these two in CreateFrontEnd, so they must be fetched first.
            sfxCategory = audioEngine.GetCategory( "Default" );

            // settings holds the defaults here unless a device was already chosen; both volumes
            // index levelToVolume and must lie inside its range.
            musicCategory.SetVolume( SoundOptionsScreen.levelToVolume[settings.musicVolume] );
            sfxCategory.SetVolume( SoundOptionsScreen.levelToVolume[settings.sfxVolume] );
            #endregion

            GameBoard board = new GameBoard();
            // The default board shown behind the front end; the camera below orbits its centre
            // block, e.g. a 10×8 board gives (5, 4).
            board.LoadBoard( "4p2", "default_rigs/day_rig", "default_rigs/day_environment", Content );

            // Set the camera to looking at the center of the board
            MainCamera.Orbit( board.GetBoardBlock( new Vector2( board.Width / 2, board.Height / 2 ) ), 0f );

            // Both cameras and GameLogic share this one listener.
            MainCamera.Ear = audioListener;
            DebugCamera.Ear = audioListener;

            spriteBatch = new SpriteBatch( this.graphics.GraphicsDevice );
            Services.AddService( typeof( SpriteBatch ), spriteBatch );

            HUDManager.Instance.Initialize( this, this.GraphicsDevice );

            logic = new GameLogic();
            // Needs the board and the sound bank, so it runs after audio setup and LoadBoard.
            logic.Initialize( board, blockSoundBank, audioListener );

            frontEndController = new FrontEndController( GraphicsDevice, Content, logic, blockSoundBank );

            // Must follow GameLogic and the audio categories, which the screens are built from;
            // null opens no screen, as the main menu comes up later in Draw.
            CreateFrontEnd( null );
            CreateHud();

            netHelper.Initialize( Content, logic );
        }

        public void CreateFrontEnd( string screenToOpen ) {

            // Clearing first lets this run again to rebuild every screen from scratch.
            frontEndController.ClearFrontEnd();

            // The keys "mainmenu", "chooselevel", "lobby", "choose_lobby" and "networkgame" are
            // looked up by name in this class; renaming one breaks those calls.
            frontEndController.AddScreen( "mainmenu", new MainMenuScreen() );
            frontEndController.AddScreen( "chooseplayers", new LocalLobbyScreen() );
            frontEndController.AddScreen( "chooselevel", new ChooseLevelScreen() );
            frontEndController.AddScreen( "networkgame", new NetworkGameScreen() );
            frontEndController.AddScreen( "lobby", new LobbyScreen() );
            frontEndController.AddScreen( "choose_lobby", new ChooseLobbyScreen() );
            frontEndController.AddScreen( "fps", new FPSScreen() );
            frontEndController.AddScreen( "videooptions", new VideoOptionsScreen( preferences ) );
            frontEndController.AddScreen( "game", new GameScreen( blockSoundBank ) );
            frontEndController.AddScreen( "pause", new PauseScreen() );
            frontEndController.AddScreen( "helpandoptions", new HelpAndOptionsScreen() );
            frontEndController.AddScreen( "soundoptions", new SoundOptionsScreen( musicCategory, sfxCategory ) );
            frontEndController.AddScreen( "howtoplay", new HowToPlayScreen() );
            frontEndController.AddScreen( "credits", new CreditsScreen() );

            if ( screenToOpen != null ) {
                frontEndController.ShowScreen( screenToOpen );
            }
        }

        public void CreateHud() {
            // ClearHud runs first so a second call starts from an empty HUD; the new elements are
            // not kept here.
            HUDManager.Instance.ClearHud();

            new ControlPrompt();
            new TurnTimer();
            new StartBar();
            new HomeBar();
            new Actions();
            new IceBar();

            new Notifications();
        }

        /// <summary>Run after Initialize -> this is the old school
        /// LoadContent and has standard XNA resource loading behavior</summary>
        protected override void LoadContent() {
            GroundBlock.LoadContent( Content );
            HomeBlock.LoadContent( Content );
            NeutralBlock.LoadContent( Content );
            StartBlock.LoadContent( Content );
            SolidBlock.LoadContent( Content );
            PlayerBlock.LoadContent( Content );

            MainMenuScreen.LoadContent( Content );
            HowToPlayScreen.LoadContent( Content );
            CreditsScreen.LoadContent( Content );

            FrontEndController.LoadContent( Content );
            HUDManager.Instance.LoadContent( Content );
            ControlPrompt.LoadContent( Content );
            TurnTimer.LoadContent( Content );
            CrateBar.LoadContent( Content );
            CrateBar.LoadContent( Content );
            CrateBar.LoadContent( Content );
            Actions.LoadContent( Content );
            IceBar.LoadContent( Content );

            ///<remarks>We create a targetsize * targetsize refraction target
            /// with a single mip level, colour format and the preferred multisampling</remarks>
            refractionTarget = new RenderTargetHelper( graphics, RenderTargetHelper.TargetType.Refraction,
                reflectionRefractionTargetSize, reflectionRefractionTargetSize, 1,
                SurfaceFormat.Color, reflectionRefractionTargetMultiSampleType, 0, RenderTargetUsage.PlatformContents );


            ///<remarks>We create a targetsize * targetsize reflection target
            /// with a single mip level, colour format and the preferred multisampling</remarks>
            waterReflectionTarget = new RenderTargetHelper( graphics, RenderTargetHelper.TargetType.Reflection, reflectionRefractionTargetSize,
                reflectionRefractionTargetSize, 1, SurfaceFormat.Color,
                reflectionRefractionTargetMultiSampleType, 0, RenderTargetUsage.PlatformContents );


            // Cheaper settings for the reflection/refraction passes than the main preferences: no
            // shadows and bilinear sampling.
            refractionPreferences = new LightingSystemPreferences();
            refractionPreferences.EffectDetail = DetailPreference.Low;
            refractionPreferences.MaxAnisotropy = 0;
            refractionPreferences.PostProcessingDetail = DetailPreference.Low;
            refractionPreferences.ShadowDetail = DetailPreference.Off;
            refractionPreferences.ShadowQuality = 0.25f;
            refractionPreferences.TextureSampling = SamplingPreference.Bilinear;
            refractionTarget.ApplyPreferences( refractionPreferences );
            waterReflectionTarget.ApplyPreferences( refractionPreferences );

            waterEffect = this.Content.Load<SasEffect>( @"Effects/Water" );

            // load the animated water normal map frames
            waterNormalMaps.Clear();
            // Names run Frame_0 to Frame_99; each must exist in content or Load throws.
            for ( int i = 0; i < waterNormalMapCount; i++ ) {
                waterNormalMaps.Add( this.Content.Load<Texture2D>( @"Effects/WaterNormalMaps/Frame_" + i ) );
            }

            #region Scene setup

            ///<remarks>This nudges the plane slightly above the water level
            /// to hide the reflection line</remarks>
            waterWorldPlane = new Plane( Vector3.Down, -0.2f );

            waterScene = this.Content.Load<Model>( @"Models/Water" );

            // Scales the water scene to 30%.
            sceneWorld = Matrix.CreateScale( 0.3f );

            EffectBatchHelper effectBatchHelper = new EffectBatchHelper();
            effectBatchHelper.CollapseEffects( waterScene );

            ///<remarks>We find out where the 'water' mesh is in object space, so we
            /// know how to render it in world space; the mesh is identified by
            /// the name of its parent bone</remarks>
            Matrix[] waterSceneAbsoluteBoneMatrixArray =
                new Matrix[waterScene.Bones.Count];
            waterScene.CopyAbsoluteBoneTransformsTo( waterSceneAbsoluteBoneMatrixArray );


            for ( int i = 0; i < waterScene.Meshes.Count; i++ ) {
                ModelMesh m = waterScene.Meshes[i];
                // The first mesh whose parent bone name starts with "water", in any letter case,
                // is used; the model must have one, as Update and Draw read water without a null
                // check.
                if ( m.ParentBone.Name.StartsWith( "water",StringComparison.InvariantCultureIgnoreCase ) ) {
                    water = m;
                    // Absolute transform of that mesh's bone; RenderMesh gets waterMeshToObject *
                    // sceneWorld, so it applies before the scene scale.
                    waterMeshToObject = waterSceneAbsoluteBoneMatrixArray[m.ParentBone.Index];
                    break;
                }
            }
            #endregion

            // Sky sphere - arbitrary up/down shift
            skySphere = this.Content.Load<Model>( "Models\\sky_sphere" );
            skySphereMatrix = Matrix.CreateScale( 100 ) * Matrix.CreateTranslation( 0, -60, 0 );

            seaPlane = this.Content.Load<Model>( "Models\\arctic_sea_plane" );
            seaPlaneMatrix = Matrix.CreateScale( 100 );

            terrainRing = this.Content.Load<Model>( "Models\\terrain_ring" );
            terrainRingMatrix = Matrix.CreateScale( 100 );


            // Runs last, as it needs Game set and renderManager built.
            ApplyPreferences();
        }

        /// <summary>
        /// Static but reads Game and preferences, so it works only after the constructor has run;
        /// it also copies EffectDetail back into renderQuality.
        /// </summary>
        public static void ApplyPreferences() {
            // keep this up to date!
            Game.renderQuality = preferences.EffectDetail;

            // update renderManager detail level
            renderManager.ApplyPreferences( preferences );
        }

        /// <summary>Unloads the lighting system resources</summary>
        protected override void UnloadContent() {
            renderManager.Unload();
            lightingSystemManager.Unload();
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update( GameTime gameTime ) {
            if ( InputHelper.Instance.WasKeyPressedThisFrame( Keys.F10 ) ) {
                drawHud = !drawHud;
            }

            #region Debug Camera update

            if ( InputHelper.Instance.WasKeyPressedThisFrame( Keys.O ) ) {
                enableDebugCamera = !enableDebugCamera;
                if ( enableDebugCamera ) {
                    // The copied main view only lasts while the camera is locked; unlocked, the
                    // next update rebuilds the view from viewPosition and viewRotation.
                    DebugCamera.View = MainCamera.View;
                }
            }

            if ( InputHelper.Instance.WasKeyPressedThisFrame( Keys.P ) ) {
                lockDebugCamera = !lockDebugCamera;
            }
            #endregion

            #region Animate your scene (not needed)


            // 0.05° per Update call, so 3° a second and a full turn every 120 s at 60 updates a
            // second; the rate follows the update rate, not elapsed time.
            skySphereMatrix *= Matrix.CreateRotationY( MathHelper.ToRadians( 0.05f ) );
            #endregion

            // determine the normal map frame to use from the elapsed time
            int currentNormalFrame = ( ( int ) ( gameTime.TotalGameTime.TotalSeconds * moveScale ) ) % waterNormalMapCount;

            // update the normap map we are using
            Texture2D normalMap = waterNormalMaps[currentNormalFrame];

            // update the water effect so we have a normal display for the first frame
            for ( int i = 0; i < water.MeshParts.Count; i++ ) {
                // The frame is (int)(TotalSeconds × 15) mod 100: at 10.5 s that is 157 mod 100 =
                // 57, so the 100 frames loop about every 6.7 s whatever the frame rate. Only parts
                // using LightingEffect receive it.
                ModelMeshPart p = water.MeshParts[i];

                if ( p.Effect is LightingEffect ) {
                    ( p.Effect as LightingEffect ).NormalMapTexture = normalMap;
                }
            }

            netHelper.Update( gameTime );

            InputHelper.Instance.Update( gameTime );

            // Update the board
            logic.Board.Update( gameTime );

            // Update cameras
            MainCamera.Update( gameTime );

            // Update audio
            audioEngine.Update();

            GameLogic.LogicExit exitMode = GameLogic.LogicExit.Continue;

            exitMode = logic.Update( gameTime );

            if ( enableDebugCamera ) {
                if ( !lockDebugCamera )
                    DebugCamera.View = UpdateDebugCameraControls( gameTime );
                DebugCamera.Update( gameTime );
            }

            // We are only allowed to draw controls and stuff like that if the user
            // is not in the system menu.
            if ( !Guide.IsVisible ) {
                // While the system guide is shown, menus get no updates, so they take no input
                // behind it.
                frontEndController.Update( gameTime );
            }

            // Who won?
            switch ( exitMode ) {
                case GameLogic.LogicExit.LocalGameEnded:
                case GameLogic.LogicExit.NetworkedGameEndedAsHost:
                    // logic.PlayerControllerPairings is setup during ChooseLevelMenu

                    ChooseLevelScreen screen = ( ChooseLevelScreen ) frontEndController.ShowScreen( "chooselevel" );
                    // Lobby join and leave callbacks go to the level screen before it is set up
                    // with the current pairings.
                    NetworkHelper.Instance.SetOnPlayerJoinedLobby = new OnPlayerJoinedLobby( screen.OnPlayerJoinedLobby );
                    NetworkHelper.Instance.SetOnPlayerLeftLobby = new OnPlayerLeftLobby( screen.OnPlayerLeftLobby );

                    screen.SetupLevelMenu( logic.PlayerControllerPairings );

                    // Number of AI seats in the pairings, sent to the network lobby only when
                    // NetworkOutput exists.
                    int aiCount = 0;
                    for ( int i = 0; i < logic.PlayerControllerPairings.Length; i++ ) {
                        if ( logic.PlayerControllerPairings[i].aiPlayer ) {
                            aiCount++;
                        }
                    }

                    if ( NetworkOutput.Instance != null ) {
                        NetworkOutput.Instance.SetAIPlayerCountInLobby( aiCount );
                    }

                    frontEndController.ShowScreen( "chooselevel" );
                    break;
                case GameLogic.LogicExit.NetworkedGameEndedAsClient:
                    // Work out if we are kicking people back to the client lobby screen or the ingame lobby
                    // so we can go straight to it without having to reload
                    LobbyScreen lobbyScreen = ( LobbyScreen ) this.frontEndController.GetScreen( "lobby" );

                    if ( NetworkHelper.Instance != null &&
                            NetworkHelper.Instance.ValidSession() == true ) {
                        // With a live session, the lobby callbacks point at the lobby screen
                        // before it is shown, so it opens without a reload.
                        NetworkHelper.Instance.SetLobbyCallbacks(
                            new OnPlayerJoinedLobby( lobbyScreen.PlayerJoinedLobby ),
                            new OnPlayerLeftLobby( lobbyScreen.PlayerLeftLobby ),
                            new OnSessionEnded( lobbyScreen.OnSessionEndedInLobby ),
                            new OnStartNetworkGame( lobbyScreen.OnStartRemoteGame ),
                            new OnHostChangedInLobby( lobbyScreen.OnHostChanged ),
                            new OnSetAIPlayerCountInLobby( lobbyScreen.OnAIPlayerCountInLobbyChanged ),
                            new OnReceivedLevelPreview( lobbyScreen.OnReceivedLevelPreview ) );
                        this.frontEndController.ShowScreen( "lobby" );
                    }
                    else if ( NetworkHelper.Instance != null &&
                       NetworkHelper.Instance.IsSignedIn() ) {
                        // We are signed in but not in a session, go to the choose lobby
                        ChooseLobbyScreen chooseLobbyScreen = ( ChooseLobbyScreen ) this.frontEndController.GetScreen( "choose_lobby" );
                        chooseLobbyScreen.AsyncFindSession( NetworkHelper.Instance.SearchForType, NetworkHelper.Instance.LocalPlayer );
                        this.frontEndController.ShowScreen( "choose_lobby" );
                    }
                    else {
                        // else kick out to the network lobby screen (we were never signed in)
                        this.frontEndController.ShowScreen( "networkgame" );
                    }


                    break;
                case GameLogic.LogicExit.NetworkedGameUserLeftGame:
                    this.frontEndController.ShowScreen( "networkgame" );
                    break;
                case GameLogic.LogicExit.Continue:
                    break;
            }

            HUDManager.Instance.Update( gameTime, logic.HudUpdateInfo );

            // Update game base
            base.Update( gameTime );

            // Register Invites callback
            if ( !registeredForInvites && !Guide.IsTrialMode ) {
                // Registered once, after the first full update and never in trial mode; the flag
                // stops the handler being added every frame.
                NetworkSession.InviteAccepted += new EventHandler<InviteAcceptedEventArgs>( netHelper.netSession_InviteAccepted );
                registeredForInvites = true;
            }
        }

        public Matrix UpdateDebugCameraControls( GameTime gameTime ) {
            GamePadState state = GamePad.GetState( PlayerIndex.One );
            KeyboardState keyboardState = Keyboard.GetState();
            MouseState mouseState = Mouse.GetState();

            // Seconds elapsed (for a 60Hz update, this would be near but slightly larger than 1/60)
            float dt = ( float ) gameTime.ElapsedGameTime.TotalSeconds;

            // At 60 updates dt ≈ 0.0167, giving lookSpeed ≈ 0.05 and moveSpeed ≈ 0.25 units per
            // update at full input.
            float lookSpeed = 3 * dt;
            float moveSpeed = dt * moveScale;


            if ( state.IsConnected ) {
                // A fully pulled right trigger halves both: 1 − 1 × 0.5 = 0.5.
                lookSpeed *= 1.0f - ( state.Triggers.Right * 0.5f );
                moveSpeed *= 1.0f - ( state.Triggers.Right * 0.5f );
            }
            else if ( mouseState.RightButton == ButtonState.Pressed ) {
                // Without a pad, holding the right mouse button cuts movement to a quarter.
                moveSpeed *= 0.25f;
            }

            // Update the input
            if ( state.IsConnected ) {
                viewRotation -= new Vector3( state.ThumbSticks.Right.X * lookSpeed, state.ThumbSticks.Right.Y * lookSpeed, 0f );
            }
            else {
                GraphicsDevice device = graphics.GraphicsDevice;
                int centerX = device.Viewport.Width / 2;
                int centerY = device.Viewport.Height / 2;

                // The first sample is skipped because the cursor has not been centred yet; using
                // it would turn the camera by the cursor's starting offset.
                if (!firstMouseSample) {
                    viewRotation.X += MathHelper.ToRadians( ( centerX - mouseState.X ) * lookSpeed * 1.5f );
                    viewRotation.Y -= MathHelper.ToRadians( ( centerY - mouseState.Y ) * lookSpeed * 1.5f );
                } else {
                    firstMouseSample = false;
                }
                // Re-centring each update makes the next reading an offset from the centre; e.g.
                // 10 px right gives (−10) × 0.05 × 1.5 = −0.75° of yaw at 60 updates.
                Mouse.SetPosition( centerX, centerY );

            }

            // Don't let the camera look straight up or straight down
            if ( viewRotation.Y > MathHelper.PiOver2 - 0.01f ) {
                // Stopping 0.01 rad short of straight up or down keeps the look direction off
                // viewUp, where CreateLookAt cannot form a view.
                viewRotation.Y = MathHelper.PiOver2 - 0.01f;
            }
            else if ( viewRotation.Y < -MathHelper.PiOver2 + 0.01f ) {
                viewRotation.Y = -MathHelper.PiOver2 + 0.01f;
            }

            // Create direction from the rotation
            Quaternion rot = Quaternion.CreateFromYawPitchRoll( viewRotation.X, viewRotation.Y, viewRotation.Z );
            if ( state.IsConnected ) {
                // Component-wise product: moveSpeed scales X and Z while Y stays 0, so the stick
                // never lifts the camera; stick X is negated because +X is left here, as with A
                // below.
                viewPosition += Vector3.Transform( new Vector3( moveSpeed, 0, moveSpeed ) * new Vector3( -state.ThumbSticks.Left.X, 0, state.ThumbSticks.Left.Y ), rot );
                if ( InputHelper.Instance.IsGamePadButtonDown( PlayerIndex.One, Buttons.RightShoulder ) )
                    DebugCamera.Fov -= 0.05f;
                if ( InputHelper.Instance.IsGamePadButtonDown( PlayerIndex.One, Buttons.LeftShoulder ) )
                    DebugCamera.Fov += 0.05f;

                if ( InputHelper.Instance.IsGamePadButtonDown( PlayerIndex.One, Buttons.DPadRight ) )//right
                    viewUp = Vector3.Transform( viewUp, Matrix.CreateRotationZ( -0.01f ) );
                if ( InputHelper.Instance.IsGamePadButtonDown( PlayerIndex.One, Buttons.DPadLeft ) )//left
                    viewUp = Vector3.Transform( viewUp, Matrix.CreateRotationZ( 0.01f ) );
            }
            else {
                Vector3 dir = new Vector3();
                if ( keyboardState.IsKeyDown( Keys.W ) || keyboardState.IsKeyDown( Keys.Up ) )
                    dir.Z += 1.0f;
                if ( keyboardState.IsKeyDown( Keys.S ) || keyboardState.IsKeyDown( Keys.Down ) )
                    dir.Z -= 1.0f;
                if ( keyboardState.IsKeyDown( Keys.A ) || keyboardState.IsKeyDown( Keys.Left ) )
                    dir.X += 1.0f;
                if ( keyboardState.IsKeyDown( Keys.D ) || keyboardState.IsKeyDown( Keys.Right ) )
                    dir.X -= 1.0f;


                if ( keyboardState.IsKeyDown( Keys.PageUp ) )
                    DebugCamera.Fov += 0.1f;
                if ( keyboardState.IsKeyDown( Keys.PageDown ) )
                    DebugCamera.Fov -= 0.1f;

                if ( keyboardState.IsKeyDown( Keys.Q ) )//left
                    viewUp = Vector3.Transform( viewUp, Matrix.CreateRotationZ( 0.01f ) );
                if ( keyboardState.IsKeyDown( Keys.E ) )//right
                    viewUp = Vector3.Transform( viewUp, Matrix.CreateRotationZ( -0.01f ) );

                viewPosition += Vector3.Transform( new Vector3( moveSpeed, 0, moveSpeed ) * dir, rot );
            }

            // toggle on gamepad connection mouse input will be off
            if ( GamePad.GetState( PlayerIndex.One ).IsConnected ) {
                // The cursor is shown only while a pad is connected, since mouse look is used only
                // without one.
                this.IsMouseVisible = true;
            }
            else {
                this.IsMouseVisible = false;
            }

            // Lets calculate where we look at
            Matrix m = Matrix.CreateFromYawPitchRoll( viewRotation.X, viewRotation.Y, viewRotation.Z );
            // Forward is +Z (Vector3.Backward) turned by yaw and pitch, matching W adding to
            // dir.Z.
            Vector3 lookAt = viewPosition + Vector3.Transform( Vector3.Backward, m );


            return Matrix.CreateLookAt( viewPosition, lookAt, viewUp );
        }

        public PlayerIndex ActiveController { get { return activeController; } set { activeController = value; } }
        public static RenderManager RenderManager { get { return renderManager; } }

        public static SceneEnvironment Environment { get { return environment; } set { environment = value; } }



        /// <summary>
        /// Get a reference to the game
        /// </summary>
        public static BlockSlider Game {
            get { return game; }
        }


        /// <summary>Slightly modified - this now checks for the splashscreen</summary>
        protected override void Draw( GameTime gameTime ) {
            // Until the splash screen finishes, only the components draw; the scene, menus and HUD
            // are skipped.
            if ( !SplashScreenGameComponent.DisplayComplete ) {
                base.Draw( gameTime );
                return;
            }

            // The main menu is opened on the first frame after the splash, not in Initialize, so
            // it shows only once the splash is gone.
            if ( !hasShownFrontEndForTheFirstTime ) {
                frontEndController.ShowScreen( "mainmenu" );
                hasShownFrontEndForTheFirstTime = true;
            }

            if ( enableDebugCamera ) {
                // One sceneState camera feeds both targets and the main pass; it is paired with
                // EndFrameRendering at the bottom of Draw.
                sceneState.BeginFrameRendering( DebugCamera.View, DebugCamera.Projection, gameTime, environment );
            }
            else {
                sceneState.BeginFrameRendering( MainCamera.View, MainCamera.Projection, gameTime, environment );
            }

            // Render refractionTarget
            renderManager.ApplyPreferences( refractionPreferences );
            // The targets use refractionPreferences; RenderTarget applies the target's own
            // preferences again before drawing.
            refractionTarget.BeginFrameRendering( sceneState );
            // Only depth is cleared; colour comes from the sky, which RenderSky draws with depth
            // off before the render list.
            graphics.GraphicsDevice.Clear( ClearOptions.DepthBuffer, Color.Gray, 1, 0 );
            RenderTarget( refractionTarget );
            refractionTarget.EndFrameRendering();

            SolidBlock.DrawInstanceEdgeBlocks( renderManager, gameTime );
            // Draw blocks
            logic.Board.DrawBase( renderManager, gameTime );
            PlayerBlock.DrawInstanceBlocks( renderManager, gameTime );
            // Render waterReflectionTarget
            waterReflectionTarget.BeginFrameRendering( sceneState, waterWorldPlane );
            Plane plane = waterWorldPlane;///<remarks>We simply cull everything below this plane</remarks>
            plane.D += 0.25f;

            if ( plane.DotCoordinate( sceneState.ViewToWorld.Translation ) > 0 ) {
                ///<remarks>This is a 'view isnt above water' failsafe</remarks>
                plane.Normal *= -1;
                plane.D *= -1;
            }

            graphics.GraphicsDevice.Clear( ClearOptions.DepthBuffer, Color.Gray, 1, 0 );
            RenderTarget( waterReflectionTarget );
            waterReflectionTarget.EndFrameRendering();
            // The water mesh joins the render list only after both target passes have ended; with
            // a Frame lifespan it has to be submitted again on every Draw.
            renderManager.SubmitRenderableObject( waterScene, water, waterMeshToObject, sceneWorld, false, ObjectLifeSpan.Frame );
            // Restores the full preferences after the reduced ones used for the targets; without
            // it the main scene renders at target quality.
            renderManager.ApplyPreferences( preferences );

            logic.Board.Draw( renderManager, gameTime );
            PlayerBlock.DrawInstanceBlocks( renderManager, gameTime );
            // Main Scene
            // Set device properties and clear depth
            renderManager.BeginFrameRendering( sceneState );
            graphics.GraphicsDevice.Clear( ClearOptions.DepthBuffer, Color.Gray, 1, 0 );
            renderManager.Render();

            // Water
            GraphicsDevice.BlendState = OneOne;

            // Water is drawn after renderManager.Render with additive One/One blending, so it adds
            // to the scene already drawn, and with culling off so both faces show.
            GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            RenderMesh( water, waterMeshToObject * sceneWorld, sceneState, waterEffect, waterReflectionTarget.GetTexture(), refractionTarget.GetTexture() );

            // Put back the opaque, counter-clockwise-culling defaults so the HUD and menus drawn
            // later are not additive.
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

            renderManager.EndFrameRendering();
            sceneState.EndFrameRendering();

            ///<remarks>HUD is drawn after the main scene render is finished</remarks>
            if ( drawHud ) {
                HUDManager.Instance.DrawHUD( gameTime );
                if ( !Guide.IsVisible ) {
                    // Draw menu if any
                    frontEndController.Draw( spriteBatch, gameTime );
                }
            }

            if ( displayRenderStats ) {
                LightingSystemStatisticsInfo stats = LightingSystemStatistics.GetStatisticsInfo();
                stats.Render( GraphicsDevice,
                    LightingSystemStatisticsInfo.RenderCategories.Memory,
                    new Vector2( 100, 100 ), Vector2.One, Color.White, gameTime );
            }
            base.Draw( gameTime );
        }

        /// <summary>
        /// Renders the scene to the specified target using the target's own
        /// preferences and scene state
        /// </summary>
        /// <param name="target"></param>
        protected void RenderTarget( RenderTargetHelper target ) {
            // Switches to the target's own preferences; Draw switches back to preferences before
            // the main pass.
            renderManager.ApplyPreferences( target.Preferences );
            //we are setting up the render manager to be able to draw objects in the render list
            //if we omit visible objects will not be drawn
            renderManager.BeginFrameRendering( target.SceneState );
            //render sky above/below water
            RenderSky( target.SceneState );
            //renders to our render target
            renderManager.Render();
            renderManager.EndFrameRendering();
        }

        /// <summary>
        /// renders a mesh with the given effect and reflection/refraction textures
        /// </summary>
        /// <param name="mesh">Mesh to render</param>
        /// <param name="meshtoworld">Mesh object space to world space transform matrix</param>
        /// <param name="scenestate">Scene state that contains the view and projection matrices</param>
        /// <param name="effect">Effect that will actually render the mesh</param>
        /// <param name="reflecttexture">Reflection target for the mesh</param>
        /// <param name="refracttexture">Refraction target for the mesh</param>
        protected void RenderMesh( ModelMesh mesh, Matrix meshtoworld, ISceneState scenestate, SasEffect effect, Texture2D reflecttexture, Texture2D refracttexture ) {

            // Set matrices.
            effect.World = meshtoworld;
            effect.View = scenestate.View;
            effect.Projection = scenestate.Projection;

            // refresh texture parameters
            effect.Parameters["ReflectTexture"].SetValue( reflecttexture );

            // Each named parameter must exist in the Water effect; a missing name gives a null
            // parameter and SetValue throws.
            effect.Parameters["RefractTexture"].SetValue( refracttexture );

            // The bump texture is read from the first mesh part's lighting effect, whose normal
            // map Update swaps every frame; if that part has no LightingEffect, BumpTexture keeps
            // whatever it held before.
            Effect oldFX = mesh.MeshParts[0].Effect;
            if ( oldFX is LightingEffect ) {
                effect.Parameters["BumpTexture"].SetValue( ( oldFX as LightingEffect ).NormalMapTexture );
            }


            for ( int p = 0; p < effect.CurrentTechnique.Passes.Count; p++ ) {
                EffectPass pass = effect.CurrentTechnique.Passes[p];

                // Begin pass.
                pass.Apply();

                ModelRenderHelper.Render( GraphicsDevice, mesh );

            }


        }

        /// <summary>
        /// Submits the current seaplane
        /// </summary>
        public void SubmitSeaPlane() {
            // Submit ground plane
            renderManager.SubmitRenderableObject( seaPlane, seaPlaneMatrix, false, ObjectLifeSpan.Scene );
            // Submit terrain rings
            if ( terrainRing.Meshes.Count > 1 ) {
                // When the ring model has more than one mesh, only the mesh at index 1 is
                // submitted, otherwise the whole model; with a Scene lifespan they stay in the
                // list across frames, unlike the water.
                renderManager.SubmitRenderableObject( terrainRing, terrainRing.Meshes[1], terrainRingMatrix, false, ObjectLifeSpan.Scene );
            }
            else {
                renderManager.SubmitRenderableObject( terrainRing, terrainRingMatrix, false, ObjectLifeSpan.Scene );
            }
        }

        /// <summary>
        /// renders the sky sphere with depth buffering off
        /// </summary>
        /// <param name="scenestate"></param>
        protected void RenderSky( ISceneState scenestate ) {
            // With depth testing and writing off the sphere leaves no depth, so everything drawn
            // after it covers it; the state is restored below, or the render list would draw
            // without depth testing.
            graphics.GraphicsDevice.DepthStencilState = DepthStencilState.None;

            for ( int j = 0; j < skySphere.Meshes.Count; j++ ) {
                ModelMesh mesh = skySphere.Meshes[j];
                for ( int k = 0; k < mesh.Effects.Count; k++ ) {
                    if ( mesh.Effects[k] is BasicEffect ) {
                        BasicEffect e = ( BasicEffect ) mesh.Effects[k];
                        e.World = skySphereMatrix;
                        e.View = scenestate.View;
                        e.Projection = scenestate.Projection;
                    }
                }

                mesh.Draw();
            }
            graphics.GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        }

        public static void Print( string s )
        {
        }

        public static void Print( string s, params object[] args )
        {
        }

        public static void TraceInformation( string s, params object[] args )
        {
        }
        public static void TraceInformation( string s )
        {
        }

        public static void TraceIndent()
        {
        }

        public static void DebugIndent()
        {
        }
    }
}
