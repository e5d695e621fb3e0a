/*
 * Tracks one terrain column. It makes sure the terrain entity has chunks for the column, generates
 * the column's terrain once as background work, and then handles mesh rebuilds for sub-ranges
 * inside it one at a time. ChunkManager calls Update every frame: during the terrain pass that
 * starts generation, and during the mesh pass it feeds queued ranges to the extractor.
 * EnqueueTerrainChange adds ranges, ProcessQueue sends one and sets processing, and
 * ReceiveMeshUpdate swaps old GameObjects for new ones before sending the next. The queue, the
 * four mesh maps and the processing flag share meshLock.
 */
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Rendering;
using Assets.Code.Threading;
using Assets.Code.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Entities
{
    public class ChunkInfo
    {
        /// <summary>
        /// Full-height column range this object owns; ChunkManager stores the object under the same
        /// range as its key.
        /// </summary>
        private Utility.CoordinateRange terrainRange;
        /// <summary>
        /// Set once when generation is queued and never cleared in this class, so each instance
        /// generates terrain at most once.
        /// </summary>
        private bool isGeneratingTerrain;
        /// <summary>
        /// True while an extraction requested by ProcessQueue is outstanding; ReceiveMeshUpdate
        /// clears it.
        /// </summary>
        private bool processing;
        private TerrainEntity entity;
        private TerrainOnDemandVoxelMeshExtractor extractor;
        private ChunkManager chunkManager;

        /// <summary>
        /// Sub-ranges waiting for mesh extraction, in arrival order; a range queued twice is
        /// extracted twice.
        /// </summary>
        private Queue<CoordinateRange> chunkQueue = new Queue<CoordinateRange>();

        /// <summary>
        /// C# locks are re-entrant, so EnqueueTerrainChange and ReceiveMeshUpdate can call
        /// ProcessQueue while already holding this lock.
        /// </summary>
        private readonly object meshLock = new object();

        private const string TerrainLayer = "VoxelTerrain";
        private const string WaterLayer = "Water";

        /// <summary>
        /// Mesh GameObjects per sub-range and material, with one map per mesh kind, so a rebuild
        /// can return just the objects of one range and kind to the pool.
        /// </summary>
        private Dictionary<CoordinateRange, Dictionary<Material, List<GameObject>>> terrainMeshes = new Dictionary<CoordinateRange, Dictionary<Material, List<GameObject>>>();
        private Dictionary<CoordinateRange, Dictionary<Material, List<GameObject>>> wallMeshes = new Dictionary<CoordinateRange, Dictionary<Material, List<GameObject>>>();
        private Dictionary<CoordinateRange, Dictionary<Material, List<GameObject>>> roofMeshes = new Dictionary<CoordinateRange, Dictionary<Material, List<GameObject>>>();
        private Dictionary<CoordinateRange, Dictionary<Material, List<GameObject>>> floorMeshes = new Dictionary<CoordinateRange, Dictionary<Material, List<GameObject>>>();

        public ChunkInfo(Utility.CoordinateRange terrainRange, TerrainOnDemandVoxelMeshExtractor extractor, ChunkManager cm)
        {
            this.chunkManager = cm;
            this.terrainRange = terrainRange;
            this.extractor = extractor;
            this.entity = Utility.Engine.TerrainEntity;
            // Walks the range in ChunkSize steps so EnsureChunks runs once per cube; with
            // ChunkSize 16 and Y from 0 to 127, y takes 0, 16, ..., 112, which is eight cubes per
            // column.
            for (int x = terrainRange.Start.X; x <= terrainRange.End.X; x += entity.ChunkSize)
            {
                for (int y = terrainRange.Start.Y; y <= terrainRange.End.Y; y += entity.ChunkSize)
                {
                    for (int z = terrainRange.Start.Z; z <= terrainRange.End.Z; z += entity.ChunkSize)
                    {
                        var start = new Coordinate(x, y, z);
                        var end = start + new Coordinate(entity.ChunkSize - 1);
                        // A negative Y is only logged; the chunk is still ensured.
                        if (start.Y < 0 || end.Y < 0)
                            Debug.Log("Invalid chunk: " + terrainRange);
                        entity.EnsureChunks(start, end);
                    }
                }
            }
        }

        public CoordinateRange TerrainRange
        {
            get { return this.terrainRange; }
        }

        /// <summary>
        /// HasMesh turns true on the first mesh update even when that update carries no meshes;
        /// HasTerrain is set by the completion delegate of the generation work.
        /// </summary>
        public bool HasMesh { get; private set; }
        public bool HasTerrain { get; private set; }

        public bool Ready
        {
            get { return this.HasTerrain && this.HasMesh; }
        }

        public override string ToString()
        {
            return terrainRange.ToString();
        }

        public void Update()
        {
            // Each branch starts at most one piece of work: generation happens only once, and
            // extraction starts only when none is in flight.
            if (chunkManager.Pass == GenerationPass.TerrainOnly)
            {
                if (!isGeneratingTerrain)
                    GenerateTerrain();
            }
            else
            {
                // ProcessQueue rechecks the queue count under meshLock before dequeuing.
                if (!processing && chunkQueue.Count > 0)
                    ProcessQueue();
            }
        }

        private void GenerateTerrain()
        {
            if (!isGeneratingTerrain)
            {
                // The flag is set before queuing so repeated Update calls during the terrain pass
                // do not queue duplicate work.
                isGeneratingTerrain = true;
                Utility.Engine.WorkFactory.EnqueueWork(WorkPriority.High, () =>
                {
                    // Generates the whole column tagged as Source, then applies the tracked blocks
                    // for the same range over the generated terrain.
                    entity.GenerateTerrain(terrainRange.Start, terrainRange.End, UpdateInfo.Source);
                    entity.ApplyTrackedBlocks(terrainRange);
                }, () => { this.HasTerrain = true; }, "Generate Terrain");
            }
        }



        /// <summary>
        /// Files mesh GameObjects under their kind, range and material, creating the nested entries
        /// on demand. When hasMesh is false nothing is created, so an empty package leaves no empty
        /// entries. Null GameObjects are skipped.
        /// </summary>
        private void AssignMeshes(UpdateInfo meshType, CoordinateRange range, Material mat, List<GameObject> meshGOs, bool hasMesh)
        {
            lock (meshLock)
            {
                if (hasMesh)
                {
                    Dictionary<Material, List<GameObject>> meshDictionary;
                    // None, and any kind other than Wall, Floor or Roof, goes to terrainMeshes.
                    switch (meshType)
                    {
                        case UpdateInfo.Wall:
                            if (!wallMeshes.TryGetValue(range, out meshDictionary))
                            {
                                meshDictionary = new Dictionary<Material, List<GameObject>>();
                                wallMeshes.Add(range, meshDictionary);
                            }
                            break;
                        case UpdateInfo.Floor:
                            if (!floorMeshes.TryGetValue(range, out meshDictionary))
                            {
                                meshDictionary = new Dictionary<Material, List<GameObject>>();
                                floorMeshes.Add(range, meshDictionary);
                            }
                            break;
                        case UpdateInfo.Roof:
                            if (!roofMeshes.TryGetValue(range, out meshDictionary))
                            {
                                meshDictionary = new Dictionary<Material, List<GameObject>>();
                                roofMeshes.Add(range, meshDictionary);
                            }
                            break;
                        default:
                            if (!terrainMeshes.TryGetValue(range, out meshDictionary))
                            {
                                meshDictionary = new Dictionary<Material, List<GameObject>>();
                                terrainMeshes.Add(range, meshDictionary);
                            }
                            break;
                    }

                    List<GameObject> meshList;
                    if (!meshDictionary.TryGetValue(mat, out meshList))
                    {
                        meshList = new List<GameObject>();
                        meshDictionary.Add(mat, meshList);
                    }
                    meshGOs.ForEach(m =>
                    {
                        if (m != null)
                        {
                            // Objects whose material has exactly this name go on the Water layer;
                            // all others, including those with a null material, go on the terrain
                            // layer.
                            m.layer = mat != null && mat.name == "Water4Advanced-Kindred" ? LayerMask.NameToLayer(WaterLayer) : LayerMask.NameToLayer(TerrainLayer);
                            meshList.Add(m);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Removes the meshes of one kind and range from the extractor and returns them to
        /// MeshPool; a null material clears every material's list. The lists are emptied but the
        /// dictionary entries remain, so AssignMeshes reuses them.
        /// </summary>
        private void DestroyMeshes(UpdateInfo meshType, CoordinateRange range, Material mat)
        {
            lock (meshLock)
            {
                Dictionary<Material, List<GameObject>> meshDictionary;
                switch (meshType)
                {
                    case UpdateInfo.Wall:
                        wallMeshes.TryGetValue(range, out meshDictionary);
                        break;
                    case UpdateInfo.Floor:
                        floorMeshes.TryGetValue(range, out meshDictionary);
                        break;
                    case UpdateInfo.Roof:
                        roofMeshes.TryGetValue(range, out meshDictionary);
                        break;
                    default:
                        terrainMeshes.TryGetValue(range, out meshDictionary);
                        break;
                }

                // TryGetValue leaves the out value null when the range never had meshes of this
                // kind, and in that case nothing happens.
                if (meshDictionary != null)
                {
                    if (mat == null)
                    {
                        foreach (var kvp in meshDictionary)
                        {
                            kvp.Value.ForEach(m =>
                            {
                                extractor.RemoveMesh(m);
                                Utility.Engine.MeshPool.Return(m);
                            });
                            kvp.Value.Clear();
                        }
                    }
                    else
                    {
                        List<GameObject> meshList;
                        if (meshDictionary.TryGetValue(mat, out meshList))
                        {
                            meshList.ForEach(m =>
                            {
                                extractor.RemoveMesh(m);
                                Utility.Engine.MeshPool.Return(m);
                            });
                            meshList.Clear();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stretches the column's top to the current TerrainHeight and ensures chunks for every
        /// cube up to it; the start and the X and Z extent stay the same.
        /// </summary>
        public void UpdateRange()
        {
            terrainRange.End.Y = GameManager.Instance.TerrainHeight - 1;
            for (int x = terrainRange.Start.X; x <= terrainRange.End.X; x += entity.ChunkSize)
            {
                for (int y = terrainRange.Start.Y; y <= terrainRange.End.Y; y += entity.ChunkSize)
                {
                    for (int z = terrainRange.Start.Z; z <= terrainRange.End.Z; z += entity.ChunkSize)
                    {
                        var start = new Coordinate(x, y, z);
                        var end = start + new Coordinate(entity.ChunkSize - 1);
                        entity.EnsureChunks(start, end);
                    }
                }
            }
        }


        /// <summary>
        /// Queues a sub-range for rebuild. It is sent at once only if nothing is in flight and the
        /// mesh pass has begun; otherwise Update or the next ReceiveMeshUpdate picks it up.
        /// </summary>
        public void EnqueueTerrainChange(CoordinateRange range)
        {
            lock (meshLock)
            {
                chunkQueue.Enqueue(range);
                if (!processing && chunkManager.Pass == GenerationPass.Meshes)
                    ProcessQueue();
            }
        }

        /// <summary>
        /// Sends at most one range. processing stays true until ReceiveMeshUpdate, which keeps a
        /// single extraction per column outstanding.
        /// </summary>
        private void ProcessQueue()
        {
            lock (meshLock)
            {
                if (chunkQueue.Count > 0)
                {
                    processing = true;
                    var range = chunkQueue.Dequeue();
                    extractor.RequestPriorityExtraction(range);
                }
            }
        }

        /// <summary>
        /// Handles the extractor's result for one sub-range. Old meshes of all four kinds for that
        /// range are returned first, then each new package is filed under its own range and kind.
        /// </summary>
        public void ReceiveMeshUpdate(IEnumerable<MeshMetaPackage> packs, CoordinateRange range)
        {
            lock (meshLock)
            {
                // Materialises the sequence once so it is not enumerated again.
                var mms = packs as MeshMetaPackage[] ?? packs.ToArray();
                this.HasMesh = true;
                this.DestroyMeshes(UpdateInfo.None, range, null);
                this.DestroyMeshes(UpdateInfo.Wall, range, null);
                this.DestroyMeshes(UpdateInfo.Roof, range, null);
                this.DestroyMeshes(UpdateInfo.Floor, range, null);
                foreach (var mp in mms)
                {
                    if (mp.MeshGOs != null)
                    {
                        AssignMeshes(mp.MeshType, mp.Range, mp.Material, mp.MeshGOs, mp.MeshGOs.Count > 0);
                    }
                }
                // Clearing processing before calling ProcessQueue lets the next queued range go
                // out right away.
                processing = false;
                ProcessQueue();
            }
        }
    }
}
