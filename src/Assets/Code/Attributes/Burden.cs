/*
 * Holds an inventory of block-to-quantity entries for a networked object and keeps the copies on
 * other peers in step with the owner. The owner edits the inventory directly. Non-owners forward
 * AddToInventory and RemoveItem to the server as RPCs, and on network start they ask for the full
 * contents, which the receiver sends back one entry per frame. On the owner, inventory events push
 * clears and per-block quantities to the others through SendCleared and SendItemUpdate. Most
 * changes set burdenChanged, and Update turns that into at most one "Inventory" property
 * notification per frame. Start seeds the inventory once from InitialInventoryBlockNames, and a
 * global inventory is checked every five seconds for an achievement.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Code.BlockData;
using Assets.Code.Commands;
using Assets.Code.SteamIntegration;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using Assets.Code.Library;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Assets.Code.Attributes
{
    /// <summary>
    /// An object that can carry items. Belongs on Players, Animals and boxes. 
    /// </summary>
    public class Burden:BeardedManStudios.Network.SimpleNetworkedMonoBehavior
    {
        [SerializeField]
        private Inventory inventory = new Inventory();

        /// <summary>
        /// Override initial inventory contents from the scene inspector
        /// </summary>
        public List<ItemFill> InitialInventoryBlockNames = new List<ItemFill>();

        /// <summary>
        /// The owner of a global inventory is periodically checked for the master farmer achievement.
        /// </summary>
        [SerializeField]
        bool isGlobal;

        public bool DebugInventory;

        private PropertyNotification propNotify = new PropertyNotification();

        /// <summary>
        /// A public, static PropertyName field should be used to refer to this property's name
        /// </summary>
        public const string InventoryPropertyName = "Inventory";

        /// <summary>
        /// Sums raw quantities across all blocks. For example, 3 Wool and 2 Milk give 5, whatever
        /// the items are.
        /// </summary>
        [SerializeField]
        public float CurrentBurden => inventory.Sum(i => i.Value);

        public PropertyNotification PropertyNotification {
            get { return propNotify; }
        }

        /// <summary>
        /// Returns an array of entries rather than the live inventory.
        /// </summary>
        public KeyValuePair<Block, int>[] Inventory {
            get {
                return inventory.ToArray();
            }
        }

        public int Items {
            get { return inventory.Count; }
        }

        protected override void NetworkStart()
        {
            base.NetworkStart();
            // Non-owners pull the current contents from the server, while owners subscribe to
            // inventory events. Events raised before these handlers are attached are not sent.
            if (!IsOwner)
            {
                RPC("RequestInitialItems", BeardedManStudios.Network.NetworkReceivers.Server);
            }
            else
            {
                //Handle inventory local changes
                inventory.OnCleared += () => { RPC("SendCleared", BeardedManStudios.Network.NetworkReceivers.Others); };
                // Sends the block ID and its new absolute quantity, not a delta; receivers apply
                // it in SendItemUpdate.
                inventory.OnInventoryItemChanged +=
                    (block, qty) => RPC("SendItemUpdate", BeardedManStudios.Network.NetworkReceivers.Others, block.ID, qty);
            }
        }

        [BeardedManStudios.Network.SimpleNetworkedMonoBehavior.BRPC]
        void SendCleared()
        {
            // The owner ignores the echo of its own broadcast.
            if (IsOwner) return;
            inventory.ClearItemsOnly();
            burdenChanged = true;
        }

        [BeardedManStudios.Network.SimpleNetworkedMonoBehavior.BRPC]
        void RequestInitialItems()
        {
            // The sender is captured now because the coroutine spans several frames.
            StartCoroutine(SyncInitialItems(CurrentRPCSender));
        }

        System.Collections.IEnumerator SyncInitialItems(BeardedManStudios.Network.NetworkingPlayer player)
        {
            var items = inventory.ToArray();
            foreach (var item in items)
            {
                AuthoritativeRPC("SendItemUpdate", OwningNetWorker, player, false, item.Key.ID, item.Value);
                // One entry per frame, so an inventory with 10 entries takes 10 frames to reach
                // the requester.
                yield return null;
            }
        }

        [BeardedManStudios.Network.SimpleNetworkedMonoBehavior.BRPC]
        void SendItemUpdate(ushort id, int qty)
        {
            if (IsOwner) return;
            var block = new Block(id);
            // The quantity replaces the stored one. Zero removes an existing entry, and an unknown
            // block is added only when the quantity is positive.
            if (inventory.TryGetValue(block, out var val))
            {
                if (qty == 0)
                {
                    inventory.Remove(block);
                }
                else
                {
                    inventory[block] = qty;
                }
            }
            else
            {
                if (qty > 0)
                {
                    inventory.Add(block, qty);
                }
            }
            burdenChanged = true;
        }

        private readonly object locker = new object();

        void InventorySetEntry(Block key, int value)
        {
            // Guards the check-then-write on the dictionary. An empty block is only logged and is
            // still stored.
            lock (locker)
            {
                if (key.Empty) { Debug.LogError("Empty block error"); }
                if (inventory.ContainsKey(key))
                    inventory[key] = value;
                else
                    inventory.Add(key, value);
            }
            burdenChanged = true;
        }

        internal Item PeekItem(Block block)
        {
            return inventory.PeekItems(block);
        }

        /// <summary>
        /// We want to initialize our inventory as late as possible in case of someone overwriting it.
        /// </summary>
        void Start()
        {
            RunInit();
        }

        bool init;

        /// <summary>
        /// Can be run externally if we want to initiate our inventory as early as possible.
        /// </summary>
        public void RunInit()
        {
            // StartCoroutine runs the coroutine up to its first yield right away, so init is
            // already set when a second call arrives and the fill happens once. An empty list
            // leaves init false.
            if (!init) StartCoroutine(InitIventory());
        }

        System.Collections.IEnumerator InitIventory()
        {
            if(InitialInventoryBlockNames == null)
            {
                yield break;
            }
            if (InitialInventoryBlockNames.Count <= 0)
            {
                yield break;
            }
            init = true;
            foreach (var item in InitialInventoryBlockNames)
            {
                bool added = false;
                // Retries every frame until the chosen name is a block definition. With a
                // category, each try picks a new random block.
                do
                {
                    string itemName;
                    if (!string.IsNullOrEmpty(item.category))
                    {
                        var blocks = BlockManager.GetBlocksOfCategory(item.category);
                        if (blocks.Length == 0)
                        {
                            Debug.Log("No blocks matching category: " + item.category);
                        }
                        // Random index in [0, blocks.Length).
                        var rnd = HelperMethods.Random.Next(blocks.Length);
                        itemName = blocks[rnd].Name;
                    }
                    else
                    {
                        itemName = item.blockName;
                    }
                    if (BlockManager.IsBlockDefinition(itemName))
                    {
                        AddToInventory(BlockManager.CreateBlock(itemName), item.qty);
                        added = true;
                    }
                    yield return null;
                } while (!added);
            }

            // Clearing the list makes any later run stop at the null check.
            InitialInventoryBlockNames = null;
        }

        void Update()
        {
            // Many changes in one frame collapse into a single notification.
            if (burdenChanged)
            {
                burdenChanged = false;
                propNotify.NotifyPropertyChanged(InventoryPropertyName);
            }

            // The elapsed time builds up on the owner of a global inventory, and the check runs
            // every 5 seconds. The achievement unlocks when Wool, Chicken Egg and Milk are all
            // held at the same time, in any quantity.
            if (isGlobal && IsOwner)
            {
                elapsed += Time.deltaTime;
                if (elapsed >= 5.0f)
                {
                    elapsed = 0;
                    if (inventory.Any(c => c.Key.GetDefinition().Name == "Wool"))
                    {
                        if (inventory.Any(c => c.Key.GetDefinition().Name == "Chicken Egg"))
                        {
                            if (inventory.Any(c => c.Key.GetDefinition().Name == "Milk"))
                            {
                                SteamHelper.Instance.UnlockAchievement(SteamStatsAndAchievements.Achievement.ACH_MASTER_FARMER);
                            }
                        }
                    }
                }
            }
        }

        internal Inventory Clone()
        {
            return inventory.Clone();
        }

        [BeardedManStudios.Network.SimpleNetworkedMonoBehavior.BRPC]
        private void ClearItems()
        {
            // Only non-owners clear here, and no change notification is flagged.
            if (IsOwner)
            {
                return;
            }
            inventory.Clear();
        }


        /// <summary>
        /// Get any item from the inventory or null if it's empty
        /// </summary>
        public Item GetAnyItem()
        {
            var it = inventory.GetAnyItem();
            // Flags a change every time, even when no item was returned.
            burdenChanged = true;
            return it;
        }

        /// <summary>
        /// Adds an amount of a specific block to the inventory
        /// </summary>
        /// <param name="block"></param>
        /// <param name="amount"></param>
        public void AddToInventory(Block block, int amount = 1)
        {
            lock (locker)
            {
                // The owner adds to what is already held; for example, holding 3 and adding 2
                // stores 5. A non-owner sends only the block ID and the amount to the server.
                if (IsOwner) {
                    int qty;
                    if (!inventory.TryGetValue(block, out qty))
                        qty = amount;
                    else {
                        qty += amount;
                    }

                    // A non-positive result is only logged and is still written.
                    if (qty <= 0) { Debug.LogError("Negative amount to be ADDED"); }
                    InventorySetEntry(block, qty);
                }
                else {
                    RPC("ServerAddRpc", BeardedManStudios.Network.NetworkReceivers.Server, block.ID, amount);
                }
            }
        }

        [BeardedManStudios.Network.SimpleNetworkedMonoBehavior.BRPC]
        private void ServerAddRpc(ushort id, int qty)
        {
            // The server runs the same path as a local call, using the owner branch when it owns
            // the object.
            AddToInventory(id, qty);
        }

        public void AddToInventory(ushort id, int amount)
        {
            AddToInventory(new Block(id), amount);
        }

        internal void AddToInventory(params Item[] items)
        {
            // Each item is added on its own, so a non-owner sends one RPC per item.
            foreach (var item in items)
            {
                AddToInventory(item.Block, item.Quantity);
            }
        }

        internal bool HasResources(IEnumerable<ResourceRequirement> resourceRequirements)
        {
            return inventory.HasAllResources(resourceRequirements);
        }

        internal bool HasAnyResource(ResourceRequirement[] resourceRequirements)
        {
            return inventory.HasAnyResource(resourceRequirements);
        }

        internal bool HasAnyResource(ResourceRequirement rr)
        {
            return HasAnyResource(new[] { rr });
        }

        internal void GetItem(ResourceRequirement rr, out ushort blockID, out int obtainedQty)
        {
            // The quantity actually taken comes back through the out values.
            inventory.GetItem(rr, out blockID, out obtainedQty);
            burdenChanged = true;
        }

        /// <summary>
        /// Checks how many items of a certain nature does the player have 
        /// </summary>
        /// <param name="rr"></param>
        public Item[] PeekItems(ResourceRequirement rr)
        {
            return inventory.PeekItems(rr);
        }

        /// <summary>
        /// Checks how many items of a certain nature does the player have 
        /// </summary>
        /// <param name="category"></param>
        public IEnumerable<Item> PeekItems(string category)
        {
            // Enumerated lazily over the live inventory, yielding a new Item per matching entry.
            foreach (var item in inventory)
            {
                if (item.Key.GetDefinition().Category == category)
                {
                    yield return new Item(item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Checks how many items of a certain nature does the player have 
        /// </summary>
        /// <param name="itemType"></param>
        public IEnumerable<Item> PeekItems(ItemType itemType)
        {
            foreach (var item in inventory)
            {
                if (item.Key.GetDefinition().ItemType == itemType)
                {
                    yield return new Item(item.Key, item.Value);
                }
            }
        }

        /// <summary>
        /// Checks if the player has this item and how many of them they hold
        /// </summary>
        public Item PeekItem(string itemName)
        {
            int amt = 0;
            var block = BlockManager.CreateBlock(itemName);
            // A missing block leaves amt at 0, so the caller gets an Item with quantity 0 rather
            // than null.
            inventory.TryGetValue(block, out amt);

            return new Item(block, amt);
        }

        public void Refresh()
        {
            burdenChanged = false;
        }

        /// <summary>
        /// Takes an amount of items with the fulfilled ResourceRequirements. 
        /// Use with caution. Does not check if the items are available. 
        /// </summary>
        /// <param name="resources"></param>
        public void TakeItems(ResourceRequirement[] resources)
        {
            foreach (var rr in resources)
            {
                // The returned ID and quantity are discarded.
                GetItem(rr, out var id, out var qty);
            }
        }

        ///<summary>Takes an amount of items.</summary>
        public void TakeItem(ushort id, int qty)
        {
            // Goes through RemoveItem so that non-owners forward the request to the server.
            RemoveItem(new Item(id, qty));
        }

        ///<summary>Take an amount of items.</summary>
        /// <param name="blockName">Name of a Block definition object.</param>
        /// <param name="qty"></param>
        public void TakeItem(string blockName, int qty)
        {
            var id = BlockManager.CreateBlock(blockName).ID;
            TakeItem(id, qty);
        }

        private float elapsed;

        private bool burdenChanged;

        public void RemoveItem(Item item)
        {
            if (IsOwner)
            {
                int qty;
                // Taking more than is held removes the entry; for example, 3 held minus 5 gives
                // -2, so the block is removed. A block that is not held changes nothing and flags
                // nothing.
                if (inventory.TryGetValue(item.Block, out qty))
                {
                    qty -= item.Quantity;
                    if (qty <= 0)
                    {
                        inventory.Remove(item.Block);
                    }
                    else
                    {
                        inventory[item.Block] = qty;
                    }
                    burdenChanged = true;
                }
            }
            else
            {
                RPC("ServerRemoveItemRpc", BeardedManStudios.Network.NetworkReceivers.Server, item.Block.ID, item.Quantity);
            }
        }

        [BeardedManStudios.Network.SimpleNetworkedMonoBehavior.BRPC]
        private void ServerRemoveItemRpc(ushort id, int qty)
        {
            RemoveItem(new Item(id, qty));
        }

        public bool HasItem(Item item)
        {
            // Checks only that the block is present and ignores the requested quantity.
            return inventory.ContainsKey(item.Block);
        }

        public int ItemCount(string itenName)
        {
            int qty = 0;
            // An absent block leaves qty at 0.
            inventory.TryGetValue(BlockManager.CreateBlock(itenName), out qty);
            return qty;
        }

        public void AddToInventory(string blockName, int qty)
        {
            var id = BlockManager.CreateBlock(blockName).ID;
            AddToInventory(id, qty);
        }
    }

    /// <summary>
    /// An entry used to set up the initial inventory, either by block name or by a random block of a category.
    /// </summary>
    [System.Serializable]
    public class ItemFill
    {
        public string blockName;
        public string category;
        public int qty;

        public override string ToString()
        {
            // Shows blockName alone when it is set, otherwise the category followed by the
            // quantity.
            return blockName ?? $"{category} {qty}";
        }
    }
}
