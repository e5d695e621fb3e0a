/*
 * Scatters plant prefabs over terrain as regions are generated. Terrain region events and
 * CreateAtRange push coordinate ranges onto processQueue under processLock. Update drains that
 * queue, hands each range to the work factory to run PopulateAreaUsingNoise, then instantiates
 * every Planter waiting in plantQueue. Noise sampling picks a plant type per column, EnqueuePlant
 * picks a prefab from that biome's table, and the shared used set, guarded by usedLock, stops two
 * plants from claiming one cell. Start must run first, since it builds the biome lookup, the
 * plantable block ID cache and the per-type counters that later steps index.
 */
using Assets.Code.BlockData;
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.TerrainGeneration;
using Assets.Code.Threading;
using Assets.Code.Utility;
using Priority_Queue;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Plants
{
    public class BiomePlanter : MonoBehaviour
    {
        [SerializeField]
        private TerrainEntity terrainEntity;

        [SerializeField]
        private ObjectTracker objectTracker;

        /// <summary>
        /// Grid step for tree candidates: noise placement only tries trees where X and Z are both
        /// multiples of this, so -6, 0, 6 and 12 qualify but 3 does not.
        /// </summary>
        private const int TREE_SPACING = 6;

        /// <summary>
        /// A noise sample at or above a threshold selects that plant type; granularity scales the
        /// sampling frequency in ProduceNoise and the exponent reshapes the sample through
        /// Mathf.Pow before the comparison.
        /// </summary>
        public float TreeThreshold = 0.9f;
        public float TreeGranularity = 1f;
        public float TreeExponent = 1f;
        public float FruitTreeThreshold = 0.9f;
        public float FlowerTheshold = 0.8f;
        public float FlowerGranularity = 1f;
        public float FlowerExponent = 1f;
        public float ShrubTheshold = 0.8f;
        public float VegetableThreshold = 0.7f;
        public float VegetableGranularity = 0.5f;
        public float VegetableExponent = 1f;
        /// <summary>
        /// Bounds on the width and depth of a vegetable patch; PlantVegetableGroup uses noise to
        /// pick a size between them.
        /// </summary>
        public float VegetableMinSpread = 2f;
        public float VegetableMaxSpread = 5f;

        /// <summary>
        /// Maps biome, then plant type, to that biome's prefabs of the type; a type with no prefabs
        /// gets no entry, so readers check ContainsKey first.
        /// </summary>
        private Dictionary<BiomeTerrain, Dictionary<PlantType, List<GameObject>>> plantLookup = new Dictionary<BiomeTerrain, Dictionary<PlantType, List<GameObject>>>();
        /// <summary>
        /// IDs of blocks plants may grow on, gathered from every biome's plantable categories;
        /// stays null unless Engine.Valid was true in Start.
        /// </summary>
        private HashSet<ushort> plantableIDCache;

        /// <summary>
        /// Plants waiting to be instantiated, with the squared distance from the origin as
        /// priority; SimplePriorityQueue dequeues the lowest value first, so plants nearer the
        /// origin appear first.
        /// </summary>
        private SimplePriorityQueue<Planter> plantQueue = new SimplePriorityQueue<Planter>();
        private CubicIterator _disabledSpawnIterator = new CubicIterator(CoordinateRange.Zero);

        /// <summary>
        /// Ranges waiting to be scheduled; CreateAtRange fills it from any thread and Update drains
        /// it, both under processLock.
        /// </summary>
        private Queue<CoordinateRange> processQueue = new Queue<CoordinateRange>();
        private readonly object processLock = new object();

        /// <summary>
        /// Cells already claimed by a plant or blocked around the spawn; the only removal is the
        /// Clear in Start.
        /// </summary>
        private HashSet<Coordinate> used = new HashSet<Coordinate>();
        private readonly object usedLock = new object();

        /// <summary>
        /// Set once DisableSpawnArea has filled the blocked square; it stays false while
        /// GameManager.Instance is null, so Update keeps retrying.
        /// </summary>
        private bool spawnDisabled;

        /// <summary>
        /// Per-type count of prefabs handed out so far; while it is below a list's length,
        /// EnqueuePlant uses it as the index instead of its own choice, so the first plants of each
        /// type take entries 0, 1, 2 in turn before normal selection takes over.
        /// </summary>
        private Dictionary<PlantType, int> spawnCheck = new Dictionary<PlantType, int>();

        /// <summary>
        /// True while ranges or plants are queued; a range already passed to the work factory and
        /// not yet producing planters is not counted.
        /// </summary>
        public bool Processing
        {
            get
            {
                return plantQueue.Count > 0 || processQueue.Count > 0;
            }
        }

        /// Start is called on the frame when a script is enabled just before any of the Update methods is called the first time.
        private void Start()
        {
            // When loading a saved game, region events do not lead to planting here.
            if (GameManager.GameMode != GameMode.LoadGame)
            {
                Engine.TerrainEntity.RegionUpdatedEvent += TerrainEntity_RegionUpdatedEvent;
            }

            foreach (var biome in Engine.BiomeManager.Biomes)
            {
                var typeDict = new Dictionary<PlantType, List<GameObject>>();
                plantLookup.Add(biome, typeDict);

                foreach (var plant in biome.Plants)
                {
                    var comp = plant.GetComponent<Plant>();

                    // Find list row in type table
                    List<GameObject> tabRow;
                    // Prefabs are grouped by the PlantType of their Plant component, keeping the
                    // biome's order within each group.
                    if (!typeDict.TryGetValue(comp.PlantType, out tabRow))
                    {
                        tabRow = new List<GameObject>();
                        typeDict.Add(comp.PlantType, tabRow);
                    }

                    tabRow.Add(plant);
                }
            }

            // Every PlantType value gets a zero counter, so the spawnCheck indexer in EnqueuePlant
            // always finds its key.
            var plateTypes = (PlantType[])Enum.GetValues(typeof(PlantType));

            foreach (var p in plateTypes)
            {
                spawnCheck.Add(p, 0);
            }

            if (Engine.Valid)
            {
                plantableIDCache = new HashSet<ushort>();
                foreach (var biome in Engine.BiomeManager.Biomes)
                {
                    foreach (var category in biome.PlantableBlockCategories)
                    {
                        // Only block IDs are kept; an ID shared by several biomes is stored once
                        // in the set.
                        var blocksToAdd = Engine.BlockManager.GetBlocksOfCategory(category, false).Select(d => d.BlockID);
                        foreach (var id in blocksToAdd)
                        {
                            plantableIDCache.Add(id);
                        }
                    }
                }
            }

            // Reset cached data for registering available coordinates.
            lock (usedLock)
            {
                used.Clear();

                // Prevent any spawning within 8 block radius of player spawn.
                if (!spawnDisabled)
                {
                    DisableSpawnArea();
                }
            }
        }

        /// <summary>
        /// Fed by terrain region events; ranges from events without the Source flag are ignored.
        /// </summary>
        private void TerrainEntity_RegionUpdatedEvent(Coordinate start, Coordinate end, TerrainEntity entity, UpdateInfo info)
        {
            // We only want to handle events that originated in this entity
            if ((info & UpdateInfo.Source) != UpdateInfo.Source) return;

            var range = new CoordinateRange(start, end);

            // Only queues the range; the next Update schedules the actual planting.
            CreateAtRange(range);
        }

        /// <summary>
        /// Claims every cell from -8 to 8 on X and Z over the full terrain height, 17 by 17
        /// columns, so noise placement skips them; does nothing until GameManager.Instance exists.
        /// </summary>
        private void DisableSpawnArea()
        {
            if (GameManager.Instance != null)
            {
                spawnDisabled = true;
                var range = new CoordinateRange(new Coordinate(-8, 0, -8), new Coordinate(8, GameManager.Instance.TerrainHeight - 1, 8));

                _disabledSpawnIterator.Reset(range);

                foreach (var loc in _disabledSpawnIterator)
                {
                    used.Add(loc);
                }
            }
        }

        /// <summary>
        /// Initialises the scene's BiomeManager, then asks each Plant component on every biome's
        /// prefabs to register its seeds.
        /// </summary>
        public void RegisterSeeds()
        {
            var biomeManager = FindObjectOfType<BiomeManager>();
            biomeManager.Init();

            var plants = biomeManager.Biomes.SelectMany(b => b.Plants);
            foreach (var p in plants)
            {
                var pComp = p.GetComponent<Plant>();
                pComp.RegisterSeeds();
            }
        }

        public void CreateAtRange(CoordinateRange range)
        {
            lock (processLock)
            {
                processQueue.Enqueue(range);
            }
        }

        /// Update is called every frame, if the MonoBehaviour is enabled.
        private void Update()
        {
            lock (processLock)
            {
                // Safety prevention
                if (!spawnDisabled)
                {
                    DisableSpawnArea();
                }

                // Ranges are scheduled only for the Terrain generation method; under any other
                // method a range is dequeued and dropped.
                while (processQueue.Count > 0)
                {
                    var range = processQueue.Dequeue();
                    switch (GameManager.Instance.TerrainMethod)
                    {
                        case TerrainGenerationMethod.Terrain:
                            // The lambda captures the loop-local range, so each work item plants
                            // its own region off the frame.
                            Engine.WorkFactory.EnqueueWork(WorkPriority.High, () => PopulateAreaUsingNoise(range), "Planting");
                            break;
                    }
                }

                // Instantiate as much stuff as possible per frame
                while (plantQueue.Count > 0)
                {
                    // Drains the whole queue in this frame rather than spreading instantiation
                    // over frames.
                    var a = plantQueue.Dequeue();
                    CreatePlant(a);
                }
            }
        }

        private void CreatePlant(Planter planter)
        {
            var plantGO = Instantiate(planter.Plant);
            ConfigPlant(planter, plantGO);
        }

        /// <summary>
        /// Positions, names and ages a fresh prefab instance, then registers it with objectTracker
        /// before activating it.
        /// </summary>
        private void ConfigPlant(Planter planter, GameObject plant)
        {
            // Instantiate in world.
            plant.transform.position = planter.Location.ToVector3();

            var comp = plant.GetComponent<Plant>();
            // A new GUID suffix keeps names distinct even for many copies of one prefab.
            plant.name = comp.PlantName + " " + Guid.NewGuid().ToString();

            switch (comp.PlantType)
            {
                case PlantType.Tree:
                case PlantType.FruitTree:
                case PlantType.Vegetable:
                    // Trees, fruit trees and vegetables start at a random growth stage, while
                    // flowers and shrubs appear fully grown.
                    comp.SetRandomStage(0.0f); // Start in a random age.
                    break;

                case PlantType.Flower:
                case PlantType.Shrub:
                    comp.SetComplete(); // Instantly spawn in as a complete object.
                    break;
            }

            objectTracker.TrackObject(plant);
            plant.SetActive(true);
        }

        /// <summary>
        /// Yields one coordinate per X,Z column stepped by skip, all at end.Y; with start X 0, end
        /// X 13 and skip 6 the X values are 0, 6 and 12.
        /// </summary>
        private IEnumerable<Coordinate> Iterator(Coordinate start, Coordinate end, int skip)
        {
            for (int x = start.X; x <= end.X; x += skip)
            {
                for (int z = start.Z; z <= end.Z; z += skip)
                {
                    yield return new Coordinate(x, end.Y, z);
                }
            }
        }

        // Cleans the seams better
        private void PopulateAreaUsingNoise(CoordinateRange range)
        {
            // Raises start Y to End.Y so the iterator visits each X,Z column once; the real
            // surface height comes from FindTopTerrainBlock.
            var biomeRange = new CoordinateRange(new Coordinate(range.Start.X, range.End.Y, range.Start.Z), range.End);

            var iterator = new CubicIterator(biomeRange);
            foreach (var loc in iterator)
            {
                // Find top Block
                Coordinate topBlock;
                if (!HelperMethods.FindTopTerrainBlock(loc.X, loc.Z, out topBlock))
                    continue;

                var aboveTop = topBlock + Coordinate.Up;

                // The cell above the top block is claimed before the plantable check, so a column
                // on unplantable ground is marked too and is not tried again.
                lock (usedLock)
                {
                    if (!used.Contains(aboveTop))
                    {
                        used.Add(aboveTop);
                    }
                    else
                    {
                        continue;
                    }
                }

                if (!plantableIDCache.Contains(Engine.TerrainEntity[topBlock].ID))
                    continue;

                // Get plant granularity
                var granularity = 0.0f;
                var least = 0.0f;
                var treeRange = loc.X % TREE_SPACING == 0 && loc.Z % TREE_SPACING == 0;

                if (treeRange)
                {
                    // Each type samples the same noise at its own offset so their patches do not
                    // coincide; the seed shifts only X.
                    granularity = Mathf.Pow(ProduceNoise(loc.X + GameManager.Instance.Seed, loc.Z, TreeGranularity), TreeExponent);
                }

                // Types are tried in a fixed order, tree, fruit tree, vegetable, flower, shrub,
                // and the first sample reaching its threshold wins; if none does, pass turns false
                // and the column gets nothing.
                var type = PlantType.Flower;
                var pass = true;
                if (treeRange && granularity >= TreeThreshold)
                {
                    type = PlantType.Tree;
                    least = TreeThreshold;
                }
                else
                {
                    if (treeRange)
                    {
                        granularity = Mathf.Pow(ProduceNoise(loc.X + 2048 + GameManager.Instance.Seed, loc.Z + 2048, TreeGranularity), TreeExponent);
                    }

                    if (treeRange && granularity >= FruitTreeThreshold)
                    {
                        type = PlantType.FruitTree;
                        least = TreeThreshold;
                    }
                    else
                    {
                        granularity = Mathf.Pow(ProduceNoise(loc.X + 1024 + GameManager.Instance.Seed, loc.Z + 1024, VegetableGranularity), VegetableExponent);
                        if (granularity >= VegetableThreshold)
                        {
                            type = PlantType.Vegetable;
                            least = VegetableThreshold;
                        }
                        else
                        {
                            granularity = Mathf.Pow(ProduceNoise(loc.X - 512 + GameManager.Instance.Seed, loc.Z - 512, FlowerGranularity), FlowerExponent);
                            if (granularity >= FlowerTheshold)
                            {
                                type = PlantType.Flower;
                                least = FlowerTheshold;
                            }
                            else
                            {
                                granularity = Mathf.Pow(ProduceNoise(loc.X - 768 + GameManager.Instance.Seed, loc.Z + 768, FlowerGranularity), FlowerExponent);
                                if (granularity >= ShrubTheshold)
                                {
                                    type = PlantType.Shrub;
                                    least = ShrubTheshold;
                                }
                                else
                                {
                                    pass = false;
                                }
                            }
                        }
                    }
                }

                if (!pass) continue;

                // Rescales how far the sample cleared its threshold into 0..1; a tree at 0.95 with
                // threshold 0.9 uses ceiling 1 and gives 0.05 / 0.1 = 0.5, a flower at 0.83 with
                // threshold 0.8 uses ceiling 0.85 and gives 0.03 / 0.05 = 0.6.
                var threshold = 0.85f < least ? 1f : 0.85f;
                var value = Mathf.Clamp01((granularity - least) / (threshold - least));

                if (type == PlantType.Vegetable)
                {
                    // Vegetables grow as a patch around this cell instead of as a single plant.
                    PlantVegetableGroup(topBlock + Coordinate.Up, value);
                }
                else
                {
                    EnqueuePlant(type, topBlock + Coordinate.Up, value);
                }
            }
        }

        // Create a group of vegetables centred around @centre
        private void PlantVegetableGroup(Coordinate centre, float plantType)
        {
            // plantType carries the 0..1 value from PopulateAreaUsingNoise and goes on to
            // EnqueuePlant; spread is MinSpread plus noise times the span, so noise 0.5 with 2 and
            // 5 gives 3.5, half truncates to 1, and the patch covers centre plus or minus 1, a 3
            // by 3 area.
            var xSpread = VegetableMinSpread + ProduceNoise(centre.X + GameManager.Instance.Seed, centre.Z, 1f)
                          * (VegetableMaxSpread - VegetableMinSpread);

            var zSpread = VegetableMinSpread + ProduceNoise(centre.X + GameManager.Instance.Seed + 512, centre.Z, 1f)
                          * (VegetableMaxSpread - VegetableMinSpread);

            var loc1 = centre - new Coordinate((int)(xSpread / 2), 0, (int)(zSpread / 2));
            var loc2 = centre + new Coordinate((int)(xSpread / 2), 0, (int)(zSpread / 2));

            // Both corners sit at centre height so the range is one layer; each column's real
            // surface is found again below.
            loc1.Y = loc2.Y = centre.Y;

            // Min and Max give the range a low and a high corner whatever the signs of the
            // offsets.
            var start = Coordinate.Min(loc1, loc2);
            var end = Coordinate.Max(loc1, loc2);
            var range = new CoordinateRange(start, end);

            foreach (var loc in range)
            {
                // Find top block
                Coordinate topBlock;
                if (!HelperMethods.FindTopTerrainBlock(loc.X, loc.Z, out topBlock))
                    continue;

                // Unlike the noise pass, ground is checked before the cell is claimed, so an
                // unplantable cell stays free.
                if (!plantableIDCache.Contains(Engine.TerrainEntity[topBlock].ID))
                    continue;

                var aboveTop = topBlock + Coordinate.Up;

                lock (usedLock)
                {
                    if (!used.Contains(aboveTop))
                    {
                        used.Add(aboveTop);
                    }
                    else
                    {
                        continue;
                    }
                }

                EnqueuePlant(PlantType.Vegetable, aboveTop, plantType);
            }
        }

        /// <summary>
        /// Scales coordinates by 0.02 times granulation before sampling; with granulation 1, X 50
        /// maps to 1.0 and neighbouring blocks give similar values.
        /// </summary>
        private static float ProduceNoise(float x, float z, float granulation)
        {
            return PerlinSimplexNoise.Noise(x * 0.02f * granulation, z * 0.02f * granulation);
        }

        /// <summary>
        /// Places plants at random on a 6-block grid: one roll from random.Next(0, 250) per column
        /// picks a band, 0 to 10 tree, 90 to 92 vegetable, 130 to 142 flower, 180 to 181 shrub, and
        /// other rolls place nothing. It checks plantableIDCache but not the used set.
        /// </summary>
        private void PopulateArea(CoordinateRange range)
        {
            var random = new ThreadSafeRandom();

            var start = range.Start;
            var end = range.End;
            var startXZY = new Coordinate(start.X, end.Y, start.Z); // End for y for internal iteration process
            var iterator = Iterator(startXZY, end, 6);

            var entity = terrainEntity;

            foreach (var loc in iterator)
            {
                int x = loc.X;
                int z = loc.Z;

                // OTF Filter
                if (x >= -5 && x <= 5 && z >= -5 && z <= 5) continue;

                var rand = random.Next(0, 250);

                if (rand >= 0 && rand <= 10)
                {
                    // Handle Tree Creation
                    Coordinate topBlock;
                    if (FindTopBlock(start, end, entity, x, z, out topBlock))
                    {
                        Block block = entity[topBlock];

                        if (plantableIDCache.Contains(block.ID))
                        {
                            // 3x3 Planter
                            int radius = 1;
                            bool highArea = true;

                            // 0, 0 Foundation
                            for (int q = -radius; q <= radius; q++)
                            {
                                for (int c = -radius; c <= radius; c++)
                                {
                                    var locv3 = topBlock + new Coordinate(q, 0, c);
                                    if (!plantableIDCache.Contains(entity[locv3].ID))
                                    {
                                        highArea = false;
                                        break;
                                    }
                                }
                            }

                            if (highArea)
                            {
                                int pick = random.Next(0, 10);
                                // pick 3 to 9 gives Tree and 0 to 2 gives FruitTree.
                                var type = pick >= 3 ? PlantType.Tree : PlantType.FruitTree;
                                EnqueuePlant(type, topBlock + Coordinate.Up, random);
                            }
                        }
                    }
                }

                else if (rand >= 130 && rand < 143)
                {
                    // Handle Flower Creation
                    Coordinate topBlock;
                    if (FindTopBlock(start, end, entity, x, z, out topBlock))
                    {
                        Block block = entity[topBlock];
                        if (plantableIDCache.Contains(block.ID))
                        {
                            EnqueuePlant(PlantType.Flower, topBlock + Coordinate.Up, random);
                        }
                    }
                }

                else if (rand >= 180 && rand < 182)
                {
                    // Shrub Creation
                    Coordinate topBlock;
                    if (FindTopBlock(start, end, entity, x, z, out topBlock))
                    {
                        Block block = entity[topBlock];
                        if (plantableIDCache.Contains(block.ID))
                        {
                            EnqueuePlant(PlantType.Shrub, topBlock + Coordinate.Up, random);
                        }
                    }
                }

                else if (rand >= 90 && rand < 93)
                {
                    // Vegetable Creation (Gourd)
                    Coordinate topBlock;
                    if (FindTopBlock(start, end, entity, x, z, out topBlock))
                    {
                        Block block = entity[topBlock];
                        if (plantableIDCache.Contains(block.ID))
                        {
                            EnqueuePlant(PlantType.Vegetable, topBlock + Coordinate.Up, random);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Picks a random prefab of the type for the biome at loc and queues it; a biome without
        /// that type queues nothing.
        /// </summary>
        private void EnqueuePlant(PlantType plantType, Coordinate loc, ThreadSafeRandom random)
        {
            BiomeTerrain biome = Engine.BiomeManager.ComputeBiome(loc);
            if (!plantLookup[biome].ContainsKey(plantType))
                return;

            var plantCollection = plantLookup[biome][plantType];

            var val = random.Next(plantCollection.Count);

            lock (processLock)
            {
                // The counter overrides the random index while it is below the list length; with 3
                // prefabs and counter 1, index 1 is used and the counter becomes 2.
                var s = spawnCheck[plantType];
                if (s < plantCollection.Count)
                {
                    val = s;
                    spawnCheck[plantType] = s + 1;
                }
            }

            var plant = plantCollection[val];

            // Locked because Update drains plantQueue under the same lock.
            lock (processLock)
            {
                plantQueue.Enqueue(new Planter(plant, loc), loc.LengthSquared());
            }
        }

        /// <summary>
        /// Same queueing as the overload above, but the prefab index comes from the 0..1 noise
        /// value; returns early when the biome lists no plants at all.
        /// </summary>
        private void EnqueuePlant(PlantType plantType, Coordinate loc, float value)
        {
            var biome = Engine.BiomeManager.ComputeBiome(loc);

            if (biome.Plants == null || biome.Plants.Length == 0) return;

            if (!plantLookup[biome].ContainsKey(plantType))
                return;

            var plantCollection = plantLookup[biome][plantType];

            // Fruit trees take a random index below Math.Min(2, Count); other types map value onto
            // the list, so 5 prefabs and value 0.5 give (5 - 1) * 0.5 = 2, rounded by
            // MidpointRounding to index 2, and stronger noise picks later entries.
            var val = (plantType == PlantType.FruitTree) ? HelperMethods.Random.Next(Math.Min(2, plantCollection.Count)) : (int)((plantCollection.Count - 1) * value).MidpointRounding();

            lock (processLock)
            {
                var s = spawnCheck[plantType];
                if (s < plantCollection.Count)
                {
                    val = s;
                    spawnCheck[plantType] = s + 1;
                }
            }

            var plant = plantCollection[val];

            lock (processLock)
            {
                plantQueue.Enqueue(new Planter(plant, loc), loc.LengthSquared());
            }
        }

        /// <summary>
        /// Scans the column down from end.Y to start.Y and returns the first non-empty block; when
        /// every block is empty it returns false with topBlock at Coordinate.Zero.
        /// </summary>
        private bool FindTopBlock(Coordinate start, Coordinate end, TerrainEntity entity, int x, int z, out Coordinate topBlock)
        {
            topBlock = Coordinate.Zero;

            for (int y = end.Y; y >= start.Y; y--)
            {
                Coordinate loc = new Coordinate(x, y, z);
                if (!entity[loc].Empty)
                {
                    topBlock = loc;
                    return true;
                }
            }

            return false;
        }
    }
}
