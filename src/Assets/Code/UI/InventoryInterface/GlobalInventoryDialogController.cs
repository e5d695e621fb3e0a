/*
 * Drives the global inventory window. When enabled, it disables game controls, rebuilds the
 * category buttons from the configured block groups and shows every item. Picking a category swaps
 * the inventory-change subscription for one that redraws only that item type. The search box hides
 * icons whose friendly name lacks the typed text. Icons are kept per block ID and updated in
 * place, and disabling the window restores controls, unsubscribes and clears the icons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.BlockData;
using Assets.Code.Library;
using Assets.Code.Utility;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI.InventoryInterface
{
    public class GlobalInventoryDialogController : MonoBehaviour
    {
        [Header("Prefabs")]
        [SerializeField]
        private GameObject categoryIconPrefab;
        [SerializeField]
        private GameObject inventoryIconPrefab;
        [Header("Controls")]
        [SerializeField]
        private Transform categoryParent;
        [SerializeField]
        private Transform inventoryParent;
        [SerializeField]
        private Text headingText;
        [SerializeField]
        private InputField search;
        [SerializeField]
        private BlockGroup[] blockGroups = {};

        /// <summary>
        /// Maps each block ID to its icon, so redraws update existing icons instead of recreating
        /// them.
        /// </summary>
        private Dictionary<ushort, GameObject> inventoryIcons = new Dictionary<ushort, GameObject>();
        /// <summary>
        /// Holds the one active inventory-change handler, so it can be removed before another is
        /// added or when the window closes.
        /// </summary>
        private Action<string> subscriber;

        private void Awake()
        {
            search.onValueChanged.AddListener(searchText => RefreshFilter());
        }

        private void RefreshFilter()
        {
            foreach (var inventoryIcon in inventoryIcons)
            {
                // An empty search shows every icon; otherwise the match is a case-insensitive
                // substring test on the friendly name.
                if (string.IsNullOrEmpty(search.text))
                {
                    inventoryIcon.Value.SetActive(true);
                }
                else
                {
                    inventoryIcon.Value.SetActive(Engine.BlockManager[inventoryIcon.Key].FriendlyName.ToLower().Contains(search.text.ToLower()));
                }
            }
        }

        //when this canvas activates
        private void OnEnable()
        {
            Controls.Instance.DisableControls();
            categoryParent.gameObject.DestroyChildren();
            inventoryParent.gameObject.DestroyChildren();

            PopulateCategories();
            // ItemType.None is the All view, matching the heading set below.
            PopulateInventory(ItemType.None);

            headingText.text = "Inventory [All]";
            search.text = string.Empty;
            RefreshFilter();
        }

        private void OnDisable()
        {
            if (Controls.Instance != null)
            {
                Controls.Instance.EnableControls();
            }

            if (subscriber != null)
            {
                Engine.GlobalInventory.PropertyNotification.OnPropertyChanged -= subscriber;
            }
            inventoryParent.gameObject.DestroyChildren();
            inventoryIcons.Clear();
        }

        private void PopulateCategories()
        {
            foreach (var block in blockGroups.OrderBy(b => b.order))
            {
                GameObject newBlock = Instantiate(categoryIconPrefab);
                newBlock.transform.SetParent(categoryParent, false);
                newBlock.FindChild("Image", true).GetComponent<Image>().sprite = Resources.Load<Sprite>(block.resourceName);

                // Copied into locals that the click listener captures for this group.
                string _category = block.friendlyName;
                ItemType _itemType = block.itemType;

                newBlock.GetComponent<Button>().onClick.AddListener(() =>
                {
                    // The previous handler is removed before PopulateInventory registers a new
                    // one, so only the selected category keeps redrawing.
                    if (subscriber != null)
                    {
                        Engine.GlobalInventory.PropertyNotification.OnPropertyChanged -= subscriber;
                    }
                    PopulateInventory(_itemType);
                    headingText.text = $"Inventory [{_category}]";
                });
            }
        }

        private void PopulateInventory(ItemType itemType)
        {
            inventoryParent.gameObject.DestroyChildren();
            inventoryIcons.Clear();
            UpdateIcons(itemType);
            // The handler ignores its argument and redraws the captured item type in full.
            subscriber = pn =>
            {
                UpdateIcons(itemType);
            };
            Engine.GlobalInventory.PropertyNotification.OnPropertyChanged += subscriber;
        }

        private void UpdateIcons(ItemType itemType)
        {
            Item[] items;
            if (itemType == ItemType.None)
            {
                // With no type filter, every inventory entry is wrapped as an Item; otherwise the
                // inventory is asked only for items of that type.
                items = Engine.GlobalInventory.Inventory.Select(i => new Item(i.Key, i.Value)).ToArray();
            }
            else
            {
                items = Engine.GlobalInventory.PeekItems(itemType).ToArray();
            }

            // Block IDs must be unique among the items, since ToDictionary throws on a duplicate
            // key.
            Dictionary<ushort,Item> newInventory = items.ToDictionary(i => i.Block.ID, i => i);
            //remove the things we dont have anymore
            List<ushort> toRemove = new List<ushort>();
            foreach (var kvp in inventoryIcons)
            {
                Item current;
                // Icons are removed when their block is absent or at zero. The removals are
                // collected first because the dictionary cannot change while it is being
                // enumerated.
                if (!newInventory.TryGetValue(kvp.Key, out current) || current.Quantity == 0)
                {
                    toRemove.Add(kvp.Key);
                }
            }
            foreach (var b in toRemove)
            {
                Destroy(inventoryIcons[b]);
                inventoryIcons.Remove(b);
            }

            foreach (var item in newInventory.Values)
            {
                GameObject newBlock;
                if (!inventoryIcons.TryGetValue(item.Block.ID, out newBlock))
                {
                    //Create new block
                    newBlock = Instantiate(inventoryIconPrefab);
                    newBlock.name = item.Block.GetDefinition().Name;
                    inventoryIcons.Add(item.Block.ID, newBlock);

                    SmartTooltip newTooltip = newBlock.GetOrAddComponent<SmartTooltip>();
                    newTooltip.ToolTipText = item.Block.GetDefinition().FriendlyName;
                }
                newBlock.transform.ResetParent(inventoryParent, false);
                BlockDefinition def = item.Block.GetDefinition();
                string spriteName = def.Name;
                // All Grass-category blocks share one sprite named Grass; other blocks use their
                // definition name.
                if (def.Category == "Grass")
                {
                    spriteName = "Grass";
                }
                newBlock.FindChild("Image", true).GetComponent<Image>().sprite = Resources.Load<Sprite>(spriteName);
                newBlock.FindChild("Quantity", true).GetComponent<Text>().text = item.Quantity.ToString();
            }

            // Reapplied so that newly created icons respect the current search text.
            RefreshFilter();
        }
    }

    [Serializable]
    public class BlockGroup
    {
        /// <summary>
        /// Sort key for the category buttons; lower values come first.
        /// </summary>
        public int order;
        public ItemType itemType;
        public string resourceName;
        public string friendlyName;
    }
}
