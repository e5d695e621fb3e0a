/*
 * Turns blocks of one object group into the model that matches which neighbouring grid cells are
 * occupied. `BlockConnections` is an order-free set of directions, and it serves as the key into
 * `connectionLookup`, which yields the replacement prefab. In `Awake` the processor subscribes to
 * `ObjectManager.OnInstancesModified`; each reported change to a connectable object queues its
 * cell and every neighbour cell into `toBeProcessed`. `Update` drains that queue once per frame.
 * For each queued cell that still holds a connectable object it computes the connection set, looks
 * it up, and swaps the block's model when the name differs. `updatedThisFrame` carries the cells
 * already swapped during the current pass.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.UI.BuildingTaskbar;
using Assets.Code.UI.Selection;
using Assets.Code.Utility;
using static Assets.Code.Utility.Engine;
using UnityEngine;

namespace Assets.Code.Processors
{
    /// <summary>
    /// Holds a set of directions without duplicates and without `Direction.None`. Two instances are
    /// equal when they hold the same directions in any order, and the hash is the sum of the enum
    /// values, which is also order-independent.
    /// </summary>
    [System.Serializable]
    public class BlockConnections : System.IEquatable<BlockConnections>, System.Collections.Generic.IEqualityComparer<BlockConnections>, System.IComparable<BlockConnections>
    {
        /// <summary>
        /// Unity serializes `List` fields but not `HashSet`, so uniqueness is enforced by
        /// `SetConnection` and `SetConnections` rather than by the collection.
        /// </summary>
        [UnityEngine.SerializeField]
        private System.Collections.Generic.List<Direction> directions = new System.Collections.Generic.List<Direction>();

        public BlockConnections(params Direction[] connections)
        {
            this.SetConnections(connections);
        }

        /// <summary>
        /// `ToArray` returns a fresh copy on each call, so callers cannot change the stored list
        /// through it.
        /// </summary>
        public Direction[] Directions
        {
            get
            {
                return this.directions.ToArray();
            }
        }

        public bool HasConnection(Direction direction)
        {
            return this.directions.Contains(direction);
        }

        /// <summary>
        /// Adds to the existing directions without clearing them. For example,
        /// `SetConnections(Left, Left, None)` on an empty set leaves just `[Left]`.
        /// </summary>
        public void SetConnections(params Direction[] dirs)
        {
            foreach (var dir in dirs)
            {
                if (dir != Direction.None && !this.directions.Contains(dir))
                {
                    this.directions.Add(dir);
                }
            }
        }

        public void SetConnection(Direction dir)
        {
            if (dir != Direction.None && !this.directions.Contains(dir))
            {
                directions.Add(dir);
            }
        }

        /// <summary>
        /// Because the setters never add duplicates, removing the first match removes the direction
        /// entirely; an absent direction leaves the list unchanged.
        /// </summary>
        public void RemoveConnection(Direction dir)
        {
            directions.Remove(dir);
        }

        /// <summary>
        /// Checks containment both ways, so order does not matter. `[Left, Right]` equals `[Right,
        /// Left]`, while `[Left]` against `[Left, Up]` passes the first loop but fails the `Any`
        /// check on `Up`. A null argument gives false.
        /// </summary>
        public bool Equals(BlockConnections cd)
        {
            if (System.Object.ReferenceEquals(cd, null))
            {
                return false;
            }

            var equal = true;
            foreach (var dir in this.directions)
            {
                if (!cd.directions.Contains(dir))
                {
                    equal = false;
                    break;
                }
            }

            if (equal && cd.directions.Any(c => !this.directions.Contains(c)))
            {
                equal = false;
            }

            return equal;
        }

        /// <summary>
        /// Orders by the direction-sum hash. It returns -1 when this sum is smaller, 0 when the two
        /// sets are equal under `==`, and 1 in every other case.
        /// </summary>
        public int CompareTo(BlockConnections other)
        {
            if (this.GetHashCode() < other.GetHashCode())
            {
                return -1;
            }
            if (this == other)
            {
                return 0;
            }
            
            return 1;
        }

        public override bool Equals(object obj)
        {
            return (obj is BlockConnections) && this.Equals((BlockConnections)obj);
        }

        /// <summary>
        /// A null left operand yields false whatever the right side is; otherwise the result comes
        /// from `Equals`, which returns false for a null right operand.
        /// </summary>
        public static bool operator ==(BlockConnections c1, BlockConnections c2)
        {
            if (System.Object.ReferenceEquals(c1, null))
            {
                return false;
            }
                
            return c1.Equals(c2);
        }

        /// <summary>
        /// A null left operand also yields false here, so with a null `c1` both `==` and `!=`
        /// report false.
        /// </summary>
        public static bool operator !=(BlockConnections c1, BlockConnections c2)
        {
            if (System.Object.ReferenceEquals(c1, null))
            {
                return false;
            }

            return !c1.Equals(c2);
        }

        /// <summary>
        /// Summing makes the hash independent of insertion order, so two sets that `Equals` treats
        /// as the same always share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            return this.directions.Sum(d => (int)d);
        }

        /// <summary>
        /// The `IEqualityComparer` members let an instance act as a comparer for collections keyed
        /// by connection sets. `x` must be non-null because the call goes through it.
        /// </summary>
        public bool Equals(BlockConnections x, BlockConnections y)
        {
            return x.Equals(y);
        }

        public int GetHashCode(BlockConnections obj)
        {
            return obj.GetHashCode();
        }
    }

    public class ConnectedBlocksProcessor : MonoBehaviour
    {
        /// <summary>
        /// Neighbour offsets used both when queuing cells after a change and when building a cell's
        /// connection set.
        /// </summary>
        public Direction[] validDirections;

        /// <summary>
        /// Prefabs whose names, together with `ObjectGroup`, count as connectable neighbours.
        /// </summary>
        public GameObject[] ConnectableObjects;

        /// <summary>
        /// Maps a connection set to the prefab that should stand in that cell; sets with no entry
        /// leave the block as it is.
        /// </summary>
        [UnityEngine.HideInInspector]
        public ConnectionDefinitions connectionLookup;

        // The name of this object, and any objects with this name can be auto-connected.
        public string ObjectGroup;

        /// <summary>
        /// Built once in `Awake` from `ConnectableObjects` plus `ObjectGroup`, and read by
        /// `IsConnectableNeighbour`.
        /// </summary>
        private HashSet<string> connectableNames;
        /// <summary>
        /// Cells waiting to be recomputed; being a set, a cell queued by several changes in one
        /// frame is processed once.
        /// </summary>
        private HashSet<Coordinate> toBeProcessed = new HashSet<Coordinate>();
        /// <summary>
        /// Cells swapped during the current `Update` pass. `IsConnectableNeighbour` treats them as
        /// occupied, so later cells in the same pass still see them as neighbours.
        /// </summary>
        private HashSet<Coordinate> updatedThisFrame = new HashSet<Coordinate>();

        private void Awake()
        {
            // One-time setup just for performance reasons
            this.connectableNames = new HashSet<string>(this.ConnectableObjects.Select(c => c.name));
            this.connectableNames.Add(this.ObjectGroup);

            // Subscribe to the ObjectManager so we can re-compute these locations if there's an instance change
            Engine.ObjectManager.OnInstancesModified += (go, added) =>
            {
                if (go.CompareTag("Untagged"))
                {
                    return; // Don't respond to caching
                }
                var dets = go.GetComponent<ObjectDetails>();
                // Only changes to objects whose name is connectable matter. Tracked objects
                // reaching this point must carry `ObjectDetails`, because `dets` is used without a
                // null check.
                if (this.connectableNames.Contains(dets.ObjectName))
                {
                    // The cell itself and every neighbour are queued, since a change here alters
                    // the connection sets of the surrounding blocks as well.
                    var pos = go.transform.position.VectorMidPointRound().ToCoordinate();
                    this.toBeProcessed.Add(pos);
                    foreach (var d in this.validDirections)
                    {
                        var delta = Directions.GetCoordinate(d);
                        this.toBeProcessed.Add(pos + delta);
                    }
                }
            };
        }

        /// <summary>
        /// Copying and then clearing the queue before the loop means that any cells queued while
        /// this pass runs are handled on a later frame, instead of changing the array being walked.
        /// </summary>
        private void Update()
        {
            if (this.toBeProcessed.Count > 0)
            {
                this.updatedThisFrame.Clear();
                var toProcess = this.toBeProcessed.ToArray();
                this.toBeProcessed.Clear();

                for (int i = 0; i < toProcess.Length; i++)
                {
                    var currentLocation = toProcess[i];

                    // Queued cells that now hold nothing connectable, such as the emptied cell of
                    // a removed block, are skipped. A cell holding only a `ConnectableObjects`
                    // item passes this check, but `UpdateModel` finds no `ObjectGroup` object
                    // there and does nothing.
                    if (this.IsConnectableNeighbour(currentLocation))
                    {
                        var connections = this.ComputeConnections(currentLocation);
                        if (this.connectionLookup.ContainsKey(connections))
                        {
                            this.UpdateModel(currentLocation, connections);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the `ObjectGroup` object in the cell, taking the first tagged match when there are
        /// several. It swaps only when its `ObjectName` differs from the replacement's, so
        /// recomputing an already correct block changes nothing.
        /// </summary>
        void UpdateModel(Coordinate itemLocation, BlockConnections connections)
        {
            var replacement = this.connectionLookup[connections];
            var current = this.GetObjectsByGroupAt(itemLocation, this.ObjectGroup);
            GameObject active = null;
            if (current.Length > 1)
            {
                active = current.FirstOrDefault(g =>
                {
                    if (g.CompareTag("Untagged")) return false;
                    var result = g.GetComponent<ObjectDetails>();
                    return result != null && result.ObjectGroup == this.ObjectGroup;
                });
            }
            else if (current.Length == 1)
            {
                active = current[0];
            }

            if (active != null)
            {
                var currentName = active.GetComponent<ObjectDetails>().ObjectName;
                var replacementName = replacement.GetComponent<ObjectDetails>().ObjectName;
                if (currentName != replacementName)
                {
                    // The cell is marked before the swap, so cells processed later in this pass
                    // count it as connectable.
                    this.updatedThisFrame.Add(itemLocation);

                    // Selection children are owned by a shape or a selection, so the owner
                    // performs the replacement rather than this method destroying the object
                    // directly.
                    if (active.CompareTag("SelectionChild"))
                    {
                        // With a `ShapeController` that implements `IReplaceable`, a new instance
                        // takes over the old transform and is handed to `Replace` at the old
                        // object's coordinate.
                        var controller = active.GetComponentInParent<ShapeController>();
                        if (controller != null)
                        {
                            var replaceable = controller as IReplaceable;
                            if (replaceable != null)
                            {
                                var rep = Instantiate(replacement);
                                rep.transform.position = active.transform.position;
                                rep.transform.rotation = active.transform.rotation;
                                rep.transform.localScale = active.transform.localScale;
                                replaceable.Replace(active.transform.position.ToCoordinate(), rep);
                            }
                        }
                        else
                        {
                            // Otherwise the first live selection holding this child replaces it
                            // from the prefab; when none holds it, the block stays as it is.
                            var manager = SelectionManager.Selections.FirstOrDefault(s => !s.Destroyed && s.Children.Contains(active));
                            if (manager != null)
                            {
                                manager.ReplaceChild(itemLocation, replacement);
                            }
                        }
                    }
                    else
                    {
                        // The transform is captured before `Destroy`, which Unity defers to the
                        // end of the frame. The old object is untracked first and the new one
                        // tracked before its transform is restored.
                        var pos = active.transform.position;
                        var rot = active.transform.rotation;
                        var scale = active.transform.localScale;
                        Engine.ObjectTracker.UntrackObject(active);

                        var det = active.GetComponent<ObjectDetails>();
                        if (det != null)
                        {
                            det.UnTrack();
                        }

                        Destroy(active);
                        var replace = Instantiate(replacement);

                        Engine.ObjectTracker.TrackObject(replace);
                        replace.transform.position = pos;
                        replace.transform.rotation = rot;
                        replace.transform.localScale = scale;
                    }
                }
            }
        }

        /// <summary>
        /// Collects every `validDirections` neighbour that is connectable. For example, a block
        /// whose only neighbour is on its left gets `[Left]` here, and the single-connection rule
        /// below makes it `[Left, Right]`.
        /// </summary>
        BlockConnections ComputeConnections(Coordinate blockPosition)
        {
            var c = new BlockConnections();
            foreach (var direction in this.validDirections)
            {
                var delta = Directions.GetCoordinate(direction);
                var testPosition = blockPosition + delta;
                if (this.IsConnectableNeighbour(testPosition))
                {
                    c.SetConnection(Directions.GetDirection(delta));
                }
            }

            // If there are no connections (ie, block is by itself), make it a line corridor
            if (!c.Directions.Any())
            {
                c.SetConnections(Direction.Right, Direction.Left);
            }
            else if (c.Directions.Length == 1)
            {
                // A single connection gains its opposite so the block reads as a straight run:
                // `Back` and `Front` pair, `Left` and `Right` pair, `Up` gets `Down`, and any
                // other direction gets `Up`.
                var current = c.Directions.First();
                c.SetConnection(current == Direction.Back ? Direction.Front : current == Direction.Front ? Direction.Back : (current == Direction.Left ? Direction.Right : current == Direction.Right ? Direction.Left : (current == Direction.Up ? Direction.Down : Direction.Up)));
            }

            return c;
        }

        /// <summary>
        /// True when the cell was swapped in this pass or any object with a connectable name sits
        /// there. `ObjectGroup` is always in the set, so the loop runs at least once.
        /// </summary>
        bool IsConnectableNeighbour(Coordinate pos)
        {
            foreach (var name in this.connectableNames)
            {
                var valid = this.updatedThisFrame.Contains(pos) || this.AnyObjectOfNameAt(pos, name);
                if (valid)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gathers active, tagged objects in the group from every tracked instance set and from the
        /// children of live selections, keeping those whose rounded position falls in `pos`.
        /// </summary>
        GameObject[] GetObjectsByGroupAt(Coordinate pos, string objectGroup)
        {
            var result = new System.Collections.Generic.List<GameObject>();
            foreach (var instanceSet in Engine.ObjectManager.ObjectInstances.Values)
            {
                result.AddRange(instanceSet.Where(o => o != null && o.activeSelf && !o.CompareTag("Untagged") && o.GetComponent<ObjectDetails>().ObjectGroup == objectGroup).Where(g => g.transform.position.VectorMidPointRound().ToCoordinate() == pos));
            }

            foreach (var selection in SelectionManager.Selections)
            {
                if(selection.Destroyed)
                {
                    continue;
                }
                foreach (var obj in selection.Children)
                {
                    if (obj == null || !obj.activeSelf || obj.CompareTag("Untagged"))
                    {
                        continue;
                    }

                    var det = obj.GetComponent<ObjectDetails>();
                    if (det != null && det.ObjectGroup == this.ObjectGroup)
                    {
                        if (obj.transform.position.VectorMidPointRound().ToCoordinate() == pos)
                        {
                            result.Add(obj);
                        }
                    }
                }
            }

            return result.ToArray();
        }


        /// <summary>
        /// Tracked instances are compared by `ToCoordinate` of their raw position. Selection
        /// children are matched by the selection's `ObjectName` and their rounded position, and the
        /// first hit ends the search.
        /// </summary>
        bool AnyObjectOfNameAt(Coordinate pos, string objectName)
        {
            var instances = Engine.ObjectManager.GetInstancesByName(objectName);
            if (instances.Any(i => i != null && !i.CompareTag("Untagged") && i.activeSelf && i.transform.position.ToCoordinate() == pos))
            {
                return true;
            }

            foreach (var selection in SelectionManager.Selections)
            {
                if (selection.Destroyed)
                {
                    continue;
                }

                if (selection.ObjectName == objectName)
                {
                    foreach (var obj in selection.Children)
                    {
                        if(obj == null || !obj.activeSelf || obj.CompareTag("Untagged"))
                        {
                            continue;
                        }

                        if(obj.transform.position.VectorMidPointRound().ToCoordinate() == pos)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
