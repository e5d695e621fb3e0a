using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Assets.Code.UI;
using Assets.Code.UI.Notifications;
using Assets.Code.Rendering;
using Assets.Code.Tutorial;

namespace Host
{
    /// <summary>
    /// The UI prefabs of the game's messages and overlays: toasts, chat lines, alerts, timed tips, HUD counters,
    /// world icons, the tooltip, work icons and debug-log lines, with the children their users look up by name.
    /// </summary>
    public static class UiPrefabs
    {
        public static GameObject Line, Alert, Tip, Counter, Marker, WorkIcon, ResearchFirstUse, PathMarker, PathGroup, ObjectiveCheck;
        public static GameObject IconPanel, IconPanelScrollable, TaskBarIcon, TaskBarIconQuantity, EmptySpace;

        /// <summary>Made in Prefabs.MakeAll, before the prefabs are wired and registered.</summary>
        public static void MakeAll()
        {
            Line = Rect(Prefabs.Prefab("TextLine"));
            Line.AddComponent<Text>();
            Alert = Rect(Prefabs.Prefab("Alert", "DestroyAfterTime", "MouseHandler"));
            Alert.AddComponent<Text>();
            Wiring.Set(Alert.AddComponent(Host.Make.T("MouseHandler")), "button", PointerEventData.InputButton.Right);
            foreach (var handler in Alert.GetComponents<Component>().Where(c => c.GetType().Name == "MouseHandler")) Wiring.Set(handler, "callBack", new UnityEngine.Events.UnityEvent());
            Tip = Rect(Prefabs.Prefab("Notification"));
            Host.Make.Text(Tip, "HeadingText");
            Host.Make.Text(Tip, "BodyText");
            Counter = Rect(Prefabs.Prefab("QuantityItem", "TooltipTrigger"));
            Host.Make.Child(Counter, "Image").AddComponent<Image>();
            Host.Make.Text(Counter, "Text");
            Marker = Rect(Prefabs.Prefab("NotifyImage", "TooltipTrigger"));
            Marker.AddComponent<Image>();
            WorkIcon = Rect(Prefabs.Prefab("WorkIcon"));
            Host.Make.Child(WorkIcon, "Image").AddComponent<Image>();
            var tooltip = Rect(Prefabs.Prefab("Tooltip"));
            tooltip.AddComponent<Animator>();
            Host.Make.Text(Host.Make.Child(tooltip, "Image"), "Text");
            // The research desk's first-use popup (ResearchDesk.Start puts it under the UserInterface): closed with the other popups
            // by a click in the world (Controls.CloseDialogs) or a right click over it (DestroyGameObject).
            ResearchFirstUse = Rect(Prefabs.Prefab("ResearchFirstUseDialog", "DestroyGameObject"));
            ResearchFirstUse.tag = "UIDestroyOnClose";
            Host.Make.Text(ResearchFirstUse, "Message", "A Kin who may research sits at the desk and researches the category chosen in the research dialog.");
            Host.Make.Button(ResearchFirstUse, "ResearchFirstUseOK").gameObject.AddComponent<ClosesPopup>().popup = ResearchFirstUse;
            // The taskbar's nested icon panels (TaskbarManager.CreateIconPanel): a panel, its scrolling list of the inventory's
            // icons, an icon (its image and name; with the quantity held for an item) and the gap between icons.
            IconPanel = Rect(Prefabs.Prefab("IconPanel"));
            IconPanelScrollable = Rect(Prefabs.Prefab("IconPanelScrollable"));
            Host.Make.Child(IconPanelScrollable, "Content");
            TaskBarIcon = TaskBarIconPrefab("TaskBarIcon");
            TaskBarIconQuantity = TaskBarIconPrefab("TaskBarIconQuantity");
            Host.Make.Text(TaskBarIconQuantity, "Quantity");
            // The Seed icon's items: a seed is planted in the free cell over tilled dirt (category Tilled), marked by the child prefab.
            var plant = TaskBarIconQuantity.AddComponent<IconBehaviour>();
            plant.actionType = Assets.Code.Commands.Actions.ActionType.Plant;
            plant.blockMode = Assets.Code.UI.Selection.BlockMode.AtCursor;
            plant.filterCategories = new[] { "Tilled" };
            plant.childPrefab = Prefabs.Prefab("PlantChildPrefab");
            plant.childPrefab.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            EmptySpace = Rect(Prefabs.Prefab("EmptySpace"));
            // A line of the tutorial's objectives list: its text and its tick.
            ObjectiveCheck = Rect(Prefabs.Prefab("ObjectiveCheck"));
            Host.Make.Text(ObjectiveCheck, "Label");
            Host.Make.Toggle(ObjectiveCheck, "Toggle");
            // The path debuggers' markers: a coloured cube (PathfindingDebugger), and a cube with the block's PathID (VisualisePaths).
            PathMarker = Prefabs.Prefab("Debug/PathMarker");
            Host.Make.Child(PathMarker, "Cube").AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            PathGroup = Prefabs.Prefab("Debug/PathGroup");
            var cube = Host.Make.Child(PathGroup, "Cube");
            cube.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            Host.Make.Child(cube, "PathID").AddComponent<TextMesh>();
        }

        /// <summary>Wires the scene's message managers and overlays (MainScene.Build) to these prefabs.</summary>
        public static void Wire(GameObject canvas, GameObject ui, GameObject engine)
        {
            Wiring.Set(Get(ui, "StatusMessages", "StatusMessageManager"), "messagePrefab", Line);
            var chat = Get(ui, "Chat", "ChatController");
            Wiring.Set(chat, "chatEntryPrefab", Line);
            Wiring.Set(chat, "chatEntryParent", Host.Make.Child(chat.gameObject, "ChatEntries").transform);
            Wiring.Set(Get(ui, "Alerts", "AlertManager"), "alertPrefab", Alert);
            Wiring.Set(Get(ui, "NofiticationPanel", "NotificationManager"), "notificationPrefab", Tip);
            // The timed tips: seconds of play, text, heading.
            Wiring.Set(Get(ui, "NofiticationPanel", "NotificationManager"), "timedNotifications", new[]
            {
                new NotificationManager.TimedNotification(30f, "Right-click a Kin to give it orders; drag a box to select several.", "Orders"),
                new NotificationManager.TimedNotification(120f, "Open the work allocation to choose what each Kin works at.", "Work"),
                new NotificationManager.TimedNotification(300f, "Build beds before night falls: tired Kin work slowly.", "Beds"),
            });
            Wiring.Set(Get(ui, "QuantityPanel", "QuantityPanel"), "qtyItemPrefab", Counter);
            Wiring.Set(Get(engine, "VisualizeWork", "VisualizeWork"), "iconPrefab", WorkIcon);
            Host.Make.Child(canvas, "DebugItems");
            var debug = Host.Make.Get(engine, "DebugWindow");
            Wiring.Set(debug, "textPrefab", Line);
            Wiring.Set(debug, "contentParent", Host.Make.Child(Host.Make.Hidden(canvas, "DebugWindow"), "Content").transform);
            ObjectAssets.Wire(canvas, ui, engine);
        }

        /// <summary>
        /// The scene's small controls (MainScene.Build): the first-use dialog of Mine, the minimap's zoom, the buttons that
        /// hide walls, floors and roofs, key shortcuts and the widget helpers on the taskbar's icons, and the path debuggers.
        /// </summary>
        public static void WireControls(Make scene, GameObject ui, GameObject icons, Component taskbar, GameObject terrain, GameObject engine)
        {
            Wiring.Set(taskbar, "mineFirstUseDialog", FirstUse(ui, "MineFirstUse", "Mine: click or drag over blocks to mark them; a Kin with a pick digs them out."));

            var minimapCamera = scene.Root("Minimap Camera").AddComponent<Camera>();
            minimapCamera.orthographic = true;
            minimapCamera.orthographicSize = 64;
            var minimap = ui.transform.Find("Minimap").gameObject;
            var zoom = minimap.AddComponent<MinimapZoomControls>();
            Wiring.Set(zoom, "miniMapCamera", minimapCamera);
            Host.Make.Button(minimap, "ZoomIn", zoom.ZoomIn);
            Host.Make.Button(minimap, "ZoomOut", zoom.ZoomOut);

            var extractor = terrain.GetComponent<TerrainOnDemandVoxelMeshExtractor>();
            var view = Host.Make.Child(ui, "ViewPanel");
            Host.Make.Button(view, "ToggleWalls", extractor.ToggleWallsVisiblity);
            Host.Make.Button(view, "ToggleFloors", extractor.ToggleFloorsVisiblity);
            Host.Make.Button(view, "ToggleRoofs", extractor.ToggleRoofsVisiblity);

            // The icons that stay pressed while their tool is in use (TaskbarManager deselects them), greyed when not interactable.
            foreach (var name in new[] { "Mine", "Cancel", "QuarryZone", "FarmingZone", "AnimalZone" })
            {
                var manager = icons.transform.Find(name).gameObject.AddComponent<ButtonManager>();
                manager.NotClickedColour = Color.white;
                manager.ClickedColour = new Color(1f, 0.8f, 0.3f);
            }
            var clicks = new[] { new AudioClip(), new AudioClip() };
            foreach (Transform icon in icons.transform)
            {
                icon.Find("Text").gameObject.AddComponent(Host.Make.T("TextInteractable"));
                Host.Make.Child(icon.gameObject, "Image").AddComponent<Image>();
                icon.Find("Image").gameObject.AddComponent<ImageInteractableToggler>();
                var sound = icon.gameObject.AddComponent(Host.Make.T("UIMultiSoundPlayer"));
                Wiring.Set(sound, "audioSource", engine.GetComponent<AudioSource>());
                Wiring.Set(sound, "clips", clicks);
                Wiring.Set(sound, "uiComponent", icon.GetComponent<Button>());
                icon.GetComponent<Button>().onClick.AddListener(() => Host.Make.Call(sound, "PlayRandom"));
            }
            // Keys for the taskbar's buttons.
            var taskBar = icons.transform.parent;
            foreach (var pair in new[] { "Mine M", "Cancel X", "Idle K", "WorkAllocation J", "Inventory I" }.Select(p => p.Split(' ')))
                Wiring.Set(icons.transform.Find(pair[0]).gameObject.AddComponent<KeyShortcut>(), "key", System.Enum.Parse(typeof(KeyCode), pair[1]));
            foreach (var pair in new[] { "Build B", "Blueprints N" }.Select(p => p.Split(' ')))
                Wiring.Set(taskBar.Find(pair[0]).gameObject.AddComponent<KeyShortcut>(), "key", System.Enum.Parse(typeof(KeyCode), pair[1]));
            // The icon panels the taskbar opens (the Seed icon's inventory panel, an item's panel) and what fills them; the item
            // panel's edit buttons (wall or slab, rotate), hidden until it moves them into its panel.
            foreach (var pair in new[] { "iconPanelPrefab", "iconPanelScrollablePrefab", "taskBarIconPrefab", "taskBarIconPrefabScrollable",
                "taskBarIconQuantityPrefab", "taskBarIconQuantityScrollablePrefab", "emptySpacePrefab" }
                .Zip(new[] { IconPanel, IconPanelScrollable, TaskBarIcon, TaskBarIcon, TaskBarIconQuantity, TaskBarIconQuantity, EmptySpace }, (f, p) => new { f, p }))
                Wiring.Set(taskbar, pair.f, pair.p);
            foreach (var name in new[] { "Wall", "Slab", "RotateLeft", "RotateRight" })
            {
                var edit = Host.Make.Hidden(taskBar.gameObject, name);
                edit.AddComponent<Button>();
                if (name.StartsWith("Rotate")) edit.AddComponent<LayoutElement>();
                Wiring.Set(taskbar, "edit_" + name, edit);
            }
            // The menu plays its panel sounds; text fields keep their caret in line; the option lists close when the game is paused.
            var menu = ui.transform.parent.Find("GameMenu").gameObject;
            var audio = menu.AddComponent<AudioPlayer>();
            ui.transform.Find("Menu").GetComponent<Button>().onClick.AddListener(audio.PlayOpen);
            menu.transform.Find("CloseMenu").GetComponent<Button>().onClick.AddListener(audio.PlayClose);
            foreach (var field in ui.transform.parent.GetComponentsInChildren<InputField>(true))
                field.transform.Find("Text").gameObject.AddComponent(Host.Make.T("FixCaretOffset"));
            foreach (var dropdown in ui.transform.parent.GetComponentsInChildren<Dropdown>(true))
                dropdown.gameObject.AddComponent(Host.Make.T("DropdownPausedFixer"));

            // The path debuggers, off until a developer turns them on (the component, or VisualisePaths.Visualise).
            var paths = scene.Root("PathDebug");
            var debugger = paths.AddComponent<Assets.Code.Pathfinding.PathfindingDebugger>();
            debugger.debugPrefab = PathMarker;
            debugger.enabled = false;
            Wiring.Set(paths.AddComponent<VisualisePaths>(), "pathGroupPrefab", PathGroup);
        }

        /// <summary>
        /// The tutorial (MainScene.Build), run when the main menu's tutorial entry started the game: once the world is ready its
        /// descriptor lists the objectives and its sequence shows a step at a time; the exit panel ends it. The mode text and
        /// speed controls are what the tutorial's end hides.
        /// </summary>
        public static void WireTutorial(Make scene, GameObject canvas, GameObject ui, Assets.Code.Game.GameManager gm, Component loadGameController)
        {
            var run = Assets.Code.Game.GameManager.TutorialToActivate == "Tutorial";
            Assets.Code.Game.GameManager.TutorialToActivate = null;
            Host.Make.Text(ui, "ModeText");
            Host.Make.Child(ui, "SpeedControls");
            var exit = Host.Make.Hidden(canvas, "ExitPanel");
            Host.Make.Text(exit, "Message", "Tutorial complete!");
            Host.Make.Button(exit, "ExitTutorial", () => Host.Make.Call(loadGameController, "LoadMainMenu"));
            var objectives = Host.Make.Hidden(ui, "Objectives");
            Host.Make.Child(objectives, "Main");
            var steps = new[]
            {
                "SelectKin Click a Kin (or Idle) to select it.", "MoveKin Right-click the ground to move the selected Kin there.",
                "LaunchProfile Click a Kin once to open its profile.", "CraftBed Craft a bed at the crafting bench (you brought one).",
                "PlaceBed Place the bed you brought with Build, Objects.",
            }.Select(t => t.Split(new[] { ' ' }, 2)).ToArray();
            var sequenceGo = Host.Make.Hidden(ui, "TutorialSequence");
            var sequence = sequenceGo.AddComponent<TutorialSequence>();
            Wiring.Set(sequence, "steps", steps.Select(t =>
            {
                var panel = Host.Make.Hidden(sequenceGo, "Step" + t[0]);
                Host.Make.Text(panel, "Text", t[1]);
                return new TutorialSequence.Step { panel = panel, objective = (TutorialObjective)System.Enum.Parse(typeof(TutorialObjective), t[0]) };
            }).ToArray());
            var tutorial = scene.Root("Tutorial");
            scene.Inactive.Add(tutorial);
            var descriptor = tutorial.AddComponent<TutorialDescriptor>();
            Wiring.Set(descriptor, "tutorialSequence", sequenceGo);
            Wiring.Set(descriptor, "objectives", steps.Select(t => (TutorialObjective)System.Enum.Parse(typeof(TutorialObjective), t[0])).ToArray());
            Wiring.Set(descriptor, "objectiveCheckPrefab", ObjectiveCheck);
            Wiring.Set(descriptor, "objectivesPanel", objectives);
            if (!run) return;
            gm.OnSceneReady += () => tutorial.SetActive(true);
            // The tutorial's world is its descriptor's (ApplySettings: its size and seed), whatever the seed panel held: Translocate
            // reads the panel's choices, then the descriptor's settings are applied before the world is begun.
            var seedPanel = canvas.transform.Find("SeedPanel");
            var translocate = seedPanel.Find("Translocate").GetComponent<Button>().onClick;
            translocate.RemoveAllListeners();
            translocate.AddListener(() =>
            {
                Host.Make.Call(Host.Make.Get(seedPanel.gameObject, "OptionSettingsManager"), "SetUserChoices");
                descriptor.ApplySettings();
                gm.SetWorldSize(Assets.Code.Game.GameManager.WorldSize);
                gm.Begin();
            });
        }

        /// <summary>A first-use dialog: its text and an OK button that closes it.</summary>
        public static GameObject FirstUse(GameObject parent, string name, string text)
        {
            var dialog = Host.Make.Hidden(parent, name);
            Host.Make.Text(dialog, "Message", text);
            Host.Make.Button(dialog, name + "OK", () => dialog.SetActive(false));
            return dialog;
        }

        static GameObject TaskBarIconPrefab(string name)
        {
            var icon = Rect(Prefabs.Prefab(name));
            icon.AddComponent<Image>();
            icon.AddComponent<Button>();
            Host.Make.Child(icon, "Image").AddComponent<Image>();
            Host.Make.Text(icon, "Text");
            return icon;
        }

        static Component Get(GameObject parent, string child, string type)
        {
            return Host.Make.Get(parent.transform.Find(child).gameObject, type);
        }

        static GameObject Rect(GameObject go)
        {
            go.AddComponent<RectTransform>();
            return go;
        }
    }

    /// <summary>
    /// A prefab's OK button that closes its popup: the click listener the editor saves with the prefab, which each
    /// instance keeps (its popup is the instance's own).
    /// </summary>
    public class ClosesPopup : MonoBehaviour
    {
        public GameObject popup;

        private void Awake()
        {
            GetComponent<Button>().onClick.AddListener(() => popup.SetActive(false));
        }
    }
}
