/*
 * Runs a per-frame state machine that moves a predator through Roaming, Seeking, Attack, Attacking
 * and Leaving. While roaming, it picks a new random terrain point every two seconds once its path
 * is done. While it is still walking, it scans a sphere for prey, matched by animal name against
 * the configured prey prefabs, or for fences that are not electric or not powered. Seeking repaths
 * beside the target until within two units. Attack then queues an AttackAction, and that action's
 * finished event chooses the next state. After the stay time runs out, the predator paths toward
 * the map edge and destroys itself once near it.
 */
using BeardedManStudios.Network;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Runtime.Serialization;
using Assets.Code.Attributes;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Energy;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Persistence;
using Assets.Code.Pathfinding;
using Assets.Code.Utility;
using UnityEngine;
using Random = System.Random;

namespace Assets.Code.Animals
{
    class Predator: MonoBehaviour
    {
        /// <summary>
        /// Prefabs that define which animals count as prey; Awake reads each one's AnimalInfo, so
        /// this array must be assigned and its entries must be non-null.
        /// </summary>
        [SerializeField]
        [JsonIgnore]
        private GameObject[] _prey;
        /// <summary>
        /// Cached AnimalInfo of each prey prefab; Roaming matches hits against these by AnimalName
        /// only.
        /// </summary>
        private AnimalInfo[] _preyInfo;
        [SerializeField]
        private PredatorState _state = PredatorState.Roaming;
        [Tooltip("Apply additional speed if seeking to attack")]
        [SerializeField]
        private int _seekSpeed;
        /// <summary>
        /// Seconds before the predator starts leaving; the serialized value 0 makes Start draw a
        /// random value between _stayInWorldSecondsMin and _stayInWorldSecondsMax.
        /// </summary>
        [SerializeField]
        private int _stayInWorldSeconds = 0;
        [SerializeField]
        private int _attackDamage = 1;
        [JsonIgnore]
        [SerializeField]
        private bool _animalLeavesAfterTime = true;
        [JsonIgnore]
        [SerializeField]
        private int _stayInWorldSecondsMin = 300;
        [JsonIgnore]
        [SerializeField]
        private int _stayInWorldSecondsMax = 900;

        private Pathfinder _pathFinder;
        private WaypointManager _waypointManager;
        private AnimalInfo _animalInfo;

        private CommandQueue _commandQueue;
        private CharacterSteering _steering;
        /// <summary>
        /// Current target, either a prey animal or a fence; the Unity bool check on it turns
        /// true-to-false once the object is destroyed, which several states use to fall back to
        /// Roaming.
        /// </summary>
        [SerializeField]
        protected GameObject _targetPrey;

        /// <summary>
        /// Roaming timer; a new roaming decision is made each time it reaches 2 seconds.
        /// </summary>
        private float _elapsed;
        /// <summary>
        /// Accumulates in every state while _animalLeavesAfterTime is set, so time spent seeking or
        /// attacking also counts toward leaving.
        /// </summary>
        private float _stayElapsed;
        /// <summary>
        /// Number of times the predator arrived at a path end without being close to its target;
        /// past 10 it gives up.
        /// </summary>
        private int _seekTimes;
        /// <summary>
        /// Static hit buffer shared by every predator; OverlapSphereNonAlloc fills at most 25
        /// entries, and colliders beyond that are not seen.
        /// </summary>
        private static Collider[] _hitResults = new Collider[25];

        private void Awake()
        {
            _pathFinder = GetComponent<Pathfinder>();
            _waypointManager = GetComponent<WaypointManager>();
            _animalInfo = GetComponent<AnimalInfo>();
            _commandQueue = GetComponent<CommandQueue>();
            _steering = GetComponent<CharacterSteering>();
            _preyInfo = _prey.Select(p => p.GetComponent<AnimalInfo>()).ToArray();
        }

        private void Start()
        {
            if (_stayInWorldSeconds == 0)
            {
                _stayInWorldSeconds = HelperMethods.Random.Next(_stayInWorldSecondsMin, _stayInWorldSecondsMax);
            }
        }

        /// <summary>
        /// A predator loaded while an AttackAction is present gets the handler attached again, so
        /// it can still leave Attacking when that action finishes instead of waiting for the target
        /// to disappear.
        /// </summary>
        [OnLateDeserialized]
        public void OnLateDeserialize(StreamingContext context)
        {
            AttackAction action = gameObject.GetComponent<AttackAction>();
            if (action != null)
            {
                action.ActionFinishedEvent += ActionFinishedHandler;
            }
        }

        private void Update()
        {
            if (_animalLeavesAfterTime)
            {
                _stayElapsed += Time.deltaTime;
            }

            switch (_state)
            {
                case PredatorState.Roaming:
                    // Drops any seek speed bonus that was applied when prey was found.
                    _steering.SetAdditionalSpeed(0);
                    _elapsed += Time.deltaTime;
                    if (_elapsed >= 2)
                    {
                        _elapsed = 0;
                        Roaming();
                    }
                    // Leaving is only entered from Roaming, so a predator that is seeking or
                    // attacking stays past its time until it returns to roaming.
                    if (_animalLeavesAfterTime && _stayElapsed >= _stayInWorldSeconds)
                    {
                        _state = PredatorState.Leaving;
                    }
                    break;
                case PredatorState.Seeking:
                    Seeking();
                    break;
                case PredatorState.Attack:
                    Attack();
                    break;
                case PredatorState.Attacking:
                    // Attacking normally ends through ActionFinishedHandler; this check is the
                    // fallback when the target has been destroyed.
                    if (!_targetPrey)
                    {
                        _state = PredatorState.Roaming;
                    }
                    break;
                case PredatorState.Leaving:
                    _steering.SetAdditionalSpeed(0);
                    Leave();
                    break;
            }
        }

        private void Roaming()
        {
            // A new roaming target is only chosen when the current path is finished and no path is
            // being computed; the prey scan below only runs while a path is still being walked.
            if (_waypointManager.Complete)
            {
                // find start and end point
                if (!_pathFinder.IsPathing)
                {
                    Coordinate point = FindTarget();
                    if (_pathFinder.IsPathable(point))
                    {
                        _pathFinder.PathTo(point);
                    }
                }
            }
            else
            {
                // Finds colliders within the animal's sight radius around its current position.
                int numResults = Physics.OverlapSphereNonAlloc(transform.position, _animalInfo.SightRadius, _hitResults);
                bool foundValid = false;

                for (int i = 0; i < numResults; ++i)
                {
                    if (!IsValidLocation(_hitResults[i].gameObject.transform.position))
                        continue;

                    var go = _hitResults[i].ColliderToGameObject();
                    if (go != null)
                    {
                        var od = go.GetComponent<ObjectDetails>();
                        if (od != null)
                        {
                            // Objects with ObjectDetails are only considered as fences and never
                            // as prey.
                            if (od.ObjectType == "Fence")
                            {
                                // A plain fence always qualifies, while an electric fence only
                                // qualifies when its EnergyConsumer is unpowered; because of
                                // short-circuiting, the EnergyConsumer lookup only happens for
                                // FenceElec. Unlike prey, a fence target gets no seek speed bonus.
                                if (od.ObjectGroup != "FenceElec" || !go.GetComponent<EnergyConsumer>().IsPowered)
                                {
                                    _targetPrey = go;
                                    _seekTimes = 0;
                                    _state = PredatorState.Seeking;
                                    foundValid = true;
                                }
                            }
                        }
                        else
                        {
                            var ai = go.GetComponent<AnimalInfo>();
                            if (ai != null)
                            {
                                for (int j = 0; j < _preyInfo.Length; ++j)
                                {
                                    if (_preyInfo[j].AnimalName == ai.AnimalName)
                                    {
                                        _targetPrey = go;
                                        _seekTimes = 0;
                                        _steering.SetAdditionalSpeed(_seekSpeed);
                                        _state = PredatorState.Seeking;
                                        foundValid = true;
                                        break;
                                    }
                                }
                            }
                        }

                        // The first qualifying hit in the order returned by the overlap query
                        // becomes the target.
                        if (foundValid)
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hook for subclasses to filter scan hits by position; the base version accepts every
        /// position.
        /// </summary>
        protected virtual bool IsValidLocation(Vector3 pos)
        {
            return true;
        }

        /// <summary>
        /// Samples random x and z within the world block radius and aims one block above the top
        /// terrain block. For example, with a radius of 64, x and z come from Next(-64, 64). After
        /// 32 failed lookups it falls back to the predator's own position.
        /// </summary>
        protected virtual Coordinate FindTarget()
        {
            int worldSize = GameSettings.WorldSizeToBlockRadius(GameManager.WorldSize);
            int numTries = 0;
            bool success;
            Coordinate result;
            do
            {
                int x = HelperMethods.Random.Next(-worldSize, worldSize);
                int z = HelperMethods.Random.Next(-worldSize, worldSize);
                success = HelperMethods.FindTopTerrainBlock(x, z, out result);
                result += Coordinate.Up;

                ++numTries;
                if (numTries >= 32)
                {
                    break;
                }
            } while (!success);

            if (!success)
            {
                result = transform.position.ToCoordinate();
            }

            return result;
        }

        /// <summary>
        /// Neighbour offsets around a block, sorted by squared length; Seeking picks indices at
        /// random, so the sort does not decide which offset is tried first.
        /// </summary>
        private readonly static Coordinate[] OneAround = new CubicIterator(-Coordinate.One, Coordinate.One).OrderBy(c => c.LengthSquared()).ToArray();
        private void Seeking()
        {
            if (!_targetPrey)
            {
                _state = PredatorState.Roaming;
                return;
            }

            if (!IsTargetStillValid())
            {
                _state = PredatorState.Roaming;
                return;
            }

            // Distance is only checked and a new path only requested between paths, not while
            // walking.
            if (_waypointManager.Complete && !_pathFinder.IsPathing)
            {
                // A squared distance of 4 means the target is within 2 units, and the predator
                // switches to Attack.
                if ((transform.position - _targetPrey.transform.position).sqrMagnitude <= 4)
                {
                    _state = PredatorState.Attack;
                }
                else
                {
                    ++_seekTimes;
                    // The counter is incremented before this check, so 10 repaths are allowed and
                    // the 11th arrival short of the target abandons it.
                    if (_seekTimes > 10)
                    {
                        _state = PredatorState.Roaming;
                        return;
                    }

                    var coord = _targetPrey.transform.position.ToCoordinate();


                    // Try to find a valid location around the target
                    int numTries = 0;
                    // Offsets are drawn with replacement, so within OneAround.Length tries some
                    // offsets may repeat and others are never tried. If no pathable offset is
                    // found, no path is set, and the next frame counts another seek attempt.
                    int idx = HelperMethods.Random.Next(OneAround.Length);
                    while (numTries < OneAround.Length)
                    {
                        var offset = OneAround[idx];
                        var others = coord + offset;
                        if (_pathFinder.IsPathable(others))
                        {
                            _pathFinder.PathTo(others);
                            break;
                        }

                        ++numTries;
                        idx = HelperMethods.Random.Next(OneAround.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Hook for subclasses to drop a target while seeking; the base version keeps every live
        /// target.
        /// </summary>
        protected virtual bool IsTargetStillValid()
        {
            return true;
        }

        private void Attack()
        {
            // Each attack adds a fresh AttackAction component, and ActionFinishedHandler destroys
            // it when it finishes.
            var attackAction = gameObject.AddComponent<AttackAction>();
            attackAction.AttackDamage = _attackDamage;
            attackAction.ActionFinishedEvent += ActionFinishedHandler;

            var com = new Command(attackAction, _targetPrey);
            _commandQueue.AddWork(com);
            _state = PredatorState.Attacking;
        }

        private void ActionFinishedHandler(BaseAction obj)
        {
            if (!_targetPrey)
            {
                _state = PredatorState.Roaming;
            }
            else
            {
                // With a live target, Next(3) == 1 sends it back to roaming about one time in
                // three; otherwise it returns to Attack and queues another action on the next
                // frame.
                _state = HelperMethods.Random.Next(3) == 1 ? PredatorState.Roaming : PredatorState.Attack;
            }
            
            Destroy(obj);
        }

        /// <summary>
        /// Timer that makes Leave act at most once every 10 seconds.
        /// </summary>
        private float _elapsedLeave = 0f;
        private void Leave()
        {
            _elapsedLeave += Time.deltaTime;
            if (_elapsedLeave >= 10f)
            {
                _elapsedLeave = 0f;
                if (_waypointManager.Complete && !_pathFinder.IsPathing)
                {
                    // The despawn radius is the world block radius minus 4. For example, with a
                    // radius of 64, r is 60 and the predator despawns at a squared distance of
                    // 3600 or more. The height of transform.position is included in that distance.
                    int r = GameSettings.WorldSizeToBlockRadius(GameManager.WorldSize) - 4;
                    if (transform.position.sqrMagnitude >= r * r)
                        Despawn();
                    else
                    {
                        Coordinate edgeCoord;
                        // If no edge point is found or it is not pathable, nothing happens until
                        // the next 10 second tick.
                        if (FindMapEdge(out edgeCoord) && _pathFinder.IsPathable(edgeCoord))
                        {
                            _pathFinder.PathTo(edgeCoord);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Casts a random angle and takes the point at radius r from the world origin, e.g. 90
        /// degrees gives roughly (0, r). It returns the block above the top terrain there, or false
        /// after 100 failed lookups.
        /// </summary>
        private static bool FindMapEdge(out Coordinate edgeCoord)
        {
            edgeCoord = Coordinate.Zero;
            bool success = false;
            int pos = 0;
            int r = GameSettings.WorldSizeToBlockRadius(Engine.ChunkManager.WorldSize) - 4;
            do
            {
                // Pick a random direction to find an edge
                float dir = HelperMethods.Random.NextFloat(0, 360);
                Vector2 pt = new Vector2(Mathf.Cos(dir * Mathf.Deg2Rad), Mathf.Sin(dir * Mathf.Deg2Rad)) * r;

                success = HelperMethods.FindTopTerrainBlock((int)pt.x, (int)pt.y, out edgeCoord);
                if (success)
                {
                    edgeCoord += Coordinate.Up;
                }
                else
                {
                    ++pos;
                    if (pos >= 100)
                    {
                        break;
                    }
                }
            } while (!success);

            return success;
        }

        private void Despawn()
        {
            Destroy(gameObject);
        }

        /// <summary>
        /// Puts the predator back into Roaming with no target and a cleared seek count.
        /// </summary>
        public void ResetState()
        {
            _state = PredatorState.Roaming;
            _seekTimes = 0;
            _targetPrey = null;
        }
    }
}
