/*
 * Builds the table of block definitions in a fixed order, so each definition's ID is its index:
 * the empty block, then every terrain shade, then the named items, with the water blocks made
 * transparent. The list is loaded on Awake or lazily by the first lookup, and name lookups go
 * through a case-insensitive dictionary kept alongside it. CacheValidIDs then derives from the
 * list which IDs creatures may stand in and which they may stand on, and OnCube combines the two.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.BlockData;
using UnityEngine;

namespace Assets.Code.Blocks
{
    /// <summary>
    /// Holds every block definition (terrain, materials, tools, food, seeds, objects), looked up by ID or name.
    /// ID 0 is the empty block.
    /// </summary>
    public class BlockManager : MonoBehaviour, IEnumerable<BlockDefinition>
    {
        // Terrain categories and their number of shades (Grass1..Grass100, ...)
        private static readonly KeyValuePair<string, int>[] TerrainShades =
        {
            new KeyValuePair<string, int>("Grass", 100),
            new KeyValuePair<string, int>("DirtyGrass", 32),
            new KeyValuePair<string, int>("Dirt", 32),
            new KeyValuePair<string, int>("Default", 32),
            new KeyValuePair<string, int>("Default Sand", 32),
            new KeyValuePair<string, int>("Stone", 32),
            new KeyValuePair<string, int>("Snow", 32),
            new KeyValuePair<string, int>("Brick", 4),
            new KeyValuePair<string, int>("RoofTile", 4),
            new KeyValuePair<string, int>("ConcreteTile", 4),
            new KeyValuePair<string, int>("Timber", 4),
            new KeyValuePair<string, int>("WoodPlank", 4),
        };

        // name, category, item type
        private static readonly string[,] Items =
        {
            { "Tilled Dirt", "Tilled", "Block" },
            { "Water", "Water", "Block" },
            { "Axe", "Tool", "Item" },
            { "Hammer", "Tool", "Item" },
            { "Hoe", "Tool", "Item" },
            { "Shears", "Tool", "Item" },
            { "Bucket", "Tool", "Item" },
            { "Pick", "Tool", "Item" },
            { "Wood", "Material", "Item" },
            { "OakWood", "Wood", "Block" },
            { "PineWood", "Wood", "Block" },
            { "Stone", "Material", "Item" },
            { "Clay", "Material", "Item" },
            { "Limestone", "Material", "Item" },
            { "Slate", "Material", "Item" },
            { "Coal", "Material", "Item" },
            { "Iron", "Material", "Item" },
            { "Steel", "Material", "Item" },
            { "Wool", "Material", "Item" },
            { "Battery", "Energy", "Constructable" },
            { "Ladder", "Construction", "Constructable" },
            { "Milk", "Food", "Food" },
            { "Honey", "Food", "Food" },
            { "Chicken Egg", "Food", "Food" },
            { "Carrot", "Food", "Food" },
            { "Potato", "Food", "Food" },
            { "Lettuce", "Food", "Food" },
            { "Tomato", "Food", "Food" },
            { "Corn", "Food", "Food" },
            { "Sugarcane", "Food", "Food" },
            { "Apple", "Food", "Food" },
            { "Pear", "Food", "Food" },
            { "Chicken Meat", "Food", "Food" },
            { "Sheep Meat", "Food", "Food" },
            { "Cow Meat", "Food", "Food" },
            { "Roast Chicken", "Food", "Food" },
            { "Pancake", "Food", "Food" },
            { "ChickenPotPie", "Food", "Food" },
            { "ShepherdsPie", "Food", "Food" },
            { "Carrot Seed", "Seed", "Seed" },
            { "Potato Seed", "Seed", "Seed" },
            { "Lettuce Seed", "Seed", "Seed" },
            { "Tomato Seed", "Seed", "Seed" },
            { "Corn Seed", "Seed", "Seed" },
            { "Sugarcane Seed", "Seed", "Seed" },
            { "CraftingBench", "Workplace", "Constructable" },
            { "CookingPot", "Workplace", "Constructable" },
            { "MetalworkingBench", "Workplace", "Constructable" },
            { "SmeltingFurnace", "Workplace", "Constructable" },
            { "WindTurbine", "Energy", "Constructable" },
            { "SolarPanel", "Energy", "Constructable" },
            { "HydroPowerPlant", "Energy", "Constructable" },
            { "CoalPowerPlant", "Energy", "Constructable" },
            { "NuclearPowerPlant", "Energy", "Constructable" },
            { "ElectricFence", "Fence", "Constructable" },
            { "FenceWhiteRight", "Fence", "Constructable" },
            { "FenceWhiteFront", "Fence", "Item" },
            { "FenceWhitePost", "Fence", "Item" },
            { "GateLeft", "Fence", "Constructable" },
            { "GateRight", "Fence", "Constructable" },
            { "PoultryCoop2", "Coop", "Constructable" },
            { "Apiary", "Coop", "Constructable" },
            { "Bed", "Bed", "Constructable" },
            { "Cot", "Cot", "Constructable" },
            { "Table", "Table", "Constructable" },
            { "ResearchDesk", "Research", "Constructable" },
            { "Door", "Door", "Constructable" },
            { "Ocean", "Water", "Block" },
        };

        /// <summary>
        /// Indexed by block ID; removed definitions leave a null slot so later IDs keep their
        /// index.
        /// </summary>
        private readonly List<BlockDefinition> definitions = new List<BlockDefinition>();
        /// <summary>
        /// Keys ignore case, but GetDefinition also compares the stored name exactly unless
        /// ignoreCase is set; a duplicate name replaces the earlier entry here while both stay in
        /// the list.
        /// </summary>
        private readonly Dictionary<string, BlockDefinition> byName = new Dictionary<string, BlockDefinition>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Indexed by ID and filled by CacheValidIDs; empty until then, which makes TopValid and
        /// BottomValid recache on first use.
        /// </summary>
        private bool[] topValid = new bool[0];
        private bool[] bottomValid = new bool[0];

        private void Awake()
        {
            // The indexer and lookups can load the list before Awake runs, so this check keeps it
            // from loading twice.
            if (definitions.Count == 0)
            {
                LoadDefinitions();
            }
        }

        private void LoadDefinitions()
        {
            // Defined first so it gets ID 0, which Block.Empty treats as empty.
            var empty = DefineNewBlock("Empty", "Empty", ItemType.None, new Color(0f, 0f, 0f, 0f));
            empty.Transparent = true;
            foreach (var terrain in TerrainShades)
            {
                for (int i = 1; i <= terrain.Value; i++)
                {
                    // Shade i of n runs from white at i = 1 (0/n) toward grey, e.g. Grass100 gets
                    // 99/100 of the way; each shade is named Key+i and shares the category. With
                    // 312 shades after Empty, the first item, Tilled Dirt, gets ID 313.
                    var shade = (float)(i - 1) / terrain.Value;
                    var definition = DefineNewBlock(terrain.Key + i, terrain.Key, ItemType.Block, Color.Lerp(Color.white, Color.gray, shade));
                    definition.FriendlyName = terrain.Key;
                    definition.Material = Resources.Load<Material>("DefaultColouredTerrainMaterial");
                }
            }
            for (int i = 0; i < Items.GetLength(0); i++)
            {
                // The third column must spell an ItemType member exactly, or Enum.Parse throws;
                // only Block items get the terrain material.
                var type = (ItemType)Enum.Parse(typeof(ItemType), Items[i, 2]);
                DefineNewBlock(Items[i, 0], Items[i, 1], type, type == ItemType.Block ? Resources.Load<Material>("DefaultColouredTerrainMaterial") : null);
            }
            GetDefinition("Water").Transparent = true;
            GetDefinition("Ocean").Transparent = true;
            // Both water blocks share one material, loaded once.
            GetDefinition("Water").Material = GetDefinition("Ocean").Material = Resources.Load<Material>("Water4Advanced-Kindred");
            // Run last so the valid-ID tables cover every definition loaded above.
            CacheValidIDs();
        }

        private void EnsureLoaded()
        {
            if (definitions.Count == 0)
            {
                LoadDefinitions();
            }
        }

        public BlockDefinition this[ushort id]
        {
            get
            {
                EnsureLoaded();
                // IDs past the end give null rather than throwing, as do removed slots.
                return id < definitions.Count ? definitions[id] : null;
            }
        }

        public BlockDefinition DefineNewBlock(string name, string category, ItemType itemType)
        {
            // The cast picks the Material overload over the Color one.
            return DefineNewBlock(name, category, itemType, (Material)null);
        }

        public BlockDefinition DefineNewBlock(string name, string category, ItemType itemType, Color colour)
        {
            // The new ID is the current count, so it equals the index the definition is added at.
            return Add(new BlockDefinition((ushort)definitions.Count, name, category, itemType, colour));
        }

        public BlockDefinition DefineNewBlock(string name, string category, ItemType itemType, Material material)
        {
            return Add(new BlockDefinition((ushort)definitions.Count, name, category, itemType, material));
        }

        private BlockDefinition Add(BlockDefinition definition)
        {
            definitions.Add(definition);
            byName[definition.Name] = definition;
            return definition;
        }

        public Block CreateBlock(string name)
        {
            var definition = GetDefinition(name);
            // An unknown name yields a default Block, whose ID 0 is the empty block.
            return definition != null ? new Block(definition.BlockID) : new Block();
        }

        public BlockDefinition GetDefinition(ushort id)
        {
            return this[id];
        }

        public BlockDefinition GetDefinition(string name, bool ignoreCase = false)
        {
            EnsureLoaded();
            BlockDefinition definition;
            // Null names return null; without ignoreCase, "water" finds the Water entry in the
            // dictionary but fails the exact comparison and returns null.
            if (name != null && byName.TryGetValue(name, out definition) && (ignoreCase || definition.Name == name))
            {
                return definition;
            }
            return null;
        }

        public BlockDefinition TryGetDefinition(string name, bool ignoreCase = false)
        {
            return GetDefinition(name, ignoreCase);
        }

        public bool IsBlockDefinition(string name, bool ignoreCase = false)
        {
            return GetDefinition(name, ignoreCase) != null;
        }

        public bool IsCategory(string category, bool ignoreCase = false)
        {
            return GetBlocksOfCategory(category, ignoreCase).Length > 0;
        }

        public BlockDefinition[] GetBlocksOfCategory(string category, bool ignoreCase = false)
        {
            EnsureLoaded();
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // Scans the whole list, skipping removed null slots; by default the category must
            // match exactly.
            return definitions.Where(d => d != null && string.Equals(d.Category, category, comparison)).ToArray();
        }

        // Removes the definitions of a category (editor use: terrain types are redefined)
        public void RemoveAllOfCategory(string category)
        {
            foreach (var definition in GetBlocksOfCategory(category))
            {
                // Nulling rather than removing keeps every later definition at its ID.
                definitions[definition.BlockID] = null;
                byName.Remove(definition.Name);
            }
        }

        // Works out which blocks can be walked through and which can be stood on
        public void CacheValidIDs()
        {
            EnsureLoaded();
            topValid = new bool[definitions.Count];
            bottomValid = new bool[definitions.Count];
            for (int i = 0; i < definitions.Count; i++)
            {
                var d = definitions[i];
                // Only the empty block can be stood in.
                topValid[i] = i == 0;
                // A block can be stood on if it is a non-empty ItemType.Block outside the Water
                // category, e.g. Grass1 or Tilled Dirt, but not Water or Ocean.
                bottomValid[i] = i != 0 && d != null && d.ItemType == ItemType.Block && d.Category != "Water";
            }
        }

        public bool TopValid(ushort id)
        {
            // Definitions added after the last cache have IDs past the table, so it is rebuilt; an
            // ID still out of range then counts as not valid.
            if (id >= topValid.Length) CacheValidIDs();
            return id < topValid.Length && topValid[id];
        }

        public bool BottomValid(ushort id)
        {
            if (id >= bottomValid.Length) CacheValidIDs();
            return id < bottomValid.Length && bottomValid[id];
        }

        // Whether a creature can stand in top, on bottom
        public bool OnCube(Block top, Block bottom)
        {
            // True when top is empty and bottom is solid ground, e.g. an empty block above Dirt3.
            return TopValid(top.ID) && BottomValid(bottom.ID);
        }

        public IEnumerator<BlockDefinition> GetEnumerator()
        {
            EnsureLoaded();
            // Skips ID 0 so callers never see the empty block, and skips removed slots.
            return definitions.Skip(1).Where(d => d != null).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
