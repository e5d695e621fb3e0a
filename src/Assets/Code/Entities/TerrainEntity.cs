/*
 * Wraps a serialized TerrainBlockData so that its chunk cache can be read and written by
 * coordinate, generated range by range, and tracked for edits. GenerateTerrain ensures chunks,
 * runs the biome generator, marks the range HasTerrain and raises RegionUpdatedEvent.
 * FinishedModifying raises the same event after direct edits. Awake subscribes to that event so
 * that updates flagged Delta are recorded in the BlockTracker, and ApplyTrackedBlocks writes those
 * recorded changes back. RegisterBlockDefinitions turns each TerrainDefinition into a run of
 * shaded block definitions in Engine.BlockManager.
 */
using Assets.Code.TerrainGeneration;
using Assets.Code.Utility;
using UnityEngine;
using System.Collections.Generic;
using Assets.Code.Terrain;
using Newtonsoft.Json;
using Assets.Code.Rendering;
using Assets.Code.BlockData;

namespace Assets.Code.Entities
{
    public class TerrainEntity : MonoBehaviour, ITrackable
    {
        [SerializeField]
        private int generateHeight = 32;

        [SerializeField]
        private List<TerrainDefinition> terrainTypes = new List<TerrainDefinition>();

        [JsonIgnore]
        [SerializeField]
        private BiomeTerrainGenerator _biomeTerrainGenerator;

        [JsonIgnore]
        [SerializeField]
        private TerrainBlockData data;

        /// <summary>
        /// Serializes the TrackRange calls made from the RegionUpdatedEvent handler that Awake
        /// installs.
        /// </summary>
        readonly object blockLock = new object();

        public List<TerrainDefinition> TerrainTypes { get { return terrainTypes; } }

        /// <summary>
        /// TerrainChanged sets this and RegisterBlockDefinitions clears it.
        /// RegisterBlockDefinitions only does work while this is set or when forced.
        /// </summary>
        [SerializeField]
        private bool refreshBlocks;

        public string[] includedCategories;

        [SerializeField]
        private BlockTracker blockTracker;

        [SerializeField]
        private TerrainOnDemandVoxelMeshExtractor meshExtractor;

        public bool ResetTerrainTypes;

        void Awake()
        {
            // Clearing goes through data.Data, so data must be assigned before Awake runs, or this
            // throws NullReferenceException.
            blocks.Clear();

            // A tracker may already come from serialized data. A new one is created only when none
            // was assigned.
            if (blockTracker == null)
            {
                blockTracker = new BlockTracker();
            }

            this.RegionUpdatedEvent += (start, end, e, info) =>
            {
                // info can carry several flags. Only updates with the Delta bit are recorded, so
                // generation raised without Delta is not tracked.
                if((info & UpdateInfo.Delta) == UpdateInfo.Delta)
                {
                    lock(blockLock)
                        blockTracker.TrackRange(new CoordinateRange(start, end), this, info);
                }
            };
        }

        /// <summary>
        /// Writes the changes the tracker recorded for range back onto this entity.
        /// </summary>
        public void ApplyTrackedBlocks(CoordinateRange range)
        {
            blockTracker.ApplyChanges(range, this);
        }

        /// <summary>
        /// Every indexer and chunk method goes through this property, so they all act on the shared
        /// cache inside the data asset.
        /// </summary>
        private TerrainChunkCache blocks { get { return data.Data; } }

        public Block this[Coordinate position]
        {
            get
            {
                return blocks[position];
            }
            set
            {
                blocks[position] = value;
            }
        }

        public Block this[int x, int y, int z]
        {
            get { return blocks[new Coordinate(x, y, z)]; }
            set { blocks[new Coordinate(x, y, z)] = value; }
        }

        public void TerrainChanged()
        {
            refreshBlocks = true;
        }

        public bool RefreshBlocks
        {
            get
            {
                return refreshBlocks;
            }
        }

        [JsonIgnore]
        public BlockTracker BlockTracker
        {
            get
            {
                return blockTracker;
            }
        }

        public void RegisterBlockDefinitions(bool force = false)
        {
            Engine.CheckInstance();

            if (refreshBlocks || force)
            {
                // The flag is cleared before any work, so it is already false if the loop below
                // throws.
                refreshBlocks = false;

                // Categories are wiped only outside play mode or when forced, and only if
                // ResetTerrainTypes is set. The category removed is the type name, the same string
                // passed as the second argument to DefineNewBlock below.
                if (!Application.isPlaying || force)
                {
                    if (ResetTerrainTypes)
                    {
                        terrainTypes.ForEach(t => Engine.BlockManager.RemoveAllOfCategory(t.Name));
                    }
                }


                Material material = Resources.Load<Material>("DefaultColouredTerrainMaterial");

                foreach (TerrainDefinition t in terrainTypes)
                {
                    // Block names run from Name1 to NameShades. With Shades = 4, i runs 0..3 and
                    // gives lerp factors 0, 0.25, 0.5 and 0.75, so the last shade stops short of
                    // Darkest.
                    for (ushort i = 0; i < t.Shades; i++)
                    {
                        ushort ID = (ushort)(i + 1);
                        Color c = Color.Lerp(t.Lightest, t.Darkest, (float)i / t.Shades);
                        string name = t.Name + ID;

                        if (!Engine.BlockManager.IsBlockDefinition(name, false))
                        {
                            if (Application.isPlaying)
                            {
                                Debug.Log("CRITICAL - Block ID's need to be reprocessed -> " + name);

                                // This is a very serious issue as blocks have been defined at game runtime, our
                                // block level data cannot be trusted, and we'll need to reprocess all the blocks in the terrain.
                                throw new System.InvalidOperationException("Invalid Block");
                            }

                            BlockDefinition def = Engine.BlockManager.DefineNewBlock(name, t.Name, ItemType.Block, c);
                            def.FriendlyName = t.Category;
                            def.Material = material;
                        }
                        else if (t.Modified)
                        {
                            BlockDefinition def = Engine.BlockManager.GetDefinition(name, false);
                            def.Colour = c;
                            def.Material = material;
                        }
                    }
                }
            }
        }

        #region Chunk Generation

        public delegate void RegionUpdatedDelegate(Coordinate start, Coordinate end, TerrainEntity entity, UpdateInfo info);
        public event RegionUpdatedDelegate RegionUpdatedEvent;

        /// <summary>
        /// Chunks are ensured before generation. The status is set before the event fires, so
        /// handlers already see HasTerrain for the range.
        /// </summary>
        public void GenerateTerrain(Coordinate start, Coordinate end, UpdateInfo info)
        {
            // Do some checks
            blocks.EnsureChunks(start, end);

            _biomeTerrainGenerator.Generate(new CoordinateRange(start, end));

            // Set the status and call the updated Event
            SetStatus(start, end, ChunkState.HasTerrain);
            OnRegionUpdated(start, end, info);
        }

        public int ChunkSize
        {
            get { return blocks.ChunkSize; }
            set { blocks.ChunkSize = value; }
        }

        public TerrainBlockData Data
        {
            get { return data; }
        }

        #endregion

        public int GenerateHeight
        {
            get { return generateHeight; }
        }

     
        /// <summary>
        /// These mirror the mesh extractor's visibility switches, so meshExtractor must be assigned
        /// before any of them is read.
        /// </summary>
        public bool Walls
        {
            get { return meshExtractor.WallsVisible; }
        }

        public bool Roofs
        {
            get { return meshExtractor.RoofsVisible; }
        }

        public bool Floors
        {
            get { return meshExtractor.FloorsVisible; }
        }

        public bool CheckStatus(Coordinate position, out ChunkState chunkState)
        {
            // The cache's own out parameter overwrites this value. The bool tells whether the
            // cache held a status for position.
            chunkState = ChunkState.Invalid;
            return blocks.CheckStatus(position, out chunkState);
        }

        /// <summary>
        /// Turns the cache's failure case into ChunkState.Invalid for callers that only want a
        /// state.
        /// </summary>
        public ChunkState CheckStatus(Coordinate position)
        {
            ChunkState chunkState;
            if (!blocks.CheckStatus(position, out chunkState))
                chunkState = ChunkState.Invalid;
            return chunkState;
        }

        public void EnsureChunks(Coordinate start, Coordinate end)
        {
            blocks.EnsureChunks(start, end);
        }

        /// <summary>
        /// Call this after editing blocks directly so listeners see the change. Pass Delta in info
        /// for the edit to be recorded by the tracker.
        /// </summary>
        public void FinishedModifying(Coordinate start, Coordinate end, UpdateInfo info)
        {
            OnRegionUpdated(start, end, info);
        }

        protected void OnRegionUpdated(Coordinate start, Coordinate end, UpdateInfo info)
        {
            if (RegionUpdatedEvent != null)
                RegionUpdatedEvent(start, end, this, info);
        }

        public Chunk GetChunk(Coordinate offset)
        {
            
            return blocks.GetChunk(offset);
        }

        public Coordinate[] UsedChunks()
        {
            return blocks.GetChunkKeys();
        }

        public void SetStatus(Coordinate start, Coordinate end, ChunkState state)
        {
            blocks.SetStatus(start, end, state);
        }

        /// <summary>
        /// Empties the cache in place. Changes already recorded in blockTracker are kept.
        /// </summary>
        public void ResetData()
        {
            data.Data.Clear();
        }
    }
}
