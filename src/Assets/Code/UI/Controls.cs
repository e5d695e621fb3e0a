/*
 * Drives the player's per-frame input in the voxel colony view. It routes mouse and key input, by
 * input mode, to placing, scaling, erasing and destroying networked selection areas, and it
 * handles right-click context menus, kin move orders and switching among RTS, first-person and
 * isometric cameras. An icon click goes through ChangeSelection, which enters Add mode and spawns
 * a SelectionManager over the network. Update then feeds that active selection every frame until
 * it is confirmed, cancelled or moved into Scale mode. The selectedGameObjects array is shared by
 * the context menu, kin moves and the animal rotation keys. A move order from a client that does
 * not own this object goes to the server by RPC, and new games start through NewGameControls,
 * which seeds the starting inventory by difficulty.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using Assets.Code.BlockData;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.UI.Selection;
using BeardedManStudios.Network;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;
using Assets.Code.Utility;
using Assets.Code.UI.ContextMenu;
using Assets.Code.Attributes;
using Assets.Code.Forge;
using Assets.Code.Game;
using Assets.Code.Pathfinding;
using static Assets.Code.Utility.Engine;
using Assets.Code.Tutorial;
using Code.World;
using UnityEngine.EventSystems;

namespace Assets.Code.UI
{
    /// <summary>
    /// Singleton input controller; Awake publishes it through Instance, so only one should exist in
    /// a scene.
    /// </summary>
    public class Controls : SimpleNetworkedMonoBehavior
    {
        /// <summary>
        /// Mouse button indices as Unity's Input.GetMouseButton family numbers them.
        /// </summary>
        public const int LeftButton = 0;
        public const int RightButton = 1;
        public const int MiddleButton = 2;

        /// <summary>
        /// Set in Awake; other code reads it through Instance, and it stays null until this
        /// component has awoken.
        /// </summary>
        private static Controls instance;
        [Header("Config")]
        [JsonIgnore] public Camera MainCamera;
        [JsonIgnore] public GameObject FPSPlayerCam;
        [JsonIgnore] public RtsVoxelCamera IsometricCam;
        [JsonIgnore] public GameObject CameraTarget;
        [JsonIgnore] public Material selectionMaterial;
        [JsonIgnore] [SerializeField] private GameObject speedControlsAccent;
        [JsonIgnore] [SerializeField] private GameObject speedPausedButton;
        [JsonIgnore] [SerializeField] private GameObject speedNormalButton;
        [JsonIgnore] [SerializeField] private GameObject speedFastButton;
        [JsonIgnore] [SerializeField] private GameObject speedVeryFastButton;
        [JsonIgnore] [SerializeField] private Button optionsButton;
        [JsonIgnore] [SerializeField] private Selection.Selection2D selection2D;
        [JsonIgnore] [SerializeField] private Taskbar.TaskbarManager taskbar;
        [JsonIgnore] [SerializeField] public GameObject chatPanel;
        [JsonIgnore] [SerializeField] public GameObject debugWindow;
        [JsonIgnore] [SerializeField] public GameObject optionsPanel;
        [JsonIgnore] [SerializeField] public GameObject saveDialog;
        [JsonIgnore] [SerializeField] private GameObject welcomeDialog;
        [JsonIgnore] [SerializeField] private RtsVoxelCamera rtsVoxelCamera;
        [JsonIgnore] [SerializeField] private RtsVoxelCameraKeys rtsVoxelCameraKeys;
        [JsonIgnore] [SerializeField] private RtsVoxelCameraMouse rtsVoxelCameraMouse;
        [JsonIgnore] [SerializeField] private FPS.GhostFreeRoamVoxelCamera ghostFreeRoamVoxelCamera;
        [JsonIgnore] [SerializeField] private GameObject userInterface;

        [Header("Audio")]
        [JsonIgnore] public AudioSource audioSourceUI;
        [JsonIgnore] public AudioClip kinMoveAudioClip;

        [Header("Prefabs")]
        [JsonIgnore] public GameObject selectionPrefab;

        [Header("Properties")]
        [JsonIgnore] public GameObject[] selectedGameObjects;

        /// <summary>
        /// Mirrors the last EnableControls or DisableControls call; only those two methods write
        /// it, through the private setter.
        /// </summary>
        private bool controlsEnabled = true;

        /// <summary>
        /// First Camera found under FPSPlayerCam, cached in Awake; CurrentCamera and
        /// CurrentViewPoint use it in first-person mode.
        /// </summary>
        private Camera fpsCam;
        /// <summary>
        /// Quality level to restore when leaving isometric view; -1 until Start reads the real
        /// level.
        /// </summary>
        private int _currentQuality = -1;
        private CameraViewMode _cameraViewMode;

        [SerializeField, JsonIgnore] private Utility.InputMode inputMode;
        [SerializeField, JsonIgnore] private SelectionStyle selectionStyle;
        /// <summary>
        /// Selection being placed or scaled right now; assigned only inside the network instantiate
        /// callback in CreateNewSelection and cleared on cancel, mode change or destroy.
        /// </summary>
        [JsonIgnore] [SerializeField] private SelectionManager activeSelection;

        /// <summary>
        /// Icon that started the current placement, kept so a fresh selection of the same kind can
        /// be spawned after each confirm or style change.
        /// </summary>
        private GameObject currentSelectionIcon;

        [SerializeField] private ContextMenuBuilder contextMenuBuilder;

        /// <summary>
        /// Set to two maximum frame deltas whenever CloseDialogs closes something, and counted down
        /// to zero in Update.
        /// </summary>
        private float dialogsClosedTimer;
        private ActionType manualActionType;
        /// <summary>
        /// Kin chosen last by GotoNextIdleWorker, so the next call moves on to the following kin.
        /// </summary>
        private GameObject lastSelectedKin;

        public static Controls Instance
        {
            get { return instance; }
        }


        void Awake()
        {
            instance = this;
            // The true argument includes inactive children, since the first-person rig is normally
            // inactive at load; if it has no Camera at all, the [0] index throws.
            this.fpsCam = FPSPlayerCam.GetComponentsInChildren<Camera>(true)[0];
        }
        void Start()
        {
            // Saves the starting quality level so ApplyCameraViewMode can restore it after
            // isometric view has forced its own level.
            this._currentQuality = QualitySettings.GetQualityLevel();
        }


        /// <summary>
        /// Picks the camera by which rig is active, checking the main camera, then first-person,
        /// then isometric, and falls back to the main camera when none is active.
        /// </summary>
        public Camera CurrentCamera
        {
            get
            {
                if (MainCamera.gameObject.activeInHierarchy)
                    return MainCamera;
                if (FPSPlayerCam.activeInHierarchy)
                    return this.fpsCam;
                if (IsometricCam.gameObject.activeInHierarchy)
                {
                    var camera = IsometricCam.GetComponent<Camera>();
                    return camera;
                }
                return MainCamera;
            }
        }

        /// <summary>
        /// World point the player is looking at: the RTS look-at target in main-camera view, the
        /// first-person camera's own position in FPS view, and otherwise the isometric camera's
        /// look-at.
        /// </summary>
        public Vector3 CurrentViewPoint
        {
            get
            {
                if (MainCamera.gameObject.activeInHierarchy) {
                    // hm... messed up nomenclature!
                    return this.rtsVoxelCamera.LookAt;
                }
                if (this.fpsCam.gameObject.activeInHierarchy) {
                   return this.fpsCam.transform.position;
                }
                return IsometricCam.LookAt;
            }
        }

        /// <summary>
        /// Going back to Normal throws away any selection still being placed.
        /// </summary>
        public Utility.InputMode InputMode
        {
            get
            {
                return this.inputMode;
            }
            set
            {
                this.inputMode = value;
                if (this.inputMode == Utility.InputMode.Normal && this.activeSelection != null)
                {
                    // The field is cleared before CleanupSelection runs, so anything the cleanup
                    // reaches sees no active selection.
                    var selection = this.activeSelection;
                    this.activeSelection = null;
                    selection.CleanupSelection();
                }
            }
        }

        /// <summary>
        /// Changing the style while a selection is live rebuilds it at once from the same icon, so
        /// the new style takes effect on the shape the player is drawing.
        /// </summary>
        public SelectionStyle SelectionStyle
        {
            get
            {
                return this.selectionStyle;
            }
            set
            {
                this.selectionStyle = value;
                if (this.activeSelection != null)
                {
                    CreateNewSelection(this.currentSelectionIcon);
                }
            }
        }


        [JsonIgnore] public SelectionManager ActiveSelection
        {
            get { return activeSelection; }
        }

        /// <summary>
        /// Entry point when a toolbar icon is clicked; sender must be a GameObject carrying an
        /// IconBehaviour, or the cast or the component access fails.
        /// </summary>
        public void ChangeSelection(UnityEngine.Object sender)
        {
            this.CloseDialogs();

            if (this.activeSelection != null)
            {
                // The old selection is cleaned up with false before a new one is made;
                // CreateNewSelection repeats this guard for its other callers.
                this.activeSelection.CleanupSelection(false);
                this.activeSelection = null;
            }

            this.currentSelectionIcon = (GameObject)sender;

            // The setter only does cleanup for Normal, so switching to Add here leaves nothing to
            // tear down.
            this.InputMode = Utility.InputMode.Add;

            var icon = this.currentSelectionIcon.GetComponent<IconBehaviour>();

            // Area actions such as till, mine, plant, erase, destroy, quarry and zone always use a
            // flat slab; the field is written directly so the setter does not build an extra
            // selection before the one below.
            if (icon.actionType.In(ActionType.Till, ActionType.Mine, ActionType.Plant, ActionType.Erase, ActionType.Destroy, ActionType.Quarry, ActionType.Zone))
            {
                this.selectionStyle = SelectionStyle.Slab;
            }

            CreateNewSelection(this.currentSelectionIcon);
        }

        /// <summary>
        /// Runs after a saved game loads: each surviving selection restores its own state, then
        /// destroyed entries are purged from the static list.
        /// </summary>
        public void PostDeserialize()
        {
            foreach (var selection in SelectionManager.Selections)
            {
                if (selection != null && selection.gameObject != null)
                {
                    selection.PostDeserialize();
                }
            }
            SelectionManager.RemoveDestroyed();
        }

        /// <summary>
        /// Replaces the active selection with a new networked one for the given icon's action and
        /// block.
        /// </summary>
        private void CreateNewSelection(GameObject sender)
        {
            if (this.activeSelection != null)
            {
                this.activeSelection.CleanupSelection(false);
                this.activeSelection = null;
            }

            var ib = sender.GetComponent<IconBehaviour>();

            // Planting with no seeds in stock spawns nothing, so the player stays in its current
            // mode with no active selection.
            if (ib.actionType == ActionType.Plant && ib.GetQty() == 0)
            {
                this.activeSelection = null;
                return;
            }


            // AllBuffered makes every peer, including ones that join later, create the selection;
            // activeSelection is only set when the callback runs, not when this call returns.
            Networking.Instantiate(this.selectionPrefab, BeardedManStudios.Network.NetworkReceivers.AllBuffered, networkedMonoBehavior =>
            {
                var selectionGameObject = networkedMonoBehavior.gameObject;
                // Example name: a Mine action on a block whose definition is named Stone gives
                // "Mine - Stone - Selection".
                selectionGameObject.name = $"{ib.actionType} - {ib.block.GetDefinition().Name} - Selection";
                // Needs a scene object named "Selections"; GameObject.Find returns null when it is
                // missing, and the .transform access then throws.
                selectionGameObject.transform.SetParent(GameObject.Find("Selections").transform);

                var selection = selectionGameObject.GetComponent<SelectionManager>();
                selection.Init(ib, this.selectionStyle);
                this.activeSelection = selection;
            });
        }

        void OnEnable()
        {
            // Runs on every enable, so the terrain-height callback is re-attached whenever this
            // component is turned back on.
            this.AttachCameraClippingFunc();
        }

        public bool ControlsEnabled
        {
            get => this.controlsEnabled;
            private set => this.controlsEnabled = value;
        }

        /// <summary>
        /// Turns on input for this component, 2D box selection and all three camera movers;
        /// EnableMovement touches only the movers.
        /// </summary>
        public void EnableControls()
        {
            this.ControlsEnabled = true;
            if (selection2D != null) selection2D.enabled = true;
            base.enabled = true;
            if (rtsVoxelCameraKeys != null) rtsVoxelCameraKeys.enabled = true;
            if (rtsVoxelCameraMouse != null) rtsVoxelCameraMouse.enabled = true;
            if (ghostFreeRoamVoxelCamera != null) ghostFreeRoamVoxelCamera.enabled = true;
        }

        public void DisableControls()
        {
            this.ControlsEnabled = false;
            if (selection2D != null) selection2D.enabled = false;
            // Disabling this component stops Update, so the hotkeys, the Tab and F3 toggles and
            // mode handling all stop as well, not just the camera.
            base.enabled = false;
            if (rtsVoxelCameraKeys != null) rtsVoxelCameraKeys.enabled = false;
            if (rtsVoxelCameraMouse != null) rtsVoxelCameraMouse.enabled = false;
            if (ghostFreeRoamVoxelCamera != null) ghostFreeRoamVoxelCamera.enabled = false;
        }
        /// <summary>
        /// Gives the RTS camera a terrain-height callback so it can keep itself above the ground.
        /// </summary>
        private void AttachCameraClippingFunc()
        {
            var mainCameraObj = this.MainCamera ? this.MainCamera.gameObject : null;
            if (mainCameraObj == null) return;

            // The is var pattern always matches; the return fires only when the main camera has no
            // RtsVoxelCamera component.
            if (mainCameraObj.GetComponent<RtsVoxelCamera>() is var rtsCam &&
                rtsCam == null) return;

            // The callback ignores the fractional part of x and z and tests a 5 by 5 column
            // footprint around that point, treating block ID 0 as empty.
            rtsCam.GetTerrainHeight = (x, z) =>
            {
                // Starts at the camera's look-at height with its height offset removed.
                var y = (int)(rtsCam.LookAt.y - rtsCam.LookAtHeightOffset);

                var px = (int)x;
                var pz = (int)z;

                var start = new Coordinate(-2, 0, -2);
                var end = new Coordinate(2, 0, 2);

                var delta = 0;

                // The first pass uses delta 0 only to choose a direction, so that layer is tested
                // twice: a solid start scans upward to the first empty layer, an empty start scans
                // downward to the first solid layer.
                for (var Y = y; Y < Engine.GameManager.TerrainHeight && Y >= 0; Y += delta)
                {
                    var iterator = new CubicIterator(start, end);
                    var foundAny = false;
                    foreach (var coord in iterator)
                    {
                        var block = Engine.BlockManager[Engine.TerrainEntity[px + coord.X, Y, pz + coord.Z].ID];
                        if (block.BlockID != 0)
                        {
                            foundAny = true;
                            break;
                        }
                    }

                    if (delta == 0)
                    {
                        if (foundAny)
                        {
                            // Example: start at 10 with layers 10 and 11 solid and 12 empty; the
                            // scan moves to 11, then 12, and returns 12 as the first clear layer.
                            delta = 1;
                        }
                        else
                        {
                            // Example: start at 10 with 10 and 9 empty and 8 solid; the scan
                            // returns 9, the layer just above the solid ground.
                            delta = -1;
                        }
                    }
                    else
                    {
                        if (!foundAny && delta == 1)
                        {
                            return Y;
                        }

                        if (foundAny && delta == -1)
                        {
                            return Y + 1;
                        }
                    }
                }

                // Reached when the scan leaves 0..TerrainHeight-1 without meeting a boundary, such
                // as an empty column all the way down, so the camera is held at the top of the
                // world.
                return Engine.GameManager.TerrainHeight - 1;
            };
        }

        void Update()
        {
            // Counts down in real frame time and is clamped so it never drops below zero.
            this.dialogsClosedTimer -= Time.deltaTime;
            if (this.dialogsClosedTimer < 0) this.dialogsClosedTimer = 0;

            // With the canvas hidden, no selection or click handling runs, though the hotkeys
            // below still do.
            if (Engine.Canvas.gameObject.activeSelf)
            {
                var uiBlocking = false;
                // In any placement mode, the pointer over UI blocks world input unless every UI
                // element hit is tagged as a 2D selection or a zone, which lets drawing continue
                // over those overlays; Normal mode does its own pointer check in NormalControls.
                if (InputMode != Utility.InputMode.Normal)
                {
                    var raycastResults = new List<RaycastResult>();
                    var pointerEventData = new PointerEventData(EventSystem.current);
                    pointerEventData.position = Input.mousePosition;
                    EventSystem.current.RaycastAll(pointerEventData, raycastResults);
                    uiBlocking = raycastResults.Count > 0
                                 && !raycastResults.All(r => r.gameObject.tag.In(Constants.Tags.Selection2D, Constants.Tags.Zone));
                }

                if (!uiBlocking)
                {
                    switch (this.InputMode)
                    {
                        case Utility.InputMode.Normal:
                            this.NormalControls();
                            break;
                        case Utility.InputMode.Add:
                            this.AddControls();
                            // A selection that reports Scale mode moves the controller into Scale
                            // mode, so from the next frame on ScaleControls drives it.
                            if (this.activeSelection != null && this.activeSelection.Mode == SelectionMode.Scale)
                            {
                                this.InputMode = Utility.InputMode.Scale;
                            }
                            break;
                        case Utility.InputMode.Scale:
                            this.ScaleControls();
                            break;
                        case Utility.InputMode.Erase:
                            this.EraseControls();
                            break;
                        case Utility.InputMode.Destroy:
                            this.DestroyControls();
                            break;
                    }
                }
            }

            // Speed and camera hotkeys are ignored while chat, options or the save dialog is open,
            // so typing there does not trigger them.
            if (this.chatPanel.activeInHierarchy == false && this.optionsPanel.activeInHierarchy == false && this.saveDialog.activeInHierarchy == false)
            {
                // Each speed change also reparents the accent marker under the matching button,
                // with worldPositionStays false so it snaps to that button's layout.
                if (Input.GetKeyDown(KeyCode.Alpha1))    // normal
                {
                    Engine.GameManager.SetGameSpeedNormal();
                    this.speedControlsAccent.transform.SetParent(this.speedNormalButton.transform, false);
                }
                else if (Input.GetKeyDown(KeyCode.Alpha2))   // fast
                {
                    Engine.GameManager.SetGameSpeedFast();
                    this.speedControlsAccent.transform.SetParent(this.speedFastButton.transform, false);
                }
                else if (this._cameraViewMode != CameraViewMode.FPS &&
                    Input.GetKeyDown(KeyCode.Space))  // stop all time
                {
                    if (Engine.GameManager.GameSpeed == GameSpeed.Paused)
                    {
                        Engine.GameManager.SetGameSpeedNormal();
                        this.speedControlsAccent.transform.SetParent(this.speedNormalButton.transform, false);
                    }
                    else
                    {
                        Engine.GameManager.SetGameSpeedPaused(0f);
                        this.speedControlsAccent.transform.SetParent(this.speedPausedButton.transform, false);
                    }
                }

                // F cycles the view RTS, then FPS, then isometric, then back to RTS, clearing
                // highlights first so nothing stays outlined across views.
                if (Input.GetKeyDown(KeyCode.F))
                {
                    DeselectHighlights();
                    switch (this._cameraViewMode)
                    {
                        case CameraViewMode.RTS:
                            this._cameraViewMode = CameraViewMode.FPS;
                            break;
                        case CameraViewMode.FPS:
                            this._cameraViewMode = CameraViewMode.Isometric;
                            break;
                        case CameraViewMode.Isometric:
                            this._cameraViewMode = CameraViewMode.RTS;
                            break;
                    }

                    this.ApplyCameraViewMode();
                }
            }

            // Tab and F3 work even with dialogs open; F3 hides or shows the whole user interface.
            if (Input.GetKeyDown(KeyCode.Tab))
            {
                this.chatPanel.SetActive(!this.chatPanel.activeSelf);
            }

            if (Input.GetKeyDown(KeyCode.F3))
            {
                this.userInterface.SetActive(!this.userInterface.activeSelf);
            }

            // With animals frozen from the dev console and exactly one object selected, Q and E
            // turn an animal about a point offset by HalfVector3 from its position.
            if (Engine.DevConsole.FrozenAnimals && this.selectedGameObjects != null && this.selectedGameObjects.Length == 1)
            {
                var animalInfo = this.selectedGameObjects[0].GetComponent<AnimalInfo>();
                if (animalInfo != null)
                {
                    if (Input.GetKey(KeyCode.Q))
                    {
                        var rotationTarget = this.selectedGameObjects[0].FindRotationPoint();
                        // The angle is in degrees and uses unscaled time, so it turns at 70
                        // degrees per second even while the game is paused; E uses the negative
                        // angle to turn the other way.
                        rotationTarget.RotateAround(this.selectedGameObjects[0].transform.position + HelperMethods.HalfVector3, Vector3.up, Time.unscaledDeltaTime * 70);
                    }
                    else if (Input.GetKey(KeyCode.E))
                    {
                        var rotationTarget = this.selectedGameObjects[0].FindRotationPoint();
                        rotationTarget.RotateAround(this.selectedGameObjects[0].transform.position + HelperMethods.HalfVector3, Vector3.up, -Time.unscaledDeltaTime * 70);
                    }
                }
            }
        }
        /// <summary>
        /// Switches which camera rig is active for the current view mode and handles the quality
        /// level that isometric view forces.
        /// </summary>
        private void ApplyCameraViewMode()
        {
            switch (this._cameraViewMode)
            {
                case CameraViewMode.RTS:
                    this.CameraTarget.SetActive(true);
                    this.FPSPlayerCam.SetActive(false);
                    this.IsometricCam.gameObject.SetActive(false);
                    this.MainCamera.gameObject.SetActive(true);
                    // Coming from isometric view, puts back the quality level saved when isometric
                    // was entered.
                    if (QualitySettings.GetQualityLevel() != this._currentQuality)
                    {
                        QualitySettings.SetQualityLevel(this._currentQuality, false);
                    }

                    break;
                case CameraViewMode.FPS:
                    this.CameraTarget.SetActive(false);
                    this.MainCamera.gameObject.SetActive(false);
                    this.IsometricCam.gameObject.SetActive(false);
                    // The first-person rig starts where the RTS camera target was.
                    this.FPSPlayerCam.transform.position = this.rtsVoxelCamera.CameraTarget.position;
                    this.FPSPlayerCam.SetActive(true);
                    if (QualitySettings.GetQualityLevel() != this._currentQuality)
                    {
                        QualitySettings.SetQualityLevel(this._currentQuality, false);
                    }

                    break;
                case CameraViewMode.Isometric:
                    this.CameraTarget.SetActive(true);
                    this.FPSPlayerCam.SetActive(false);
                    this.MainCamera.gameObject.SetActive(false);
                    this.IsometricCam.gameObject.SetActive(true);
                    if (this.IsometricCam.CameraTarget != null)
                    {
                        // Isometric view is entered from FPS in the F cycle, so its target takes
                        // the first-person x and z at a fixed height of 32.
                        this.IsometricCam.CameraTarget.position = new Vector3(this.FPSPlayerCam.transform.position.x, 32f, this.FPSPlayerCam.transform.position.z);
                    }

                    // Saves the level in use before forcing level 4; the vSync count is copied
                    // around the change because a quality switch also carries that level's vSync
                    // setting.
                    this._currentQuality = QualitySettings.GetQualityLevel();
                    var vSyncCount = QualitySettings.vSyncCount;
                    QualitySettings.SetQualityLevel(4, false);
                    QualitySettings.vSyncCount = vSyncCount;
                    break;
            }
        }

        /// <summary>
        /// Starts a new game: spawns the first kin, fills the starting inventory, schedules the
        /// welcome dialog and points the RTS camera at the spawn marker.
        /// </summary>
        public void NewGameControls()
        {
            // FindObjectOfType returns null when the scene has no KinSpawnManager, and the next
            // line then throws.
            var spawnManager = UnityEngine.Object.FindObjectOfType<KinSpawnManager>();

            var spawnMarker = spawnManager.SpawnInitialKin();

            PopulateStartingItems();

            this.StartCoroutine(ManageNewGameStartup());

            Engine.MainCamera.GetComponent<RtsVoxelCamera>().LookAt = spawnMarker.ToVector3();
        }

        /// <summary>
        /// Replaces the starting inventory list according to the difficulty, then lets the global
        /// inventory build itself from it through RunInit.
        /// </summary>
        private static void PopulateStartingItems()
        {
            var globalInventory = Engine.GlobalInventory;

            // A difficulty outside Easy, Normal and Hard leaves the existing list in place, and
            // RunInit still runs.
            switch (Assets.Code.Game.GameManager.GameDifficulty)
            {
                case GameDifficulty.Easy:
                    // Entries name either a single block or a whole category; repeated category
                    // entries such as the six Timber lines each draw their own random amount.
                    globalInventory.InitialInventoryBlockNames = new List<ItemFill>()
                        {
                            new ItemFill() {blockName = "Axe", qty = 3},
                            new ItemFill() {blockName = "Hammer", qty = 3},
                            new ItemFill() {blockName = "Pick", qty = 3},
                            new ItemFill() {blockName = "Hoe", qty = 3},
                            new ItemFill() {blockName = "Ladder", qty = 10},
                            new ItemFill() {blockName = "ShepherdsPie", qty = 6},
                            new ItemFill() {blockName = "ChickenPotPie", qty = 6},
                            new ItemFill() {blockName = "Pancake", qty = 6},
                            new ItemFill() {blockName = "FenceWhiteRight", qty = 50},
                            new ItemFill() {blockName = "GateLeft", qty = 2},
                            new ItemFill() {blockName = "GateRight", qty = 2},
                            new ItemFill() {blockName = "PoultryCoop2", qty = 1},
                            new ItemFill() {blockName = "SmeltingFurnace", qty = 1},
                            new ItemFill() {blockName = "CraftingBench", qty = 1},
                            new ItemFill() {blockName = "CookingPot", qty = 1},
                            new ItemFill() {blockName = "MetalworkingBench", qty = 1},
                            new ItemFill() {blockName = "Corn Seed", qty = HelperMethods.Random.Next(15,25)},
                            new ItemFill() {blockName = "Lettuce Seed", qty = HelperMethods.Random.Next(15,25)},
                            new ItemFill() {blockName = "Potato Seed", qty = HelperMethods.Random.Next(15,25)},
                            new ItemFill() {blockName = "Tomato Seed", qty = HelperMethods.Random.Next(1, 3)},
                            new ItemFill() {blockName = "Sugarcane Seed", qty = HelperMethods.Random.Next(1, 3)},
                            new ItemFill() {category = "Bed", qty = 3},
                            new ItemFill() {category = "Wood", qty = 25},
                            new ItemFill() {category = "Wood", qty = 25},
                            new ItemFill() {category = "Timber", qty = HelperMethods.Random.Next(10,15)},
                            new ItemFill() {category = "Timber", qty = HelperMethods.Random.Next(10,15)},
                            new ItemFill() {category = "Timber", qty = HelperMethods.Random.Next(10,15)},
                            new ItemFill() {category = "Timber", qty = HelperMethods.Random.Next(10,15)},
                            new ItemFill() {category = "Timber", qty = HelperMethods.Random.Next(10,15)},
                            new ItemFill() {category = "Timber", qty = HelperMethods.Random.Next(10,15)},
                            new ItemFill() {category = "WoodPlank", qty = HelperMethods.Random.Next(10,15)},
                            new ItemFill() {category = "WoodPlank", qty = HelperMethods.Random.Next(10,15)},
                            new ItemFill() {category = "WoodPlank", qty = HelperMethods.Random.Next(10,15)},
                            new ItemFill() {category = "WoodPlank", qty = HelperMethods.Random.Next(10,15)},
                            new ItemFill() {category = "WoodPlank", qty = HelperMethods.Random.Next(10,15)},
                            new ItemFill() {category = "WoodPlank", qty = HelperMethods.Random.Next(10,15)},
                            new ItemFill() {blockName = "WindTurbine", qty = 1},
                            new ItemFill() {blockName = "Battery", qty = 1},
                            new ItemFill() {blockName = "Slate", qty = 200},
                            new ItemFill() {blockName = "Clay", qty = 200},
                            new ItemFill() {blockName = "Limestone", qty = 200},
                        };

                    // Easy also adds 200 of every brick, roof tile and concrete tile block, looked
                    // up from the block manager at the time this runs.
                    globalInventory.InitialInventoryBlockNames.AddRange(Engine.BlockManager.GetBlocksOfCategory(Constants.TerrainMaterialCategories.Brick, false).Select(x => new ItemFill() { blockName = x.Name, qty = 200 }));
                    globalInventory.InitialInventoryBlockNames.AddRange(Engine.BlockManager.GetBlocksOfCategory(Constants.BlockCategories.RoofTile, false).Select(x => new ItemFill() { blockName = x.Name, qty = 200 }));
                    globalInventory.InitialInventoryBlockNames.AddRange(Engine.BlockManager.GetBlocksOfCategory(Constants.BlockCategories.ConcreteTile, false).Select(x => new ItemFill() { blockName = x.Name, qty = 200 }));
                    
                    break;
                case GameDifficulty.Normal:
                    globalInventory.InitialInventoryBlockNames = new List<ItemFill>()
                    {
                        new ItemFill() {blockName = "Axe", qty = 2},
                        new ItemFill() {blockName = "Hammer", qty = 2},
                        new ItemFill() {blockName = "Pick", qty = 2},
                        new ItemFill() {blockName = "Hoe", qty = 2},
                        new ItemFill() {blockName = "Ladder", qty = 10},
                        new ItemFill() {blockName = "CraftingBench", qty = 1},
                        new ItemFill() {blockName = "SmeltingFurnace", qty = 1},
                        new ItemFill() {blockName = "CookingPot", qty = 1},
                        new ItemFill() {blockName = "ChickenPotPie", qty = 6},
                        new ItemFill() {blockName = "Steel", qty = 10},
                        new ItemFill() {blockName = "FenceWhiteRight", qty = 30},
                        new ItemFill() {blockName = "GateLeft", qty = 1},
                        new ItemFill() {category = "Wood", qty = 20},
                        new ItemFill() {category = "Bed", qty = 1},
                        new ItemFill() {category = "WoodPlank", qty = HelperMethods.Random.Next(30,50)},
                        new ItemFill() {category = "Timber", qty = HelperMethods.Random.Next(30,50)},
                        new ItemFill() {blockName = "Carrot Seed", qty = HelperMethods.Random.Next(2, 7)},
                        new ItemFill() {blockName = "Lettuce Seed", qty = HelperMethods.Random.Next(2, 7)},
                        new ItemFill() {blockName = "Potato Seed", qty = HelperMethods.Random.Next(2, 7)},
                        new ItemFill() {blockName = "Tomato Seed", qty = HelperMethods.Random.Next(1,3)},
                        new ItemFill() {blockName = "Sugarcane Seed", qty = HelperMethods.Random.Next(1, 3)},
                        new ItemFill() {blockName = "Potato", qty = HelperMethods.Random.Next(3, 8)},
                        new ItemFill() {blockName = "Carrot", qty = HelperMethods.Random.Next(6, 12)},
                    };
                    break;
                case GameDifficulty.Hard:
                    globalInventory.InitialInventoryBlockNames = new List<ItemFill>()
                    {
                        new ItemFill() {blockName = "Axe", qty = 1},
                        new ItemFill() {blockName = "Hammer", qty = 1},
                        new ItemFill() {blockName = "Pick", qty = 1},
                        new ItemFill() {blockName = "Hoe", qty = 1},
                        new ItemFill() {blockName = "CraftingBench", qty = 1},
                        new ItemFill() {blockName = "Carrot Seed", qty = HelperMethods.Random.Next(2, 7)},
                        new ItemFill() {blockName = "Lettuce Seed", qty = HelperMethods.Random.Next(2, 7)},
                        new ItemFill() {blockName = "Potato Seed", qty = HelperMethods.Random.Next(2, 7)},
                        new ItemFill() {blockName = "Tomato Seed", qty = HelperMethods.Random.Next(1,3)},
                        new ItemFill() {blockName = "Sugarcane Seed", qty = HelperMethods.Random.Next(1, 3)},
                        new ItemFill() {blockName = "Potato", qty = HelperMethods.Random.Next(3, 8)},
                        new ItemFill() {blockName = "Carrot", qty = HelperMethods.Random.Next(6, 12)},
                        new ItemFill() {blockName = "Roast Chicken", qty = 6},
                    };
                    break;
            }

            globalInventory.RunInit();
        }

        /// <summary>
        /// Opens the welcome dialog shortly after a new game starts and keeps it open for a while.
        /// </summary>
        private IEnumerator ManageNewGameStartup()
        {
            float delay = 0;
            do
            {
                // Time only counts while this component is enabled, so time spent with controls
                // disabled does not bring the dialog closer.
                if (this.enabled)
                {
                    delay += Time.deltaTime;
                }

                yield return null;

                // After 0.5 seconds the dialog is shown, and if it is closed before 20 seconds of
                // enabled time have passed it is reopened on the next frame.
                if (delay >= 0.5f && this.welcomeDialog != null && this.welcomeDialog.activeSelf == false)
                {
                    this.welcomeDialog.SetActive(true);
                }

            } while (delay < 20f);
        }

        /// <summary>
        /// Looks for a flat, natural ground column near the world origin and returns the cell just
        /// above it.
        /// </summary>
        public Coordinate FindTeleportLocation()
        {
            var searchRange = 1;
            var terrainBlock = Coordinate.Zero;
            var success = false;
            // The square search grows from range 1 up to 99; each pass scans the whole square
            // again, nearest cells first by LengthSquared.
            do
            {
                var properSpawnLocation = true;
                var start = new Coordinate(-searchRange, 0, -searchRange);
                var end = new Coordinate(searchRange, 0, searchRange);
                var iterator = new CubicIterator(start, end);
                foreach (var coordinate in iterator.OrderBy(c => c.LengthSquared()))
                {
                    // The origin column itself is never chosen, and a neighbour that is the origin
                    // is not checked.
                    if (coordinate.X == 0 && coordinate.Z == 0) continue;
                    properSpawnLocation = true;
                    HelperMethods.FindTopTerrainBlock(coordinate.X, coordinate.Z, out terrainBlock);
                    // Ground below height 16 is rejected.
                    if (terrainBlock.Y < 16) continue;
                    // Only grass, dirt, dirty grass or default terrain on top qualifies.
                    if (Engine.BlockManager[Engine.TerrainEntity[terrainBlock].ID].Category.In(Constants.TerrainCategories.Grass, Constants.TerrainCategories.Dirt, Constants.TerrainCategories.DirtyGrass, Constants.TerrainCategories.Default))
                    {
                        // All eight neighbouring columns must have their top block at the same
                        // height, so the spot is level; one mismatch rejects the candidate.
                        for (var X = -1; X <= 1; X++)
                        {
                            for (var Z = -1; Z <= 1; Z++)
                            {
                                if (coordinate.X + X == 0 && coordinate.Z + Z == 0) continue;
                                HelperMethods.FindTopTerrainBlock(coordinate.X + X, coordinate.Z + Z, out var adjacentLocation);
                                if (adjacentLocation.Y != terrainBlock.Y)
                                {
                                    properSpawnLocation = false;
                                    break;
                                }
                            }

                            if (!properSpawnLocation) break;
                        }


                        if (!properSpawnLocation) continue;
                        success = true;
                        break;
                    }
                }

                if (properSpawnLocation && success) break;
                searchRange++;
            } while (searchRange < 100);

            // When nothing is found within range 99, the top block of the origin column is used
            // instead.
            if (!success)
            {
                Debug.Log("Could not find Pos, Defaulting to 0,0,0");
                HelperMethods.FindTopTerrainBlock(0, 0, out terrainBlock);
            }

            return terrainBlock + Coordinate.Up;
        }

        /// <summary>
        /// Feeds the active selection each frame; area actions confirm themselves once their shape
        /// is complete, and right click or Escape cancels.
        /// </summary>
        private void AddControls()
        {
            if (this.activeSelection != null)
            {
                this.activeSelection.Updater();

                var esc = Input.GetMouseButtonDown(RightButton) || Input.GetKeyDown(KeyCode.Escape);


                if ((this.activeSelection.IconBehaviour.actionType.In(ActionType.Till, ActionType.Mine, ActionType.Plant, ActionType.Erase, ActionType.Destroy, ActionType.Quarry, ActionType.Zone)
                     && this.activeSelection.Mode == SelectionMode.Complete)
                    ||
                    esc)
                {
                    // Cancel goes through the InputMode setter, which cleans up the unfinished
                    // selection.
                    if (esc)
                    {
                        this.InputMode = Utility.InputMode.Normal;
                    }
                    else
                    {
                        this.activeSelection.Confirm();
                        // After confirming, a fresh selection of the same kind is spawned so the
                        // player can keep placing, unless Confirm put the controller back into
                        // Normal mode.
                        if (this.InputMode != Utility.InputMode.Normal)
                        {
                            this.CreateNewSelection(this.currentSelectionIcon);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same rules as AddControls, for selections being resized; it does nothing while the
        /// active selection is null or its object is inactive.
        /// </summary>
        private void ScaleControls()
        {
            if (this.activeSelection != null && this.activeSelection.gameObject.activeSelf)
            {
                this.activeSelection.Updater();

                var esc = Input.GetMouseButtonDown(RightButton) || Input.GetKeyDown(KeyCode.Escape);

                if ((this.activeSelection.IconBehaviour.actionType.In(ActionType.Till, ActionType.Mine, ActionType.Plant, ActionType.Erase, ActionType.Destroy, ActionType.Quarry, ActionType.Zone)
                     && this.activeSelection.Mode == SelectionMode.Complete)
                    ||
                    esc)
                {
                    if (esc)
                    {
                        this.InputMode = Utility.InputMode.Normal;
                    }
                    else
                    {
                        this.activeSelection.Confirm();
                    }

                    if (!esc && this.InputMode != Utility.InputMode.Normal)
                    {
                        this.CreateNewSelection(this.currentSelectionIcon);
                    }
                }
            }
        }

        /// <summary>
        /// One left click removes a single cell from the first live selection that contains it,
        /// testing up to 4000 cells from GetCellsOnRay in the order returned.
        /// </summary>
        private void EraseControls()
        {
            if (Input.GetMouseButtonDown(LeftButton))
            {
                var ray = this.CurrentCamera.ScreenPointToRay(Input.mousePosition);
                var cells = Picking.GetCellsOnRay(ray, 4000);

                foreach (var coordinate in cells)
                {
                    foreach (var selection in SelectionManager.Selections)
                    {
                        if (selection.gameObject.activeInHierarchy && !selection.Destroyed && selection.ChildObjects.Contains(coordinate))
                        {
                            selection.EraseChild(coordinate);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Like EraseControls, but the whole selection holding the clicked cell is destroyed.
        /// </summary>
        private void DestroyControls()
        {
            if (Input.GetMouseButtonDown(LeftButton))
            {
                var ray = this.CurrentCamera.ScreenPointToRay(Input.mousePosition);
                var cells = Picking.GetCellsOnRay(ray, 4000);

                foreach (var coordinate in cells)
                {
                    foreach (var selection in SelectionManager.Selections)
                    {
                        if (selection.gameObject != null && selection.gameObject.activeInHierarchy && !selection.Destroyed && selection.ChildObjects.Contains(coordinate))
                        {
                            // Clears the reference first if the destroyed selection is the one
                            // being placed.
                            if (this.activeSelection == selection)
                            {
                                this.activeSelection = null;
                            }

                            selection.Destroy(true);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Default-mode mouse handling for clicks that are not over the UI.
        /// </summary>
        private void NormalControls()
        {
            if (EventSystem.current.IsPointerOverGameObject()) return;

            if (Input.GetMouseButtonDown(LeftButton))
            {
                // Left click closes dialogs, hides the context menu and turns 2D box selection
                // back on.
                this.CloseDialogs();
                this.contextMenuBuilder.gameObject.SetActive(false);
                this.selection2D.enabled = true;
            }
            else if (Input.GetMouseButtonDown(RightButton))
            {
                // Right click with nothing selected picks the object under the cursor and opens
                // its context menu.
                if (this.selectedGameObjects == null || this.selectedGameObjects.Length == 0)
                {
                    var closestHit = HelperMethods.GetClosestObjectUnderCursor(true, true);
                    
                    if (closestHit)
                    {
                        var details = closestHit.GetComponent<ObjectDetails>();
                        // A tombstone part is swapped for its parent object so the menu acts on
                        // the whole tombstone.
                        if(details != null && details.ObjectGroup == "Tombstone") closestHit = closestHit.transform.parent.gameObject;
                        this.selectedGameObjects = new[] { closestHit };
                        this.LaunchContextMenu();
                    }

                    else if (Engine.DevConsole.InstantMode &&
                        !this.contextMenuBuilder.gameObject.activeSelf &&
                        UnityEngine.Object.FindObjectOfType<Taskbar.TaskbarManager>().AtHome)
                    {
                        this.LaunchSpawnAnimalMenu();
                    }
                }
                else if (this.selectedGameObjects.All(s => s != null && s.tag == Constants.Tags.Kin))
                {
                    this.MoveKin();
                    ObjectiveDefinitions.KinMoved = true;
                }
                else
                {
                    var closestHit = HelperMethods.GetClosestObjectUnderCursor(true, true);

                    if (closestHit != null)
                    {
                        // Clicking an object outside the selection replaces the selection with it,
                        // since HighlightObjects deselects first; clicking one already selected
                        // keeps the whole set for the menu.
                        if (!this.selectedGameObjects.Contains(closestHit))
                        {
                            this.HighlightObjects(new[] { closestHit });
                        }

                        if (this.selectedGameObjects.Length > 0)
                        {
                            this.LaunchContextMenu();
                        }
                    }
                    else
                    {
                        // Right clicking empty space clears the selection.
                        this.DeselectHighlights();
                    }
                }
            }
        }

        private void LaunchContextMenu()
        {
            // Box selection is switched off while the menu is open, so clicks in the menu do not
            // start a drag.
            this.selection2D.enabled = false;
            this.contextMenuBuilder.SetAffectedObjects(this.selectedGameObjects);
            this.contextMenuBuilder.Build();
        }

        private void LaunchSpawnAnimalMenu()
        {
            // The spawn spot is the cursor block combined with its second out value, the same
            // target form MoveKin uses.
            if (HelperMethods.GetBlockAtCursorCollider(out var pos, out var key, true, new GameObject[0]))
            {
                this.contextMenuBuilder.CreateSpawnAtMenu(pos + key);
            }
        }

        /// <summary>
        /// Sends selected kin to the block under the cursor, either moving them here or asking the
        /// server to do it.
        /// </summary>
        private void MoveKin()
        {
            if (this.selectedGameObjects != null && this.selectedGameObjects.Length > 0)
            {
                // Only objects with KinInfo are moved.
                var kin = this.selectedGameObjects.Where(s => s.GetComponent<KinInfo>() != null).ToArray();

                if (kin.Length > 0 && HelperMethods.GetBlockAtCursorCollider(out var pos, out var key, true, new GameObject[0]))
                {
                    // The owner of this controller moves the kin directly; any other peer sends
                    // the target and the kin network ids to the server as byte arrays.
                    if (this.IsOwner)
                    {
                        this.MoveKinToPos(pos + key, kin);
                    }
                    else
                    {
                        this.RPC("MoveKinViaServer", BeardedManStudios.Network.NetworkReceivers.Server,
                                 ForgeHelper.ConvertToByteArray(pos + key),
                                 ForgeHelper.ConvertToByteArray(kin.Select(s => s.GetComponentInChildrenAll<SimpleNetworkedMonoBehavior>().NetworkedId).ToArray()));
                    }
                }
            }
        }
        /// <summary>
        /// Server side of a client move order: rebuilds the target coordinate and kin objects from
        /// the byte arrays and runs the same move as a local order.
        /// </summary>
        [BRPC]
        private void MoveKinViaServer(byte[] posData, byte[] kinData)
        {
            try
            {
                
                var pos = ForgeHelper.ConvertFromByteArray<Coordinate>(posData);
                var kin = ForgeHelper.ConvertFromByteArray<ulong[]>(kinData).Select(s => SimpleNetworkedMonoBehavior.Locate(s).gameObject).ToArray(); 
                MoveKinToPos(pos, kin);
                
            }
            catch (Exception e)
            {
                // Any failure, such as an id that no longer resolves, is logged by message only
                // and the order is dropped.
                UnityEngine.Debug.Log(e.Message);
            }
            
        }
        /// <summary>
        /// Clears every kin's work, then spreads the group on a grid around the target so they do
        /// not all aim for one cell.
        /// </summary>
        private void MoveKinToPos(Coordinate pos, GameObject[] kins)
        {
            foreach (var kin in kins)
            {
                kin.GetComponent<CommandQueue>().RemoveAllWork();
            }
            int x = 1, z = 0;
            bool first = true;
            bool success = false;
            // Grid width is the rounded-up square root of the group size; example with 4 kin,
            // width 2: the first goes to pos, then (1,0), (0,1) and (1,1) around it.
            var sqrt = Mathf.CeilToInt(Mathf.Sqrt(kins.Length));
            foreach (var kin in kins)
            {
                var queue = kin.GetComponent<CommandQueue>();
                // Kin whose queue still holds eating, sleeping or dying after the clear are
                // skipped, and they do not use up a grid slot.
                if (queue.CommandWorkQueue.Any(c =>
                c != null && c.Action != null && c.Action.ActionType.In(ActionType.Eat, ActionType.Sleep, ActionType.Die)))
                    continue;
                var pather = kin.GetComponent<Pathfinder>();
                if (pather != null)
                {
                    // The first kin with a Pathfinder takes the exact target and only moves if
                    // that cell is pathable.
                    if (first)
                    {
                        first = false;
                        if (pather.IsPathable(pos))
                        {
                            pather.PathTo(pos, true);
                            success = true;
                        }
                    }
                    else
                    {
                        // Later kin stand on top of the ground at their offset column; if that
                        // spot is not pathable they fall back to the exact target.
                        if (HelperMethods.FindTopTerrainBlock(pos.X + x, pos.Z + z, out var key) &&
                            pather.IsPathable(key + Coordinate.Up))
                        {
                            if (pather.IsPathable(key + Coordinate.Up))
                            {
                                queue.RemoveAllWork();
                                pather.PathTo(key + Coordinate.Up, true);
                                success = true;
                            }
                        }
                        else if (pather.IsPathable(pos))
                        {
                            pather.PathTo(pos, false);
                            success = true;
                        }
                        // Steps across the row and wraps to the next row at the grid width; the
                        // offset advances whether or not this kin got a path.
                        x++;
                        if (x >= sqrt)
                        {
                            z++;
                            x = 0;
                        }

                    }

                    // success is never reset, so once any kin has a path the sound plays after
                    // each later kin that has a Pathfinder.
                    if (success) this.PlayKinMovedSound();
                }
            }

        }

        private void PlayKinMovedSound()
        {
            this.audioSourceUI.PlayOneShot(this.kinMoveAudioClip);
        }

        /// <summary>
        /// Adds objects to the selection and outlines them in yellow; by default the previous
        /// selection is cleared first.
        /// </summary>
        public void HighlightObjects(GameObject[] gos, bool doNotDeselect = false)
        {
            if (doNotDeselect == false)
            {
                this.DeselectHighlights();
            }

            if (this.selectedGameObjects == null)
            {
                this.selectedGameObjects = new GameObject[0];
            }

            // Distinct keeps an object that is highlighted twice from appearing twice in the
            // selection.
            this.selectedGameObjects = this.selectedGameObjects.Concat(gos).Distinct().ToArray();

            foreach (var go in gos)
            {
                // Adds a HighlightManager to objects that lack one, so any GameObject can be
                // highlighted.
                var selectable = go.GetOrAddComponent<HighlightManager>();
                selectable.On(Color.yellow, "Highlight");
            }
        }

        /// <summary>
        /// Turns off highlighting on every selected object still alive and empties the selection.
        /// </summary>
        public void DeselectHighlights()
        {
            if (this.selectedGameObjects == null || this.selectedGameObjects.Length == 0) return;

            Array.ForEach(
                this.selectedGameObjects,
                go =>
                {
                    if (go != null)
                    {
                        var hm = go.GetComponentInChildren<HighlightManager>();
                        if (hm != null) hm.Off();
                    }
                });
            this.selectedGameObjects = new GameObject[0];
        }

        /// <summary>
        /// Hides every active Dialog-tagged object and destroys every UIDestroyOnClose object.
        /// </summary>
        public void CloseDialogs()
        {
            var objects = GameObject.FindGameObjectsWithTag("Dialog");

            foreach (var obj in objects)
            {
                // The window is set only when something was actually closed or destroyed.
                this.dialogsClosedTimer = Time.maximumDeltaTime * 2;
                obj.SetActive(false);
                
                Debug.Log($"Disabled {obj.name}");
            }

            var temporaryDialogs = GameObject.FindGameObjectsWithTag("UIDestroyOnClose");

            if (temporaryDialogs.Length > 0)
            {
                this.dialogsClosedTimer = Time.maximumDeltaTime * 2;
            }

            // Works on a copy of the array returned by the tag search while the objects are being
            // destroyed.
            foreach (var go in temporaryDialogs.ToList())
            {
                Debug.Log($"Destroyed {go.name}" );
                Destroy(go);
            }
        }

        /// <summary>
        /// Uses the same two tags as CloseDialogs, so it reports whether a CloseDialogs call would
        /// close anything.
        /// </summary>
        public bool AnyDialogsToBeClosed()
        {
            return GameObject.FindGameObjectsWithTag("Dialog").Length > 0 ||
                GameObject.FindGameObjectsWithTag("UIDestroyOnClose").Length > 0;
        }

        /// <summary>
        /// Cycles through every kin in AllKin order, selecting one and centring the camera on it.
        /// </summary>
        public void GotoNextIdleWorker()
        {
            var kin = Attributes.KinInfo.AllKin.Select(k => k.gameObject).ToArray();

            if (kin.Length == 0) return;

            var index = 0;

            if (this.lastSelectedKin != null)
            {
                // IndexOf gives -1 when the last kin is gone, so the search restarts at 0; with 3
                // kin and the last at index 2, index 3 wraps back to 0.
                index = Array.IndexOf(kin, this.lastSelectedKin) + 1;

                if (index >= kin.Length || index < 0) index = 0;
            }

            this.SelectKin(kin[index]);
            this.lastSelectedKin = kin[index];
        }

        /// <summary>
        /// Centres the camera only when the current camera carries an RtsVoxelCamera; distance is
        /// the kin's height plus 7.
        /// </summary>
        private void SelectKin(GameObject kin)
        {
            this.HighlightObjects(new[] { kin });
            var rtsCamera = this.CurrentCamera.GetComponent<RtsVoxelCamera>();

            if (rtsCamera != null)
            {
                rtsCamera.LookAt = kin.transform.position;
                rtsCamera.Distance = kin.transform.position.y + 7;
            }
        }

        /// <summary>
        /// Turns only the camera movers on or off, leaving this component and box selection as they
        /// are.
        /// </summary>
        public void EnableMovement()
        {
            if (this.rtsVoxelCameraKeys != null) this.rtsVoxelCameraKeys.enabled = true;
            if (this.rtsVoxelCameraMouse != null) this.rtsVoxelCameraMouse.enabled = true;
            if (this.ghostFreeRoamVoxelCamera != null) this.ghostFreeRoamVoxelCamera.enabled = true;
        }

        public void DisableMovement()
        {
            if (this.rtsVoxelCameraKeys != null) this.rtsVoxelCameraKeys.enabled = false;
            if (this.rtsVoxelCameraMouse != null) this.rtsVoxelCameraMouse.enabled = false;
            if (this.ghostFreeRoamVoxelCamera != null) this.ghostFreeRoamVoxelCamera.enabled = false;
        }
    }
}
