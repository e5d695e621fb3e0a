/*
 * Holds one pathfinding result: start and end, the ordered coordinates, a validity flag and the
 * coordinates' bounding box. SetPath stores a list, recomputes the box and raises
 * NotifyOnCompleteEvent. AssignPathWithoutNotify does the same without the event, and Notfiy
 * raises it later. PathImpactedByChange tests the box against a changed region, and enumeration
 * yields the stored coordinates in order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Pathfinding
{
    [Serializable]
    public class Path : IEnumerable<Coordinate>
    {
        /// <summary>
        /// min and max hold meaningful values only after a path list has been assigned.
        /// </summary>
        [SerializeField]
        private Coordinate start,
            end,
            min,
            max;

        [SerializeField]
        private List<Coordinate> path;

        [SerializeField]
        private bool valid;

        public Path(Coordinate start, Coordinate end)
        {
            this.start = start;
            this.end = end;

            // Starts with an empty list so enumeration works before any path is assigned.
            path = new List<Coordinate>();
        }

        public Coordinate Start { get { return start; } }

        public Coordinate End { get { return end; } }

        public Coordinate Min { get { return min; } }

        public Coordinate Max { get { return max; } }

        public bool Valid
        {
            get { return valid; }
            private set { valid = value; }
        }

        #region Events

        public event Action<Path> NotifyOnCompleteEvent;

        #endregion Events

        #region Methods

        /// <summary>
        /// This should only be called by the path map
        /// </summary>
        /// <param name="path"></param>
        public void SetPath(List<Coordinate> path, bool valid = true)
        {
            this.path = path;
            this.Valid = valid;

            // The box must be recomputed before listeners run, since they may call
            // PathImpactedByChange.
            ComputeMinMax();

            OnComplete();
        }

        /// <summary>
        /// Called by the PathMap that way OnComplete doesn't get called twice
        /// </summary>
        /// <param name="path"></param>
        public void AssignPathWithoutNotify(List<Coordinate> path, bool valid = true)
        {
            this.path = path;
            this.Valid = valid;

            ComputeMinMax();
        }

        public void Notfiy()
        {
            OnComplete();
        }

        private void OnComplete()
        {
            if (NotifyOnCompleteEvent != null)
            {
                NotifyOnCompleteEvent(this);
            }
        }

        /// <summary>
        /// With an empty list, min stays at MaxValue and max at MinValue, which gives an inverted
        /// box.
        /// </summary>
        private void ComputeMinMax()
        {
            min = Coordinate.MaxValue;
            max = Coordinate.MinValue;

            path.ForEach(p =>
            {
                min = Coordinate.Min(min, p);
                max = Coordinate.Max(max, p);
            });
        }

        /// <summary>
        /// Compares the path's coordinate box with the changed region using Unity Bounds, whose
        /// intersection test counts touching edges.
        /// </summary>
        public bool PathImpactedByChange(Coordinate min, Coordinate max)
        {
            Bounds boundsA = new Bounds();
            boundsA.SetMinMax(this.min.ToVector3(), this.max.ToVector3());
            Bounds boundsB = new Bounds();
            boundsB.SetMinMax(min.ToVector3(), max.ToVector3());

            return boundsB.Intersects(boundsA);
        }

        public IEnumerator<Coordinate> GetEnumerator()
        {
            foreach (Coordinate p in this.path)
            {
                yield return p;
            }
        }
        
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion Methods

        public override int GetHashCode()
        {
            // Depends only on start and end, not on the stored coordinates. Start and end add in
            // the same way, so a path from A to B hashes the same as one from B to A.
            return start.X + start.Y * 1024 + start.Z * 1024 * 1024 + end.X + end.Y * 1024 + end.Z * 1024 * 1024;
        }

        public int GetHashCode(Path obj)
        {
            return obj.GetHashCode();
        }
    }
}
