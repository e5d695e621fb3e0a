/*
 * Engine is a scene singleton that exposes inspector-assigned managers, registers, cameras and
 * prefabs through static properties, all backed by one instance located with FindObjectOfType.
 * Awake records the main thread and caches the ChunkManager from the terrain entity. Start then
 * launches a coroutine in load, new and network-client modes that rebuilds combined meshes for
 * each terrain chunk whose batched objects change. Static physics helpers share one collider
 * buffer for block-range queries, which also feed the logic that pushes characters out of a block.
 * Further helpers strip objects down to dummies and quit the process.
 */
namespace Assets.Code.Utility
{
    using Assets.Code.Attributes;
    using Assets.Code.Audio;
    using Assets.Code.Behaviour;
    using Assets.Code.BlockData;
    using Assets.Code.Blocks;
    using Assets.Code.Commands;
    using Assets.Code.Entities;
    using Assets.Code.Debugging;
    using Assets.Code.Forge;
    using Assets.Code.Game;
    using Assets.Code.Library;
    using Assets.Code.Objects;
    using Assets.Code.Pathfinding;
    using Assets.Code.Plants;
    using Assets.Code.TerrainGeneration;
    using Assets.Code.Threading;
    using Assets.Code.Persistence;
    using global::Code.Entities;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading;
    using TOD;
    using UnityEngine;
    using Assets.Code.Disease;

    /// <summary>
    /// A global utility container used like a namspace to access important logic and data.
    /// </summary>
    public class Engine : MonoBehaviour
    {
        public bool logErrors = true;

        public bool displayDebug = true;

        /// <summary>
        /// Only CheckInstance assigns this. Most static properties read it directly without calling
        /// CheckInstance, so they throw until Awake or another CheckInstance call has found the
        /// Engine.
        /// </summary>
        private static Engine instance;

        [SerializeField]
        private BlockManager blockManager;

        [SerializeField]
        private WorkFactory workFactory;

        [SerializeField]
        private TerrainEntity terrainEntity;

        [SerializeField]
        private GameObject canvas;

        [SerializeField]
        private WorkAllocator workAllocator;

        [SerializeField]
        private ObjectTracker objectTracker;

        [SerializeField]
        private ObjectManager objectManager;

        [SerializeField]
        private ToolRegister toolRegister;

        [SerializeField]
        private FoodRegister foodRegister;

        [SerializeField]
        private GameManager gameManager;

        [SerializeField]
        private SpeechDatabase speechDatabase;

        [SerializeField]
        private PathFloodFillManager pathFloodFillManager;

        [SerializeField]
        private AudioSource uiAudioSource;

        [SerializeField]
        private AudioClip uiErrorClip;

        [SerializeField]
        private ActionSoundRegister actionSoundRegister;

        [SerializeField]
        private Camera mainCamera;

        [SerializeField]
        private Camera fpsCamera;

        [SerializeField]
        private ChatController devConsole;

        [SerializeField]
        private ParticleRegister particleRegister;

        [SerializeField]
        private GameObject genericIdentifiedGameObjectPrefab;

        [SerializeField]
        private GameObject genericCommandTargetPrefab;

        [SerializeField]
        private Burden globalInventory;

        [SerializeField]
        private BiomePlanter planter;

        [SerializeField]
        private MeshPool meshPool;

        [SerializeField]
        private VoxelCache voxelCache;

        [SerializeField]
        private TOD_Sky tod_Sky;

        [SerializeField]
        private TOD_Time tod_Time;

        [SerializeField]
        private BiomeManager biomeManager;

        [SerializeField]
        private DebugWindow debugWindow;

        [SerializeField]
        GameProperties gameProperties;

        [SerializeField]
        private LoadGame loadGame;

        [SerializeField] private DiseaseRegister _diseaseRegister;

        /// <summary>
        /// Set in Awake and read only by CheckInstance, to warn when the instance lookup happens
        /// off the main thread.
        /// </summary>
        private static Thread mainThread;

        /// <summary>
        /// Dirty-chunk keys are chunk start corners aligned to this size. A rebuild covers start to
        /// start + size - 1; for example, start (64, 0, 0) covers up to (127, 127, 63).
        /// </summary>
        private static readonly Coordinate terrainChunkSize = new Coordinate(64, 128, 64);

        /// <summary>
        /// Shared by both overlap queries, so each query returns at most 1000 colliders. Results
        /// are read lazily while enumerating, so a caller must finish one query before starting
        /// another.
        /// </summary>
        private static Collider[] hits = new Collider[1000];

        /// <summary>
        /// Reused on every loop pass, so the batching coroutine handles at most one dirty chunk
        /// every five seconds.
        /// </summary>
        private readonly WaitForSeconds waiter = new WaitForSeconds(5f);
        /// <summary>
        /// Maps a chunk start to its current combined-mesh parent, so the next rebuild of that
        /// chunk can return its meshes and destroy it.
        /// </summary>
        private readonly Dictionary<Coordinate, GameObject> combinedParents = new Dictionary<Coordinate, GameObject>();
        /// <summary>
        /// A set, so many modifications inside one chunk queue that chunk only once.
        /// </summary>
        private readonly HashSet<Coordinate> dirtyChunks = new HashSet<Coordinate>();

        private ChunkManager chunkManager;
        private int oldSeed;

        /// <summary>
        /// Does not call CheckInstance, so this also reports true before the first lookup has run.
        /// </summary>
        public static bool IsDestroyed => Engine.instance == null;

        public static MeshPool MeshPool => Engine.instance.meshPool;

        /// <summary>
        /// chunkManager is only set in Awake, so this stays false until Awake has run on the found
        /// instance.
        /// </summary>
        public static bool Valid => Engine.instance != null && Engine.instance.chunkManager != null;

        public static DateTime TimeOfDay => Engine.instance.tod_Sky.Cycle.DateTime;

        /// <summary>
        /// The day length is stored in minutes, so a 24-minute day gives 1440 seconds.
        /// </summary>
        public static float LengthOfDaySeconds => Engine.instance.tod_Time.DayLengthInMinutes * 60;

        public static Burden GlobalInventory => instance.globalInventory;

        public static BiomeManager BiomeManager => instance.biomeManager;

        public static DiseaseRegister DiseaseRegister => instance._diseaseRegister;

        public static LoadGame LoadGame => Engine.instance.loadGame;

        public static DebugWindow DebugWindow => Engine.instance.debugWindow;

        public static GameProperties GameProperties => Engine.instance.gameProperties;

        public static ChatController DevConsole => Engine.instance.devConsole;

        public static VoxelCache VoxelCache => Engine.instance.voxelCache;

        public static ParticleRegister ParticleRegister => Engine.instance.particleRegister;

        public static BiomePlanter Planter => Engine.instance.planter;

        public static Camera MainCamera => Engine.instance.mainCamera;

        public static Camera FPSCamera => Engine.instance.fpsCamera;

        public static GameObject Canvas => Engine.instance.canvas;

        public static ActionSoundRegister ActionSoundRegister => Engine.instance.actionSoundRegister;

        public static AudioSource UIAudioSource => Engine.instance.uiAudioSource;

        public static AudioClip UIErrorClip => Engine.instance.uiErrorClip;

        public static SpeechDatabase SpeechDatabase => Engine.instance.speechDatabase;

        public static ChunkManager ChunkManager => Engine.instance.chunkManager;

        public static PathFloodFillManager PathFloodFillManager => Engine.instance.pathFloodFillManager;

        public static FoodRegister FoodRegister => Engine.instance.foodRegister;

        public static ToolRegister ToolRegister => Engine.instance.toolRegister;

        public static GameManager GameManager => Engine.instance.gameManager;

        public static BlockManager BlockManager => Engine.instance.blockManager;

        public static bool LogErrors => Engine.instance.logErrors;

        public static WorkFactory WorkFactory => Engine.instance.workFactory;

        public static TerrainEntity TerrainEntity => Engine.instance.terrainEntity;

        public static WorkAllocator WorkAllocator => Engine.instance.workAllocator;

        public static Transform Transform => Engine.instance.transform;

        public static ObjectManager ObjectManager
        {
            get
            {
                Engine.CheckInstance();
                // Unlike the other accessors, this returns null instead of throwing when no Engine
                // exists in the scene.
                return Engine.instance == null ? default(ObjectManager) : Engine.instance.objectManager;
            }
        }

        public static ObjectTracker ObjectTracker
        {
            get
            {
                Engine.CheckInstance();
                return Engine.instance.objectTracker;
            }
        }

        public static GameObject GenericIdentifiedGameObjectPrefab
        {
            get
            {
                Engine.CheckInstance();
                return Engine.instance.genericIdentifiedGameObjectPrefab;
            }
        }

        public static GameObject GenericCommandTargetPrefab
        {
            get
            {
                Engine.CheckInstance();
                return Engine.instance.genericCommandTargetPrefab;
            }
        }

        /// <summary>
        /// Looks the instance up only when it is missing, so repeated calls cost nothing once it is
        /// found. The lookup still proceeds after the worker-thread warning, and it leaves the
        /// instance null if no Engine is in the scene.
        /// </summary>
        public static void CheckInstance()
        {
            if (Engine.instance == null)
            {
                if (mainThread != null && Thread.CurrentThread != mainThread)
                {
                    UnityEngine.Debug.Log("Engine Instance call from worker thread. CRITICAL");
                }

                // Due to script reloads the instance needs to be pulled from Unity.
                Engine.instance = FindObjectOfType<Engine>();
            }
        }

        /// <summary>
        /// Records the main thread before CheckInstance runs. It requires terrainEntity to be
        /// assigned, because it reads the ChunkManager component from it.
        /// </summary>
        private void Awake()
        {
            mainThread = Thread.CurrentThread;
            Engine.CheckInstance();

            this.chunkManager = this.terrainEntity.GetComponent<ChunkManager>();
        }

        private void Start()
        {
            // The batching coroutine runs only in these modes, so in any other mode dirty chunks
            // are never collected or combined.
            if (GameManager.GameMode.In(GameMode.LoadGame, GameMode.New, GameMode.NetworkClient))
            {
                StartCoroutine(DoBatching2());
            }
        }

        /// <summary>
        /// Only X and Z are checked, and both bounds are inclusive. With a radius of 512, X = 512
        /// is inside and X = 513 is outside. Y is never tested.
        /// </summary>
        internal static bool InWorld(Coordinate c)
        {
            var boundary = GameSettings.WorldSizeToBlockRadius(Engine.ChunkManager.WorldSize);
            if (c.X < -boundary || c.X > boundary || c.Z < -boundary || c.Z > boundary)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Subscribes once to object add and remove events, then loops for the life of the
        /// component, rebuilding at most one dirty chunk per wait. If objectManager is unassigned,
        /// it neither subscribes nor loops.
        /// </summary>
        private IEnumerator DoBatching2()
        {
            if (objectManager != null)
            {
                ObjectManager.OnInstancesModified += (go, added) =>
                {
                    // Only objects on the batcher's layer mark a chunk dirty. Other objects never
                    // trigger a rebuild.
                    if (go != null && go.layer == RuntimeMeshBatcherController.instance.rmbLayer)
                    {
                        dirtyChunks.Add(Coordinate.AlignToStart(go.transform.position.ToCoordinate(), terrainChunkSize));
                    }
                };

                while (true)
                {
                    // Skips the pass until both singletons exist. Dirty chunks collected in the
                    // meantime stay queued.
                    if (RuntimeMeshBatcherController.instance != null && GameManager.Instance != null)
                    {
                        if (dirtyChunks.Count > 0)
                        {
                            // Takes whichever chunk the set yields first, so the rebuild order of
                            // chunks is unspecified.
                            var targetChunk = dirtyChunks.First();
                            dirtyChunks.Remove(targetChunk);

                            GameObject batchParent = null;
                            combinedParents.TryGetValue(targetChunk, out batchParent);
                            // Returns the old batch's meshes to the pool before destroying its
                            // parent. It also removes the dictionary entry so the Add below cannot
                            // hit a duplicate key.
                            if (batchParent != null)
                            {
                                ReturnMeshes(batchParent);
                                UnityEngine.Object.Destroy(batchParent);
                                combinedParents.Remove(targetChunk);
                            }

                            // The mask 1 << rmbLayer limits the query to the batched layer. The
                            // range spans the whole chunk, from its start to start + size - 1.
                            batchParent = RuntimeMeshBatcher.CombineMeshes(GetGameObjectsIntersectingRange(new CoordinateRange(targetChunk, targetChunk + (terrainChunkSize - Coordinate.One)), 1 << RuntimeMeshBatcherController.instance.rmbLayer).ToArray(), false, false, false, MeshBatcherGridType.Grid2D, 0f);

                            // If combining returns null, the chunk keeps no entry and is only
                            // rebuilt when it next becomes dirty.
                            if (batchParent != null)
                            {
                                // Tags the parent, and then every child, with the batched layer's
                                // name.
                                batchParent.tag = LayerMask.LayerToName(RuntimeMeshBatcherController.instance.rmbLayer);
                                batchParent.GetAllChildren().ForEach(c => c.tag = batchParent.tag);
                                GameManager.Instance.ConfigureShadows(batchParent);
                                combinedParents.Add(targetChunk, batchParent);
                            }
                        }
                    }

                    // Waits on every pass, including passes that found nothing to do.
                    yield return waiter;
                }
            }
            // Reached only when objectManager was unassigned.
            yield break;
        }

        /// <summary>
        /// Includes inactive children, so every MeshFilter's GameObject goes back to the pool, not
        /// only the visible ones.
        /// </summary>
        private void ReturnMeshes(GameObject parent)
        {
            foreach (var m in parent.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshPool.Return(m.gameObject);
            }
        }

        /// <summary>
        /// Runs the same steps as Awake for callers that need the Engine set up outside Unity's
        /// normal call order.
        /// </summary>
        public void ManualAwake()
        {
            this.Awake();
        }

        /// <summary>
        /// Casts a box matching the range, then keeps only objects whose rounded position lies
        /// inside it. Without this filter, an object whose collider merely touches the range would
        /// be included.
        /// </summary>
        public static IEnumerable<GameObject> GetGameObjectsIntersectingRange(CoordinateRange range, LayerMask mask)
        {
            // Used first for bounding box, but the mask value is only supported with unique colliders .
            int total = Physics.OverlapBoxNonAlloc(range.Centre, range.Size.ToVector3() / 2, hits, Quaternion.identity, mask);
            for (int i = 0; i < total; i++)
            {
                var hit = hits[i];
                GameObject go = hit.ColliderToGameObject();

                if (range.Contains(go.transform.position.VectorMidPointRound().ToCoordinate()))
                {
                    yield return go;
                }
            }
        }

        /// <summary>
        /// A half-unit box around the block centre, with no layer mask and no position filter.
        /// Anything whose collider reaches into the block is yielded.
        /// </summary>
        public static IEnumerable<GameObject> GetGameObjectsAt(Coordinate location)
        {
            int total = Physics.OverlapBoxNonAlloc(location.ToVector3(), HelperMethods.HalfVector3, hits);

            for (int i = 0; i < total; i++)
            {
                var hit = hits[i];
                GameObject go = hit.ColliderToGameObject();

                yield return go;
            }
        }

        /// <summary>
        /// Checks the 3x3x3 block range around pos. It returns true if any live object with a
        /// WaypointManager stands in pos or is headed there, even when that object is not pushed
        /// because it is moving or lacks the needed components.
        /// </summary>
        public static bool DetectAndMoveObjectsInTheWay(Coordinate pos, LayerMask mask, params GameObject[] ignoreGOs)
        {
            bool detected = false;
            var gos = GetGameObjectsIntersectingRange(new CoordinateRange(pos - Coordinate.One, pos + Coordinate.One), mask);

            // Push things out of the way.
            foreach (var go in gos)
            {
                // Compares by reference, so only the exact passed objects are skipped.
                if (ignoreGOs.Any(i => i == go))
                {
                    continue;
                }

                Health health = go.GetComponent<Health>();
                if (health != null && health.Status == HealthState.Dead)
                {
                    continue;
                }

                var waypoint = go.GetComponent<WaypointManager>();
                if (waypoint == null)
                {
                    continue;
                }

                // They are actually in the selected block OR headed to the selected block.
                if (go.transform.position.VectorMidPointRound().ToCoordinate() == pos || waypoint.Target.ToCoordinate() == pos)
                {
                    RandomMovement rm = go.GetComponent<RandomMovement>();
                    CharacterSteering cs = go.GetComponent<CharacterSteering>();
                    // Only stationary objects that have both RandomMovement and CharacterSteering
                    // are told to flee and have steering paused. Moving ones are counted but left
                    // alone.
                    if (rm != null && cs != null && !cs.IsMoving)
                    {
                        rm.Signal(Signal.Flee1);
                        cs.TempDisable(2);

                        // Occasionally kick someone out of their command queue. This solves system paralysis 
                        // when they are not in the way but their workplace is..
                        CommandQueue cq = go.GetComponent<CommandQueue>();
                        if (cq != null && cq.CurrentCommand != null)
                        {
                            // Rejecting the current command's workplace frees the character even
                            // when its work target, not its body, blocks the block.
                            cq.CurrentCommand.ForceRejectWorkplace();
                        }
                    }

                    detected = true;
                }
            }

            return detected;
        }

        /// <summary>
        /// Walks components in reverse order. It destroys everything except those needed to keep
        /// rendering, identify and persist the object, which it keeps or merely disables. Unity's
        /// Destroy is deferred to the end of the frame, so the components remain until then.
        /// </summary>
        public static void ConvertToDummyObject(GameObject go, params Type[] ignoredComponents)
        {
            List<Component> components = go.GetAllComponents();
            components.Reverse();

            foreach (var item in components)
            {
                if (item == null)
                {
                    continue;
                }

                // Matches on exact runtime type, so subclasses of an ignored type are still
                // destroyed.
                if (ignoredComponents != null && ignoredComponents.Length > 0 && ignoredComponents.Contains(item.GetType()))
                {
                    continue;
                }

                // These two are disabled rather than destroyed, so they stay attached but stop
                // running their update logic.
                if (item is EntityVolume || item is ObjectDetails)
                {
                    (item as MonoBehaviour).enabled = false;
                    continue;
                }

                // Keep required for clearing.
                if (item is Transform
                    || item is MeshRenderer
                    || item is MeshFilter
                    || item is Identifier
                    || item is PersistenceItems)
                {
                    continue;
                }

                UnityEngine.Object.Destroy(item);
            }
        }

        /// <summary>
        /// Shuts Steam down only when a SteamManager exists. It then kills the process, which ends
        /// it at once without Unity's normal quit sequence.
        /// </summary>
        public static void QuitGame()
        {
            var steamManager = UnityEngine.Object.FindObjectOfType<SteamManager>();
            if (steamManager != null)
            {
                Steamworks.SteamAPI.Shutdown();
            }

            Process.GetCurrentProcess().Kill();
        }

        /// <summary>
        /// Deactivates the current main camera's GameObject before replacing the reference, so
        /// MainCamera then returns the player camera. A second call deactivates the previously
        /// registered player camera.
        /// </summary>
        public static void RegisterClientCamera(Camera playerCam)
        {
            Engine.instance.mainCamera.gameObject.SetActive(false);
            Engine.instance.mainCamera = playerCam;
        }
    }
}
