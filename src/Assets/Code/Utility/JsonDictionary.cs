/*
 * Declares concrete serializable dictionary types, chiefly Inventory, a Block-to-quantity map that
 * raises OnInventoryItemChanged when a quantity is set, added or removed and OnCleared when
 * emptied. The query methods resolve each key through Engine.BlockManager and test the definition
 * against a ResourceRequirement, most of them skipping stacks whose quantity is not positive. The
 * taking methods call HandleError first, which throws when Readonly is set, and then change stock
 * through the overridden indexer, Add and Remove, so each change reaches subscribers.
 * CollateResources merges duplicate requirements before the quantity checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Assets.Code.BlockData;
using Assets.Code.Commands;
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.Plants;
using Assets.Code.Processors;

using UnityEngine;

namespace Assets.Code.Utility
{
    /// <summary>
    /// A non-generic subclass that fixes the key and value types so the type can carry
    /// [Serializable]; UVMap, FoodDatabase and ConnectionDefinitions below follow the same pattern.
    /// </summary>
    [Serializable]
    public class ChunkDictionary : SerializableDictionary<Coordinate, Chunk>
    {
        public ChunkDictionary () : base() { }
    }

    [Serializable]
    public class Inventory : JsonDictionary<Block, int>
    {
        /// <summary>
        /// When true, the taking and clearing methods throw via HandleError; the indexer, Add and
        /// Remove do not check it.
        /// </summary>
        public bool Readonly;
        /// <summary>
        /// Receives the block and its new quantity; Remove reports 0.
        /// </summary>
        public event Action<Block, int> OnInventoryItemChanged;
        public event Action OnCleared;

        /// <summary>
        /// Only the setter is overridden, so reads go to the base indexer; every write, including
        /// the -= in GetItem, raises OnInventoryItemChanged with the stored value.
        /// </summary>
        public override int this [ Block key ]
        {
            set
            {
                base[key] = value;
                InventoryItemChange(key, value);
            }
        }

        public override void Add (Block key, int value)
        {
            base.Add(key, value);
            InventoryItemChange(key, value);
        }

        public override void Remove (Block key)
        {
            var qty = this[key];
            base.Remove(key);
            InventoryItemChange(key, 0);
        }

        public override void Clear ()
        {
            HandleError();
            base.Clear();
            if (OnCleared != null) OnCleared();
        }

        public void ClearItemsOnly ()
        {
            HandleError();
            base.Clear();
            if (OnCleared != null) OnCleared();
        }

        public Inventory Clone ()
        {
            // The copy is filled through Add and starts with Readonly false and no event
            // subscribers, since neither is copied.
            var retVal = new Inventory();
            foreach (var kvp in this)
            {
                retVal.Add(kvp.Key, kvp.Value);
            }
            return retVal;
        }


        private void HandleError ()
        {
            if (Readonly)
            {
                throw new Exception("Attempt to take item from Readonly inventory");
            }
        }

        /// <summary>
        /// Takes one unit from the first key in Keys order; other stacks are not tried. If the
        /// inventory is empty or that first stack is not positive, it returns an Item with a new
        /// Block and quantity 0. Example: a first stack of 3 returns 1 and leaves 2; a stack of 1
        /// is removed.
        /// </summary>
        public Item GetAnyItem ()
        {
            HandleError();
            var block = new Block();
            int qty = 0;

            var retKeys = Keys.ToList();
            if (retKeys.Count != 0)
            {
                var theBlock = retKeys[0];
                var theQty = this[theBlock];
                if (theQty > 0)
                {
                    var srcQty = this[theBlock];
                    // srcQty is positive here, so qty is always 1.
                    qty = srcQty - 1 >= 0 ? 1 : srcQty;

                    if (srcQty - qty <= 0)
                    {
                        Remove(theBlock);
                    }
                    else if (srcQty - qty > 0)
                    {
                        this[theBlock] = srcQty - qty;
                    }

                    block = theBlock;
                }
            }
            var retVal = new Item(block, qty);
            return retVal;
        }

        private void InventoryItemChange (Block b, int qty)
        {
            if (OnInventoryItemChanged != null)
                OnInventoryItemChanged(b, qty);
        }

        public bool HasAllResources (ResourceRequirement rr)
        {
            return HasAllResources(new ResourceRequirement[] { rr });
        }

        /// <summary>
        /// An empty list returns true. Each collated requirement subtracts every positive matching
        /// stack, so several block types can cover it together: needing 5 of a category with stacks
        /// of 3 and 4 leaves 5 - 3 - 4 = -2, which passes. Requirements are checked independently,
        /// so the same stack can count toward both a name and a category requirement.
        /// </summary>
        public bool HasAllResources (IEnumerable<ResourceRequirement> requiredResources)
        {
            bool retVal = true;
            // Loop through resource requiements

            foreach (var resourceRequirement in CollateResources(requiredResources.ToArray()))
            {
                var qty = resourceRequirement.Quantity;
                // Loop through all inventory resources
                foreach (var kvp in this)
                {
                    var invQty = kvp.Value;
                    // Only check item if we have some
                    if (invQty > 0)
                    {
                        // Find matching recipe or not match?
                        var bType = Engine.BlockManager[kvp.Key.ID];
                        if (resourceRequirement.IsMatch(bType))
                        {
                            qty -= invQty; // NOTE: Allows negative numbers
                        }
                    }
                }
                // if we are positive at the end, we don't have enough
                if (qty > 0)
                {
                    retVal = false;
                    break;
                }
            }
            return retVal;
        }

        internal Item PeekItems (Block block)
        {
            int qty = 0;
            // A block not in the inventory yields quantity 0 rather than an error.
            TryGetValue(block, out qty);
            return new Item(block, qty);
        }

        /// <summary>
        /// Uses the same tally as HasAllResources, but each requirement still short is returned as
        /// a clone carrying only the shortfall: needing 5 with 3 matching in stock gives a
        /// requirement for 2. An empty result means everything is covered.
        /// </summary>
        public ResourceRequirement[] MissingResources (ResourceRequirement[] resourceRequirements)
        {
            var requiredResources = new List<ResourceRequirement>();

            var requirements = CollateResources(resourceRequirements);

            foreach (var resourceRequirement in requirements)
            {
                var qty = resourceRequirement.Quantity;
                foreach (var kvp in this)
                {
                    var invQty = kvp.Value;
                    // Only check item if we have some
                    if (invQty > 0)
                    {
                        // Find matching recipe or not match?
                        var bDef = Engine.BlockManager[kvp.Key.ID];
                        if (resourceRequirement.IsMatch(bDef))
                        {
                            qty -= invQty;
                        }
                    }
                }
                if (qty > 0)
                {
                    requiredResources.Add(resourceRequirement.Clone(qty));
                }
            }
            return requiredResources.ToArray();
        }

        // Sums up the requirements by name and by category
        private IEnumerable<ResourceRequirement> CollateResources (ResourceRequirement[] resourceRequirements)
        {
            // Totals are keyed by name or by category; for example, two Name requirements for the
            // same name with quantities 2 and 3 become one requirement for 5.
            var rrIDs = new Dictionary<ushort, int>();
            var rrCats = new Dictionary<string, int>();
            var rrNames = new Dictionary<string, int>();

            // create 3 tables to add up totals

            // go through each resource
            foreach (var rr in resourceRequirements)
            {
                var qty = 0;
                switch (rr.Mode)
                {
                    case ResourceMode.Name:
                        // The old total is removed and re-added with the new sum, since Add would
                        // throw on a duplicate key.
                        if (rrNames.TryGetValue(rr.Name, out qty))
                        {
                            rrNames.Remove(rr.Name);
                        }
                        qty += rr.Quantity;
                        rrNames.Add(rr.Name, qty);
                        break;
                    case ResourceMode.Category:
                        if (rrCats.TryGetValue(rr.Category, out qty))
                        {
                            rrCats.Remove(rr.Category);
                        }
                        qty += rr.Quantity;
                        rrCats.Add(rr.Category, qty);
                        break;
                    default:
                        // Any mode other than Name or Category throws.
                        throw new ArgumentOutOfRangeException();
                }
            }
            // Category totals are rebuilt with the (key, true, quantity) constructor and name
            // totals with (key, false, quantity).
            var retVal = rrIDs.Select(l => new ResourceRequirement(l.Key, l.Value))
                .Concat(rrCats.Select(l => new ResourceRequirement(l.Key, true, l.Value)))
                .Concat(rrNames.Select(l => new ResourceRequirement(l.Key, false, l.Value)));
            return retVal;
        }

        /// <summary>
        /// Quantities are ignored: returns true as soon as any requirement matches any positive
        /// stack, and false for an empty array or an empty inventory.
        /// </summary>
        public bool HasAnyResource (ResourceRequirement[] resourceRequirements)
        {
            bool retVal = false;
            // Loop through resource requiements
            foreach (var resourceRequirement in resourceRequirements)
            {
                foreach (var kvp in this)
                {
                    var qty = kvp.Value;
                    // Only check item if we have some
                    if (qty > 0)
                    {
                        // Find matching recipe or not match?
                        var bType = Engine.BlockManager[kvp.Key.ID];
                        if (resourceRequirement.IsMatch(bType))
                        {
                            retVal = true;
                            break;
                        }
                    }
                }
                if (retVal) break;
            }
            return retVal;
        }


        /// <summary>
        /// Returns the key ID of the first positive stack whose definition has a non-zero BlockID
        /// and matches rr, or 0 if none does. Because srcQty is positive, qty is set to
        /// rr.Quantity, so a requirement with quantity 0 never returns an ID.
        /// </summary>
        public ushort GetID (ResourceRequirement rr)
        {
            ushort retVal = 0;
            foreach (var kvp in this)
            {
                var qty = 0;
                var srcQty = kvp.Value;
                // Only check item if we have some
                if (srcQty > 0)
                {
                    // Find matching recipe or not match?
                    BlockDefinition bType = Engine.BlockManager[kvp.Key.ID];
                    if (bType.BlockID == 0) continue;
                    if (rr.IsMatch(bType))
                    {
                        retVal = kvp.Key.ID;
                        if (kvp.Value < 1)
                        {
                            qty = kvp.Value;
                        }
                        else
                        {
                            qty = rr.Quantity;
                        }
                    }
                }
                if ((!(retVal == 0)) && !(qty == 0))
                    return retVal; 
            }
            return 0;
        }

        public Item[] PeekItems (ResourceRequirement rr)
        {
            var retItems = new List<Item>();
            foreach (var kvp in this)
            {
                var qty = kvp.Value;
                // Only check item if we have some
                if (qty > 0)
                {
                    // Find matching recipe or not match?
                    var bType = Engine.BlockManager[kvp.Key.ID];
                    if (rr.IsMatch(bType))
                    {
                        retItems.Add(new Item(kvp.Key, qty));
                    }
                }
            }
            var retVal = retItems.ToArray();
            return retVal;
        }

        public Item[] PeekItems (string category)
        {
            // Unlike the other lookups, this reads the category through GetDefinition and does not
            // skip stacks of zero or below.
            return this.Where(i => i.Key.GetDefinition().Category == category).Select(i => new Item(i.Key, i.Value)).ToArray();
        }

        /// <summary>
        /// Takes from a single stack only: the first positive, non-zero-ID match gives min(stock,
        /// rr.Quantity). With rr.Quantity 5 and matching stacks of 3 then 4, it takes 3 from the
        /// first and leaves the second untouched. With no match, both outputs stay 0.
        /// </summary>
        public void GetItem (ResourceRequirement rr, out ushort blockID, out int obtainedQty)
        {
            HandleError();
            obtainedQty = 0;
            blockID = 0;

            // Iterate by copy because we modify the collection
            var needs = this.ToArray();
            foreach (var kvp in needs)
            {
                var qty = kvp.Value;
                // Only check item if we have some
                if (qty > 0)
                {
                    // Find matching recipe or not match?
                    BlockDefinition bType = Engine.BlockManager[kvp.Key.ID];
                    if (bType.BlockID == 0) continue;
                    obtainedQty = 0;
                    if (rr.IsMatch(bType))
                    {
                        blockID = kvp.Key.ID;
                        if (kvp.Value < rr.Quantity)
                        {
                            obtainedQty = kvp.Value;
                        } else
                        {
                            obtainedQty = rr.Quantity;
                        }
                        if (obtainedQty != 0) {
                            var block = new Block (blockID);
                            // A stack taken down to 0 is removed rather than kept at zero;
                            // otherwise the setter stores the remainder and raises the change
                            // event.
                            if (this[block] - obtainedQty <= 0) {
                                Remove (block);
                            } else {
                                this[block] -= obtainedQty;
                            }
                            return;
                        }
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Unlike GetItem, this spreads the removal across matching stacks until resource.Quantity
        /// is reached; if stock falls short, every matching stack is removed and no error is
        /// raised.
        /// </summary>
        public void RemoveItem (ResourceRequirement resource)
        {
            HandleError();
            var removeBlocks = new List<Item>();

            var qty = 0;

            foreach (var kvp in this)
            {
                var invQty = kvp.Value;
                if (invQty > 0)
                {
                    var bType = Engine.BlockManager[kvp.Key.ID];
                    if (resource.IsMatch(bType))
                    {
                        // Takes the lesser of the stack and what is still needed: needing 5 with
                        // stacks of 3 then 4, the first gives 3, and since 4 > 2 the second gives
                        // 2.
                        int take = (kvp.Value > resource.Quantity - qty)
                            ? resource.Quantity - qty
                            : kvp.Value;
                        removeBlocks.Add(new Item(bType.BlockID, take));
                        qty += take;
                        if (qty == resource.Quantity) break;
                    }
                }
            }

            // Changes are applied only after the enumeration ends, so the dictionary is not
            // modified while being iterated; in the example above, the 3-stack is removed (3 is
            // not above 3) and the 4-stack is set to 2.
            foreach (var bl in removeBlocks)
            {
                var remainder = this[bl.Block];
                if (remainder > bl.Quantity)
                {
                    this[bl.Block] = remainder - bl.Quantity;
                }
                else
                {
                    Remove(bl.Block);
                }
            }
        }

        public void RemoveItem (string itemName)
        {
            HandleError();
            // Only the first block whose definition Name equals itemName is touched; a key ID of 0
            // counts as no match. One unit is taken, and a stack of 1 or less is removed.
            var bl = this.FirstOrDefault (i => Engine.BlockManager[i.Key.ID].Name == itemName).Key; // Block()
            if (bl.ID != 0) {
                var invQty = this[bl];
                if (invQty - 1 > 0)
                {
                    this[bl] = invQty-1;
                }
                else
                {
                    Remove(bl);
                }
            }
        }
    }
    [Serializable]
    public class UVMap : SerializableDictionary<Block, Rect>
    {
        public UVMap () : base() { }
    }
    [Serializable]
    public class FoodDatabase : SerializableDictionary<Block, FoodDefinition>
    {
        public FoodDatabase () : base() { }
    }
    [Serializable]
    public class ConnectionDefinitions : SerializableDictionary<BlockConnections, GameObject>
    {
        public ConnectionDefinitions () : base() { }
    }
}
