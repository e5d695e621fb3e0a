/*
 * Turns a character's path requests into waypoints by running A* and feeding the result to its
 * WaypointManager. PathTo first checks, through flood-fill path IDs, that the start and target
 * share a region. It then either runs the search to the end at once or spreads it over frames in a
 * coroutine, and the finished path is pushed as waypoints. Awake fetches the sibling components
 * and Start builds the search around PathValidator.WalkableMethod, so PathTo relies on both having
 * run.
 */
using System.Collections;
using Assets.Code.Attributes;
using Assets.Code.Library;
using Assets.Code.Pathfinding.AStar;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Pathfinding
{
    [RequireComponent(typeof (WaypointManager))]
    [RequireComponent(typeof (PathValidator))]
    public class Pathfinder : MonoBehaviour
    {
        private WaypointManager _waypointManager;
        private CharacterSteering _steering;
        private PathValidator _pathValidator;

        [SerializeField]
        private Coordinate _currentPathTarget;
        private AStarSearch _astar;
        /// <summary>
        /// Set in Start when a KinInfo component is present; such characters always path in a
        /// single call.
        /// </summary>
        private bool _isKin;

        private IEnumerator _currentPathRoutine;
        public Coordinate CurrentPathTarget => _currentPathTarget;

        /// <summary>
        /// True only after a search has run to the end; it stays false when the character is
        /// jumping or the target lies in an unconnected region.
        /// </summary>
        public bool Complete { get; private set;}

        private void Awake()
        {
            _steering = GetComponent<CharacterSteering>();
            _pathValidator = GetComponent<PathValidator>();
            _waypointManager = GetComponent<WaypointManager>();
        }

        private void Start()
        {
            _isKin = GetComponent<KinInfo>() != null;
            _astar = new AStarSearch(_pathValidator.WalkableMethod);
        }

        public void PathTo(Coordinate target, bool doQuick = false)
        {
            if (_isKin)
                doQuick = true;

            // Stops a search still in progress, so an older search cannot add its waypoints after
            // the new one.
            if(IsPathing && _currentPathRoutine != null)
                StopCoroutine(_currentPathRoutine);


            if (doQuick)
            {
                Complete = false;
                // While jumping the request is dropped and the old waypoints are kept.
                if (!_steering.IsJumping)
                {
                    _currentPathTarget = target;
                    _waypointManager.Clear();
                    var positionToPathFrom = transform.position.VectorMidPointRound().ToCoordinate();
                    if (IsPathable(positionToPathFrom, target))
                    {
                        _astar.Setup(positionToPathFrom, target);
                        // Runs the whole search within this frame, so its cost grows with the size
                        // of the search.
                        while (!_astar.Completed)
                        {
                            _astar.ProcessNext();
                        }

                        Complete = true;
                        CreateWaypoints();
                    }
                }
            }
            else
            {
                _currentPathRoutine = PathToOverTime(target, doQuick);
                StartCoroutine(_currentPathRoutine);
            }
        }

        public bool IsPathing { get; private set; }

        private IEnumerator PathToOverTime(Coordinate target, bool doQuick)
        {
            IsPathing = true;
            Complete = false;
            if (!_steering.IsJumping)
            {
                _currentPathTarget = target;
                _waypointManager.Clear();
                var positionToPathFrom = transform.position.VectorMidPointRound().ToCoordinate();
                if (IsPathable(positionToPathFrom, target))
                {
                    _astar.Setup(positionToPathFrom, target);

                    int count = 0;
                    while (!_astar.Completed)
                    {
                        _astar.ProcessNext();
                        count++;
                        // Yields after PathfindingIterationsPerTick steps so that a long search
                        // spans several frames; with a setting of 50, a 120-step search finishes
                        // during the third frame.
                        if (count >= Engine.GameProperties.PathfindingIterationsPerTick)
                        {
                            count = 0;
                            yield return null;

                        }
                    }

                    Complete = true;
                    CreateWaypoints();
                }
            }
            IsPathing = false;
        }

        /// <summary>
        /// Walks Path from its last index down to 0, so Path[Count-1] becomes the first waypoint;
        /// when this character is the owner, each AddWaypoint is also sent to other clients.
        /// </summary>
        private void CreateWaypoints()
        {
            for (int i = _astar.Path.Count - 1; i >= 0; i--)
            {
                _waypointManager.AddWaypoint(_astar.Path[i].ToVector3());
            }
        }

        public bool IsPathable(Coordinate pos)
        {
            return IsPathable(transform.position.VectorMidPointRound().ToCoordinate(), pos);
        }

        /// <summary>
        /// Cells with PathID 0 are never reachable. Equal IDs share a region; otherwise the IDs
        /// must have been linked through AddMap, so after AddMap(4, 9) IDs 4 and 9 count as
        /// connected.
        /// </summary>
        public static bool IsPathable(Coordinate a, Coordinate b)
        {
            var id1 = Engine.TerrainEntity[a].PathID;
            var id2 = Engine.TerrainEntity[b].PathID;

            var valid = id1 != 0 && id2 != 0 && (id1 == id2 || Engine.PathFloodFillManager.IsSameGroup(id1, id2));

            return valid;
        }
    }
}
