using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// "MainScene": Engine, GameManager and the game's managers (terrain and chunks, workers, work allocation, objects,
    /// pathfinding, biomes and planting, Kin spawning, animals, weather, wind, time of day, network, save), the cameras
    /// with Controls, and the Canvas (seed and loading panels, taskbars, dialogs, messages, options, save dialog).
    /// </summary>
    public static class MainScene
    {
        static readonly string[] TaskIcons = { "New", "Load", "Save", "Designs", "Idle", "Cancel", "WorkAllocation", "Inventory", "Mine", "QuarryZone", "FarmingZone", "AnimalZone", "Seed", "Options" };

        public static void Build()
        {
            var scene = new Make();

            // Managers.
            var engine = scene.Root("Engine", "Engine", "GameProperties", "ToolRegister", "FoodRegister", "SpeechDatabase", "ActionSoundRegister",
                "ParticleRegister", "DebugWindow", "LoadGame", "SaveGame", "MeshPool", "UnityThreadManager", "PlantMasterController", "BlockReserve",
                "RendererManager", "EventManager", "ElectricFenceManager", "ConnectedBlocksProcessor", "HighlightManager");
            engine.AddComponent<AudioSource>();
            Make.Child(engine, "VisualizeWork", "VisualizeWork"); // active from the start: it hears of the work a load puts back
            var terrain = scene.Root("Infinite Terrain", "TerrainEntity", "ChunkManager", "BiomeTerrainGenerator", "TerrainOnDemandVoxelMeshExtractor",
                "Identifier", "PersistenceItems");
            var biomes = scene.Root("BiomeManager", "BiomeManager");
            scene.Root("WorkFactory", "WorkFactory");
            scene.Root("PathFloodFillManager", "PathFloodFillManager", "PathValidator");
            var tracker = scene.Root("ObjectTracker", "ObjectTracker", "Identifier", "PersistenceItems");
            var inventory = scene.Root("GlobalInventory", "Burden", "Identifier", "PersistenceItems");
            var selections = scene.Root("Selections", "Identifier", "PersistenceItems");
            var zones = scene.Root("Zones", "Identifier", "PersistenceItems");
            scene.Root("StandardObjects");
            Make.Child(scene.Root("CameraObjectRT-FarmingDialog"), "ObjectHolder"); // where the farm dialog shows the chosen crop
            // The sky before the processors: the night emitters find it when they wake.
            var sky = scene.Root("Sky Dome", "TOD_Sky", "TOD_Time", "TOD_WeatherManager");
            Make.Child(sky, "Light").AddComponent<Light>();
            var processors = scene.Root("Processors");
            var workAllocator = Make.Child(processors, "WorkAllocator", "WorkAllocator", "Identifier", "PersistenceItems"); // its work is saved
            // Not under Processors: a loaded or joined game switches them off after switching Processors off (GameManager.StartGame).
            scene.Root("BiomePlanter", "BiomePlanter");
            scene.Root("AnimalManager", "AnimalManager");
            Make.Child(processors, "KinSpawnManager", "KinSpawnManager", "PathValidator");
            Make.Child(processors, "PredatorSpawner", "PredatorSpawner");
            Make.Child(processors, "StorkManager", "StorkManager");
            Make.Child(processors, "GrassGrowController", "GrassGrowController");
            Make.Child(processors, "DecorationRemover", "DecorationRemover");
            var decorations = Make.Child(processors, "Decorations");
            Make.Child(processors, "GrassPlotter", "GrassPlotter");
            // The night creatures come out over the settlement, above the highest ground and trees (the ground is 32 ± 12 high).
            Make.Child(processors, "WispEmitter", "WispEmitter").transform.position = new Vector3(0f, 52f, 0f);
            var owls = Make.Child(processors, "OwlEmitter", "OwlEmitter");
            owls.transform.position = new Vector3(0f, 52f, 0f);
            foreach (var perch in new[] { new Vector3(12f, 0f, 12f), new Vector3(-12f, 0f, 12f), new Vector3(12f, 0f, -12f), new Vector3(-12f, 0f, -12f) })
                Make.Child(owls, "SittingPoint").transform.localPosition = perch;
            var network = scene.Root("Forge Server", "ForgeServer", "NetworkedGameInfo", "NetworkedInstanceHelper", "NetworkingManager", "BandwidthMonitor");
            var rain = scene.Root("RainCubeSystem");
            rain.AddComponent<ParticleSystem>();
            Make.Add(rain, "ParticleQualityManager");
            var snow = scene.Root("SnowCubeSystem");
            snow.AddComponent<ParticleSystem>();
            Make.Add(snow, "ParticleQualityManager");
            // The weather, the wind and what was researched are saved with the world.
            var weather = scene.Root("Weather", "Weather", "Identifier", "PersistenceItems");
            var wind = scene.Root("Wind", "Wind", "Identifier", "PersistenceItems");
            var research = scene.Root("ResearchTree", "ResearchTree", "Identifier", "PersistenceItems");
            // The weather's own rain and snow are the scene's, and its rain sound plays from the rain.
            Wiring.Set(Make.Get(weather, "Weather"), "rainSystem", rain.GetComponent<ParticleSystem>());
            Wiring.Set(Make.Get(weather, "Weather"), "snowSystem", snow.GetComponent<ParticleSystem>());
            Wiring.Set(Make.Get(weather, "Weather"), "rainingSound", rain.AddComponent<AudioSource>());
            // The batcher combines what sits on the objects' layer.
            Wiring.Set(Make.Get(scene.Root("RuntimeBatching", "RuntimeMeshBatcherController"), "RuntimeMeshBatcherController"), "rmbLayer", LayerMask.NameToLayer("Object"));
            // The water the mesher's water tiles reflect through; its specular follows the sun.
            var water = scene.Root("Water", "PlanarReflection", "WaterBase", "WaterSpecularController");
            Wiring.Set(Make.Get(terrain, "TerrainOnDemandVoxelMeshExtractor"), "WaterReflectionGameObject", water);
            Wiring.Set(Make.Get(water, "WaterSpecularController"), "waterMaterial", Prefabs.Blocks.GetDefinition("Ocean").Material);
            Wiring.Set(Make.Get(water, "WaterSpecularController"), "castingLight", sky.GetComponentInChildren<Light>(true));

            // Cameras.
            var cameraTarget = scene.Root("CameraTarget");
            var main = scene.Root("Main Camera", "RtsVoxelCamera", "RtsVoxelCameraKeys", "RtsVoxelCameraMouse", "DepthOfField", "DepthOfFieldController",
                "Antialiasing", "SMAA", "SSAOPro", "VignetteAndChromaticAberration", "BrightnessContrastGamma", "ApplyRenderPath");
            var mainCamera = main.AddComponent<Camera>();
            main.tag = "MainCamera";
            // The edge highlight reads the depth a camera under the main one renders.
            Make.Add(main, "EdgeHighlighter");
            var edges = Make.Get(main, "EdgeHighlighter");
            Wiring.Set(edges, "DepthCamera", Make.Child(main, "Depth Camera").AddComponent<Camera>());
            Wiring.Set(edges, "edgeHighlightShader", Shader.Find("Hidden/EdgeHighlight"));
            main.AddComponent<Assets.Code.UI.GhostFreeRoamCamera>().enabled = false; // /debug switches it on (ChatController.ExecuteDebug)
            var iso = scene.Root("Iso Camera", "RtsVoxelCamera", "BrightnessContrastGamma", "ApplyRenderPath");
            iso.AddComponent<Camera>();
            scene.Inactive.Add(iso);
            // Each view's camera is tagged as the main camera: the one in use (the others are inactive) is Camera.main.
            iso.tag = "MainCamera";
            var fps = scene.Root("FPSPlayer", "GhostFreeRoamVoxelCamera");
            var fpsCamera = Make.Child(fps, "FPS Camera", "ApplyRenderPath").AddComponent<Camera>();
            fpsCamera.tag = "MainCamera";
            scene.Inactive.Add(fps);
            var screenshot = scene.Root("Screenshot Camera").AddComponent<Camera>();
            scene.Inactive.Add(screenshot.gameObject);
            screenshot.targetTexture = new RenderTexture(256, 144, 24, RenderTextureFormat.ARGB32);
            foreach (var cam in new[] { main, iso }) Wiring.Set(Make.Get(cam, "RtsVoxelCamera"), "CameraTarget", cameraTarget.transform);

            // The Canvas: seed and loading panels, the game's UI, dialogs.
            var canvas = scene.Root("Canvas");
            canvas.AddComponent<RectTransform>();
            canvas.AddComponent<Canvas>();
            var seedPanel = Make.Hidden(canvas, "SeedPanel", "OptionSettingsManager");
            var seedInput = Make.Input(seedPanel, "SeedInput");
            var seedText = seedInput.transform.Find("Text").GetComponent<Text>();
            var options = Make.Get(seedPanel, "OptionSettingsManager");
            Wiring.Set(options, "sizeToggles", Make.Toggles(seedPanel, 0, "Small", "Medium", "Large", "ExtraLarge", "Huge"));
            Wiring.Set(options, "difficultyToggles", Make.Toggles(seedPanel, 1, "Easy", "Normal", "Hard"));
            var loadingPanel = Make.Hidden(canvas, "LoadingPanel");
            var loadingText = Make.Text(loadingPanel, "LoadingText");
            var loadingSlider = Make.Slider(loadingPanel, "LoadingSlider");
            var debugText = Make.Text(loadingPanel, "DebugText");

            var ui = Make.Child(canvas, "UserInterface");
            var taskBar = Make.Child(ui, "TaskBar", "TaskbarManager");
            var icons = Make.Child(taskBar, "MasterIconPanel");
            var mainIcons = TaskIcons.Select(n => Make.Button(icons, n).gameObject).ToArray();
            foreach (var icon in mainIcons.Where(i => new[] { "Mine", "Cancel", "QuarryZone", "FarmingZone", "AnimalZone" }.Contains(i.name)))
                Make.Add(icon, "IconBehaviour");
            // The designation each icon starts, and the marker placed on its blocks.
            foreach (var pair in new[] { "Mine Mine MiningChildPrefab", "FarmingZone Till TillChildPrefab", "AnimalZone Zone BlockChildPrefab", "QuarryZone Quarry MiningChildPrefab", "Cancel Erase BlockChildPrefab" }.Select(p => p.Split(' ')))
            {
                var ib = Make.Get(icons.transform.Find(pair[0]).gameObject, "IconBehaviour");
                Wiring.Set(ib, "actionType", System.Enum.Parse(typeof(Assets.Code.Commands.Actions.ActionType), pair[1]));
                Wiring.Set(ib, "childPrefab", Resources.Load<GameObject>(pair[2]));
            }
            foreach (var icon in new[] { "New", "Load", "Save" }) icons.transform.Find(icon).gameObject.SetActive(false);
            var taskbar = Make.Get(taskBar, "TaskbarManager");
            Wiring.Set(taskbar, "mainIconPanel", icons);
            // New, Load and Save are the editor's own (DesignDialog); Designs, WorkAllocation and Inventory open their dialogs
            Wiring.Set(taskbar, "mainTaskIcons", mainIcons.Where(i => !new[] { "New", "Load", "Save", "Designs", "WorkAllocation", "Inventory" }.Contains(i.name)).ToArray());
            var newDesign = Make.Hidden(ui, "NewDesignConfirmDialog");
            Make.Button(newDesign, "YesButton");
            Wiring.Set(taskbar, "newDesignConfirmDialog", newDesign);
            Make.Child(ui, "QuantityPanel", "QuantityPanel");
            Make.Child(ui, "StatusMessages", "StatusMessageManager");
            Make.Child(ui, "Minimap");
            Make.Child(ui, "NofiticationPanel", "NotificationManager");
            Make.Child(ui, "Alerts", "AlertManager");
            Make.Text(ui, "TimeOfDayText");
            var chatPanel = Make.Hidden(ui, "ChatPanel");
            var chat = Make.Child(ui, "Chat", "ChatController");
            Wiring.Set(Make.Get(chat, "ChatController"), "chatInput", Make.Input(chatPanel, "ChatInput"));
            Wiring.Set(Make.Get(chat, "ChatController"), "chatPanel", chatPanel);
            Make.Hidden(ui, "BuildingTaskbar", "BuildingTaskbar");
            Make.Hidden(ui, "DesignTaskbar", "DesignTaskbar");
            // The work-allocation dialog: the free tools, a row for each Kin in a scroll view, OK, and the two nag dialogs.
            var matrix = Make.Hidden(ui, "WorkAllocationMatrix", "WorkAllocationMatrix");
            var allocation = Make.Get(matrix, "WorkAllocationMatrix");
            Make.Text(Make.Child(matrix, "Description"), "Text");
            var rows = Make.Child(matrix, "Rows");
            rows.AddComponent<ScrollRect>();
            Make.Child(rows, "Scrollbar").AddComponent<Scrollbar>();
            Wiring.Set(allocation, "kinParent", Make.Child(rows, "Content").transform);
            Wiring.Set(allocation, "availableToolsParent", Make.Child(matrix, "AvailableTools").transform);
            Wiring.Set(allocation, "okButton", Make.Button(matrix, "OK").gameObject);
            foreach (var nag in new[] { "kinHasNoWorkMessage", "workTypeNotAssignedMessage" })
            {
                var dialog = Make.Hidden(matrix, nag);
                Make.Text(dialog, "Message");
                Make.Button(dialog, "OKButton");
                Make.Button(dialog, "CancelButton");
                Wiring.Set(allocation, nag, dialog);
            }
            // The taskbar icon opens it; on the campaign's first close a hint points back at the icon, which pulses.
            var workIcon = icons.transform.Find("WorkAllocation").gameObject;
            workIcon.GetComponent<Button>().onClick.AddListener(() => matrix.SetActive(true));
            var pulser = workIcon.AddComponent<Assets.Code.UI.ButtonColourPulse>();
            pulser.enabled = false;
            Wiring.Set(allocation, "menuItemPulser", pulser);
            var hint = Make.Hidden(ui, "WorkAllocationHint");
            Make.Button(Make.Child(hint, "Footer"), "Button");
            Wiring.Set(allocation, "hintDialog", hint);
            Wiring.Set(allocation, "arrow", Make.Hidden(ui, "WorkAllocationArrow"));
            Wiring.Set(allocation, "toolIconPrefab", Prefabs.ToolIcon);
            Wiring.Set(allocation, "kinAllocationPrefab", Prefabs.KinAllocation);
            // The work list: a row for each command (its icon, name and the Kin on it), opened and closed by its button.
            var workList = Make.Hidden(ui, "WorkManager", "WorkManager");
            Wiring.Set(Make.Get(workList, "WorkManager"), "workItemPrefab", ZoneAssets.WorkItem);
            Wiring.Set(Make.Get(workList, "WorkManager"), "assigneePrefab", ZoneAssets.Assignee);
            Make.Button(ui, "WorkList", () => workList.SetActive(!workList.activeSelf));
            Make.Hidden(ui, "GlobalInventoryDialog", "GlobalInventoryDialogController");
            var selectionPanel = Make.Child(ui, "SelectionPanel");
            selectionPanel.AddComponent<Image>();
            Make.Child(selectionPanel, "Border");
            Wiring.Set(Make.Get(Make.Child(ui, "Selection2D", "Selection2D"), "Selection2D"), "Panel", selectionPanel);
            var contextMenu = Make.Child(ui, "ContextMenu", "ContextMenuBuilder"); // its own panel: Controls hides it on a left click
            Wiring.Set(Make.Get(contextMenu, "ContextMenuBuilder"), "buttonPrefab", Prefabs.ContextMenuButton);
            contextMenu.AddComponent<ContentSizeFitter>();
            var hover = Make.Child(ui, "CurrentObjectDisplay", "CurrentObjectDisplay");
            hover.AddComponent<Image>();
            Make.Text(hover, "HoverText");
            var crashDialog = Make.Hidden(canvas, "CrashDialog");
            Make.Text(crashDialog, "BugID");
            var welcome = Make.Hidden(ui, "WelcomeDialog");
            Make.Button(welcome, "WelcomeOK", () => welcome.SetActive(false));

            // In-game menu: options, save, back to the main menu, quit.
            var menuGo = scene.Root("LoadGameController", "LoadGameController");
            var loadGameController = Make.Get(menuGo, "LoadGameController");
            Wiring.Set(loadGameController, "engine", engine);
            Wiring.Set(loadGameController, "forgeServer", network);
            Wiring.Set(loadGameController, "objectTracker", tracker);
            Wiring.Set(loadGameController, "loadingSplash", loadingPanel);
            Wiring.Set(loadGameController, "progressBar", loadingSlider);
            // The in-game controller outlives the scene it unloads, to load the next (as its flag is for).
            Wiring.Set(loadGameController, "persistUntilLoaded", true);
            Make.Button(seedPanel, "Translocate", () =>
            {
                Make.Call(options, "SetUserChoices");
                Make.Call(loadGameController, "GenerateDestination", seedText);
            });
            var menu = Make.Hidden(canvas, "GameMenu", "InGameOptionsController");
            var optionsPanel = Scenes.Options(canvas, () => menu.SetActive(true), main);
            optionsPanel.transform.Find("Back").GetComponent<Button>().onClick.AddListener(() => optionsPanel.SetActive(false));
            Wiring.Set(Make.Get(optionsPanel.transform.Find("SettingsPanel").gameObject, "SettingsController"), "minimap", ui.transform.Find("Minimap").gameObject);
            // The display tab grades the iso camera with the main one.
            Wiring.Set(Make.Get(optionsPanel.transform.Find("DisplayPanel").gameObject, "DisplayController"), "isoSettings", Make.Get(iso, "BrightnessContrastGamma"));
            var saveDialog = Scenes.SaveDialog(canvas, "SaveDialog", false, loadGameController, menu);
            Make.Button(menu, "OptionsButton", () => optionsPanel.SetActive(true));
            var saveButton = Make.Button(menu, "SaveButton", () => { menu.SetActive(false); saveDialog.SetActive(true); });
            Make.Button(menu, "MainMenuButton", () => Make.Call(loadGameController, "LoadMainMenu"));
            Make.Button(menu, "QuitButton", () => Make.Call(Make.Get(scene.Roots.First(r => r.name == "GameManager"), "GameManager"), "QuitGame"));
            Make.Button(menu, "CloseMenu", () => menu.SetActive(false));
            Make.Button(ui, "Menu", () => menu.SetActive(true));
            icons.transform.Find("Options").GetComponent<Button>().onClick.AddListener(() => menu.SetActive(true));

            var controls = scene.Root("Controls", "Controls");
            var control = Make.Get(controls, "Controls");
            Wiring.Set(control, "MainCamera", mainCamera);
            Wiring.Set(control, "FPSPlayerCam", fps);
            Wiring.Set(control, "IsometricCam", Make.Get(iso, "RtsVoxelCamera"));
            Wiring.Set(control, "rtsVoxelCamera", Make.Get(main, "RtsVoxelCamera"));
            Wiring.Set(control, "CameraTarget", cameraTarget);
            Wiring.Set(control, "chatPanel", chatPanel);
            Wiring.Set(control, "optionsPanel", optionsPanel);
            Wiring.Set(control, "saveDialog", saveDialog);
            Wiring.Set(control, "welcomeDialog", welcome);
            Wiring.Set(control, "userInterface", ui);
            Wiring.Set(control, "selectionPrefab", Prefabs.Selection);
            icons.transform.Find("Idle").GetComponent<Button>().onClick.AddListener(() => Make.Call(control, "GotoNextIdleWorker"));
            Wiring.Set(taskbar, "chatPanel", chatPanel); // Esc closes the chat (TaskbarManager.Update)
            var chatController = Make.Get(chat, "ChatController");
            Wiring.Set(chatController, "rtsVoxelCamera", Make.Get(main, "RtsVoxelCamera"));
            Wiring.Set(chatController, "rtsVoxelCameraKeys", Make.Get(main, "RtsVoxelCameraKeys"));
            Wiring.Set(chatController, "rtsVoxelCameraMouse", Make.Get(main, "RtsVoxelCameraMouse"));
            Wiring.Set(chatController, "ghostFreeRoamCamera", main.GetComponent<Assets.Code.UI.GhostFreeRoamCamera>());

            // The wiring the generic pass cannot guess: which object of a common type each field means.
            var e = Make.Get(engine, "Engine");
            Wiring.Set(e, "terrainEntity", Make.Get(terrain, "TerrainEntity"));
            Wiring.Set(e, "canvas", canvas);
            Wiring.Set(e, "mainCamera", mainCamera);
            Wiring.Set(e, "fpsCamera", fpsCamera);
            Wiring.Set(e, "uiAudioSource", engine.GetComponent<AudioSource>());
            Wiring.Set(e, "genericIdentifiedGameObjectPrefab", Prefabs.IdentifiedObject);
            Wiring.Set(e, "genericCommandTargetPrefab", Prefabs.CommandTarget);
            Wiring.Set(e, "globalInventory", Make.Get(inventory, "Burden"));
            Wiring.Set(Make.Get(engine, "ToolRegister"), "Tools", Prefabs.Tools);
            Prefabs.FillFoods(engine.GetComponent<Assets.Code.Plants.FoodRegister>().FoodDatabase);
            Wiring.Set(Make.Get(engine, "SaveGame"), "screenshotCamera", screenshot);
            var saveItem = Make.T("SaveItem");
            // The work allocator first: the commands it held are read before those that share them (a farm cell's, a Kin's).
            var roots = new[] { workAllocator, inventory, terrain, tracker, selections, zones, weather, wind, research };
            var items = System.Array.CreateInstance(saveItem, roots.Length);
            for (int i = 0; i < roots.Length; i++) items.SetValue(System.Activator.CreateInstance(saveItem, roots[i], i), i);
            Wiring.Set(Make.Get(engine, "SaveGame"), "saveItems", items);
            foreach (var root in roots) Wiring.Set(Make.Get(root, "Identifier"), "ID", root.name);
            Wiring.Set(Make.Get(terrain, "PersistenceItems"), "Components", new[] { Make.Get(terrain, "TerrainEntity"), Make.Get(terrain, "ChunkManager") }); // the world size with the terrain
            Wiring.Set(Make.Get(inventory, "PersistenceItems"), "Components", new[] { Make.Get(inventory, "Burden") });
            Wiring.Set(Make.Get(workAllocator, "PersistenceItems"), "Components", new[] { Make.Get(workAllocator, "WorkAllocator") });
            foreach (var root in new[] { tracker, selections, zones }) Wiring.Set(Make.Get(root, "PersistenceItems"), "Components", new Component[0]);
            foreach (var pair in new[] { "Weather", "Wind", "ResearchTree" }.Zip(new[] { weather, wind, research }, (c, root) => new { c, root }))
                Wiring.Set(Make.Get(pair.root, "PersistenceItems"), "Components", new[] { Make.Get(pair.root, pair.c) });
            Wiring.Set(Make.Get(tracker, "ObjectTracker"), "AllPrefabs", Prefabs.Objects.Concat(new[] { Prefabs.Kin, Prefabs.CommandTarget, Prefabs.Teleporter, Prefabs.IdentifiedObject, Prefabs.Selection }).Concat(Prefabs.Zones).Concat(KinAssets.Babies).Concat(NatureAssets.Plants).Concat(NatureAssets.Stages).Concat(NatureAssets.Animals).Concat(new[] { NatureAssets.Predator }).ToList());
            Wiring.Set(Make.Get(processors.transform.Find("KinSpawnManager").gameObject, "KinSpawnManager"), "teleporterPrefab", Prefabs.Teleporter);
            Wiring.Set(Make.Get(processors.transform.Find("DecorationRemover").gameObject, "DecorationRemover"), "decorations", decorations.transform);
            Wiring.Set(Make.Get(processors.transform.Find("GrassPlotter").gameObject, "GrassPlotter"), "parent", decorations.transform);
            Wiring.Set(Make.Get(processors.transform.Find("GrassPlotter").gameObject, "GrassPlotter"), "grassPrefab", Prefabs.Grass);

            // Terrain data, set before TerrainEntity / BiomeManager wake (routing notes of the terrain classes).
            var entity = Make.Get(terrain, "TerrainEntity");
            Wiring.Set(entity, "data", System.Activator.CreateInstance(Make.T("TerrainBlockData")));
            Wiring.Set(entity, "_biomeTerrainGenerator", Make.Get(terrain, "BiomeTerrainGenerator"));
            Wiring.Set(entity, "terrainTypes", TerrainPresets.TerrainTypes());
            // The block kinds a player builds with (the /items cheat gives these).
            Wiring.Set(entity, "includedCategories", new[] { "Grass", "Dirt", "Stone", "Brick", "RoofTile", "ConcreteTile", "Timber", "WoodPlank" });
            var biomeManager = Make.Get(biomes, "BiomeManager");
            Wiring.Set(biomeManager, "_blockGradientDefinitions", TerrainPresets.BlockGradientDefinitions());
            Wiring.Set(biomeManager, "_distributionCurve", TerrainPresets.DistributionCurve());
            TerrainPresets.AddBiomes(biomes.transform);
            NatureAssets.Wire(biomes, scene.Roots.First(r => r.name == "AnimalManager"), processors.transform.Find("PredatorSpawner").gameObject);

            var game = scene.Root("GameManager", "GameManager");
            var gm = Make.Get(game, "GameManager");
            Wiring.Set(gm, "objectTracker", tracker);
            Wiring.Set(gm, "processors", processors);
            Wiring.Set(gm, "skyDome", sky);
            Wiring.Set(gm, "rainSystem", rain);
            Wiring.Set(gm, "snowSystem", snow);
            foreach (var effect in new[] { "fxaa Antialiasing", "smaa SMAA", "ssaoPro SSAOPro", "vignetteAndChromaticAberration VignetteAndChromaticAberration", "displaySettings BrightnessContrastGamma" }.Select(p => p.Split(' ')))
                Wiring.Set(gm, effect[0], Make.Get(main, effect[1]));
            Wiring.Set(gm, "isoDisplaySettings", Make.Get(iso, "BrightnessContrastGamma"));
            Wiring.Set(gm, "MainCanvas", canvas);
            Wiring.Set(gm, "seedPanel", seedPanel);
            var seedLabel = Make.Text(menu, "SeedText"); // the game's seed, "Seed [x]"
            Wiring.Set(gm, "seedTextComponent", seedLabel);
            Wiring.Set(gm, "loadingPanel", loadingPanel);
            Wiring.Set(gm, "loadingText", loadingText);
            Wiring.Set(gm, "loadingSlider", loadingSlider);
            Wiring.Set(gm, "debugTextOutput", debugText);
            Wiring.Set(gm, "userInterface", ui);
            Wiring.Set(gm, "mainRtsCam", Make.Get(main, "RtsVoxelCamera"));
            Wiring.Set(gm, "isoRtsCam", Make.Get(iso, "RtsVoxelCamera"));
            Wiring.Set(gm, "saveGameDialog", Make.Get(saveDialog, "SaveGameDialog"));
            Wiring.Set(gm, "minimap", ui.transform.Find("Minimap").gameObject);
            KinAssets.Wire(engine, gm);
            Wiring.Set(gm, "crashDialog", crashDialog);
            var connectionError = Make.Hidden(canvas, "ConnectionErrorPanel");
            Wiring.Set(gm, "connectionErrorPanel", connectionError);
            // The way out of the crash dialog and the connection error: back to the main menu.
            foreach (var dialog in new[] { crashDialog, connectionError })
                Make.Button(dialog, "MainMenuButton", () => Make.Call(loadGameController, "LoadMainMenu"));
            Wiring.Set(gm, "autoSaveDialog", Make.Hidden(canvas, "AutoSaveDialog"));
            Wiring.Set(gm, "versionText", Make.Text(canvas, "VersionText"));
            // The on-screen game speed buttons.
            var speed = Make.Child(ui, "GameSpeed");
            Make.Button(speed, "SpeedNormal", () => Make.Call(gm, "SetGameSpeedNormal"));
            Make.Button(speed, "SpeedFast", () => Make.Call(gm, "SetGameSpeedFast"));
            Make.Button(speed, "SpeedPause", () => Make.Call(gm, "SetGameSpeedPaused", 0f));
            // The options' multiplayer button opens this game to friends through a Steam lobby.
            var multiplayer = Make.Button(optionsPanel, "MultiplayerButton").gameObject;
            Make.Add(multiplayer, "MultiplayerInGameMenuForge");
            multiplayer.GetComponent<Button>().onClick.AddListener(() => Make.Call(Make.Get(multiplayer, "MultiplayerInGameMenuForge"), "CreateLobby"));
            Wiring.Set(Make.Get(menu, "InGameOptionsController"), "multiplayerButton", multiplayer);
            // Saving and the seed are the game menu's, for new and loaded games (the seed not in the prefab editor).
            Wiring.Set(Make.Get(menu, "InGameOptionsController"), "saveButton", saveButton.gameObject);
            Wiring.Set(Make.Get(menu, "InGameOptionsController"), "seedText", seedLabel.gameObject);

            // Every Awake runs once the whole scene exists; GameManager last, as it may start the game in its Awake.
            UiPrefabs.Wire(canvas, ui, engine);
            EnergyAssets.Wire(engine, ui, icons);
            BuildAssets.Wire(ui, taskBar, chatPanel);
            DesignDialog.Wire(canvas, icons, taskbar, taskBar);
            UiPrefabs.WireControls(scene, ui, icons, taskbar, terrain, engine);
            BuildAssets.WireObjects(engine, network);
            UiPrefabs.WireTutorial(scene, canvas, ui, (Assets.Code.Game.GameManager)gm, loadGameController);
            scene.Activate(game);
            Wiring.Set(control, "activeSelection", null); // state shown in the inspector, empty in the scene
        }
    }
}
