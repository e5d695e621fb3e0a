/*
 * Configures a hotbar icon as a tool and keeps its on-screen quantity current. Start may resolve
 * the block from blockName and then configure it. After JSON loading, Recreate clears the filters
 * and builds the configuration from the block again. CreateFromBlockDefinition chooses the setup
 * by item type. SetupIcon wires the button, sprite, tooltip and quantity text, and subscribes to
 * global inventory changes. OnDestroy removes that subscription.
 */
using Assets.Code.BlockData;
using Assets.Code.Commands.Actions;
using Assets.Code.Persistence;
using Assets.Code.Utility;
using Newtonsoft.Json;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;
using UnityEngine.UI;
using static Assets.Code.Utility.Engine;

namespace Assets.Code.UI
{
    /// <summary>
    /// Data of the icons which will be active on the hotbar.
    /// </summary>
    public class IconBehaviour : MonoBehaviour
    {
        /// <summary>
        /// The material is not saved. After loading, Recreate rebuilds it for block and mining
        /// icons, but not for seeds.
        /// </summary>
        [JsonIgnore]
        public Material material;
        public GameObject childPrefab;
        public Selection.BlockMode blockMode;
        public ActionType actionType;
        public Block block;
        public Block[] filters;
        public string[] filterCategories;

        /// <summary>
        /// When set, Start replaces block with a block created from this name before any
        /// configuration runs.
        /// </summary>
        public string blockName;
        /// <summary>
        /// Start clears this flag, so the Start-time setup runs at most once.
        /// </summary>
        public bool CreateOnStart;

        private Text quantityText;

        /// <summary>
        /// Copies the tool settings but not blockName, CreateOnStart or the quantity text. The
        /// arrays are copied into new arrays, and a null array stays null.
        /// </summary>
        public void Clone(IconBehaviour ib)
        {
            material = ib.material;
            childPrefab = ib.childPrefab;
            blockMode = ib.blockMode;
            actionType = ib.actionType;
            block = ib.block;
            filters = ib.filters?.ToList().ToArray();
            filterCategories = ib.filterCategories?.ToList().ToArray();
        }

        private void Start()
        {
            if (!string.IsNullOrEmpty(blockName))
            {
                block = BlockManager.CreateBlock(blockName);
            }

            if (CreateOnStart)
            {
                CreateOnStart = false;
                CreateFromBlock(block);
                SetupIcon();
            }
        }

        /// <summary>
        /// Newtonsoft.Json calls this after populating the object. Dropping the filters lets them
        /// come only from the block's configuration.
        /// </summary>
        [OnDeserialized]
        public void Recreate(StreamingContext context)
        {
            filters = null;
            filterCategories = null;
            CreateFromBlock(block);
            SetupIcon();
        }

        /// <summary>
        /// Sets up the icon for the hotbar.
        /// </summary>
        public void SetupIcon()
        {
            var icon = gameObject;

            var button = icon.GetComponent<Button>();
            if (button)
            {
                // The definition found by block ID supplies the sprite resource name and the
                // tooltip text.
                var bd = BlockManager[block.ID];

                button.onClick.AddListener(() =>
                                {
                                    // GetQty adds the quantity that can be crafted directly, so an
                                    // icon can be selected with no stock if its recipe can be
                                    // made.
                                    if (GetQty() > 0)
                                        Controls.Instance.ChangeSelection(icon);
                                    else
                                        UIAudioSource.PlayOneShot(UIErrorClip);
                                });
                // set the icon
                icon.transform.Find("Image").GetComponent<Image>().sprite = Resources.Load<Sprite>(bd.Name);

                // set the persistence settings if they're attached
                var p = icon.GetComponent<PersistenceItems>();
                // This component becomes the only one persisted for the icon.
                if (p != null)
                    p.Components = new Component[] { this };

                // Set the Item Quantity
                quantityText = icon.transform.Find("Quantity").GetComponent<Text>();
                // The first value includes the craftable quantity. Later refreshes through
                // GlobalInvUpdatedHandler show the inventory quantity only.
                quantityText.text = GetQty().ToString();
                // This subscription is paired with its removal in OnDestroy.
                GlobalInventory.PropertyNotification.OnPropertyChanged += GlobalInvUpdatedHandler;

                var tooltop = icon.GetComponent<Crafting.TooltipTrigger>();
                if (tooltop != null)
                    icon.GetComponent<Crafting.TooltipTrigger>().ToolTipText = bd.FriendlyName;
            }
        }

        void OnDestroy()
        {
            // The handler is removed only while the engine is valid and a global inventory exists.
            if(Engine.Valid && GlobalInventory != null)
            {
                GlobalInventory.PropertyNotification.OnPropertyChanged -= GlobalInvUpdatedHandler;
            }
        }

        /// <summary>
        /// Called whenever the GlobalInventory is updated.  This function will update the icon's quantity.
        /// </summary>
        private void GlobalInvUpdatedHandler(string pn)
        {
            if (quantityText != null)
            {
                // The property name is ignored, so any inventory change refreshes the count.
                var i = GlobalInventory.PeekItem(block);
                quantityText.text = i.Quantity.ToString();
            }
        }

        /// <summary>
        /// Gets the icon's quantity off the GlobalInventory plus what can be simply crafted
        /// </summary>
        public int GetQty()
        {
            var i = GlobalInventory.PeekItem(block);
            int qty = i.Quantity;
            qty += GetSimpleCraftableQty(block);
            return qty;
        }

        private static int GetSimpleCraftableQty(Block b)
        {
            GameObject obj;
            if(Engine.ObjectManager.ObjectDatabase.TryGetValue(b, out obj))
            {
                var od = obj.GetComponent<Objects.ObjectDetails>();
                // Only objects with an empty craftingMethod count as simply craftable. Blocks
                // missing from the object database add 0.
                if (string.IsNullOrEmpty(od.craftingMethod))
                    return InfoDialog.RecipeHelper.GetQtyCraftable(od.recipe);
            }

            return 0;
        }

        /// <summary>
        /// Gets the icon's quantity off the GlobalInventory
        /// </summary>
        public static int GetQty(Block b)
        {
            var i = GlobalInventory.PeekItem(b);
            return i.Quantity;
        }

        /// <summary>
        /// Create an icon.
        /// </summary>
        /// <param name="b"></param>
        private void CreateFromBlock(Block b)
        {
            CreateFromBlockDefinition(BlockManager[b.ID]);
        }

        /// <summary>
        /// Create an icon
        /// </summary>
        /// <param name="bd"></param>
        public void CreateFromBlockDefinition(BlockDefinition bd)
        {
            // A Block gets the full setup and a Seed only resets block. Any other type configures
            // mining only when its ID is 0. Otherwise nothing changes.
            switch (bd.ItemType)
            {
                case ItemType.Block:
                    ConfigureBlock(bd);
                    break;
                case ItemType.Seed:
                    block = new Block(bd.BlockID);
                    break;
                default:
                    {
                        if(bd.BlockID == 0)
                        {
                            ConfigureMine();
                        }

                        break;
                    }
            }
        }

        private void ConfigureBlock(BlockDefinition bd)
        {
            filters = null;
            filterCategories = null;

            var id = bd.BlockID;
            // Tilled Dirt becomes a till tool that acts under the cursor on Grass or Dirt. Other
            // blocks keep their current childPrefab, actionType and blockMode.
            if(bd.Name == "Tilled Dirt")
            {
                actionType = ActionType.Till;
                blockMode = Selection.BlockMode.UnderCursor;
                childPrefab = Resources.Load<GameObject>("TillChildPrefab");
                filterCategories = new[] { "Grass", "Dirt" };
            }
            // Instantiate copies the prefab's shared material, so setting the texture leaves the
            // prefab asset unchanged.
            material = Instantiate(childPrefab.GetComponent<MeshRenderer>().sharedMaterial);
            material.mainTexture = bd.Material.mainTexture;

            block = new Block(id);
        }

        private void ConfigureMine()
        {
            filters = null;
            filterCategories = null;

            actionType = ActionType.Mine;
            blockMode = Selection.BlockMode.UnderCursor;
            childPrefab = Resources.Load<GameObject>("MiningChildPrefab");
            material = Instantiate(childPrefab.GetComponent<MeshRenderer>().sharedMaterial);

            // ID 0 matches the case that CreateFromBlockDefinition sends here.
            block = new Block(0);
        }
    }
}
