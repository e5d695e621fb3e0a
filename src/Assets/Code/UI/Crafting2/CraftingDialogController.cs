/*
 * Runs a crafting dialog for one machine GameObject, which must be handed in through SetMachine
 * before Start runs. Start reads the machine's CraftingManager and ObjectDetails, collects
 * researched items whose crafting method matches the machine, and builds the category, item and
 * work-queue icons; a coroutine then selects the first visible item one frame later. Selecting an
 * item fills the detail panel, rebuilds the recipe icons, rewires the craft buttons and spawns a
 * rotating preview model under a shared holder. Inventory change events only raise a flag, which
 * Update polls every quarter second to refresh counts, icon tints and button states. Quit and
 * OnDisable undo the control lock, the event subscriptions and the copied material.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using UnityEngine.Events;
using Assets.Code.BlockData;
using System.Collections.Generic;
using static Assets.Code.Utility.Engine;
using Assets.Code.UI.InfoDialog;
using Assets.Code.Commands;
using Assets.Code.World;
using Assets.Code.Utility;
using Assets.Code.Attributes;
using Assets.Code.Library;
using System.Linq;
using Assets.Code.Objects;
using Assets.Code.Commands.Actions;
using Assets.Code.UI.Speech;

namespace Assets.Code.UI.Crafting2
{
    public class CraftingDialogController : MonoBehaviour
    {
        [Header("Settings")]
        [SerializeField] private int craftingManyQuantity = 10;
        /// <summary>
        /// Degrees per second, applied with unscaled time so the preview keeps turning when the
        /// time scale is zero.
        /// </summary>
        [SerializeField] private float modelRotationSpeed = 75f;

        [Header("Header Controls")]
        [SerializeField] private Image machineIcon;
        [SerializeField] private Text headingText;
        [SerializeField] private Button quitButton;

        [Header("Icons")]
        [SerializeField] private Transform categoryIconParent;
        [SerializeField] private GameObject categoryIconPrefab;
        [SerializeField] private InputField searchInput;
        [SerializeField] private Transform iconsParent;
        [SerializeField] private GameObject iconPrefab;

        [Header("ItemDetail")]
        [SerializeField] private Text itemNameText;
        [SerializeField] private Text itemDescriptionText;
        [SerializeField] private Transform recipeParent;
        [SerializeField] private GameObject recipeIconPrefab;
        [SerializeField] private Button craftSingleButton;
        [SerializeField] private Button craftManyButton;
        [SerializeField] private GameObject detailsPanel;
        [SerializeField] private GameObject resourcesWarningText;

        [Header("WorkQueue")]
        [SerializeField] private Transform queueParent;
        [SerializeField] private GameObject queueIconPrefab;

        [Header("Footer Controls")]
        [SerializeField] private Button okButton;

        /// <summary>
        /// Counts distinct queued items, not queued units: 25 different items show only the first
        /// 18 icons, while 40 copies of one item take a single icon.
        /// </summary>
        private const int QUEUE_ICON_LIMIT = 18;

        private const string NOT_ENOUGH_RESOURCES = "NotEnoughResourcesText";

        /// <summary>
        /// Static, so the scene lookup in Start happens once and every later dialog reuses the same
        /// holder.
        /// </summary>
        private static Transform objectHolder;

        /// <summary>
        /// Keeps each recipe line's quantity text so RefreshDialog can recolor counts without
        /// rebuilding icons; cleared whenever a new item's recipe is shown.
        /// </summary>
        private Dictionary<ResourceRequirement, Text> recipeIcons = new Dictionary<ResourceRequirement, Text>();
        /// <summary>
        /// Keyed by object name; holds the stock count text on each craftable icon for
        /// RefreshDialog.
        /// </summary>
        private Dictionary<string, Text> craftableIcons = new Dictionary<string, Text>();

        private CraftingManager craftingManager;
        private ObjectDetails machineDetails;
        /// <summary>
        /// Category (the item's ObjectType) to the craftable details in that category; filled once
        /// by GetCraftables.
        /// </summary>
        private Dictionary<string, List<ObjectDetails>> craftables;

        private GameObject machineGO;

        private ObjectDetails currentItem;
        private Material copiedMaterial;
        private GameObject model;
        private BoxCollider boxCollider;

        private float elapsed;
        private bool refreshIcons;
        /// <summary>
        /// Set once a craft button is used, so the starvation speech in OnDisable only fires after
        /// work was queued in this dialog.
        /// </summary>
        private bool displayKinSpeech;

        private void Awake()
        {
            // Matched by EnableControls in Quit, so gameplay input stays off while the dialog is
            // open.
            Controls.Instance.DisableControls();
        }

        private void Start()
        {
            if (objectHolder == null)
            {
                objectHolder = GameObject.Find("CameraObjectRT-CraftingDialog").FindChild("ObjectHolder");
            }

            // machineGO comes only from SetMachine; every later step depends on these two
            // components.
            this.craftingManager = machineGO.GetComponent<CraftingManager>();
            this.machineDetails = machineGO.GetComponent<ObjectDetails>();
            this.machineIcon.sprite = Resources.Load<Sprite>(this.machineDetails.ObjectName);
            this.headingText.text = this.machineDetails.FriendlyName;
            this.quitButton.onClick.AddListener(Quit);

            // Must run before both Populate calls and SelectFirstItem, since they all read
            // craftables.
            this.GetCraftables();
            this.PopulateCategories();
            this.PopulateCraftables(string.Empty);
            this.StartCoroutine(this.SelectFirstItem());

            this.PopulateWorkQueue();
            // Removed again in OnDisable so a destroyed dialog no longer receives queue updates.
            this.craftingManager.OnQueueUpdated += CraftingManager_OnQueueUpdated;
            this.okButton.onClick.AddListener(Quit);
            this.searchInput.onValueChanged.AddListener(s => this.RefreshFilter());
        }

        /// <summary>
        /// Compares the lower-cased friendly name with the lower-cased query, so "plank" matches
        /// "Oak Plank". Each icon is resolved through its GameObject name, which
        /// CreateCraftableIcon sets to the object name. An empty query shows every icon.
        /// </summary>
        private void RefreshFilter()
        {
            var searchEmpty = string.IsNullOrEmpty(this.searchInput.text);
            var query = this.searchInput.text.ToLower();

            foreach (Transform tform in this.iconsParent)
            {
                var definition = BlockManager.CreateBlock(tform.gameObject.name);
                var objectDetails = Engine.ObjectManager.GetPrefab(definition).GetComponent<ObjectDetails>();

                var match = objectDetails.FriendlyName.ToLower().Contains(query);

                tform.gameObject.SetActive(searchEmpty || match);
            }
        }

        /// <summary>
        /// The item argument is ignored; the whole queue display is rebuilt.
        /// </summary>
        private void CraftingManager_OnQueueUpdated(string item)
        {
            this.PopulateWorkQueue();
        }

        /// <summary>
        /// Each entry becomes a button. The empty entry stands for all categories: it loads the
        /// "Crate" sprite, is labelled "All" and passes an empty category to PopulateCraftables. A
        /// click rebuilds the grid, updates the heading, reapplies the current search and reselects
        /// the first visible item.
        /// </summary>
        private void PopulateCategories()
        {
            this.categoryIconParent.gameObject.DestroyChildren();
            var categories = new List<string>();
            categories.Add(string.Empty); // this adds an 'all' option
            foreach (string c in categories)
            {
                var iconGO = Instantiate(this.categoryIconPrefab);
                iconGO.name = c;
                iconGO.FindChild("Image").GetComponent<Image>().sprite = Resources.Load<Sprite>(string.IsNullOrEmpty(c) ? "Crate" : c);
                var _category = c;
                iconGO.GetComponent<Button>().onClick.AddListener(() =>
                {
                    this.PopulateCraftables(_category);
                    this.headingText.text = $"{this.machineDetails.FriendlyName} [{(string.IsNullOrEmpty(_category) ? "All" : _category)}]";
                    this.RefreshFilter();
                    this.StartCoroutine(this.SelectFirstItem());
                });

                iconGO.transform.SetParent(this.categoryIconParent, false);
                iconGO.AddComponent<SmartTooltip>().ToolTipText = c == string.Empty ? "All" : c;
            }
        }

        /// <summary>
        /// Runs when Quit destroys the dialog, so this is where the copied preview material and
        /// both event subscriptions are released.
        /// </summary>
        private void OnDisable()
        {
            if (this.copiedMaterial != null)
            {
                Destroy(this.copiedMaterial);
            }

            this.craftingManager.OnQueueUpdated -= CraftingManager_OnQueueUpdated;
            GlobalInventory.PropertyNotification.OnPropertyChanged -= OnGlobalInventoryUpdated;

            if (this.displayKinSpeech)
            {
                // Only for operate-type machines while a starvation event is active. The kin
                // nearest the block under the cursor, by squared distance, says the invalid-work
                // line tagged with "crafting".
                if (this.craftingManager.OperateAction == ActionType.Operate && EventManager.Instance.IsEventActive<StarvationImminentEvent>())
                {
                    Coordinate hit, adjacent;
                    HelperMethods.GetBlockAtCursorCollider(out hit, out adjacent);

                    var kinIdleClosest = KinInfo.AllKin.OrderBy(k => (k.transform.position - hit.ToVector3()).sqrMagnitude).First();
                    kinIdleClosest.GetComponent<SpeechManager>().Say("StarvationInvalidWork", new SpeechTag("worktype", "crafting"));
                }
            }
        }

        /// <summary>
        /// Snapshots the queue and counts repeats per distinct name. A queue of [Plank, Plank,
        /// Nail] gives two icons, Plank with 2 and Nail with 1. Each icon's buttons dequeue one or
        /// all copies and then rebuild the display.
        /// </summary>
        private void PopulateWorkQueue()
        {
            this.queueParent.gameObject.DestroyChildren();

            var queue = this.craftingManager.Queue.ToArray();
            var queueCounts = queue.Distinct().ToDictionary(q => q, q => queue.Count(i => i == q));
            var count = 0;
            foreach (var queueItem in queueCounts)
            {
                var itemName = queueItem.Key;

                var iconGO = Instantiate(this.queueIconPrefab);
                // image
                iconGO.FindChild("Image").GetComponent<Image>().sprite = Resources.Load<Sprite>(itemName);
                // quantity
                iconGO.FindChild("Quantity").GetComponent<Text>().text = queueItem.Value.ToString();
                // dequeue one
                var _item = itemName;
                iconGO.FindChild("DequeueButton").GetComponent<Button>().onClick.AddListener(() =>
                {
                    this.craftingManager.DequeueItem(_item);
                    this.PopulateWorkQueue();
                });
                // dequeue all
                iconGO.FindChild("DequeueAllButton").GetComponent<Button>().onClick.AddListener(() =>
                {
                    // The count is read once before the loop, so the loop runs a fixed number of
                    // times while the queue shrinks.
                    var numToDestroy = this.craftingManager.GetItemsQueuedCount(_item);
                    for (var i = 0; i < numToDestroy; i++)
                    {
                        this.craftingManager.DequeueItem(_item);
                    }

                    this.PopulateWorkQueue();
                });

                iconGO.transform.SetParent(this.queueParent, false);
                iconGO.AddComponent<SmartTooltip>().ToolTipText = BlockManager.GetDefinition(itemName).FriendlyName;
                ++count;

                if (count >= QUEUE_ICON_LIMIT)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Waits one frame before reading iconsParent. It then hides the details panel unless some
        /// icon is active, which skips icons hidden by the search, and shows the first active one.
        /// </summary>
        private IEnumerator SelectFirstItem()
        {
            yield return null;

            this.detailsPanel.SetActive(false);
            foreach (Transform child in this.iconsParent)
            {
                if (child != null && child.gameObject != null && child.gameObject.activeSelf)
                {
                    this.detailsPanel.SetActive(true);                   
                    this.PopulateItemDetail(child.gameObject.name);
                    break;
                }
            }
        }

        /// <summary>
        /// Looks the name up among this machine's craftables; an unknown name is logged and leaves
        /// the panel as it was. Food descriptions gain a meal-type suffix.
        /// </summary>
        private void PopulateItemDetail(string itemName)
        {
            var details = this.GetObjectDetails(itemName);
            if (details == null)
            {
                Debug.Log("No ObjectDetails for craftable: " + itemName);
                return;
            }

            var block = BlockManager.GetDefinition(details.ObjectName);

            this.itemNameText.text = details.FriendlyName;

            if (block.ItemType == ItemType.Food)
            {
                this.itemDescriptionText.text = details.Description + "\n[Meal: " + FoodRegister.GetMealType(new Block(block.BlockID)) + "]";
            }
            else
            {
                this.itemDescriptionText.text = details.Description;
            }
            this.PopulateRecipe(details);
            var _itemName = itemName;
            // Removing old listeners keeps handlers from earlier selections from stacking up, so a
            // click crafts only the item now shown.
            this.craftSingleButton.onClick.RemoveAllListeners();
            this.craftSingleButton.onClick.AddListener(() =>
            {
                this.CraftSingle(_itemName);
            });

            this.craftManyButton.onClick.RemoveAllListeners();
            this.craftManyButton.onClick.AddListener(() =>
            {
                this.CraftMany(_itemName);
            });
            
            // Must be set before ToggleCraftButtons and CreateItemModel, which both read
            // currentItem.
            this.currentItem = details;
            this.ToggleCraftButtons();
            this.CreateItemModel();
            // The warning shows whenever the recipe cannot currently be crafted.
            this.resourcesWarningText.SetActive(!RecipeHelper.IsCraftable(details.recipe));
        }

        /// <summary>
        /// Replaces the preview under objectHolder. Blocks and items that have a material reuse
        /// BlockChildPrefab with that material. Food loads a model by its object name. Everything
        /// else uses a prefab. A missing model is logged and the holder is left empty. The model is
        /// then scaled to fit a unit size and recentred.
        /// </summary>
        private void CreateItemModel()
        {
            if (this.copiedMaterial != null)
            {
                Destroy(this.copiedMaterial);
            }

            objectHolder.gameObject.DestroyChildren();

            var block = BlockManager.GetDefinition(this.currentItem.ObjectName);

            if (block.ItemType == ItemType.Block)
            {
                model = Instantiate(Resources.Load<GameObject>("BlockChildPrefab"));
                var mr = this.model.GetComponent<MeshRenderer>();
                if (block.Name == "FrostedGlass")
                {
                    // For this block the main texture is taken from the block material's
                    // "_Refraction" slot instead of assigning the material itself.
                    mr.material.mainTexture = block.Material.GetTexture("_Refraction");
                }
                else
                {
                    mr.material = block.Material;
                    // Reading a renderer's material after assigning it returns a per-renderer
                    // instance. That instance is kept so it can be destroyed later, and the tint
                    // below changes only it, not the shared block material.
                    this.copiedMaterial = mr.material;
                    if (block.Coloured)
                    {
                        mr.material.color = block.Colour;
                    }
                }
            }
            else if (block.ItemType == ItemType.Food)
            {               
                var food = Resources.Load<GameObject>(this.currentItem.ObjectName);
                if (food == null)
                {
                    Debug.Log("Missing Food Model -> " + this.currentItem.ObjectName);
                    return;
                }
                model = Instantiate(food);
            }
            else if (block.ItemType == ItemType.Item && block.Material != null)
            {
                model = Instantiate(Resources.Load<GameObject>("BlockChildPrefab"));
                var mr = this.model.GetComponent<MeshRenderer>();
                mr.material = block.Material;
                this.copiedMaterial = mr.material;
            }
            else
            {
                GameObject prefab = null;
                // Objects whose name contains "Recipe" load straight from Resources; others try
                // the ObjectManager prefab first and fall back to Resources.
                if (this.currentItem.name.Contains("Recipe"))
                {
                    prefab = Resources.Load<GameObject>(this.currentItem.ObjectName);
                }
                else
                {
                    prefab = this.GetPrefab(this.currentItem);
                    if (prefab == null)
                    {
                        prefab = Resources.Load<GameObject>(this.currentItem.ObjectName);
                    }
                }
                if (prefab == null)
                {
                    Debug.Log("Missing Model -> " + this.currentItem.ObjectName);
                    return;
                }
                model = Instantiate(prefab);
            }

            Engine.ConvertToDummyObject(model, typeof(BoxCollider));
            this.model.SetLayerRecursively(LayerMask.NameToLayer("ObjectRT"));

            this.boxCollider = model.GetComponentInChildren<BoxCollider>(true);

            if (this.boxCollider == null)
            {
                Debug.LogWarning("Missing BoxCollider on " + this.currentItem.ObjectName + " " + this.model.name);
            }
            else
            {
                // The largest collider side is scaled to 1. Size (2, 0.5, 4) gives max 4 and a
                // uniform scale of 0.25. For non-food models, the result is also divided by the
                // collider transform's local scale.
                var max = Mathf.Max(this.boxCollider.size.x, this.boxCollider.size.y, this.boxCollider.size.z); // normalised size

                if (block.ItemType == ItemType.Food)
                {
                    this.model.transform.localScale = new Vector3(1 / max, 1 / max, 1 / max);
                }
                else
                {
                    this.model.transform.localScale = new Vector3(1 / max, 1 / max, 1 / max).Divide(this.boxCollider.transform.localScale);
                }
                this.model.transform.localPosition = Vector3.zero;
                this.model.transform.SetParent(objectHolder, false);

                // Shifting by position minus bounds centre moves the collider centre onto the
                // holder origin. Zeroing z keeps the model's depth unchanged.
                var delta = this.model.transform.position - this.boxCollider.bounds.center;
                delta.z = 0; // stop any floating around
                this.model.transform.position += delta;
            }
        }

        /// <summary>
        /// Inventory refreshes are throttled to at most one every 0.25 seconds and run only when
        /// flagged. Rotation runs every frame around the collider centre, so the model spins in
        /// place.
        /// </summary>
        private void Update()
        {
            this.elapsed += Time.deltaTime;

            if (this.elapsed >= 0.25f)
            {
                this.elapsed = 0f;

                if (this.refreshIcons)
                {
                    this.refreshIcons = false;

                    this.RefreshDialog();
                }
            }

            if (this.model != null && this.boxCollider != null)
            {
                this.model.transform.RotateAround(this.boxCollider.bounds.center, Vector3.up, Time.unscaledDeltaTime * this.modelRotationSpeed);
            }
        }

        private GameObject GetPrefab(ObjectDetails od)
        {
            return Engine.ObjectManager.GetPrefab(BlockManager.CreateBlock(od.ObjectName));
        }

        /// <summary>
        /// With 7 craftable and a many-quantity of 10, the single button is enabled and the many
        /// button is not.
        /// </summary>
        private void ToggleCraftButtons()
        {
            var qty = RecipeHelper.GetQtyCraftable(this.currentItem.recipe);
            this.craftSingleButton.interactable = qty > 0;
            this.craftManyButton.interactable = qty >= this.craftingManyQuantity;
        }

        /// <summary>
        /// Linear search over every category; returns null when no craftable has that object name.
        /// </summary>
        private ObjectDetails GetObjectDetails(string itemName)
        {
            foreach (var item in this.craftables)
            {
                foreach (var craftableItem in item.Value)
                {
                    if (craftableItem.ObjectName == itemName)
                    {
                        return craftableItem;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Each line reads "have/needed", with the held count in red when short: 3 of 5 shows a red
        /// 3. The inventory handler is removed before it is added, so repeated selections leave
        /// exactly one subscription.
        /// </summary>
        private void PopulateRecipe(ObjectDetails details)
        {
            this.recipeIcons.Clear();

            this.recipeParent.gameObject.DestroyChildren();

            foreach (var r in details.recipe)
            {
                var iconGO = Instantiate(this.recipeIconPrefab);
                var name = RecipeHelper.GetRecipeIconName(r);
                iconGO.name = name;
                // image
                iconGO.FindChild("Image").GetComponent<Image>().sprite = Resources.Load<Sprite>(name);
                // quantity
                var count = RecipeHelper.GetResourceCount(r);
                var needed = r.Quantity;
                var colour = count >= needed ? "white" : "red";
                var quantityText = iconGO.FindChild("Quantity").GetComponent<Text>();
                quantityText.text = $"<color={colour}>{RecipeHelper.GetResourceCount(r)}</color>/{r.Quantity}";
                iconGO.transform.SetParent(this.recipeParent, false);
                iconGO.AddComponent<SmartTooltip>().ToolTipText = RecipeHelper.GetRecipeFriendlyName(r);

                this.recipeIcons.Add(r, quantityText);
            }

            GlobalInventory.PropertyNotification.OnPropertyChanged -= OnGlobalInventoryUpdated;
            GlobalInventory.PropertyNotification.OnPropertyChanged += OnGlobalInventoryUpdated;
        }

        /// <summary>
        /// Only raises a flag; the property name is ignored, and the refresh happens in Update.
        /// </summary>
        private void OnGlobalInventoryUpdated(string pn)
        {
            this.refreshIcons = true;
        }

        /// <summary>
        /// Recolors recipe counts, re-evaluates the craft buttons, refreshes stock counts, and dims
        /// icons with nothing craftable. Color.white * 0.5f halves alpha too, giving (0.5, 0.5,
        /// 0.5, 0.5).
        /// </summary>
        private void RefreshDialog()
        {
            foreach (var recipeItem in this.recipeIcons)
            {
                var r = recipeItem.Key;
                var count = RecipeHelper.GetResourceCount(r);
                var needed = r.Quantity;
                var colour = count >= needed ? "white" : "red";
                recipeItem.Value.text = $"<color={colour}>{RecipeHelper.GetResourceCount(r)}</color>/{r.Quantity}";
            }

            this.ToggleCraftButtons();

            foreach (var item in this.craftableIcons)
            {
                item.Value.text = GlobalInventory.PeekItem(item.Key).Quantity.ToString();
            }

            foreach (Transform tform in this.iconsParent)
            {
                var c = RecipeHelper.GetQtyCraftable(Engine.ObjectManager.GetDetails(tform.gameObject.name).recipe) > 0;
                tform.gameObject.FindChild("Image").GetComponent<Image>().color = c ? Color.white : Color.white * 0.5f;
            }
        }

        /// <summary>
        /// Both buttons stay disabled until ToggleCraftButtons runs again, on the next flagged
        /// refresh or item selection.
        /// </summary>
        private void CraftSingle(string itemName)
        {
            this.displayKinSpeech = true;

            this.craftSingleButton.interactable = false;
            this.craftManyButton.interactable = false;
            this.craftingManager.EnqueueItem(itemName);
            this.PopulateWorkQueue();
        }

        /// <summary>
        /// Enqueues craftingManyQuantity separate copies, so the queue shows them as one icon with
        /// that count.
        /// </summary>
        private void CraftMany(string itemName)
        {
            this.displayKinSpeech = true;

            this.craftSingleButton.interactable = false;
            this.craftManyButton.interactable = false;
            for (var i = 0; i < this.craftingManyQuantity; i++)
            {
                this.craftingManager.EnqueueItem(itemName);
            }
            this.PopulateWorkQueue();
        }

        /// <summary>
        /// An object qualifies when its crafting method equals the machine's object name, or its
        /// non-empty object group, and it has been researched. Qualifying objects are grouped under
        /// their ObjectType, which becomes the category key.
        /// </summary>
        private void GetCraftables()
        {
            this.craftables = new Dictionary<string, List<ObjectDetails>>();
            var details = Engine.ObjectManager.ObjectDatabase.Values.Select(o => o.GetComponent<ObjectDetails>()).ToArray();
            foreach (var od in details)
            {
                if (od.craftingMethod == this.machineDetails.ObjectName || (!string.IsNullOrEmpty(this.machineDetails.ObjectGroup) && od.craftingMethod == this.machineDetails.ObjectGroup))
                {
                    if (ResearchTree.Instance.IsResearched(od.ObjectName))
                    {
                        List<ObjectDetails> odList;
                        if (!this.craftables.TryGetValue(od.ObjectType, out odList))
                        {
                            odList = new List<ObjectDetails>();
                            this.craftables.Add(od.ObjectType, odList);
                        }

                        odList.Add(od);
                    }
                }
            }
        }

        /// <summary>
        /// An empty category flattens every list into one grid. craftableIcons is cleared along
        /// with the children so RefreshDialog never touches texts from removed icons.
        /// </summary>
        private void PopulateCraftables(string category)
        {
            this.craftableIcons.Clear();
            this.iconsParent.gameObject.DestroyChildren();

            IEnumerable<ObjectDetails> items;

            if (string.IsNullOrEmpty(category))
            {
                items = this.craftables.Values.SelectMany(i => i);
            }
            else
            {
                items = this.craftables[category];
            }

            foreach (var item in items)
            {
                this.CreateCraftableIcon(item);
            }
        }

        /// <summary>
        /// The icon's GameObject name is set to the object name; RefreshFilter, SelectFirstItem and
        /// RefreshDialog all identify icons by that name.
        /// </summary>
        private void CreateCraftableIcon(ObjectDetails item)
        {
            var iconGO = Instantiate(this.iconPrefab);
            // image
            var image = iconGO.FindChild("Image").GetComponent<Image>();
            image.sprite = Resources.Load<Sprite>(item.ObjectName);
            var canCraft = RecipeHelper.GetQtyCraftable(item.recipe) > 0;
            image.color = canCraft ? Color.white : Color.white * 0.5f;
            // quantity
            var quantity = iconGO.FindChild("Quantity").GetComponent<Text>();
            quantity.text = GlobalInventory.PeekItem(item.ObjectName).Quantity.ToString();

            iconGO.name = item.ObjectName;
            var _name = item.ObjectName;
            iconGO.GetComponentInChildren<Button>(true).onClick.AddListener(() =>
            {
                this.PopulateItemDetail(_name);
            });

            iconGO.transform.SetParent(this.iconsParent, false);
            iconGO.AddComponent<SmartTooltip>().ToolTipText = item.FriendlyName;

            this.craftableIcons.Add(item.ObjectName, quantity);
        }

        /// <summary>
        /// Re-enables controls only if the Controls instance still exists. Destroying the dialog
        /// triggers OnDisable for the remaining cleanup.
        /// </summary>
        private void Quit()
        {
            if (Controls.Instance != null)
            {
                Controls.Instance.EnableControls();
            }
            Destroy(this.gameObject);
        }

        /// <summary>
        /// Must be called before Start, which reads the machine's components from this object.
        /// </summary>
        public void SetMachine(GameObject go)
        {
            this.machineGO = go;
        }
    }
}
