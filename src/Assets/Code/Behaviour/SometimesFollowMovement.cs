/*
 * Drives an animal between three states: Idle decides what to do, and the two search states each
 * run for one frame, try to start a path, then return to Idle. When a follow period has ended, the
 * animal either rolls to follow a nearby creature with a matching tag or, after an idle wait,
 * walks to a random surface cell within sight. While following, it re-paths near the target after
 * each idle wait and drops the target when no nearby cell can be reached.
 */
using System;
using System.Linq;
using Assets.Code.Attributes;
using Assets.Code.Library;
using Assets.Code.Pathfinding;
using Assets.Code.Utility;
using Newtonsoft.Json;
using UnityEngine;

namespace Assets.Code.Behaviour
{
    internal class SometimesFollowMovement : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance as the overlap query buffer; at most 32 hits are seen per
        /// query.
        /// </summary>
        private static Collider[] _hitResults = new Collider[32];

        /// <summary>
        /// Horizontal offsets in the square spanning -4 to 4 on x and z around a target, sorted
        /// farthest first by squared length.
        /// </summary>
        private static Coordinate[] Around = new CubicIterator(new Coordinate(-4, 0, -4), new Coordinate(4, 0, 4))
            .OrderByDescending(c => c.LengthSquared())
            .ToArray();

        /// <summary>
        /// Identity index order, so Around[Order[i]] is Around[i].
        /// </summary>
        private static int[] Order = Enumerable.Range(0, Around.Length).ToArray();

        [JsonIgnore]
        [SerializeField]
        [Range(0, 1f)]
        private float _chanceToFollow = 0.5f;
        [JsonIgnore]
        [SerializeField]
        private float _followTimeMin = 30f;
        [JsonIgnore]
        [SerializeField]
        private float _followTimeMax = 600f;
        [JsonIgnore]
        [SerializeField]
        private float _idleTimeMin = 1f;
        [JsonIgnore]
        [SerializeField]
        private float _idleTimeMax = 20f;

        [JsonIgnore]
        [SerializeField]
        private string[] _followTags;
        /// <summary>
        /// Length of the current follow period; if it is 0, the first Idle tick treats following as
        /// already ended.
        /// </summary>
        [SerializeField]
        private float _followTime;
        [SerializeField]
        private float _idleTime;
        [SerializeField]
        private BehaviourState _state;

        [SerializeField][JsonIgnore] private AnimalInfo _animalInfo;
        [SerializeField][JsonIgnore] private Pathfinder _pathFinder;
        [SerializeField][JsonIgnore] private WaypointManager _waypointManager;
        [SerializeField] private GameObject _followTarget;

        private float _elapsed;
        private float _idleElapsed;

        private void Awake()
        {
            _idleTime = HelperMethods.Random.NextFloat(_idleTimeMin, _idleTimeMax);
        }

        private void Update()
        {
            _elapsed += Time.deltaTime;
            switch (_state)
            {
                case BehaviourState.Idle:
                    ChooseBehaviour();
                    break;
                case BehaviourState.FindFollowTarget:
                    FindFollowTarget();
                    _state = BehaviourState.Idle;
                    break;
                case BehaviourState.FindRandomTarget:
                    FindRandomTarget();
                    _state = BehaviourState.Idle;
                    break;
            }
        }

        private void ChooseBehaviour()
        {
            if (!_waypointManager.Complete || _pathFinder.IsPathing)
                return;
            // _elapsed counts time since the last follow target was chosen; at or past _followTime
            // the follow period is over.
            if (_elapsed >= _followTime)
            {
                _followTarget = null;
                if (HelperMethods.Random.NextDouble() <= _chanceToFollow)
                {
                    _state = BehaviourState.FindFollowTarget;
                    return;
                }
                // The idle timer only advances on ticks where the follow roll fails.
                _idleElapsed += Time.deltaTime;
                if (!(_idleElapsed >= _idleTime))
                    return;
                _idleElapsed = 0f;
                _idleTime = HelperMethods.Random.NextFloat(_idleTimeMin, _idleTimeMax);
                _state = BehaviourState.FindRandomTarget;
            }
            else
            {
                if (!(_followTarget != null))
                    return;
                _idleElapsed += Time.deltaTime;
                if (!(_idleElapsed >= _idleTime))
                    return;
                _idleElapsed = 0f;
                _idleTime = HelperMethods.Random.NextFloat(_idleTimeMin, _idleTimeMax);
                // On failure, setting _elapsed to _followTime ends the follow period so the next
                // Idle tick decides afresh.
                if (TryPathNearTarget(_followTarget))
                    return;
                _followTarget = null;
                _elapsed = _followTime;
            }
        }

        private void FindRandomTarget()
        {
            // Picks a random offset within about SightRadius on x and z. The target is the cell
            // above the top terrain block there, and nothing happens if no such block exists or
            // that cell is not pathable.
            var xTarget = (int)transform.position.x + HelperMethods.Random.Next(-(int)_animalInfo.SightRadius, (int)_animalInfo.SightRadius);
            var zTarget = (int)transform.position.z + HelperMethods.Random.Next(-(int)_animalInfo.SightRadius, (int)_animalInfo.SightRadius);
            Coordinate cell;
            if (!HelperMethods.FindTopTerrainBlock(xTarget, zTarget, out cell) || !_pathFinder.IsPathable(cell + Coordinate.Up))
                return;
            _pathFinder.PathTo(cell + Coordinate.Up);
        }

        private void FindFollowTarget()
        {
            // Only the first hit with a listed tag that can be reached near it becomes the target,
            // and choosing it restarts the follow timer with a random length.
            var hitCount = Physics.OverlapSphereNonAlloc(transform.position, _animalInfo.SightRadius, _hitResults, HelperMethods.KinAndAnimalsLayers);
            for (int i = 0; i < hitCount; i++)
            {
                var hit = HelperMethods.ColliderToGameObject(_hitResults[i]);
                if (_followTags.Any(f => hit.CompareTag(f)) && TryPathNearTarget(hit))
                {
                    _elapsed = 0f;
                    _followTime = HelperMethods.Random.NextFloat(_followTimeMin, _followTimeMax);
                    _followTarget = hit;
                    break;
                }
            }
        }

        private bool TryPathNearTarget(GameObject target)
        {
            var targetCoord = target.transform.position.ToCoordinate();
            // The starting offset shifts with whole seconds of game time, and the loop then wraps
            // through every offset once, so successive calls try different nearby cells first.
            var order = (int)UnityEngine.Time.time % Around.Length;
            for (int i = 0; i < Around.Length; i++)
            {
                var offset = Around[Order[order]];
                var nearTarget = targetCoord + offset;
                Coordinate cell;
                if (HelperMethods.FindTopTerrainBlock(nearTarget.X, nearTarget.Z, out cell))
                {
                    var nearCell = cell + Coordinate.Up;
                    if (_pathFinder.IsPathable(nearCell))
                    {
                        _pathFinder.PathTo(nearCell);
                        return true;
                    }
                }
                order++;
                if (order >= Around.Length)
                    order = 0;
            }

            return false;
        }

        private enum BehaviourState
        {
            Idle,
            FindFollowTarget,
            FindRandomTarget,
        }
    }
}
