/*
 * Tracks the grid cells around an object where workers can stand, stores them as offsets from the
 * object's position, and gives each free cell to one worker. Cells come from empty blocks with
 * solid ground beneath, found around the object's EntityVolume collider cells, or from the ring of
 * neighbouring offsets when there is no volume or it has no collider cells. AssignWorker builds
 * the cells on first use, then hands out the first free or dead-occupied cell in an order that
 * puts rotated custom offsets first and nearer offsets after. RejectLocation, DisableLocation and
 * UnAssignWorker take cells or workers out, and ResetLocations returns rejected cells after a
 * cooldown. The locations map, allocatedWorkers and the _allocated count are updated together by
 * the methods that assign, free, reject or reset.
 */
using Assets.Code.Attributes;
using Assets.Code.Library;
using Assets.Code.Terrain;
using Assets.Code.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Assets.Code.Entities;

namespace Assets.Code.Commands
{
    public class WorkPlace : MonoBehaviour
    {
        /// <summary>
        /// Offsets set in the Unity inspector and left out of JSON; they are rotated with the
        /// object before use and are placed first in the assignment order.
        /// </summary>
        [JsonIgnore]
        [SerializeField]
        private List<Coordinate> customLocations = new List<Coordinate>();
        /// <summary>
        /// Cached assignment order rebuilt by CacheLocations; null until the first rebuild.
        /// </summary>
        private List<Coordinate> orderedLocations;

        /// <summary>
        /// Offset to occupying worker; a null value marks a free cell.
        /// </summary>
        private Dictionary<Coordinate, GameObject> locations = new Dictionary<Coordinate, GameObject>();
        /// <summary>
        /// Cells a worker could not use; they stay out of locations until ResetLocations returns
        /// them.
        /// </summary>
        private HashSet<Coordinate> rejectedLocations = new HashSet<Coordinate>();

        /// <summary>
        /// Every offset in the cube from -1 to +1 on each axis, except the object's own cell.
        /// </summary>
        private static readonly Coordinate[] StandardLocations = new CubicIterator(-Coordinate.One, Coordinate.One).Where(c => c != Coordinate.Zero).ToArray();
        /// <summary>
        /// Number of occupied cells; IsPlaceAvailable compares it with locations.Count.
        /// </summary>
        private int _allocated = 0;
        private EntityVolume _entityVolume;

        /// <summary>
        /// Set whenever the location set changes, so the next CacheLocations rebuilds the order.
        /// </summary>
        private bool _dirty = false;

        /// <summary>
        /// Removed from locations each time AddStandardLocations or AssignWorker runs; Clear and
        /// ResetLocations leave this set intact.
        /// </summary>
        private HashSet<Coordinate> disabledLocations = new HashSet<Coordinate>();

        /// <summary>
        /// Real time at which a rejection last left no free cell; ResetLocations waits 10 seconds
        /// from it.
        /// </summary>
        private float _unavailableTimer;

        /// <summary>
        /// Worker to assigned offset, the reverse of the occupied entries in locations.
        /// </summary>
        private Dictionary<GameObject, Coordinate> allocatedWorkers = new Dictionary<GameObject, Coordinate>();

        /// <summary>
        /// Usable and rejected offsets together, each listed once.
        /// </summary>
        public IEnumerable<Coordinate> AllLocations => locations.Keys.Concat(rejectedLocations).Distinct();

        /// <summary>
        /// Counts rejected cells as present, so it is true only when neither usable nor rejected
        /// cells exist.
        /// </summary>
        public bool Empty => locations != null && locations.Count == 0 && rejectedLocations.Count == 0;

        public bool IsPlaceAvailable
        {
            get
            {
                // Rebuilds the order first when it is dirty; for example, 3 occupied out of 5
                // cells gives true.
                CacheLocations();
                return _allocated < locations.Count;
            }
        }

        /// <summary>
        /// True when cells have been rejected and none are left to assign.
        /// </summary>
        public bool AllRejected => rejectedLocations.Count > 0 && locations.Count == 0;

        private IEnumerable<Coordinate> RotatedCustomLocations()
        {
            // Offsets are rotated by the rotation point's orientation; TransformDirection ignores
            // position, so the results stay relative to the object.
            Transform rotPoint = this.gameObject.FindRotationPoint();
            return customLocations.Select(c => rotPoint.TransformDirection(c.ToVector3()).VectorMidPointRound().ToCoordinate());
        }

        public void CreateWorkplaces()
        {
            if (_entityVolume == null)
            {
                _entityVolume = GetComponent<EntityVolume>();
            }

            if (_entityVolume == null)
            {
                AddStandardLocations();
                return;
            }
            else
            {
                // Collider cells are sorted lowest first, so the 20-cell cap below fills from the
                // bottom cells.
                Coordinate[] coords = _entityVolume.ComputeColliderCoords().OrderBy(o => o.Y).ToArray();
                if (coords.Length == 0)
                {
                    AddStandardLocations();
                    return;
                }

                // Reached only with collider cells; drops old cells, rejections and assignments
                // before rebuilding.
                Clear();
                Coordinate base_Coordinate = transform.position.ToCoordinate();
                int count = 0;

                foreach (Coordinate coord in coords)
                {
                    // Scans the cube one block around each collider cell; a neighbour shared by
                    // two collider cells is counted once, because AddLocation refuses duplicates.
                    CubicIterator iterator = new CubicIterator(coord - Coordinate.One, coord + Coordinate.One);
                    foreach (Coordinate iter in iterator)
                    {
                        // If current block is empty
                        if (Engine.TerrainEntity[iter].Empty)
                        {
                            // If block below then add 
                            if (!Engine.TerrainEntity[iter + Coordinate.Down].Empty)
                                if (AddLocation(iter - base_Coordinate))
                                    count++;
                        }

                        // Don't go too big
                        if (count >= 20) return;
                    }
                }
            }
        }

        /// <summary>
        /// Adds the neighbour ring without clearing, so it merges with any cells already present,
        /// then drops disabled offsets.
        /// </summary>
        public void AddStandardLocations()
        {
            for (int i = 0; i < StandardLocations.Length; i++)
            {
                AddLocation(StandardLocations[i]);
            }

            if (disabledLocations != null)
            {
                foreach (Coordinate dis in disabledLocations)
                {
                    locations.Remove(dis);
                }
            }
        }

        /// <summary>
        /// Returns true only for a new offset; the new cell starts free and marks the order dirty.
        /// </summary>
        public bool AddLocation(Coordinate offset)
        {
            bool success = false;
            if (!locations.ContainsKey(offset))
            {
                success = true;
                locations.Add(offset, null);
                _dirty = true;
            }
            return success;
        }

        public bool AssignWorker(GameObject workerGO, out Coordinate location)
        {
            // Builds cells lazily on the first assignment; once any cell exists or was rejected,
            // nothing is rebuilt here.
            if (locations.Count + rejectedLocations.Count == 0)
            {
                CreateWorkplaces();
            }

            // Applies disabled offsets before choosing, so a disabled cell cannot be handed out.
            disabledLocations.ForEach(d => locations.Remove(d));

            // A worker already placed keeps its cell while that cell still exists; otherwise the
            // stale entry is dropped and the count is lowered.
            if (allocatedWorkers.TryGetValue(workerGO, out location))
            {
                if (locations.ContainsKey(location))
                    return true;
                allocatedWorkers.Remove(workerGO); // its place was disabled since
                _allocated--;
            }

            // Quick exit when every cell is counted as taken, for example 4 allocated out of 4
            // cells.
            if (_allocated >= locations.Count) return false;

            CacheLocations();

            // Walks custom offsets first, then nearer offsets; entries not in locations, such as
            // custom offsets never added as cells, are skipped.
            for (int i = 0; i < orderedLocations.Count; i++)
            {
                Coordinate key = orderedLocations[i];
                if (rejectedLocations.Contains(key)) continue;

                if (locations.ContainsKey(key))
                {
                    // A cell whose worker is in the dead list is reused; IsDead also drops that
                    // worker's allocation and lowers the count.
                    if (locations[key] == null || IsDead(locations[key]))
                    {
                        if (!allocatedWorkers.ContainsKey(workerGO))
                        {
                            allocatedWorkers.Add(workerGO, key);
                        }

                        locations[key] = workerGO;
                        location = key;

                        _allocated++;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Rebuilds when dirty, or when cells exist but no order is cached. Custom offsets go first
        /// and Distinct keeps each offset's first position, so a custom offset that is also a cell
        /// keeps its priority. The other cells are ordered by the squared length of the offset, so
        /// (1,0,0) with 1 comes before (1,1,1) with 3.
        /// </summary>
        private void CacheLocations()
        {
            if (_dirty || (locations.Count > 0 && (orderedLocations == null || orderedLocations.Count == 0)))
            {
                Vector3 pos = transform.position;
                Dictionary<Coordinate, GameObject>.KeyCollection locationKeys = locations.Keys;
                IEnumerable<Coordinate> rotatedCustomLocations = this.RotatedCustomLocations();
                orderedLocations = rotatedCustomLocations
                                       .Concat(locationKeys.OrderBy(l => (l.ToVector3() + pos - pos).sqrMagnitude))
                                       .Distinct().ToList();
                _dirty = false;
            }
        }

        /// <summary>
        /// Ignores null; frees the worker's allocation and clears every cell still holding it.
        /// </summary>
        public void UnAssignWorker(GameObject worker)
        {
            if (worker == null)
            {
                return;
            }

            if (allocatedWorkers.Remove(worker))
            {
                _allocated--;
            }

            List<Coordinate> removed = new List<Coordinate>();
            // Keys are collected first because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (KeyValuePair<Coordinate, GameObject> location in locations)
            {
                if (location.Value == worker)
                {
                    removed.Add(location.Key);
                }
            }

            removed.ForEach(k => locations[k] = null);
        }

        /// <summary>
        /// Has a side effect: a dead worker loses its allocation and lowers the count, so its cell
        /// can be reused.
        /// </summary>
        private bool IsDead(GameObject go)
        {
            if (KinInfo.DeadKin.Contains(go))
            {
                if (allocatedWorkers.Remove(go))
                {
                    _allocated--;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing for an offset not currently in locations. An occupied cell lowers the count
        /// before the cell moves to the rejected set. The allocation removed is the given worker's,
        /// or else the first worker mapped to that offset.
        /// </summary>
        public void RejectLocation(Coordinate location, GameObject worker = null)
        {
            if (locations.ContainsKey(location))
            {
                if (locations[location] != null)
                {
                    _allocated--;
                }

                rejectedLocations.Add(location);
                locations.Remove(location);

                if (worker == null)
                {
                    GameObject remove = null;
                    bool found = false;
                    foreach (KeyValuePair<GameObject, Coordinate> key in allocatedWorkers)
                    {
                        if (key.Value == location)
                        {
                            remove = key.Key;
                            found = true;
                            break;
                        }
                    }

                    if (found)
                    {
                        allocatedWorkers.Remove(remove);
                    }
                }
                else
                {
                    allocatedWorkers.Remove(worker);
                }

                // Starts the ResetLocations cooldown only when this rejection leaves no free cell.
                if (!IsPlaceAvailable)
                {
                    _unavailableTimer = Time.realtimeSinceStartup;
                }
            }
        }

        /// <summary>
        /// Keeps custom and disabled offsets, and marks the order dirty so it is rebuilt.
        /// </summary>
        public void Clear()
        {
            rejectedLocations.Clear();
            locations.Clear();
            allocatedWorkers.Clear();
            _dirty = true;
            _allocated = 0;
        }

        /// <summary>
        /// Ignored within 10 real-time seconds of the last time rejections left no free cell.
        /// Otherwise rejected cells come back free, all occupants and allocations are cleared, and
        /// an empty set is rebuilt from an enabled volume. The standard ring is then added on top,
        /// which also removes disabled offsets.
        /// </summary>
        public void ResetLocations()
        {
            if (Time.realtimeSinceStartup - _unavailableTimer < 10f)
            {
                return;
            }

            rejectedLocations.ForEach(r =>
            {
                if (!locations.ContainsKey(r))
                {
                    locations.Add(r, null);
                }
            });

            // Keys are copied first, since assigning values while enumerating Keys invalidates the
            // enumerator.
            Coordinate[] locationKeys = locations.Keys.ToArray();

            foreach (Coordinate locationKey in locationKeys)
            {
                locations[locationKey] = null;
            }

            rejectedLocations.Clear();
            allocatedWorkers.Clear();
            _allocated = 0;
            _dirty = true;

            if (locations.Count == 0 && _entityVolume != null && _entityVolume.enabled)
            {
                CreateWorkplaces();
            }

            AddStandardLocations();
        }

        /// <summary>
        /// Editor drawing: occupied cells in blue (free cells are not drawn), rejected cells in red
        /// and custom offsets in yellow, each as a unit cube at the object's rounded position plus
        /// the offset.
        /// </summary>
        private void OnDrawGizmos()
        {
            Gizmos.color = Color.green;
            foreach (KeyValuePair<Coordinate, GameObject> location in locations)
            {
                Vector3 pos = location.Key.ToVector3() + transform.position.VectorMidPointRound();
                if (location.Value != null)
                {
                    Gizmos.color = Color.blue;
                    Gizmos.DrawWireCube(pos + HelperMethods.HalfVector3, new Vector3(1f, 1f, 1f));
                }
            }

            Gizmos.color = Color.red;
            foreach (Coordinate r in rejectedLocations)
            {
                Vector3 pos = r.ToVector3() + transform.position.VectorMidPointRound();
                Gizmos.DrawWireCube(pos + HelperMethods.HalfVector3, new Vector3(1f, 1f, 1f));
            }

            Gizmos.color = Color.yellow;
            foreach (Coordinate cust in RotatedCustomLocations())
            {
                Vector3 pos = cust.ToVector3() + transform.position.VectorMidPointRound();
                Gizmos.DrawWireCube(pos + HelperMethods.HalfVector3, new Vector3(1f, 1f, 1f));
            }
        }

        /// <summary>
        /// Only records the offset; the cell is removed on the next AssignWorker or
        /// AddStandardLocations.
        /// </summary>
        public void DisableLocation(Coordinate loc)
        {
            if (!disabledLocations.Contains(loc))
            {
                disabledLocations.Add(loc);
            }
        }

        /// <summary>
        /// Checks the allocation map, not whether the worker's cell still exists.
        /// </summary>
        public bool IsAssigned(GameObject worker)
        {
            return allocatedWorkers.ContainsKey(worker);
        }
    }
}
