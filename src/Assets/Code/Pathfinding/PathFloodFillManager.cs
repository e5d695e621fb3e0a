/*
 * Keeps path flood fills in step with terrain edits and records which path region IDs are
 * connected. Edited regions are queued as chunk-sized ranges, and so is every used chunk on setup.
 * ProcessChunkQueue drains and dedups them, runs a PathFloodFill for each chunk that has terrain,
 * either through Engine.WorkFactory or inline, and then raises OnProcessedRegion. Each
 * PathFloodFill is given this manager. The ID pool and group map sit behind one lock because flood
 * fills can run as background work. Pathfinder reads the resulting links through IsSameGroup.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.Threading;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Pathfinding
{
    [RequireComponent(typeof (PathValidator))]
    public class PathFloodFillManager : MonoBehaviour
    {
        [SerializeField]
        private TerrainEntity entity;
        [SerializeField]
        private PathValidator pathValidator;
        /// <summary>
        /// Update only drains the queue while this is set; ForceProcessAll and ProcessChunkQueue
        /// work regardless.
        /// </summary>
        public bool ProcessingEnabled = false;

        /// <summary>
        /// Scratch list filled from chunkQueue at the start of each ProcessChunkQueue call and
        /// cleared at its end, so it is empty between calls.
        /// </summary>
        [HideInInspector, SerializeField]
        private List<CoordinateRange> chunkList = new List<CoordinateRange>();

        /// <summary>
        /// Filled by QueueRegion and Initialize and drained only by ProcessChunkQueue; the same
        /// range can be queued many times before it is drained.
        /// </summary>
        [HideInInspector, SerializeField]
        private ConcurrentQueue<CoordinateRange> chunkQueue = new ConcurrentQueue<CoordinateRange>();

        /// <summary>
        /// Next path ID to hand out; it starts at 1 because Pathfinder.IsPathable treats a PathID
        /// of 0 as unreachable.
        /// </summary>
        [SerializeField]
        private ushort pathIDPool = 1;

        /// <summary>
        /// Maps a path ID to a group number; IDs in one group are reachable from each other, and a
        /// missing key reads as group 0, meaning unlinked.
        /// </summary>
        [HideInInspector, SerializeField]
        private Dictionary<ushort, int> mapGroups = new Dictionary<ushort, int>();

        private readonly object locker = new object();

        /// <summary>
        /// Static, so the group counter is shared by every manager instance.
        /// </summary>
        private static int groupID = 1;

        /// <summary>
        /// True while ranges wait in the queue or while the work factory has any work at all, flood
        /// fill or not.
        /// </summary>
        public bool ProcessingRequired => chunkQueue.Count > 0 || Engine.WorkFactory.HasWork;
        public bool MultiThreadedProcessing {get;set; }

        public event System.Action<CoordinateRange[]> OnProcessedRegion;

        private void OnEnable()
        {
            Initialize();
            // Background work is the default once enabled; ForceProcessAll switches it off only
            // for the length of its own call.
            MultiThreadedProcessing = true;
        }

        public void Initialize()
        {
            // Each terrain edit only enqueues the chunks around it, so the edit stays cheap and
            // the flood fill happens in a later ProcessChunkQueue.
            entity.RegionUpdatedEvent += (start, end, _, info) => { QueueRegion(start, end); };


            var usedChunks = entity.UsedChunks();
            if (usedChunks != null && usedChunks.Length > 0)
            {
                foreach (var coordinate in usedChunks)
                {
                    // Each used chunk coordinate becomes a full chunk range, so the first run
                    // fills every chunk that exists.
                    chunkQueue.Enqueue(new CoordinateRange(coordinate, coordinate + new Coordinate(entity.ChunkSize - 1)));
                }
            }
        }

        /// <summary>
        /// Widens the region by one block on every side before aligning, so an edit on a chunk face
        /// also refills the neighbouring chunk, whose paths may cross that face. The loops then
        /// step one chunk at a time on each axis: with ChunkSize 16 and aligned corners (0,0,0) and
        /// (16,0,0), two ranges are queued, (0,0,0)-(15,15,15) and (16,0,0)-(31,15,15).
        /// </summary>
        public void QueueRegion(Coordinate start, Coordinate end)
        {
            var alignedStart = Coordinate.AlignToStart(start - Coordinate.One, entity.ChunkSize);
            var alignedEnd = Coordinate.AlignToEnd(end + Coordinate.One, entity.ChunkSize);

            for (int x = alignedStart.X; x <= alignedEnd.X; x += entity.ChunkSize)
            {
                for (int y = alignedStart.Y; y <= alignedEnd.Y; y += entity.ChunkSize)
                {
                    for (int z = alignedStart.Z; z <= alignedEnd.Z; z += entity.ChunkSize)
                    {
                        var startChunk = new Coordinate(x, y, z);
                        var endChunk = startChunk + new Coordinate(entity.ChunkSize - 1);
                        chunkQueue.Enqueue(new CoordinateRange(startChunk, endChunk));
                    }
                }
            }
        }

        private void Update()
        {
            if (ProcessingEnabled)
            {
                ProcessChunkQueue();
            }
        }

        /// <summary>
        /// Runs the queue on the calling thread by turning background work off for this one call
        /// and then restoring the previous setting; flood fills already handed to the work factory
        /// are not waited for.
        /// </summary>
        public void ForceProcessAll()
        {
            var mt = MultiThreadedProcessing;
            MultiThreadedProcessing = false;
            ProcessChunkQueue();
            MultiThreadedProcessing = mt;
        }

        public void ProcessChunkQueue()
        {
            CoordinateRange current;
            // Everything currently queued moves into chunkList first, so duplicates from several
            // edits can be removed together.
            while (chunkQueue.TryDequeue(out current))
            {
                chunkList.Add(current);
            }

            if (chunkList.Count > 0)
            {
                // Distinct relies on CoordinateRange equality, so several edits in one chunk cost
                // a single flood fill.
                chunkList = chunkList.Distinct().ToList();

                if (MultiThreadedProcessing)
                {
                    foreach (var range in chunkList)
                    {
                        var chunk = entity.GetChunk(range.Start);
                        // Chunks that are missing or have no terrain are skipped, but their ranges
                        // are still reported in OnProcessedRegion.
                        if (chunk != null && chunk.ChunkState == ChunkState.HasTerrain)
                        {
                            var pff = new PathFloodFill(range, pathValidator, entity, this);
                            // Only queued here, so the flood fill finishes later and
                            // OnProcessedRegion below can fire before its results exist.
                            Engine.WorkFactory.EnqueueWork(WorkPriority.High, pff.Process, "Path Floodfill");
                        }
                    }
                }
                else
                {
                    foreach (var range in chunkList)
                    {
                        var chunk = entity.GetChunk(range.Start);
                        if (chunk != null && chunk.ChunkState == ChunkState.HasTerrain)
                        {
                            var pff = new PathFloodFill(range, pathValidator, entity, this);
                            pff.Process();
                        }
                    }
                }
                


                // Raised with every deduplicated range, whether or not a flood fill ran for it.
                if (OnProcessedRegion != null)
                    OnProcessedRegion(chunkList.ToArray());

                chunkList.Clear();
            }
        }

        /// <summary>
        /// Links two path IDs as reachable from each other; the lock stops concurrent flood fills
        /// from interleaving their changes to mapGroups.
        /// </summary>
        public void AddMap(ushort existingID, ushort currentID)
        {
            lock (locker)
                MapToGroup(existingID, currentID);
        }

        /// <summary>
        /// Merges the groups of two IDs, where group 0 means none. If both are unmapped, both get a
        /// fresh group. If one is mapped, the other joins its group. If both are mapped, every ID
        /// in id1's group moves to id2's group: with 5→2, 6→2 and 7→3, linking 5 and 7 rewrites
        /// both 5 and 6 to 3.
        /// </summary>
        private void MapToGroup(ushort id1, ushort id2)
        {
            int id1d = 0;
            int id2d = 0;
            mapGroups.TryGetValue(id1, out id1d);
            mapGroups.TryGetValue(id2, out id2d);
            if (id1d == 0 && id2d == 0)
            {
                var group = GetNewGroupID();
                mapGroups.Add(id1, group);
                mapGroups.Add(id2, group);
            }
            else if (id1d != 0 && id2d == 0)
            {
                mapGroups.Add(id2, id1d);
            }
            else if (id2d != 0 && id1d == 0)
            {
                mapGroups.Add(id1, id2d);
            }
            else
            {
                // Keys are collected first because a Dictionary cannot be modified while it is
                // being enumerated.
                var deleteFrom = new List<ushort>();
                foreach (var group in mapGroups)
                {
                    if (group.Value == id1d)
                    {
                        deleteFrom.Add(group.Key);
                    }
                }
                deleteFrom.ForEach(p => { mapGroups[p] = id2d; });
            }
        }

        /// <summary>
        /// Returns 0 for an ID that belongs to no group.
        /// </summary>
        public int GetMap(ushort id)
        {
            int value = 0;
            mapGroups.TryGetValue(id, out value);
            return value;
        }
        /// <summary>
        /// Both IDs must be in a group and in the same one, so an unmapped ID does not match even
        /// itself; Pathfinder checks plain ID equality before calling this.
        /// </summary>
        public bool IsSameGroup(ushort id1, ushort id2)
        {
            lock(locker)
            {
                int value1 = 0, value2 = 0;

                mapGroups.TryGetValue(id1, out value1);
                mapGroups.TryGetValue(id2, out value2);

                if (value1 == 0 || value2 == 0)
                    return false;

                return value1 == value2;
            }
        }

        /// <summary>
        /// Post-increment under the lock, so concurrent callers get distinct IDs: 1, then 2, and so
        /// on.
        /// </summary>
        public ushort GetNewPathID()
        {
            lock(locker)
            {
                return pathIDPool++;
            }
        }

        public void RemoveMap(ushort id)
        {
            lock(locker)
                RemoveGrouping(id);
        }

        private void RemoveGrouping(ushort id)
        {
            mapGroups.Remove(id);
        }

        /// <summary>
        /// C# locks are re-entrant, so taking the lock here while AddMap already holds it on the
        /// same thread does not block.
        /// </summary>
        private int GetNewGroupID()
        {
            lock(locker)
                return groupID++;
        }
    }
}
