/*
 * Turns chunk ranges into rendered terrain objects by running a TerrainColourMeshExtractor on
 * worker threads and building GameObjects on the main thread. A request creates an extractor and
 * queues a submission under bufferLock; Update runs the queued submissions, which hand the
 * extractor's Process to Engine.WorkFactory, and the completion delegate pushes the extractor onto
 * processedMeshes. AssignMeshes drains that queue in the same Update, builds one object per mesh
 * through ProcessPackage and ProcessBuffers, records wall, roof and floor objects in their lists,
 * and raises MeshesProcessedEvent. The three visibility flags and lists let callers show or hide
 * each group, including meshes made later.
 */
using UnityEngine;
using Code.Rendering;
using Assets.Code.Utility;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Entities;
using System;
using Assets.Code.Threading;

namespace Assets.Code.Rendering
{
    public class TerrainOnDemandVoxelMeshExtractor : MonoBehaviour
    {
        //-------------------------------------

        [SerializeField]
        TerrainEntity terrainEntity;
        /// <summary>
        /// Only read for water meshes: its PlanarReflection and WaterBase components are handed to
        /// each WaterTile.
        /// </summary>
        public GameObject WaterReflectionGameObject;

        [SerializeField]
        GameObject meshesGO;
        [SerializeField]
        bool AddColliders;

        [SerializeField]
        List<GameObject> wallMeshes = new List<GameObject>();

        public List<GameObject> WallMeshes { get { return wallMeshes; } }

        [SerializeField]
        List<GameObject> floorMeshes = new List<GameObject>();
        public List<GameObject> FloorMeshes { get { return floorMeshes; } }

        [SerializeField]
        List<GameObject> roofMeshes = new List<GameObject>();
        public List<GameObject> RoofMeshes { get { return roofMeshes; } }

        /// <summary>
        /// These flags outlive the toggles: ProcessBuffers reads them so meshes created later start
        /// with the current visibility of their group.
        /// </summary>
        bool wallsVisible = true;
        bool floorsVisible = true;
        bool roofsVisible = true;

        public bool RoofsVisible
        {
            get { return roofsVisible; }
            set { roofsVisible = value; }
        }

        public bool WallsVisible
        {
            get { return wallsVisible; }
            set { wallsVisible = value; }
        }

        public bool FloorsVisible
        {
            get { return floorsVisible; }
            set { floorsVisible = value; }
        }


        //lock on which to protect data_buffer_sets
        private readonly object bufferLock = new object();

        //the main/unity thread only
        Queue<Action> taskQueue = new Queue<Action>();

        //data buffers queued so far to give to the GPU
        ConcurrentQueue<TerrainColourMeshExtractor> processedMeshes = new ConcurrentQueue<TerrainColourMeshExtractor>();

        //---------------------------------------------------------------------------
        public void RequestExtraction(CoordinateRange range)
        {
            // Uses the same WorkPriority.High as RequestPriorityExtraction.
            EnqueueExtractRange(range, WorkPriority.High);
        }

        public void RequestPriorityExtraction(CoordinateRange range)
        {
            EnqueueExtractRange(range, WorkPriority.High);
        }

        //---------------------------------------------------------------------------
        public void EnableAllMeshes()
        {
            wallsVisible = roofsVisible = floorsVisible = true;

            // Covers every child of meshesGO, including terrain and water objects, not only the
            // tracked lists.
            foreach (Transform child in meshesGO.transform)
            {
                var mr = child.GetComponentInChildren<MeshRenderer>();
                SetMeshVisibility(mr, true);
            }
        }

        //---------------------------------------------------------------------------
        public void ToggleWallsVisiblity()
        {
            wallsVisible = !wallsVisible;
            foreach (var go in wallMeshes)
            {
                // Entries can be destroyed objects, which compare equal to null in Unity, so they
                // are skipped.
                if (go == null)
                    continue;

                var mr = go.GetComponentInChildren<MeshRenderer>();
                SetMeshVisibility(mr, wallsVisible);
            }
        }

        //---------------------------------------------------------------------------
        public void ToggleFloorsVisiblity()
        {
            floorsVisible = !floorsVisible;
            foreach (var go in floorMeshes)
            {
                if (go == null)
                    continue;

                var mr = go.GetComponentInChildren<MeshRenderer>();
                SetMeshVisibility(mr, floorsVisible);
            }
        }

        //---------------------------------------------------------------------------
        public void ToggleRoofsVisiblity()
        {
            roofsVisible = !roofsVisible;
            foreach (var go in roofMeshes)
            {
                if (go == null)
                    continue;

                var mr = go.GetComponentInChildren<MeshRenderer>();
                SetMeshVisibility(mr, roofsVisible);
            }
        }

        private void SetMeshVisibility(MeshRenderer mr, bool visible)
        {
            mr.enabled = visible;
        }

        public void RemoveMesh(GameObject meshGO)
        {
            // Each mesh object is added to at most one group list, so the first match is the only
            // one removed; terrain and water objects are in none and are ignored.
            if (wallMeshes.Contains(meshGO))
            {
                wallMeshes.Remove(meshGO);
            }
            else if (floorMeshes.Contains(meshGO))
            {
                floorMeshes.Remove(meshGO);
            }
            else if (roofMeshes.Contains(meshGO))
            {
                roofMeshes.Remove(meshGO);
            }
        }

        private void EnqueueExtractRange(CoordinateRange range, WorkPriority priority)
        {
            // The extractor is built on the calling thread, but its Process runs later on a
            // worker.
            var core = new TerrainColourMeshExtractor(range);

            lock (bufferLock)
            {
                // The submission is deferred to Update on the main thread; taskQueue is touched
                // only while holding bufferLock, here and where Update drains it.
                taskQueue.Enqueue(() =>
                    {
                        var _core = core;
                        // The second delegate is given to the work factory alongside Process; it
                        // only pushes the finished extractor onto processedMeshes, leaving all
                        // GameObject work to AssignMeshes.
                        Engine.WorkFactory.EnqueueWork(priority,
                            _core.Process,
                            () =>
                            {
                                processedMeshes.Enqueue(_core);
                            },
                            "Extract Mesh");
                    });
            }
        }

        void Update()
        {
            lock (bufferLock)
            {
                // Queued submissions run here, so a request reaches the work factory no earlier
                // than the next Update call.
                while (taskQueue.Count > 0)
                {
                    var task = taskQueue.Dequeue();
                    task();
                }
            }

            AssignMeshes();
        }

        void AssignMeshes()
        {
            lock (bufferLock)
            {
                TerrainColourMeshExtractor core; 
                // Every extractor finished so far is turned into meshes in this frame, in the
                // order they were enqueued.
                while (processedMeshes.TryDequeue(out core))
                {
                    OnMeshProcessed(core);
                }
            }
        }

        /// <summary>
        /// Raised once per extractor with all of its packages, placeholder packages included, and
        /// the range they cover.
        /// </summary>
        public event Action<IEnumerable<MeshMetaPackage>, CoordinateRange> MeshesProcessedEvent;

        //---------------------------------------------------------------------------
        void OnMeshProcessed(TerrainColourMeshExtractor tme)
        {
            List<MeshMetaPackage> packages = new List<MeshMetaPackage>();

            // Groups are processed in the order wall, roof, floor, terrain, which is also the
            // order of packages in the event.
            packages.AddRange(
                ProcessPackage(tme.Range, tme.WallBuffers, UpdateInfo.Wall, ref wallMeshes));
            packages.AddRange(
                ProcessPackage(tme.Range, tme.RoofBuffers, UpdateInfo.Roof, ref roofMeshes));
            packages.AddRange(
                ProcessPackage(tme.Range, tme.FloorBuffers, UpdateInfo.Floor, ref floorMeshes));
            // Terrain passes wallMeshes only to fill the ref parameter; ProcessPackage neither
            // adds to nor replaces it for UpdateInfo.None.
            packages.AddRange(
                ProcessPackage(tme.Range, tme.TerrainBuffers, UpdateInfo.None, ref wallMeshes));   //For now, assume terrain buffers are only used for water

            if (MeshesProcessedEvent != null)
                MeshesProcessedEvent(packages, tme.Range);

        }


        private List<MeshMetaPackage> ProcessPackage(
            CoordinateRange range,
            Dictionary<Material, ColourMeshBuffer> buffers,
            UpdateInfo meshType,
            ref List<GameObject> meshTrack)
        {
            //Create null mesh packages
            List<MeshMetaPackage> nullPackages = new List<MeshMetaPackage>();
            // A group with no buffers still yields one package carrying just its type and range,
            // with no material or objects, so each call returns at least one package.
            if (buffers.Count == 0)
            {
                nullPackages.Add(new MeshMetaPackage { MeshType = meshType, Range = range });
            }
            else
            {
                //Process the buffers and obtain the game objects
                var goPackage = ProcessBuffers(
                    meshType, buffers, meshType == UpdateInfo.None ? "Terrain" : meshType.ToString());

                //Generate the mesh packages and keep track of the game objects
                foreach (var mGameObject in goPackage)
                {
                    // Only wall, roof and floor objects are tracked for the visibility toggles;
                    // terrain and water objects are not.
                    if (meshType != UpdateInfo.None) // If not terrain
                    {
                        //Keep track of meshes
                        meshTrack.AddRange(mGameObject.Value);
                    }

                    var package = new MeshMetaPackage
                    {
                        Material = mGameObject.Key,
                        MeshGOs = mGameObject.Value,
                        MeshType = meshType,
                        Range = range,
                    };

                    nullPackages.Add(package);
                }


                //Remove any pesky null entries in the list (string members still hav game objects on them)
                if (meshType != UpdateInfo.None) // If not terrain
                {
                    // Rebuilding drops destroyed objects, and because meshTrack is passed by ref
                    // the caller's field now points at the new list; e.g. three tracked walls with
                    // one destroyed plus two new objects become a list of four.
                    meshTrack = meshTrack.Where(m => m != null).ToList();
                }
            }

            return nullPackages;
        }

        private Dictionary<Material, List<GameObject>> ProcessBuffers(
            UpdateInfo meshType,
            Dictionary<Material, ColourMeshBuffer> buffers,
            string meshName
            )
        {
            //For now we will assemble the buffers into game objects here.

            Dictionary<Material, List<GameObject>> returnedGameObjects = new Dictionary<Material, List<GameObject>>();

            foreach (var buffer in buffers)
            {
                // One buffer can yield several meshes, and each becomes its own object, so a
                // material may map to a list of objects.
                foreach (var mesh in buffer.Value.Meshes)
                {
                    // Objects come from the engine's mesh pool, so the checks below reuse whatever
                    // components a pooled object already has, including an existing sharedMesh,
                    // which AssignMesh then fills.
                    var go = Engine.MeshPool.Instantiate(string.Format("{0} {1}", meshName, mesh.name));
                    go.isStatic = true;

                    var mf = go.GetComponent<MeshFilter>();
                    if (mf == null)
                    {
                        mf = go.AddComponent<MeshFilter>();
                    }

                    if (mf.sharedMesh == null)
                    {
                        mf.sharedMesh = new Mesh();
                    }

                    mesh.AssignMesh(mf.sharedMesh);

                    var mr = go.GetComponent<MeshRenderer>();
                    if (mr == null)
                    {
                        mr = go.AddComponent<MeshRenderer>();
                    }
                    // Zero local position with identity rotation and unit scale keeps the vertex
                    // positions, which are block coordinates, as local coordinates under meshesGO.
                    go.transform.parent = meshesGO.transform;
                    go.transform.localPosition = Vector3.zero;
                    go.transform.localRotation = Quaternion.identity;
                    mr.sharedMaterial = buffer.Key;
                    go.transform.localScale = Vector3.one;

                    // Objects with this one water material get a WaterTile linked to the
                    // reflection object, go on the Water layer and never receive a collider; other
                    // objects get a MeshCollider only when AddColliders is set.
                    if (mr.sharedMaterial != null && mr.sharedMaterial.name == "Water4Advanced-Kindred")
                    {
                        var waterTile = go.AddComponent<UnityStandardAssets.Water.WaterTile>();
                        waterTile.reflection = WaterReflectionGameObject.GetComponent<UnityStandardAssets.Water.PlanarReflection>();
                        waterTile.waterBase = WaterReflectionGameObject.GetComponent<UnityStandardAssets.Water.WaterBase>();
                        go.layer = LayerMask.NameToLayer("Water");
                    }
                    else if (AddColliders)
                    {
                        go.AddComponent<MeshCollider>();
                    }
                    // Terrain and water (UpdateInfo.None) are always shown; the other groups take
                    // their current flag.
                    SetMeshVisibility(mr, (meshType == UpdateInfo.Wall) ? wallsVisible :
                        (meshType == UpdateInfo.Floor) ? floorsVisible :
                        (meshType == UpdateInfo.Roof) ? roofsVisible : true);

                    List<GameObject> bufferList;
                    // Objects are grouped per material so ProcessPackage can build one package per
                    // material.
                    if (!returnedGameObjects.TryGetValue(buffer.Key, out bufferList))
                    {
                        bufferList = new List<GameObject>();
                        returnedGameObjects.Add(buffer.Key, bufferList);
                    }

                    bufferList.Add(go);

                }
            }

            return returnedGameObjects;
        }
    }
}
