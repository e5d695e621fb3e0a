/*
 * Boots the game scene and carries it from the menu choice to a playable world, using static
 * fields such as GameMode, WorldSize and SaveGameName that are set before the scene loads. Awake
 * resets speed and settings, copies built-in designs, starts the network server or client for the
 * chosen mode and applies PlayerPrefs to audio, video and display components. StartGame runs
 * either from Begin or, in the prefab editor, straight from Awake. It resets world subsystems,
 * mutes sound effects and starts chunk generation or a save load. WaitTillGenerated then polls
 * chunks and background workers and feeds a LoadingProgress value that only rises, which
 * SmoothProgressUpdate eases onto the slider. At the end it shows the UI, restores audio and sets
 * SceneReady, after which Update runs the autosave timer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Diagnostics;

using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Smaa;
using Steamworks;
using UnityStandardAssets.ImageEffects;
using Debug = UnityEngine.Debug;
using Colorful;

using Assets.Code.Commands;
using Assets.Code.Energy;
using Assets.Code.Entities;
using Assets.Code.Forge;
using Assets.Code.Library;
using Assets.Code.Plants;
using Assets.Code.Pathfinding;
using Assets.Code.UI.Selection;
using Assets.Code.TerrainGeneration;
using Assets.Code.Threading;
using Assets.Code.UI;
using Assets.Code.UI.BuildingTaskbar;
using Assets.Code.UI.Options;
using Assets.Code.Utility;
using Assets.Code.World;
using TOD;

namespace Assets.Code.Game
{
    /// <summary>
    /// <see cref="GameManager"/> Core Game Controller which loads worlds, saves games etc.
    /// </summary>
    public class GameManager : MonoBehaviour
    {
        /// <summary>
        /// Per-world-size animal caps set in the Inspector; GetAnimalCap picks one by the static
        /// WorldSize.
        /// </summary>
        [Header("Game Settings")]
        [SerializeField]
        private int animalCapSmall = 64;

        [SerializeField]
        private int animalCapMedium = 128;

        [SerializeField]
        private int animalCapLarge = 256;

        [SerializeField]
        private int animalCapExtraLarge = 512;

        [SerializeField]
        private int animalCapHuge = 1024;

        /// <summary>
        /// The serialized value only holds until Awake calls ApplyPlayerPrefs, which replaces it
        /// with the saved "objectdistance" or with 256 when no key exists.
        /// </summary>
        [SerializeField]
        private int objectDistance = 128;

        [SerializeField]
        private bool allowPortalSpawn = true;

        [SerializeField]
        private int terrainHeight = 128;

        [SerializeField]
        private float standardPerformDelay = 2500;

        /// <summary>
        /// Mirrors Time.timeScale: the speed setters write both together, and OnValidate pushes
        /// Inspector edits of this slider into the engine.
        /// </summary>
        [SerializeField]
        [Range(0, 20)]
        private float timeScale = 1f;

        /// <summary>
        /// Reported through GameSpeed and changed only alongside timeScale by the SetGameSpeed
        /// methods and the delayed pause.
        /// </summary>
        private GameSpeed gameSpeed = GameSpeed.Normal;

        /// <summary>
        /// Cleared by the error-log handler; it blocks SetGameSpeedNormal and SetGameSpeedFast, but
        /// SetGameSpeedPaused does not check it.
        /// </summary>
        private bool allowSpeedChange = true;

        /// <summary>
        /// When a new world is being loaded we record its terrain gen method here
        /// </summary>
        private TerrainGenerationMethod terrainMethod;

        /// <summary>
        /// Disabled in Awake and enabled again in StartGame for every mode, so no chunk work starts
        /// before the player begins.
        /// </summary>
        [SerializeField]
        private ChunkManager chunkManager;

        /// <summary>
        /// Null-checked in Awake, but StartGame's New and NetworkClient branches and Loader enable
        /// it without a check.
        /// </summary>
        [SerializeField]
        private PathFloodFillManager pffManager;

        /// <summary>
        /// Receives seed, world size and terrain method from GenerateSeed (new games) and
        /// InitNetwork (loaded games once connected).
        /// </summary>
        [SerializeField]
        private NetworkedGameInfo networkedGameInfo;

        /// <summary>
        /// Activated from Update when the client connection timeout has set
        /// displayConnectionErrorPanel.
        /// </summary>
        [SerializeField]
        private GameObject connectionErrorPanel;

        /// <summary>
        /// Kept inactive while the world generates and activated near the end of WaitTillGenerated.
        /// </summary>
        [SerializeField]
        private GameObject objectTracker;

        [SerializeField]
        private Controls controls;

        /// <summary>
        /// WaitTillGenerated activates this only for New and LoadGame during loading, then
        /// activates it for every mode once loading completes.
        /// </summary>
        [SerializeField]
        private GameObject processors;

        /// <summary>
        /// Supplies the version numbers shown in versionText and logged by LogDetails.
        /// </summary>
        [SerializeField]
        private BuildPlusSO build;

        [SerializeField]
        private Text versionText;

        /// <summary>
        /// Enabled once loading completes, after the NetworkClient branch of StartGame has disabled
        /// the GrassGrowController it finds.
        /// </summary>
        [SerializeField]
        private GrassGrowController grassGrowController;

        [SerializeField]
        private GameObject skyDome;

        [SerializeField]
        private GameObject rainSystem;

        [SerializeField]
        private GameObject snowSystem;

        /// <summary>
        /// The current world seed
        /// </summary>
        public int Seed;

        /// <summary>
        /// Both cameras get SetExtents after loading; only the main camera is activated by Loader
        /// and repositioned for the prefab editor.
        /// </summary>
        [SerializeField]
        private RtsVoxelCamera mainRtsCam;

        [SerializeField]
        private RtsVoxelCamera isoRtsCam;

        /// <summary>
        /// Limited to 2–100 in the Inspector and exposed read-only through StartingKin.
        /// </summary>
        [SerializeField]
        [Range(2, 100)]
        private int startingKin = 6;

        /// <summary>
        /// Activated in Awake and again when loading completes.
        /// </summary>
        [Header("UI Controls")]
        [SerializeField]
        public GameObject MainCanvas;

        /// <summary>
        /// Written by the SeedText setter as "Seed [text]".
        /// </summary>
        [SerializeField]
        private Text seedTextComponent;

        /// <summary>
        /// Update calls DoAutoSave on this when the autosave interval has elapsed.
        /// </summary>
        [SerializeField]
        private SaveGameDialog saveGameDialog;

        /// <summary>
        /// Warning shown a couple of frames before an autosave and hidden right after it.
        /// </summary>
        [SerializeField]
        private GameObject autoSaveDialog;

        [SerializeField]
        private Text loadingText;

        /// <summary>
        /// While this taskbar is active in the hierarchy, Update neither shows the autosave warning
        /// nor saves, though the timer keeps running.
        /// </summary>
        [SerializeField]
        BuildingTaskbar buildingTaskbar;

        [Header("EditorOnly")]
        public WorldSize editorWorldSize;

        public bool overrideWorldSize;

        /// <summary>
        /// Shown for new games so a seed can be chosen. Only Awake null-checks it; StartGame and
        /// WaitTillGenerated use it directly.
        /// </summary>
        [Header("NewGameScreen")]
        [SerializeField]
        private GameObject seedPanel;

        [SerializeField]
        private GameObject loadingPanel;

        /// <summary>
        /// Driven by SmoothProgressUpdate from LoadingProgress.
        /// </summary>
        [SerializeField]
        private Slider loadingSlider;

        /// <summary>
        /// Hidden from Awake until loading completes, and hidden again by the error-log handler.
        /// </summary>
        [SerializeField]
        private GameObject userInterface;

        /// <summary>
        /// Started once, when WaitTillGenerated finishes.
        /// </summary>
        [SerializeField]
        private AudioSource backgroundMusic;

        [SerializeField]
        public GameObject[] BabyPrefabs;

        /// <summary>
        /// The current game mode
        /// </summary>
        public static GameMode GameMode;

        /// <summary>
        /// Game Difficulty Setting
        /// </summary>
        public static GameDifficulty GameDifficulty = GameDifficulty.Normal;

        /// <summary>
        /// The World Size
        /// </summary>
        public static WorldSize WorldSize;

        /// <summary>
        /// The save game name
        /// </summary>
        public static string SaveGameName = "MySaveGame";

        /// <summary>
        /// Automatically save every x mins
        /// </summary>
        public static int AutoSaveMins = 15;

        /// <summary>
        /// The IP for the host we connect to
        /// </summary>
        public static string HostIP;

        /// <summary>
        /// The lan IP for the host we connect to
        /// </summary>
        public static string HostLanIP;

        /// <summary>
        /// Steam Connected Lobby
        /// </summary>
        public static CSteamID ConnectedLobby;

        /// <summary>
        /// The tutorial to activate
        /// </summary>
        public static string TutorialToActivate;

        /// <summary>
        /// Set by every Awake, so Instance returns the most recently awakened manager; OnDestroy
        /// does not clear it.
        /// </summary>
        private static GameManager instance;

        private static bool unityPerfInit;

        /// <summary>
        /// When raised the scene is loaded and all chunks have been initialized
        /// </summary>
        public event Action OnSceneReady;

        /// <summary>
        /// Returns the default animal cap for this world size
        /// </summary>
        /// <returns></returns>
        public int GetAnimalCap()
        {
            // Fallback for world sizes the switch does not list; for example the prefab editor
            // sets WorldSize.PrefabEditor, so its cap is 256.
            var cap = 256;

            switch (WorldSize)
            {
                case WorldSize.Small:
                    cap = animalCapSmall;
                    break;

                case WorldSize.Medium:
                    cap = animalCapMedium;
                    break;

                case WorldSize.Large:
                    cap = animalCapLarge;
                    break;

                case WorldSize.ExtraLarge:
                    cap = animalCapExtraLarge;
                    break;

                case WorldSize.Huge:
                    cap = animalCapHuge;
                    break;
            }

            return cap;
        }

        /// <summary>
        /// The current terrain height
        /// </summary>
        public int TerrainHeight
        {
            get
            {
                return terrainHeight;
            }
        }

        /// <summary>
        /// Returns the delay between actions (higher for high speed gameplay)
        /// </summary>
        public float StandardPerformDelay
        {
            get
            {
                return standardPerformDelay;
            }
        }

        /// <summary>
        /// Game Instance
        /// </summary>
        public static GameManager Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Returns the rain system for enabling and disabling weather
        /// </summary>
        public GameObject RainSystem
        {
            get
            {
                return rainSystem;
            }
        }

        /// <summary>
        /// Returns the snow system for enabling and disabling weather
        /// </summary>
        public GameObject SnowSystem
        {
            get
            {
                return snowSystem;
            }
        }

        /// <summary>
        /// Returns the current game speed
        /// </summary>
        public GameSpeed GameSpeed
        {
            get
            {
                return gameSpeed;
            }
        }

        /// <summary>
        /// The amount of starting kin
        /// </summary>
        public int StartingKin
        {
            get { return startingKin; }
        }

        /// <summary>
        /// Netwroked Game Info Provider
        /// </summary>
        public NetworkedGameInfo NetworkedGameInfo
        {
            get
            {
                return networkedGameInfo;
            }
        }
        
        /// <summary>
        /// Unity calls this in the editor when Inspector values change, so dragging the timeScale
        /// slider changes game speed at once; gameSpeed is left as it was.
        /// </summary>
        public void OnValidate() {

            Time.timeScale = timeScale;

        }
        
        /// <summary>
        /// Sets game speed to normal
        /// </summary>
        public void SetGameSpeedNormal()
        {
            // After an error has been logged the request is ignored and the current speed stays.
            if (allowSpeedChange)
            {
                // The chained assignment keeps the serialized field and the engine value equal.
                Time.timeScale = timeScale = 1;
                gameSpeed = GameSpeed.Normal;
            }
        }

        /// <summary>
        /// Sets game speed to fast
        /// </summary>
        public void SetGameSpeedFast()
        {
            if (allowSpeedChange)
            {
                // Fast is a fixed 1.5x multiplier on game time.
                Time.timeScale = timeScale = 1.5f;
                gameSpeed = GameSpeed.Fast;
            }
        }

        /// <summary>
        /// Shared between SetGameSpeedPaused and PauseAfterDelay: each call resets both, and the
        /// coroutine counts pauseDelayElapsed up to delaySet.
        /// </summary>
        float delaySet;
        float pauseDelayElapsed;

        /// <summary>
        /// Pauses the game, supplying a delay denotes the delay before pausing is set
        /// </summary>
        /// <param name="delay"></param>
        public void SetGameSpeedPaused(float delay)
        {
            // Zero or a negative delay pauses at once; a positive delay defers the pause to a
            // coroutine.
            if (delay > 0)
            {
                delaySet = delay;
                pauseDelayElapsed = 0;
                // The coroutine counts scaled Time.deltaTime, so at Fast speed a 3-second delay
                // ends after about 2 real seconds, and it makes no progress while timeScale is
                // already 0.
                StartCoroutine(PauseAfterDelay());
            }
            else
            {
                Time.timeScale = timeScale = 0;
                gameSpeed = GameSpeed.Paused;
            }
        }

        private IEnumerator PauseAfterDelay()
        {
            while (pauseDelayElapsed < delaySet)
            {
                pauseDelayElapsed += Time.deltaTime;
                yield return null;
            }

            Time.timeScale = timeScale = 0;
            gameSpeed = GameSpeed.Paused;
        }

        /// <summary>
        /// The timeout callback only sets this flag; Update shows the panel on its next frame and
        /// clears the flag.
        /// </summary>
        private bool displayConnectionErrorPanel;

        private void Awake()
        {
            // Built-in designs are copied before anything else so later code finds them under the
            // prefab save root.
            CopyPrefabDesigns();

            // Hidden by default; WaitTillGenerated still writes status text, but builds the
            // per-task worker breakdown only while this object is active.
            debugTextOutput.gameObject.SetActive(false);

            // Default method for new worlds; StartGame overrides it with PrefabEditor for the
            // prefab editor.
            TerrainMethod = TerrainGenerationMethod.Terrain;

            GameSettings.MOUSE_SENSITIVITY = PlayerPrefs.GetFloat("mouseSens", 1f);

            if (versionText != null)
            {
                // Produces strings such as "v1.2.3" for major 1, minor 2, build 3, with "f"
                // instead of "v" when GameInit.audioMode is set.
                versionText.text = string.Format("{0}{1}.{2}.{3}", GameInit.audioMode ? "f" : "v", build.build.CurrentVersion.major, build.build.CurrentVersion.minor, build.build.CurrentVersion.build);
            }

            Assets.Code.Tutorial.ObjectiveDefinitions.ResetObjectives();

            // The static flag may still be true from a previous scene; resetting it holds back
            // autosave and keeps SmoothProgressUpdate running.
            SceneReady = false;

            instance = this;
            // Every Error or Exception log from here on opens the crash dialog; OnDestroy removes
            // the handler.
            Application.logMessageReceived += Application_logMessageReceived;

            // Player controls stay off until WaitTillGenerated turns them back on.
            if (controls != null)
            {
                controls.enabled = false;
            }

            // first run
            if (!PlayerPrefs.HasKey("SettingsVersion") || PlayerPrefs.GetInt("SettingsVersion") != 4)
            {
                // A missing or different stored version wipes every saved preference and sets
                // quality level 2. The version is then stamped, so the wipe happens once, and
                // ApplyPlayerPrefs below finds no keys and keeps component defaults.
                PlayerPrefs.DeleteAll();
                QualitySettings.SetQualityLevel(2);
                PlayerPrefs.SetInt("SettingsVersion", 4);
            }

            // The previous scene may have left Time.timeScale at 0 or 1.5; a fresh instance has
            // allowSpeedChange set, so this restores 1.
            SetGameSpeedNormal();

            if (MainCanvas != null)
            {
                MainCanvas.SetActive(true);
            }

            if (userInterface != null)
            {
                userInterface.SetActive(false);
            }

            // New hosts a server, shows the seed panel and fills in a random seed. World
            // generation waits until Begin is called.
            if (GameMode == GameMode.New)
            {
                ForgeServer.Instance.StartServer();
                if(seedPanel != null)
					seedPanel.SetActive(true);

                GenerateDefaultSeed();
            }
            else if (GameMode == GameMode.NetworkClient)
            {
                // A client shows the loading panel and connects to HostIP/HostLanIP; a timeout
                // raises the connection error panel through the flag above.
                loadingPanel.SetActive(true);

                Debug.Log("Attempt Connect to Server @ " + HostIP);
                ForgeServer.Instance.OnClientConnectTimeout += () =>
                    {
                        displayConnectionErrorPanel = true;
                    };

                ForgeServer.Instance.StartClient(HostIP, HostLanIP);
            }
            else if (GameMode == GameMode.LoadGame)
            {
                // The handler is registered before the server starts, so seed, world size and
                // terrain method are pushed to networkedGameInfo once the connected event fires.
                BeardedManStudios.Network.Networking.connected += (nc) => InitNetwork();

                ForgeServer.Instance.StartServer();
            }

            else if (GameMode == GameMode.PrefabEditor)
            {
                // Forced before the chunk manager copies WorldSize below.
                WorldSize = WorldSize.PrefabEditor;
            }

            // The chunk manager takes the static WorldSize here; SetWorldSize changes both later
            // if the menu picks another size.
            chunkManager.enabled = false;
            chunkManager.WorldSize = WorldSize;
            if (pffManager != null)
            {
                pffManager.enabled = false;
            }

            // Runs after the settings-version check, so a wiped store leaves every component at
            // its serialized value.
            ApplyPlayerPrefs();

            // The prefab editor calls StartGame directly instead of going through Begin, so the
            // started flag stays false.
            if (GameMode == GameMode.PrefabEditor)
            {
                ForgeServer.Instance.StartServer();
                if (seedPanel != null)
                    seedPanel.SetActive(false);

                loadingPanel.SetActive(true);
                StartGame();
            }
        }

        /// <summary>
        /// Copies the StreamingAssets tree into GameSettings.PrefabSaveRoot, overwriting files of
        /// the same name. Any failure is only logged, so startup carries on without the designs.
        /// </summary>
        static void CopyPrefabDesigns()
        {
            var sourcePath = Application.streamingAssetsPath;
            var targetPath = GameSettings.PrefabSaveRoot;

            try
            {
                CopyFilesRecursively(new DirectoryInfo(sourcePath), new DirectoryInfo(targetPath));
            }
            catch (Exception ex)
            {
                Debug.Log("Error copying built-in designs --> [Exception]\n" + ex.Message + "\n[Stack]\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Copies a directory to a new directory
        /// </summary>
        /// <param name="source"></param>
        /// <param name="target"></param>
        static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            // Subfolders are handled first; CreateSubdirectory returns the existing folder when it
            // is already there, so reruns merge into the target.
            foreach (DirectoryInfo dir in source.GetDirectories())
            {
                CopyFilesRecursively(dir, target.CreateSubdirectory(dir.Name));
            }

            foreach (FileInfo file in source.GetFiles())
            {
                // skip meta
                if (file.Extension.EndsWith("meta"))
                    continue;

                // Overwrite is true, so the shipped copy replaces a same-named file already in the
                // target on every start.
                file.CopyTo(System.IO.Path.Combine(target.FullName, file.Name), true);
            }
        }

        /// <summary>
        /// Real seconds since the last autosave, counted with unscaled time so pausing the game
        /// does not delay it.
        /// </summary>
        float autoSaveTimer;

        private void Update()
        {
            // Consumes the flag set by the client timeout callback and shows the panel once.
            if (displayConnectionErrorPanel)
            {
                displayConnectionErrorPanel = false;
                connectionErrorPanel.SetActive(true);
            }

            if (SceneReady)
            {
                // Autosave only runs for host modes, New and LoadGame, and only when AutoSaveMins
                // is positive.
                if (GameMode == GameMode.New || GameMode == GameMode.LoadGame)
                {
                    if (AutoSaveMins > 0)
                    {
                        autoSaveTimer += Time.unscaledDeltaTime;

                        // With the building taskbar open nothing below runs, so an overdue save
                        // happens in the first frames after it closes.
                        if (!buildingTaskbar.gameObject.activeInHierarchy)
                        {

                            if (!autoSaveDialog.activeSelf)
                            {
                                // The warning appears when the deadline is within two frames; with
                                // AutoSaveMins 15 at 60 fps that is once the timer reaches about
                                // 899.97 of 900 seconds.
                                if (autoSaveTimer + Time.unscaledDeltaTime * 2f >= AutoSaveMins * 60)
                                {
                                    Selection2D.Instance.ResetSelection();
                                    autoSaveDialog.SetActive(true);

                                    // If the timer is already past the deadline, it is pulled back
                                    // just under it. Then the warning stays visible for about two
                                    // frames before the check below saves.
                                    if (autoSaveTimer >= AutoSaveMins * 60)
                                    {
                                        autoSaveTimer = AutoSaveMins * 60 - (Time.unscaledDeltaTime * 2f);
                                    }
                                }
                            }

                            // Saves, resets the timer to zero and hides the warning in the same
                            // frame.
                            if (autoSaveTimer >= AutoSaveMins * 60)
                            {
                                autoSaveTimer = 0;
                                saveGameDialog.DoAutoSave();
                                autoSaveDialog.SetActive(false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the world size of the scene
        /// </summary>
        /// <param name="ws"></param>
        public void SetWorldSize(WorldSize ws)
        {
            // Keeps the static WorldSize and the chunk manager's copy equal.
            chunkManager.WorldSize = WorldSize = ws;
        }

#pragma warning disable 414, 169
        [Header("CrashHandling")]
        [SerializeField]
        private GameObject crashDialog;
#pragma warning restore 414, 169

        private void OnDestroy()
        {
            Application.logMessageReceived -= Application_logMessageReceived;
        }

        /// <summary>
        /// Handles reporting when the game crashes
        /// </summary>
        private void Application_logMessageReceived(string condition, string stackTrace, LogType type)
        {            
            // Any Error or Exception log, not only a fatal one, opens the dialog and hides the UI,
            // object tracker and terrain.
            if (type == LogType.Error || type == LogType.Exception)
            {
                crashDialog.SetActive(true);
                userInterface.SetActive(false);
                Engine.ObjectTracker.gameObject.SetActive(false);
                Engine.TerrainEntity.gameObject.SetActive(false);

                // disable ability to change game speed when crash occurs
                allowSpeedChange = false;

                // The reference code is the stack trace's hash in hex, e.g. 255 gives "(Ref: FF)"
                // and -1 gives "(Ref: FFFFFFFF)".
                crashDialog.FindChild("BugID", true).GetComponent<Text>().text = string.Format("(Ref: {0:X})", stackTrace.GetHashCode());
            }
        }

        /// <summary>
        /// Keeps Begin from starting the load more than once.
        /// </summary>
        bool started;

        /// <summary>
        /// Start the game, initiating the game loading process
        /// </summary>
        public void Begin()
        {
            // Later calls after the first do nothing.
            if (!started)
            {
                started = true;
                StartGame();
            }
        }

        /// <summary>
        /// Each group's mixer exposes a volume parameter named after it, which ApplyAudioPrefs sets
        /// from preferences.
        /// </summary>
        [Header("Audio")]
        [SerializeField]
        AudioMixerGroup masterMixer;

        [SerializeField]
        AudioMixerGroup musicMixer;

        [SerializeField]
        AudioMixerGroup sfxMixer;

        [SerializeField]
        AudioMixerGroup uiMixer;

        /// <summary>
        /// Post-processing and light components that ApplyPlayerPrefs switches on, off or tunes
        /// from saved settings.
        /// </summary>
        [Header("Video")]
        [SerializeField]
        Light sunLight;

        [SerializeField]
        Antialiasing fxaa;

        [SerializeField]
        Smaa.SMAA smaa;

        [SerializeField]
        SSAOPro ssaoPro;

        [SerializeField]
        VignetteAndChromaticAberration vignetteAndChromaticAberration;

        [Header("Display")]
        [SerializeField]
        BrightnessContrastGamma displaySettings;

        [SerializeField]
        BrightnessContrastGamma isoDisplaySettings;

        [Header("Settings")]
        [SerializeField]
        GameObject minimap;

        [SerializeField]
        RtsVoxelCameraMouse voxelMouse;

        /// <summary>
        /// QuitGame saves each controller's settings before shutting down.
        /// </summary>
        [Header("Settings Controllers")]
        [SerializeField]
        VideoController videoController;

        [SerializeField]
        AudioController audioController;

        [SerializeField]
        DisplayController displayController;

        [SerializeField]
        SettingsController settingsController;

        /// <summary>
        /// Sound-effect level saved when StartGame mutes effects, restored when WaitTillGenerated
        /// finishes.
        /// </summary>
        float origSfxValue;

        [Header("Debugging")]
        [SerializeField]
        Text debugTextOutput;

        /// <summary>
        /// When set, WaitTillGenerated skips its waits for background workers, plant placement and
        /// path flood fill.
        /// </summary>
        [SerializeField]
        bool lessWaiting;

        /// <summary>
        /// Applies saved settings
        /// </summary>
        private void ApplyPlayerPrefs()
        {
            // The lowercase key wins when present; otherwise the value is the one Awake has just
            // stamped under "SettingsVersion".
            var currentVersion = 0;

            if (PlayerPrefs.HasKey("settingsversion"))
            {
                currentVersion = (PlayerPrefs.GetInt("settingsversion"));
            }
            else if (PlayerPrefs.HasKey("SettingsVersion"))
            {
                currentVersion = PlayerPrefs.GetInt("SettingsVersion");
            }
            
            // Audio preferences are applied first, independent of the settings version.
            ApplyAudioPrefs();

            if (PlayerPrefs.HasKey("shadows"))
            {
                var shadowMode = PlayerPrefs.GetInt("shadows");

                // migrate shadow settings if last time wasn't latest version
                if (currentVersion != 4)
                {
                    // A settings version other than 4 replaces the saved shadow choice with mode
                    // 2.
                    shadowMode = 2;
                }

                // Stored statically so ConfigureShadows can apply the same mode to objects created
                // later.
                GameManager.shadowMode = shadowMode;
                // Any nonzero mode gives the sun soft shadows; 0 turns them off.
                sunLight.shadows = shadowMode != 0 ? LightShadows.Soft : LightShadows.None;
                VideoController.ConfigureShadows(shadowMode);                
            }

            if (PlayerPrefs.HasKey("AA"))
            {
                var aa = PlayerPrefs.GetString("AA");

                // "FXAA" and "SMAA" each enable one filter; any other string turns both off. With
                // no key saved, both keep their serialized state.
                switch (aa)
                {
                    case "FXAA":
                        fxaa.enabled = true;
                        smaa.enabled = false;
                        break;

                    case "SMAA":
                        fxaa.enabled = false;
                        smaa.enabled = true;
                        break;

                    default:

                        fxaa.enabled = false;
                        smaa.enabled = false;
                        break;
                }
            }

            if (PlayerPrefs.HasKey("SSAO"))
            {
                var ssao = PlayerPrefs.GetString("SSAO");
                // "Off" disables the effect; "Very Low" is renamed to match the enum, and any
                // other string must match a SampleCount name exactly or Enum.Parse throws out of
                // Awake.
                if (ssao == "Off")
                {
                    ssaoPro.enabled = false;
                }
                else
                {
                    ssaoPro.enabled = true;

                    if (ssao == "Very Low")
                        ssao = "VeryLow";

                    ssaoPro.Samples = (SSAOPro.SampleCount)Enum.Parse(typeof(SSAOPro.SampleCount), ssao);
                }
            }

            if (PlayerPrefs.HasKey("vignette"))
            {
                var val = PlayerPrefs.GetInt("vignette");
                // Saved value 1 turns the effect on at a fixed strength; any other value sets it
                // to zero.
                vignetteAndChromaticAberration.intensity = val == 1 ? 0.117f : 0f;
            }

            if (PlayerPrefs.HasKey("chromatic"))
            {
                var val = PlayerPrefs.GetInt("chromatic");
                vignetteAndChromaticAberration.chromaticAberration = val == 1 ? 1.94f : 0f;
            }

            if (PlayerPrefs.HasKey("drawdistance"))
            {
                var val = PlayerPrefs.GetFloat("drawdistance");
                // Far clip scales linearly with the saved fraction: 0 gives 144, 0.5 gives 584, 1
                // gives 1024.
                Engine.MainCamera.farClipPlane = 144 + (880 * val);
            }

            if (PlayerPrefs.HasKey("objectdistance"))
            {
                var val = PlayerPrefs.GetInt("objectdistance");
                objectDistance = val;
            }
            else
            {
                // With no saved value the distance becomes 256, replacing the serialized default.
                objectDistance = 256;
            }

            if (PlayerPrefs.HasKey("particles"))
            {
                var val = PlayerPrefs.GetInt("particles");
                // 0 and 1 map to themselves and every other value to 2, e.g. a stored 5 gives
                // quality 2, while ConfigureParticles still receives the raw value.
                ParticleQuality = (ParticleQuality)(val == 0 ? 0 : val == 1 ? 1 : 2);
                VideoController.ConfigureParticles(val);
            }

            // The component stays enabled only while at least one of its two effects is above
            // zero.
            vignetteAndChromaticAberration.enabled = vignetteAndChromaticAberration.chromaticAberration > 0 || vignetteAndChromaticAberration.intensity > 0;

            ApplyDisplaySettings();

            if (PlayerPrefs.HasKey("minimap"))
            {
                // Only a stored 0 hides the minimap; any other number shows it.
                minimap.SetActive(!(PlayerPrefs.GetInt("minimap") == 0));
            }

            if (PlayerPrefs.HasKey("screenEdge"))
            {
                voxelMouse.AllowScreenEdgeMove = !(PlayerPrefs.GetInt("screenEdge") == 0);
            }

            if (PlayerPrefs.HasKey("autosave"))
            {
                // A stored 0 or negative value turns autosave off, since Update requires
                // AutoSaveMins above 0.
                AutoSaveMins = PlayerPrefs.GetInt("autosave");
            }
        }

        /// <summary>
        /// Keys that are missing leave the main profile unchanged, but the iso profile is
        /// overwritten from it either way.
        /// </summary>
        private void ApplyDisplaySettings()
        {
            if (PlayerPrefs.HasKey("brightness"))
            {
                displaySettings.Brightness = PlayerPrefs.GetFloat("brightness");
            }

            if (PlayerPrefs.HasKey("contrast"))
            {
                displaySettings.Contrast = PlayerPrefs.GetFloat("contrast");
            }

            if (PlayerPrefs.HasKey("gamma"))
            {
                displaySettings.Gamma = PlayerPrefs.GetFloat("gamma");
            }

            isoDisplaySettings.Brightness = displaySettings.Brightness;
            isoDisplaySettings.Contrast = displaySettings.Contrast;
            isoDisplaySettings.Gamma = displaySettings.Gamma;
        }

        /// <summary>
        /// The cameras found here are turned off while the resolution and full-screen state change
        /// and turned back on at the end.
        /// </summary>
        public static void ApplyVideoSettings()
        {
            Camera [] cameras = GameObject.FindObjectsOfType<Camera>();
            
            foreach(var c in cameras)
            {
                c.enabled = false;
            }

            // All three keys are needed. Only width and height are checked against
            // Screen.resolutions; the refresh rate is passed through unchecked.
            if (PlayerPrefs.HasKey("res_width") && PlayerPrefs.HasKey("res_height") && PlayerPrefs.HasKey("res_hz"))
            {
                var fullscreen = PlayerPrefs.HasKey("fullScreen") && PlayerPrefs.GetInt("fullScreen") == 1;

                var width = PlayerPrefs.GetInt("res_width");
                var height = PlayerPrefs.GetInt("res_height");
                var hz = PlayerPrefs.GetInt("res_hz");
                                
                if (ValidResolution(width, height))
                {
                    Screen.SetResolution(width, height, fullscreen, hz);
                }
                else
                {
                    // A saved size the monitor does not list falls back to the last listed
                    // resolution in full screen.
                    SetToDesktopResolution();
                }
            }

            // Full screen is applied again on its own, so it also takes effect when no resolution
            // was saved.
            if (PlayerPrefs.HasKey("fullScreen"))
            {
                var fullScreen = PlayerPrefs.GetInt("fullScreen") == 1;
                if (Screen.fullScreen != fullScreen)
                {
                    Screen.fullScreen = fullScreen;
                }
            }

            if (PlayerPrefs.HasKey("vsync"))
            {
                // The saved number is written straight into vSyncCount.
                QualitySettings.vSyncCount = PlayerPrefs.GetInt("vsync");
            }

            foreach (var c in cameras)
            {
                c.enabled = true;
            }
        }

        /// <summary>
        /// Selects the highest possible resolution for the resolution we last had, a fallback
        /// </summary>
        private static void SetToDesktopResolution()
        {                        
            // Uses the last entry of Screen.resolutions; an empty list makes Last throw
            // InvalidOperationException.
            var width = Screen.resolutions.Last().width;
            var height = Screen.resolutions.Last().height;            
            Screen.SetResolution(width, height, true);
        }

        /// <summary>
        /// Checks a resolution is valid
        /// </summary>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        private static bool ValidResolution(int width, int height)
        {
            // Matches on width and height only, so any refresh rate at that size counts as valid.
            return Screen.resolutions.Any(r => r.width == width && r.height == height);
        }

        /// <summary>
        /// Set the audio settings from preferences
        /// </summary>
        private void ApplyAudioPrefs()
        {
            // Each saved value is written to the mixer parameter of the same name; missing keys
            // leave the mixer as it is.
            if (PlayerPrefs.HasKey("masterVolume"))
            {
                masterMixer.audioMixer.SetFloat("masterVolume", PlayerPrefs.GetFloat("masterVolume"));
            }

            if (PlayerPrefs.HasKey("musicVolume"))
            {
                musicMixer.audioMixer.SetFloat("musicVolume", PlayerPrefs.GetFloat("musicVolume"));
            }

            if (PlayerPrefs.HasKey("sfxVolume"))
            {
                sfxMixer.audioMixer.SetFloat("sfxVolume", PlayerPrefs.GetFloat("sfxVolume"));
            }

            if (PlayerPrefs.HasKey("uiVolume"))
            {
                uiMixer.audioMixer.SetFloat("uiVolume", PlayerPrefs.GetFloat("uiVolume"));
            }
        }

        /// <summary>
        /// Starts the game
        /// </summary>
        private void StartGame()
        {
            LogDetails();

            skyDome.SetActive(true);

            // Progress is reset before the smoothing coroutine starts, so the slider eases up from
            // zero until SceneReady.
            LoadingProgress = 0;

            StartCoroutine(SmoothProgressUpdate());

            if (GameMode == GameMode.New)
            {
                // The New path clears terrain and tracked objects, mutes effects, deletes temp
                // save files and resets and configures chunks. It then starts the chunk processor
                // and waits in WaitTillGenerated.
                Engine.TerrainEntity.ResetData();
                Engine.ObjectTracker.gameObject.DestroyChildren();
                Engine.BlockManager.CacheValidIDs();

                // disable audio
                origSfxValue = sfxMixer.audioMixer.GetFloat("sfxVolume");
                // -80 dB is the floor of a Unity mixer, silencing effects during loading;
                // WaitTillGenerated restores origSfxValue.
                sfxMixer.audioMixer.SetFloat("sfxVolume", -80f);

                loadingPanel.SetActive(true);
                seedPanel.SetActive(false);

                // Deletes leftover files in this save's folder before the new world writes there.
                ClearTempData();

                pffManager.enabled = true;

                chunkManager.enabled = true;
                chunkManager.ResetChunks();

                // Tracked objects stay hidden while chunks build; WaitTillGenerated activates them
                // again.
                objectTracker.SetActive(false);
                PlantMasterController.Instance.ResetScene();
                EntityVolumeManager.Instance.ResetScene();
                chunkManager.Configure();

                chunkManager.RunProcessor();
                

                StartCoroutine(WaitTillGenerated());
            }
            else if (GameMode == GameMode.PrefabEditor)
            {
                // The prefab editor path runs like New, but does not enable the flood-fill manager
                // and hides the rain and snow systems.
                terrainMethod = TerrainGenerationMethod.PrefabEditor;

                Engine.TerrainEntity.ResetData();
                Engine.ObjectTracker.gameObject.DestroyChildren();
                Engine.BlockManager.CacheValidIDs();

                // disable audio
                origSfxValue = sfxMixer.audioMixer.GetFloat("sfxVolume");
                sfxMixer.audioMixer.SetFloat("sfxVolume", -80f);

                ClearTempData();

                chunkManager.enabled = true;
                chunkManager.ResetChunks();
                PlantMasterController.Instance.ResetScene();
                EntityVolumeManager.Instance.ResetScene();
                objectTracker.SetActive(false);
                chunkManager.Configure();
                chunkManager.RunProcessor();

                // These objects are looked up by name, so renaming them in the scene breaks this
                // lookup.
                GameObject.Find("RainCubeSystem").SetActive(false);
                GameObject.Find("SnowCubeSystem").SetActive(false);

                StartCoroutine(WaitTillGenerated());
            }
            else if (GameMode == GameMode.NetworkClient)
            {
                // disable audio
                origSfxValue = sfxMixer.audioMixer.GetFloat("sfxVolume");
                // The client path keeps existing terrain data and switches off the planter,
                // animals, work allocator, decoration remover and grass growth before configuring
                // chunks.
                sfxMixer.audioMixer.SetFloat("sfxVolume", -80f);

                seedPanel.SetActive(false);
                ClearTempData();

                pffManager.enabled = true;

                chunkManager.enabled = true;

                chunkManager.ResetChunks();

                objectTracker.SetActive(false);
                FindObjectOfType<BiomePlanter>().enabled = false;
                FindObjectOfType<AnimalManager>().enabled = false;
                FindObjectOfType<WorkAllocator>().enabled = false;
                FindObjectOfType<DecorationRemover>().enabled = false;
                FindObjectOfType<GrassGrowController>().enabled = false;
                chunkManager.Configure();
                chunkManager.RunProcessor();
                StartCoroutine(WaitTillGenerated());
            }
            else if (GameMode == GameMode.LoadGame)
            {
                Engine.TerrainEntity.ResetData();
                Engine.ObjectTracker.gameObject.DestroyChildren();
                Engine.BlockManager.CacheValidIDs();

                // For a loaded game, processors stay off and standard scene objects are destroyed;
                // planting and animals are disabled and chunks reset, then Loader takes over.
                processors.SetActive(false);

                // disable audio
                origSfxValue = sfxMixer.audioMixer.GetFloat("sfxVolume");
                sfxMixer.audioMixer.SetFloat("sfxVolume", -80f);

                Destroy(GameObject.Find("StandardObjects"));
                PlantMasterController.Instance.ResetScene();
                EntityVolumeManager.Instance.ResetScene();
                
                FindObjectOfType<BiomePlanter>().enabled = false;
                FindObjectOfType<AnimalManager>().enabled = false;
                seedPanel.SetActive(false);
                loadingPanel.SetActive(true);
                chunkManager.ResetChunks();

                chunkManager.enabled = true;

                objectTracker.SetActive(false);

                // Loader restores the save and only then runs the chunk processor, so chunks build
                // from loaded data.
                StartCoroutine(Loader());
            }
        }

        /// <summary>
        /// Logs the details.
        /// </summary>
        private void LogDetails()
        {
            Debug.Log("Starting -> " + GameMode.ToString());
            Debug.Log("Game Version -> " + build.build.CurrentVersion);
        }

        /// <summary>
        /// Loads a game
        /// </summary>
        /// <returns></returns>
        IEnumerator Loader()
        {
            // Load progress fills the first 60 percent of the bar, e.g. a reported 0.5 becomes
            // 0.3.
            Engine.LoadGame.Init(SaveGameName);

            Engine.LoadGame.ProgressUpdatedEvent += (v) =>
                UpdateProgress(v * 0.60f);

            Engine.LoadGame.ProgressUpdatedMessage += UpdateLoadingText;
            
            // Waits for the whole load coroutine before the chunk processor and flood-fill manager
            // start.
            yield return StartCoroutine(Engine.LoadGame.Load());

            chunkManager.RunProcessor();
            pffManager.enabled = true;

            // For LoadGame this skips the chunk-ready loop and goes straight to the worker wait.
            yield return StartCoroutine(WaitTillGenerated());

            UpdateLoadingText("Loading...");

            // The main camera is activated only after the whole load has finished.
            mainRtsCam.gameObject.SetActive(true);
        }

        /// <summary>
        /// Updates the loading text.
        /// </summary>
        /// <param name="text">The text.</param>
        void UpdateLoadingText(string text)
        {
			loadingText.text = text;
        }

        /// <summary>
        /// Waits the till generated.
        /// </summary>
        /// <returns></returns>
        IEnumerator WaitTillGenerated()
        {            
            // During loading, processors run only for New and LoadGame; the end of this method
            // activates them for every mode.
            processors.SetActive(GameMode == GameMode.New || GameMode == GameMode.LoadGame);

            if (GameMode != GameMode.LoadGame && GameMode != GameMode.PrefabEditor)
            {
                // New and NetworkClient wait until the processor has finished, every chunk is
                // ready and at least 20 chunks have terrain. That fills progress up to 0.3, e.g.
                // 50 of 100 ready gives 0.15.
                while (!chunkManager.ProcessFinished || chunkManager.Chunks.Any(c => !c.Ready) || (chunkManager.ChunksWithTerrain < 20))
                {
                    debugTextOutput.text = "Chunk Generation";

                    UpdateProgress(((float)chunkManager.Chunks.Count(c => c.Ready) / (float)chunkManager.Chunks.Length) * 0.30f);

                    yield return null;
                }
            }

            // Tracked objects are activated before workers drain so their placement work can run.
            Engine.ObjectTracker.gameObject.GetAllChildren().ForEach(g => g.SetActive(true));

            if (GameMode == GameMode.New)
            {
                // A new game gets its starting control setup here; other modes call EnableControls
                // after the UI appears.
                Controls.Instance.NewGameControls();
            }
            
            // Flood-fill processing starts before the worker wait so its jobs count toward it.
            Engine.PathFloodFillManager.ProcessingEnabled = true;

            yield return null;

            // Records the largest queue seen so progress shows how far the workers have drained
            // from their peak.
            int maxPlant = int.MinValue;

            // A new game uses a smaller share here because it has a second chunk phase below.
            var plantPhase = GameMode == GameMode.New ? .19f : .38f;

            // wait for other workers to finish
            if (!lessWaiting)
            {
                while (true)
                {
                    var count = Engine.WorkFactory.workers.Sum(w => w.Value.Count);

                    if (count > maxPlant)
                        maxPlant = count;

                    // For a new game with a peak of 200 and 50 left: 0.6 + (0.19 - 0.25 * 0.19) =
                    // 0.7425. If the first count is 0, the result is NaN, which UpdateProgress
                    // ignores.
                    UpdateProgress(0.6f + (plantPhase - ((float)count / (float)maxPlant) * plantPhase));

                    if (debugTextOutput.gameObject.activeInHierarchy)
                    {
                        // The per-task breakdown is built only while the debug text is visible,
                        // and any exception while building it is swallowed so the wait goes on.
                        try
                        {
                            var taskCounts = Engine.WorkFactory.workers.SelectMany(w => w.Value.Tasks).GroupBy(w => w.Description);
                            debugTextOutput.text = string.Format("Background Workers [{0}]", count) + " " + string.Join(", ", taskCounts.Select(t => t.Key + " [" + t.Count() + "]").ToArray());
                        }
                        catch { }
                    }

                    // The yield comes before the zero check, so the loop always waits one more
                    // frame after the queues empty.
                    yield return null;

                    if (count == 0)
                        break;
                }
            }

            if (GameMode == GameMode.New)
            {
                yield return null;

                float readyChunks;
                do
                {
                    readyChunks = chunkManager.Chunks.Count(c => c.Ready);
                    // This value falls as chunks become ready, e.g. 0 of 100 gives 0.98 and 100 of
                    // 100 gives 0.79, so only a reading above the current progress raises the bar.
                    UpdateProgress(0.79f + (plantPhase - readyChunks / chunkManager.Chunks.Length * plantPhase));
                    debugTextOutput.text = "Chunk Generation 2";

                    yield return null;
                }
                while (readyChunks < chunkManager.Chunks.Length);

                if (!lessWaiting)
                {
                    while (true)
                    {
                        // Polls every 2 seconds of scaled time until the planter is idle and the
                        // work factory has no work.
                        if (Engine.Planter.Processing || Engine.WorkFactory.HasWork)
                        {
                            debugTextOutput.text = "Plant+Object placement";

                            yield return new WaitForSeconds(2);
                        }
                        else
                        {
                            break;
                        }
                    }

                    yield return null;

                    while (true)
                    {
                        // Waits frame by frame until path flood fill reports that no more
                        // processing is required.
                        if (Engine.PathFloodFillManager.ProcessingRequired)
                        {
                            debugTextOutput.text = "Path floodfill";
                            yield return null;
                        }
                        else
                        {
                            break;
                        }
                    }
                }

                yield return null;
            }

            // show UI
            UpdateProgress(1);
            seedPanel.SetActive(false);
            loadingPanel.SetActive(false);
            MainCanvas.SetActive(true);
            // Controls disabled in Awake come back only now, after generation has finished.
            controls.enabled = true;

            // re-enable audio
            sfxMixer.audioMixer.SetFloat("sfxVolume", origSfxValue);

            // Music starts only after effects are unmuted and loading has finished.
            backgroundMusic.Play();

            if (processors != null)
            {
                processors.SetActive(true);
            }

            if (userInterface != null)
            {
                userInterface.SetActive(true);
            }

            // Camera bounds are set after the world exists so they match the generated terrain.
            mainRtsCam.SetExtents();
            isoRtsCam.SetExtents();
            
            objectTracker.SetActive(true);

            if (GameMode != GameMode.New)
            {
                Controls.Instance.EnableControls();
            }

            // load game controller doesn't get destroyed in some circumstances
            var loadGameControllers = FindObjectsOfType<LoadGameController>();
            // Only controllers that are not root objects are destroyed here; root ones are left
            // alone.
            if (loadGameControllers != null && loadGameControllers.Length > 0)
            {
                loadGameControllers.ForEach((l) =>
                    {
                        // root gets destroyed and will destroy this anyway, this is a workaround
                        if (l.gameObject.transform != l.gameObject.transform.root)
                            Destroy(l.gameObject);
                    });
            }

            // The energy range overlay starts hidden in every mode.
            EnergyStorage.ToggleDisplayEnergyRange(false);

            grassGrowController.enabled = true;

            // Setting this stops SmoothProgressUpdate, which then snaps the slider to the final
            // value, and lets Update start the autosave timer.
            SceneReady = true;

            if (OnSceneReady != null)
            {
                // Raised once per load after the UI is shown; handlers added later are not called
                // for this load.
                OnSceneReady();
            }

            if (GameMode == GameMode.PrefabEditor)
            {
                // The prefab editor fixes the weather to sunny, sets noon with time stopped and
                // hides HUD panels. It leaves only New, Load and Save on the button bar, grants
                // cheat items and moves the main camera close.
                var weather = GameObject.FindObjectOfType<Weather>();
                weather.DebugSetWeather(WeatherType.Sunny);
                weather.enabled = false;
                GameObject.FindObjectOfType<TOD_Sky>().Cycle.Hour = 12;
                GameObject.FindObjectOfType<TOD_Time>().ProgressTime = false;

                GameObject.Find("QuantityPanel").SetActive(false);
                GameObject.Find("StatusMessages").SetActive(false);
                // Only the minimap is null-checked; the other panels found by name must exist and
                // be active.
                var minimap = GameObject.Find("Minimap");
                if(minimap)
                    minimap.SetActive(false);
                GameObject.Find("NofiticationPanel").SetActive(false);
                var buttonBar = GameObject.Find("MasterIconPanel");
                buttonBar.FindChild("New", true).gameObject.SetActive(true);
                buttonBar.FindChild("Load", true).gameObject.SetActive(true);
                buttonBar.FindChild("Save", true).gameObject.SetActive(true);

                buttonBar.FindChild("Designs", true).gameObject.SetActive(false);
                buttonBar.FindChild("Idle", true).gameObject.SetActive(false);
                buttonBar.FindChild("Cancel", true).gameObject.SetActive(false);
                buttonBar.FindChild("WorkAllocation", true).gameObject.SetActive(false);
                buttonBar.FindChild("Inventory", true).gameObject.SetActive(false);
                buttonBar.FindChild("Mine", true).gameObject.SetActive(false);
                buttonBar.FindChild("QuarryZone", true).gameObject.SetActive(false);
                buttonBar.FindChild("FarmingZone", true).gameObject.SetActive(false);
                buttonBar.FindChild("AnimalZone", true).gameObject.SetActive(false);

                GameObject.Find("TimeOfDayText").SetActive(false);

                ChatController.Instance.DoCheatItems();

                // Puts the camera 3 units from a look-at point at (0, 12, -12) with rotation 0.
                var cam = mainRtsCam;
                cam.LookAtHeightOffset = 12f;
                cam.MinDistance = 0f;
                cam.Distance = 3f;
                cam.Rotation = 0f;
                cam.LookAt = new Vector3(0f, 12f, -12f);

                Controls.Instance.EnableControls();
            }

            // Final status shown when the debug overlay is visible.
            debugTextOutput.text = "Scene Ready";
        }

        /// <summary>
        /// Update loading progress, so progress never goes down
        /// </summary>
        void UpdateProgress(float value)
        {
            // Lower values are dropped, e.g. 0.5 followed by 0.4 leaves 0.5; NaN also fails this
            // comparison.
            if (value > LoadingProgress)
            {
                LoadingProgress = value;
            }
        }

        /// <summary>
        /// Gets the loading progress
        /// </summary>
        public static float LoadingProgress
        {
            // Static, so it survives scene changes; StartGame resets it to 0.
            get;
            private set;
        }

        /// <summary>
        /// Indicates whether the scene is ready
        /// </summary>
        public static bool SceneReady
        {
            // Static, so Awake clears it for each new scene and only WaitTillGenerated sets it.
            get;
            private set;
        }

        /// <summary>
        /// Smooth progress on UI
        /// </summary>
        /// <returns></returns>
        IEnumerator SmoothProgressUpdate()
        {
            while (!SceneReady)
            {
                // Each frame covers deltaTime/3 of the remaining gap, about 0.56 percent at 60
                // fps, so the bar eases toward its target.
                loadingSlider.value = Mathf.Lerp(loadingSlider.value, LoadingProgress, Time.deltaTime / 3);
                yield return null;
            }
            // Snaps to the exact value once the scene is ready.
            loadingSlider.value = LoadingProgress;
        }

        /// <summary>
        /// Clear temporary data
        /// </summary>
        void ClearTempData()
        {
            // if there are temporary files in this folder delete them
            var folder = GameSettings.SaveGameRoot + "/" + SaveGameName;
            // Only files directly in the folder are deleted; subfolders and their contents stay.
            if (Directory.Exists(folder))
            {
                Directory.GetFiles(folder).ToList().ForEach(File.Delete);
            }
        }

        /// <summary>
        /// Called by main menu Quit button.
        /// </summary>
        public void QuitGame()
        {
            // Settings are saved and background work stopped before Steam shuts down. Outside the
            // editor the process is killed at once, with no normal application quit.
            videoController.SaveSettings();
            audioController.SaveSettings();
            displayController.SaveSettings();
            settingsController.SaveSettings();
            Engine.WorkFactory.enabled = false;

            SteamAPI.Shutdown();

            if (Application.isEditor)
            {
                Debug.Log("Cannot quit the application (Application is editor).");
            }
            else
            {
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// Generates the default seed
        /// </summary>
        void GenerateDefaultSeed()
        {
            // Builds the text from six values of 0–254, since Next's upper bound is exclusive,
            // each in unpadded hex: 10 gives "A", 200 gives "C8". The result is 6 to 12 characters
            // long.
            var r = new System.Random();
            if (seedPanel != null)
            {
                seedPanel.GetComponentInChildren<InputField>().text = GetHex(r.Next(0, 255)) + GetHex(r.Next(0, 255)) + GetHex(r.Next(0, 255)) + GetHex(r.Next(0, 255)) + GetHex(r.Next(0, 255)) + GetHex(r.Next(0, 255));
            }
        }

        private string GetHex(int r)
        {
            return string.Format("{0:X}", r);
        }

        string seedText;
        /// <summary>
        /// The setter is internal and also refreshes the on-screen seed label.
        /// </summary>
        public string SeedText
        {
            get
            {
                return seedText;
            }
            internal set
            {
                seedText = value;
                seedTextComponent.text = string.Format("Seed [{0}]", value);
            }
        }

        /// <summary>
        /// The terrain gen method
        /// </summary>
        public TerrainGenerationMethod TerrainMethod
        {
            get
            {
                return terrainMethod;
            }
            set
            {
                terrainMethod = value;
            }
        }

        /// <summary>
        /// Gets or sets the object distance
        /// </summary>
        public int ObjectDistance
        {
            get
            {
                return objectDistance;
            }
            set
            {
                objectDistance = value;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [allow portal spawn].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [allow portal spawn]; otherwise, <c>false</c>.
        /// </value>
        public bool AllowPortalSpawn
        {
            get
            {
                return allowPortalSpawn;
            }
            set
            {
                allowPortalSpawn = value;
            }
        }

        /// <summary>
        /// Generates a seed from numeric or string input
        /// </summary>
        /// <param name="text"></param>
        public void GenerateSeed(string text)
        {
            // The typed text is shown as-is; the numeric Seed is derived from it below.
            SeedText = text;

            var r = new System.Random();
            if (string.IsNullOrEmpty(text))
            {
                // Empty text gives a random seed from seedMin up to, but not including, seedMax.
                Seed = r.Next(seedMin, seedMax);
            }
            else
            {
                var val = 0;

                for(var i = 0; i < text.Length; i++)
                {
                    var c = text[i];
                    // Each character adds c*375 plus c raised to i mod 4. For "A" (65) at index 0:
                    // 24375 + 1 = 24376; adding "B" (66) at index 1 brings the total to 49192.
                    val += (int)((c * 375) + Mathf.Pow(c, (i % 4)));
                    if(val > seedMax)
                    {
                        // Values above seedMax wrap by subtracting 4,000,000, e.g. 2,000,100
                        // becomes -1,999,900; no lower bound is checked.
                        val = seedMin + (val - seedMax);
                    }
                }
                
                Seed = val;

                // Only a new game with typed text pushes its settings to networkedGameInfo here; a
                // loaded game does it in InitNetwork.
                if (GameMode == GameMode.New)
                {
                    networkedGameInfo.SetSeed(val);
                    networkedGameInfo.SetWorldSize((int)WorldSize);
                    networkedGameInfo.SetTerrainGen((int)this.terrainMethod);
                }
            }
        }

        /// <summary>
        /// Initialize network
        /// </summary>
        private void InitNetwork()
        {
            // Runs from the connected event registered in Awake for loaded games, sending the
            // current Seed, WorldSize and terrain method.
            networkedGameInfo.SetSeed(Seed);
            networkedGameInfo.SetWorldSize((int)WorldSize);
            networkedGameInfo.SetTerrainGen((int)this.terrainMethod);
        }

        /// <summary>
        /// Bounds for random seeds and for the wrap-around in GenerateSeed.
        /// </summary>
        private const int seedMin = -2000000;
        private const int seedMax = 2000000;

        /// <summary>
        /// Gets the current shadowmode
        /// </summary>
        public static int shadowMode = 0;

        /// <summary>
        /// Configures a gameobject to display shadows based on the current video settings
        /// </summary>
        /// <param name="go"></param>
        public void ConfigureShadows(GameObject go)
        {
            // Applies the mode last set by ApplyPlayerPrefs to an object created later, so it
            // matches the rest of the scene.
            VideoController.SetShadowMode(GameManager.shadowMode, go);
        }

        /// <summary>
        /// Configures a gameobject to display particles based on the current video settings
        /// </summary>
        /// <param name="go"></param>
        public void ConfigureParticles(GameObject go)
        {
            // Applies the static ParticleQuality chosen in ApplyPlayerPrefs to the given object.
            VideoController.SetParticleQuality(ParticleQuality, go);
        }

        /// <summary>
        /// Sets the game difficulty
        /// </summary>
        /// <param name="gd"></param>
        public void SetDifficulty(GameDifficulty gd)
        {
            // Static, so the chosen difficulty carries over into scenes loaded later.
            GameDifficulty = gd;
            Debug.Log("GameDifficulty -> " + gd.ToString());
        }

        // The particle quality setting
        public static ParticleQuality ParticleQuality = ParticleQuality.Full;
    }
}
