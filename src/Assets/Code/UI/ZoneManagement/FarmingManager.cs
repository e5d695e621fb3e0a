/*
 * Runs the farm-zone settings dialog. It lists every seed block as an icon with its inventory
 * count and shows details for the chosen seed: crop name, yield, edibility, a rotating 3D preview
 * and up to three recipes that use the crop. It also lets the player pick a farmer, a logger and
 * auto-harvest. Init must run before Start, because Start and the button handlers read the zone
 * manager. Inventory notifications only raise a flag, which Update acts on every two seconds. OK
 * writes the choices back through ApplyChanges, while cancel, quit and destroy close the dialog
 * without applying them.
 */
using Assets.Code.Attributes;
using Assets.Code.BlockData;
using Assets.Code.Commands;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Plants;
using Assets.Code.TerrainGeneration;
using Assets.Code.UI.Selection;
using Assets.Code.UI.Speech;
using Assets.Code.UI.Taskbar;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using Assets.Code.World;
using Assets.Code.Zones;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.ZoneManagement {
    public class FarmingManager : MonoBehaviour {

        /// <summary>
        /// Set by Init and dereferenced by Start, the button handlers and ApplyChanges.
        /// </summary>
        private Assets.Code.Zones.FarmZoneManager zoneManager;
        /// <summary>
        /// Optional. When it is non-null, cancel and quit destroy both it and the zone's game
        /// object, discarding a zone that was being created.
        /// </summary>
        private Assets.Code.UI.Selection.SelectionManager selectionManager;
        private BiomePlanter planter;

        [Header("Prefabs")]
        [SerializeField]
        private GameObject seedIconPrefab;
        [SerializeField]
        private GameObject servingIconPrefab;

        [Header("Controls")]
        [SerializeField]
        private Transform seedsParent;
        [SerializeField]
        private Transform servingSuggestionsParent;

        [SerializeField]
        private Text cropNameText;
        [SerializeField]
        private Text yieldText;
        [SerializeField]
        private Text nvText;
        [SerializeField]
        private Text edibleText;

        [SerializeField]
        private Dropdown farmerDropdown;
        [SerializeField]
        private Dropdown loggerDropdown;
        [SerializeField]
        private GameObject farmerPanel;
        [SerializeField]
        private GameObject loggerPanel;

        [SerializeField]
        private GameObject detailPane;

        [SerializeField]
        private Text recipeHeadingText;

        [SerializeField]
        private Button okButton;
        [SerializeField]
        private Button cancelButton;
        [SerializeField]
        private Button destroyButton;
        [SerializeField]
        private Button quitButton;

        [SerializeField]
        private Toggle autoHarvestToggle;

        [SerializeField]
        private GameObject hintDialog;

        /// <summary>
        /// Keyed by seed block ID, with one icon per ID. Icons are created on first sight and
        /// reused, so later refreshes only rewrite the quantity text.
        /// </summary>
        private Dictionary<ushort, GameObject> seedIcons = new Dictionary<ushort, GameObject>();

        /// <summary>
        /// Static, so it is shared by every instance for the session: the hint dialog after OK
        /// appears only the first time any farming dialog is confirmed.
        /// </summary>
        private static bool firstRun = true;

        private Transform objectHolder;

        /// <summary>
        /// Set by any inventory property change and consumed by Update, so a burst of changes
        /// produces one refresh.
        /// </summary>
        private bool refreshIcons;

        /// <summary>
        /// Reference to the icon of the seed on display; GetSelectedSeed finds the seed ID by
        /// matching this reference.
        /// </summary>
        private GameObject selectedIcon;

        /// <summary>
        /// Cleared by cancel, quit and destroy, so only a close through OK can trigger the
        /// starvation remark in OnDisable.
        /// </summary>
        private bool displayKinSpeech;

        /// <summary>
        /// Update rotates the model around the collider's centre, so the two are set together, or
        /// model is left null.
        /// </summary>
        private GameObject model;
        private BoxCollider boxCollider;

        [SerializeField]
        private float modelRotationSpeed = 5f;

        private float elapsed;

        // Use this for initialization
        void Awake() {            
            planter = FindObjectOfType<BiomePlanter>();
            objectHolder = GameObject.Find("CameraObjectRT-FarmingDialog").FindChild("ObjectHolder", true);
        }

        // Use this for initialization
        void Start() {
            displayKinSpeech = true;
            // Removes whatever sits in both containers before they are filled.
            seedsParent.gameObject.DestroyChildren();
            servingSuggestionsParent.gameObject.DestroyChildren();
            PopulateSeeds();
            PopulateDropdown(farmerDropdown, KinInfo.WorkType.FarmingCrops, zoneManager.Farmer);
            PopulateDropdown(loggerDropdown, KinInfo.WorkType.LabouringLogging, zoneManager.Logger);
            SetupButtons();
            autoHarvestToggle.isOn = zoneManager.HarvestMature;
            // Unsubscribed again in OnDisable.
            GlobalInventory.PropertyNotification.OnPropertyChanged += OnPropertyChanged;
        }

        void OnEnable() {
            // Game controls stay off while the dialog is open; OnDisable restores them.
            Controls.Instance.DisableControls();
        }

        void OnDisable() {
            if (Controls.Instance != null) {
                Controls.Instance.EnableControls();
            }
            if (GlobalInventory != null) {
                GlobalInventory.PropertyNotification.OnPropertyChanged -= OnPropertyChanged;
            }
            // During an active starvation event, the living or dead kin nearest the block under
            // the cursor says the invalid-work line tagged with "planting".
            if (displayKinSpeech && EventManager.Instance.IsEventActive<StarvationImminentEvent>()) {
                Coordinate c, d;
                HelperMethods.GetBlockAtCursorCollider(out c, out d);
                var inspector = KinInfo.AllKin.OrderBy(
                        k => (k.transform.position - c.ToVector3()).sqrMagnitude).First();
                inspector.GetComponent<SpeechManager>().Say("StarvationInvalidWork",
                    new SpeechTag("worktype", "planting"));
            }
        }

        private void OnPropertyChanged(string pn) {
            refreshIcons = true;
        }

        /// <summary>
        /// Without a selection manager, cancel and quit leave the zone alive.
        /// </summary>
        public void Init(FarmZoneManager zoneManager) {
            Init(zoneManager, null);
        }

        public void Init(FarmZoneManager zoneManager, SelectionManager selectionManager) {
            this.zoneManager = zoneManager;
            this.selectionManager = selectionManager;
        }

        /// <summary>
        /// Each block in the "Seed" category gets an icon, even with a count of zero. A selection
        /// is made only if none exists yet, so a refresh keeps the player's choice.
        /// </summary>
        private void PopulateSeeds() {
            var seeds = BlockManager.GetBlocksOfCategory("Seed");
            foreach (var seed in seeds) {
                CreateOrUpdateIcon(seed);
            }
            if (selectedIcon == null) {
                SelectFirstIcon();
            }
        }

        /// <summary>
        /// Prefers the zone's current seed when its ID is nonzero, and that ID must have an icon or
        /// the indexer throws. Otherwise it takes the first entry the dictionary enumerates. With
        /// no seeds at all, the detail pane is hidden.
        /// </summary>
        private void SelectFirstIcon() {
            if (seedIcons.Count > 0) {
                detailPane.SetActive(true);
                if (zoneManager.seed.ID != 0) {
                    selectedIcon = seedIcons[zoneManager.seed.ID];
                    PopulateSeedInfo(zoneManager.seed.ID);
                } else {
                    var firstIcon = seedIcons.First();
                    selectedIcon = firstIcon.Value;
                    PopulateSeedInfo(firstIcon.Key);
                }
            } else {
                detailPane.SetActive(false);
            }
        }

        /// <summary>
        /// Finds the plant through its seed name. The crop counts as edible only if a block named
        /// after the plant exists and its food entry has nV above zero. For example, nV 0 shows
        /// "No" with the heading "Can be used to make".
        /// </summary>
        private void PopulateSeedInfo(ushort id) {
            var seedBlock = BlockManager[id];
            var plant = GetPlant(seedBlock.Name);
            cropNameText.text = plant.PlantName;
            CreateModel(plant);
            yieldText.text = plant.FoodYield.qty.ToString();
            var nv = 0f;
            if (BlockManager.IsBlockDefinition(plant.PlantName)) {
                FoodDefinition food;
                var block = BlockManager.CreateBlock(plant.PlantName);
                if (Engine.FoodRegister.FoodDatabase.TryGetValue(block, out food)) {
                    nv = food.nV;
                }
            }
            edibleText.text = nv > 0 ? "Yes" : "No";
            recipeHeadingText.text = nv > 0 ? "Serving Suggestions" : "Can be used to make";
            CreateServingSuggestions(plant);
            ToggleWorkerControls(id);
        }

        /// <summary>
        /// The logger panel is shown only for Tree and FruitTree plants.
        /// </summary>
        private void ToggleWorkerControls(ushort id) {
            var seedBlock = BlockManager[id];
            var plant = GetPlant(seedBlock.Name);
            loggerPanel.SetActive(plant.PlantType == PlantType.Tree ||
                plant.PlantType == PlantType.FruitTree);
        }

        /// <summary>
        /// Scans the plant prefabs of every biome and returns the first one whose seed yield names
        /// this seed block. It returns null when none matches; callers use the result directly.
        /// </summary>
        private Plant GetPlant(string seedName) {
            foreach (var prefab in Engine.BiomeManager.Biomes.SelectMany(b => b.Plants)) {
                var plant = prefab.GetComponent<Plant>();
                if (plant.SeedYield.blockName == seedName) {
                    return plant;
                }
            }
            return null;
        }

        /// <summary>
        /// The last growth stage serves as the preview, and any earlier preview is destroyed first.
        /// </summary>
        private void CreateModel(Plant plant) {
            objectHolder.gameObject.DestroyChildren();
            var go = plant.PlantStages.Last();
            model = Instantiate(go);
            model.ConvertToDummyObject(typeof(BoxCollider));
            model.SetLayerRecursively(LayerMask.NameToLayer("ObjectRT"));
            boxCollider = model.GetComponentInChildren<BoxCollider>(true);
            // With no collider the copy is dropped and model stays null, so Update skips the
            // rotation.
            if (boxCollider == null) {
                Debug.Log("Missing BoxCollider on " + plant.PlantName + " " + go.name);
                Destroy(model);
                model = null;
                return;
            }
            // Parenting first, without keeping world position, places the model in holder space
            // before it is scaled and centred.
            model.transform.SetParent(objectHolder, false);
            // Scaling by the inverse of the largest collider side makes that side one unit. For
            // example, size (2, 4, 1) gives a uniform scale of 0.25.
            var maxDimen = Mathf.Max(
                boxCollider.size.x,
                boxCollider.size.y,
                boxCollider.size.z
            );
            model.transform.localScale = new Vector3(1 / maxDimen, 1 / maxDimen, 1 / maxDimen);
            // Moves the model in x and y so the collider's centre lands on the pivot; z is zeroed
            // so depth is left alone.
            var offset = model.transform.position - boxCollider.bounds.center;
            offset.z = 0;
            model.transform.position = model.transform.position + offset;
        }

        /// <summary>
        /// Each object prototype adds at most one icon, on the first recipe requirement that
        /// matches the food block. Adding stops after three icons, in database enumeration order.
        /// Nothing is shown when the plant has no food yield.
        /// </summary>
        private void CreateServingSuggestions(Plant plant) {
            servingSuggestionsParent.gameObject.DestroyChildren();
            if (plant.FoodYield == null || string.IsNullOrEmpty(plant.FoodYield.blockName)) {
                return;
            }
            var food = BlockManager.GetDefinition(plant.FoodYield.blockName);
            var odsDisplayed = 0;
            foreach (var objProto in Engine.ObjectManager.ObjectDatabase) {
                var od = objProto.Value.GetComponent<ObjectDetails>();
                foreach (var req in od.recipe) {
                    if (req.IsMatch(food)) {
                        CreateServingSuggestionIcon(od);
                        odsDisplayed++;
                        if (odsDisplayed == 3) {
                            return;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The sprite is loaded from Resources by the object's name, and the tooltip shows its
        /// friendly name.
        /// </summary>
        private void CreateServingSuggestionIcon(ObjectDetails od) {
            var icon = Instantiate(servingIconPrefab);
            icon.FindChild("Image", true).GetComponent<Image>().sprite =
                Resources.Load<Sprite>(od.ObjectName);
            icon.transform.SetParent(servingSuggestionsParent, false);
            icon.AddComponent<SmartTooltip>().ToolTipText = od.FriendlyName;
        }

        private void CreateOrUpdateIcon(BlockDefinition seed) {
            GameObject go = null;
            if (!seedIcons.TryGetValue(seed.BlockID, out go)) {
                go = Instantiate(seedIconPrefab);
                seedIcons.Add(seed.BlockID, go);
                go.FindChild("Image", true).GetComponent<Image>().sprite =
                    Resources.Load<Sprite>(seed.Name);
                // A per-icon copy of the ID, so each click handler keeps its own seed.
                var _seedID = seed.BlockID;
                go.GetComponentInChildren<Button>().onClick.AddListener(() => {
                    detailPane.SetActive(true);
                    selectedIcon = seedIcons[_seedID];
                    PopulateSeedInfo(_seedID);
                });
                go.transform.SetParent(seedsParent, false);
            }
            // Runs for new and existing icons alike, so every call refreshes the count.
            var quantity = go.FindChild("Quantity", true).GetComponent<Text>();
            quantity.text = GlobalInventory.ItemCount(seed.Name).ToString();
        }

        /// <summary>
        /// Keeps only icons whose ID appears among the given items; the items must have distinct
        /// block IDs for ToDictionary. The loop walks an array copy because removing from a
        /// dictionary while enumerating it throws. If the selected icon is removed, the selection
        /// is cleared.
        /// </summary>
        private void RemoveStaleIcons(IEnumerable<Item> seeds) {
            var seedDictionary = seeds.ToDictionary(s => s.Block.ID, s => s);
            var seedIconsClone = seedIcons.ToArray();
            foreach (var pair in seedIconsClone) {
                if (!seedDictionary.ContainsKey(pair.Key)) {
                    if (selectedIcon == seedIcons[pair.Key]) {
                        selectedIcon = null;
                    }
                    Destroy(seedIcons[pair.Key]);
                    seedIcons.Remove(pair.Key);
                }
            }
        }

        /// <summary>
        /// Index 0 is always "None", followed by each living kin able to do this work. A living
        /// existing worker selects its own entry, or stays on 0 if it is not listed. With no
        /// worker, the first kin is picked: options None, A, B give value 1.
        /// </summary>
        private void PopulateDropdown(Dropdown dropdown, KinInfo.WorkType workType, GameObject existingWorker) { 
            dropdown.ClearOptions();
            dropdown.options.Add(new Dropdown.OptionData("None"));
            foreach (var kin in KinInfo.AllKin) {
                var health = kin.GetComponent<Health>();
                if (health.Status == HealthState.Dead) { continue; }
                var info = kin.GetComponent<KinInfo>();
                if (info.IsWorkable(workType)) {
                    dropdown.options.Add(new Dropdown.OptionData(info.FullName));
                }
            }
            int value = 0;
            if (existingWorker != null) {
                if (!KinInfo.DeadKin.Contains(existingWorker)) {
                    string name = existingWorker.GetComponent<KinInfo>().FullName;
                    var option = dropdown.options.FirstOrDefault(o => o.text == name);
                    if (option != null) {
                        value = dropdown.options.IndexOf(option);
                    }
                }
            } else if (dropdown.options.Count > 1) {
                value = 1;
            }
            dropdown.value = value;
            dropdown.RefreshShownValue();
        }

        private void SetupButtons() {
            // Existing listeners are removed first, so repeated setup doesn't stack handlers.
            okButton.onClick.RemoveAllListeners();
            okButton.onClick.AddListener(() => {
                ApplyChanges();
                // On the first confirm, the dialog stays alive until the hint's continue button
                // destroys it. The taskbar is deselected immediately in both branches.
                if (firstRun) {
                    firstRun = false;
                    hintDialog.SetActive(true);
                    var dialogContinueButton = hintDialog.FindChild("Footer", true).GetComponentInChildren<Button>();
                    dialogContinueButton.onClick.RemoveAllListeners();
                    dialogContinueButton.onClick.AddListener(() => {
                        Destroy(gameObject);
                    });
                } else {
                    Destroy(gameObject);
                }
                Assets.Code.UI.Taskbar.TaskbarManager.Instance.Deselect();
            });

            cancelButton.onClick.RemoveAllListeners();
            cancelButton.onClick.AddListener(() => {
                displayKinSpeech = false;
                // Deactivating after the flag is cleared runs OnDisable without the starvation
                // speech.
                gameObject.SetActive(false);
                if (selectionManager != null) {
                    selectionManager.Destroy(false);
                    Destroy(zoneManager.gameObject);
                }
                Destroy(gameObject);
                Assets.Code.UI.Taskbar.TaskbarManager.Instance.Deselect();
            });

            quitButton.onClick.RemoveAllListeners();
            quitButton.onClick.AddListener(() => {
                displayKinSpeech = false;
                gameObject.SetActive(false);
                if (selectionManager != null) {
                    selectionManager.Destroy(false);
                    Destroy(zoneManager.gameObject);
                }
                Destroy(gameObject);
                Assets.Code.UI.Taskbar.TaskbarManager.Instance.Deselect();
            });

            destroyButton.onClick.RemoveAllListeners();
            destroyButton.onClick.AddListener(() => {
                displayKinSpeech = false;
                destroyButton.interactable = false;
                zoneManager.SetToDestroy();
                gameObject.SetActive(false);
                Destroy(gameObject);
            });
            // Destroying is offered only for a zone that has a seed and is not already being
            // destroyed.
            destroyButton.interactable = zoneManager.seed.ID != 0 && !zoneManager.Destroying;
        }

        private void ApplyChanges() {
            // "None" assigns no worker. Any other text is looked up by full name, and the first
            // kin with that name wins.
            var farmer = farmerDropdown.options[farmerDropdown.value].text;
            if (!string.IsNullOrEmpty(farmer)) {
                zoneManager.AssignFarmer(farmer == "None" ? null : GetKin(farmer));
            }
            var logger = loggerDropdown.options[loggerDropdown.value].text;
            if (!string.IsNullOrEmpty(logger)) {
                zoneManager.AssignLogger(logger == "None" ? null : GetKin(logger));
            }
            zoneManager.SetSeed(GetSelectedSeed());
            zoneManager.SetAutoHarvest(autoHarvestToggle.isOn);
        }


        /// <summary>
        /// First throws when no kin carries that name.
        /// </summary>
        private GameObject GetKin(string fullName) {
            return KinInfo.AllKin.First(k => k.GetComponent<KinInfo>().FullName == fullName);
        }

        private Block GetSelectedSeed() {
            // Reverse lookup by icon reference; it requires a selected icon that is still in the
            // dictionary.
            return new Block(seedIcons.First(i => i.Value == selectedIcon).Key);
        }

        void Update() {
            elapsed += Time.deltaTime;
            // The timer runs on scaled time, so at a time scale of zero the icons never refresh.
            if (elapsed >= 2f) {
                elapsed = 0f;
                if (refreshIcons) {
                    refreshIcons = false;
                    PopulateSeeds();
                }
            }
            if (model != null) {
                // Unscaled time keeps the preview turning while the game is paused, at
                // modelRotationSpeed degrees per second.
                model.transform.RotateAround(boxCollider.bounds.center, Vector3.up,
                    Time.unscaledDeltaTime * modelRotationSpeed);
            }
        }
    }
}
