/*
 * Keeps one ChunkInfo per full-height column of terrain, keyed by the column's coordinate range,
 * and sends terrain and mesh updates to the column that holds them. Configure hooks the terrain
 * entity and the mesh extractor, then creates every column inside the world radius. Region-update
 * events are split into chunk-sized cubes and queued on their columns, and extractor results are
 * routed to their columns the same way. The ProcessChunks coroutine updates every column once per
 * frame and moves the pass from TerrainOnly to Meshes once all columns have terrain. chunkLock
 * guards the dictionary for lookups, creation and each processing pass.
 */
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Rendering;
using Assets.Code.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Entities
{
    public class ChunkManager : MonoBehaviour
    {
        [SerializeField] private TerrainEntity terrainEntity;
        [SerializeField] private TerrainOnDemandVoxelMeshExtractor extractor;
        [SerializeField]
        private WorldSize worldSize;

        /// <summary>
        /// Keys are full columns: ChunkSize wide in X and Z, and the whole terrain height in Y.
        /// GetFullRange produces keys of this shape.
        /// </summary>
        private Dictionary<CoordinateRange, ChunkInfo> _chunks = new Dictionary<CoordinateRange, ChunkInfo>();

        /// <summary>
        /// A buffer reused on each pass, because entries cannot be removed from _chunks while it is
        /// being enumerated.
        /// </summary>
        private List<CoordinateRange> _toBeRemoved = new List<CoordinateRange>();
        private bool exit;

        private ConcurrentQueue<CoordinateRange> terrainGeneratedQueue = new ConcurrentQueue<CoordinateRange>();

        /// <summary>
        /// Guards the RegionUpdatedEvent subscription, because Awake runs again from Configure and
        /// would otherwise add the handler twice.
        /// </summary>
        private bool subbed = false;
        private readonly object chunkLock = new object();
        private bool processFinished;
        /// <summary>
        /// Starts at TerrainOnly and moves once to Meshes. Nothing shown sets it back.
        /// </summary>
        private GenerationPass pass = GenerationPass.TerrainOnly;


        public WorldSize WorldSize
        {
            get { return worldSize; }
            set { worldSize = value; }
        }

        /// <summary>
        /// Returns a copy of the current values, so callers can iterate it while the dictionary
        /// changes.
        /// </summary>
        public ChunkInfo[] Chunks { get { return _chunks.Values.ToArray(); } }

        public int ChunksWithTerrain
        {
            get { return _chunks.Count(c => c.Value.HasTerrain); }
        }

        public int ChunksWithMeshes
        {
            get
            {
                return _chunks.Count(c => c.Value.HasMesh);
            }
        }

        public bool ProcessFinished
        {
            get
            {
                return processFinished;
            }
        }

        /// <summary>
        /// Subtracting One makes the end exclusive, so a radius that is a multiple of ChunkSize
        /// adds no extra column. With radius 64 and ChunkSize 16, x runs from -64 to 48, which
        /// gives 8 columns per axis and 64 columns in all. Every column spans Y from 0 to
        /// TerrainHeight-1.
        /// </summary>
        private void InitAllChunks()
        {
            var radius = GameSettings.WorldSizeToBlockRadius(worldSize);

            var terrainStart = Coordinate.Zero;
            var terrainEnd = Coordinate.Zero;

            terrainStart.X -= radius;
            terrainStart.Z -= radius;
            terrainStart = Coordinate.AlignToStart(terrainStart, terrainEntity.ChunkSize);
            terrainStart.Y = 0;

            terrainEnd.X += radius;
            terrainEnd.Z += radius;
            terrainEnd = Coordinate.AlignToEnd(terrainEnd - Coordinate.One, terrainEntity.ChunkSize);
            terrainEnd.Y = Engine.GameManager.TerrainHeight - 1;

            for (int x = terrainStart.X; x <= terrainEnd.X; x += terrainEntity.ChunkSize)
            {
                for (int z = terrainStart.Z; z <= terrainEnd.Z; z += terrainEntity.ChunkSize)
                {
                    var start = new Coordinate(x, 0, z);
                    var end = start + new Coordinate(terrainEntity.ChunkSize - 1, Engine.GameManager.TerrainHeight - 1, terrainEntity.ChunkSize - 1);
                    var range = new CoordinateRange(start, end);
                    // GetChunk creates and stores the column when it is missing, so the returned
                    // value is only a side effect here.
                    var chunk = GetChunk(ref range);
                }
            }
        }

        void Awake()
        {
            // Runs on every call, including the second call through Configure. Only the
            // subscription is guarded.
            this.terrainEntity.RegisterBlockDefinitions(true);
            if (!subbed)
            {
                subbed = true;
                terrainEntity.RegionUpdatedEvent += EntityOnRegionUpdatedEvent;
            }
        }

        public void ResetChunks()
        {
            _chunks.Clear();
            terrainGeneratedQueue.Clear();
            var meshes = gameObject.FindChild("Meshes", true);
            if (meshes != null)
            {
                meshes.gameObject.DestroyChildren();
            }
        }

        /// <summary>
        /// Awake is called again here, and the subbed flag prevents a second RegionUpdatedEvent
        /// subscription. Columns are created last, after the block tracker and the extractor
        /// handler are set up.
        /// </summary>
        public void Configure()
        {
            Awake();
            this.terrainEntity.BlockTracker.Init();
            this.extractor.MeshesProcessedEvent += Extractor_MeshProcessedEvent;
            this.InitAllChunks();
        }

        /// <summary>
        /// range is the sub-range that was meshed. Mapping it to its column finds the owning
        /// ChunkInfo, which is created if absent, and that chunk receives the meshes together with
        /// the sub-range.
        /// </summary>
        private void Extractor_MeshProcessedEvent(IEnumerable<MeshMetaPackage> packs, CoordinateRange range)
        {
            var fullRange = GetFullRange(ref range);
            var chunk = GetChunk(ref fullRange);
            chunk.ReceiveMeshUpdate(packs, range);
        }

        public void RunProcessor()
        {
            StartCoroutine(this.ProcessChunks(false));
        }

        void OnDestroy()
        {
            if (terrainEntity != null)
            {
                terrainEntity.RegionUpdatedEvent -= EntityOnRegionUpdatedEvent;
            }
            // Stops the processing loops at their next iteration check.
            exit = true;
        }

        public GenerationPass Pass { get { return pass; } }

        internal IEnumerator ProcessChunksOld(bool exitWhenReady)
        {
            while (!exit)
            {
                processFinished = false;
                KeyValuePair<CoordinateRange, ChunkInfo>[] temp;

                lock (chunkLock)
                {
                    temp = _chunks.ToArray();
                }

                // Outside the editor, the loop waits frame by frame until Engine.Valid holds.
                if (!Application.isEditor)
                    while (!Utility.Engine.Valid)
                        yield return null;

                foreach (var kvp in temp)
                {
                    if (kvp.Value == null)
                    {
                        lock (chunkLock)
                        {
                            _chunks.Remove(kvp.Key);
                        }
                        continue;
                    }

                    if (kvp.Key.Start.Y < 0 || kvp.Key.End.Y < 0 || kvp.Key.Start.Y >= Engine.GameManager.TerrainHeight || kvp.Key.End.Y >= Engine.GameManager.TerrainHeight)
                    {
                        Debug.Log("Invalid Chunk -> " + kvp.Key);
                        lock (chunkLock)
                        {
                            _chunks.Remove(kvp.Key);
                        }
                        continue;
                    }

                    var info = kvp.Value;
                    info.Update();

                    if (pass == GenerationPass.TerrainOnly)
                    {
                        if (_chunks.All(c => c.Value.HasTerrain))
                        {
                            pass = GenerationPass.Meshes;
                        }
                    }
                }


                processFinished = true;

                if (exitWhenReady)
                {
                    if (_chunks.All(c => c.Value.Ready))
                    {
                        break;
                    }
                }

                yield return null;
            }
        }

        /// <summary>
        /// Each frame, under chunkLock, this drops entries that are null or lie outside
        /// 0..TerrainHeight-1 in Y, and calls Update on every other entry. With exitWhenReady, the
        /// coroutine ends once every chunk reports Ready. processFinished is false while a pass is
        /// running.
        /// </summary>
        internal IEnumerator ProcessChunks(bool exitWhenReady)
        {
            while (!exit)
            {
                processFinished = false;
                if (!Application.isEditor)
                    while (!Utility.Engine.Valid)
                        yield return null;

                lock (chunkLock)
                {
                    _toBeRemoved.Clear();

                    // Removals are only collected during enumeration and applied after the loop,
                    // because changing a Dictionary while enumerating it throws.
                    foreach (var kvp in _chunks)
                    {
                        if (kvp.Value == null)
                        {
                            _toBeRemoved.Add(kvp.Key);
                            continue;
                        }

                        if (kvp.Key.Start.Y < 0 || kvp.Key.End.Y < 0 || kvp.Key.Start.Y >= Engine.GameManager.TerrainHeight || kvp.Key.End.Y >= Engine.GameManager.TerrainHeight)
                        {
                            Debug.Log("Invalid Chunk -> " + kvp.Key);
                            _toBeRemoved.Add(kvp.Key);
                            continue;
                        }

                        var info = kvp.Value;
                        info.Update();

                        if (pass == GenerationPass.TerrainOnly)
                        {
                            // Rescans every chunk on each iteration, but only while the pass is
                            // still TerrainOnly.
                            if (_chunks.All(c => c.Value.HasTerrain))
                            {
                                pass = GenerationPass.Meshes;
                            }
                        }
                    }

                    foreach (var range in _toBeRemoved)
                    {
                        _chunks.Remove(range);
                    }

                    processFinished = true;

                    if (exitWhenReady)
                    {
                        if (_chunks.All(c => c.Value.Ready))
                        {
                            // break leaves the while loop, and the lock statement releases
                            // chunkLock on the way out.
                            break;
                        }
                    }
                }

                // The yield sits outside the lock, so the lock is never held across frames.
                yield return null;
            }
        }

        /// <summary>
        /// Only Delta or Source updates are handled. For Delta, the region grows by one block on
        /// each side, which also queues the cubes next to its border. Y is then clamped to the
        /// terrain height.
        /// </summary>
        void EntityOnRegionUpdatedEvent(Coordinate start, Coordinate end, TerrainEntity e, UpdateInfo info)
        {
            if ((info & UpdateInfo.Delta) == UpdateInfo.Delta || (info & UpdateInfo.Source) == UpdateInfo.Source)
            {
                var radius = GameSettings.WorldSizeToBlockRadius(worldSize);
                var updateStart = start;
                var updateEnd = end;
                if ((info & UpdateInfo.Delta) == UpdateInfo.Delta)
                {
                    // Both X and Z must stay inside the radius before the start moves. Subtracting
                    // One also lowers Y, which the clamp below corrects.
                    if (updateStart.X - 1 >= -radius && updateStart.Z - 1 >= -radius)
                        updateStart -= Coordinate.One;
                    if (updateEnd.X + 1 <= radius - e.ChunkSize && updateEnd.Z + 1 <= radius - e.ChunkSize)
                        updateEnd += Coordinate.One;
                    if (updateStart.Y < 0)
                        updateStart.Y = 0;
                    if (updateEnd.Y >= GameManager.Instance.TerrainHeight)
                        updateEnd.Y = GameManager.Instance.TerrainHeight - 1;
                }
                var startChunkAligned = Coordinate.AlignToStart(updateStart, e.ChunkSize);
                var endChunkAligned = Coordinate.AlignToEnd(updateEnd, e.ChunkSize);

                // Walks chunk-sized cubes in all three axes, so a tall update queues several cubes
                // on the same column. Each cube is queued on its column as a separate terrain
                // change.
                for (int x = startChunkAligned.X; x <= endChunkAligned.X; x += e.ChunkSize)
                {
                    for (int y = startChunkAligned.Y; y <= endChunkAligned.Y; y += e.ChunkSize)
                    {
                        for (int z = startChunkAligned.Z; z <= endChunkAligned.Z; z += e.ChunkSize)
                        {
                            var chunkstart = new Coordinate(x, y, z);
                            var chunkend = chunkstart + new Coordinate(e.ChunkSize - 1);
                            var range = new CoordinateRange(chunkstart, chunkend);
                            var fullRange = GetFullRange(ref range);
                            var chunk = GetChunk(ref fullRange);
                            chunk.EnqueueTerrainChange(range);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Snaps a range to the column that contains its start. Y always becomes 0 for a start
        /// within the terrain height. With ChunkSize 16 and height 128, a range starting at (20,
        /// 40, 3) maps to the column from (16, 0, 0) to (31, 127, 15).
        /// </summary>
        private CoordinateRange GetFullRange(ref CoordinateRange range)
        {
            var start = Coordinate.AlignToStart(range.Start,
                              new Coordinate(terrainEntity.ChunkSize, Engine.GameManager.TerrainHeight,
                                             terrainEntity.ChunkSize));
            var end = start + new Coordinate(terrainEntity.ChunkSize - 1, Engine.GameManager.TerrainHeight - 1, terrainEntity.ChunkSize - 1);
            return new CoordinateRange(start, end);
        }

        /// <summary>
        /// Returns the existing column or creates and stores a new one. Holding chunkLock means
        /// creation never interleaves with a processing pass.
        /// </summary>
        private ChunkInfo GetChunk(ref CoordinateRange chunk)
        {
            lock (chunkLock)
            {
                ChunkInfo cr;
                if (!_chunks.TryGetValue(chunk, out cr))
                {
                    cr = new ChunkInfo(chunk, extractor, this);
                    _chunks.Add(chunk, cr);
                }
                return cr;
            }
        }
    }
}
