/*
 * A* search node that scores a grid coordinate as its step cost from the parent plus a squared
 * Manhattan estimate to the goal. Nodes are ordered by that total so the cheapest can be chosen
 * first. The constructor and Init set the same fields and recompute costs, which lets an instance
 * be reused after Reset.
 */
using System;

namespace Assets.Code.Pathfinding.AStar
{
    public class Node : IComparable<Node>
    {
        private const DistanceHeuristic HEURISTIC_METHOD = DistanceHeuristic.Manhattan;
        private Coordinate _position;
        private Coordinate _goal;
        private Node _parent;

        private float _moveCost, _heuristic;

        public Node(Coordinate position, Node parent, Coordinate goal)
        {
            _position = position;
            _parent = parent;
            _goal = goal;
            ComputeCosts();
        }

        public float MoveCost { get { return _moveCost; } }
        public float Cost { get { return _moveCost + _heuristic; } }
        public Coordinate Position { get { return _position; } }
        public Node Parent { get { return _parent; } }
		public float Heuristic { get { return _heuristic; } }

        #region Pool
        /// <summary>
        /// This is the pooled counterpart of the constructor; call it on a node that has been Reset
        /// to reuse it.
        /// </summary>
        public void Init(Coordinate position, Node parent, Coordinate goal)
        {
            _position = position;
            _parent = parent;
            _goal = goal;
            ComputeCosts();
        }

        #endregion

        private void ComputeCosts()
        {
            // Without a parent the move cost is not written, so it keeps its earlier value: zero
            // for a new node, or whatever a reused node last held.
            if (_parent != null)
                _moveCost = ComputeMoveCost();
            _heuristic = ComputeHeuristic();
        }

        private float ComputeHeuristic()
        {
            float cost = 0;

		            Coordinate delta = _goal - _position;
		            int dX = Math.Abs(delta.X), dY = Math.Abs(delta.Y), dZ = Math.Abs(delta.Z);
		            cost = (dX + dY + dZ);

            // Squared Manhattan distance: a delta of (2, -1, 0) sums to 3, giving 9.
            return cost * cost;
        }

        private float ComputeMoveCost()
        {
            // This is the squared length of the single step from the parent, for example 1 for an
            // axis neighbour. The parent's own cost is not added.
            Coordinate diff = _parent._position - _position;
            float len = diff.LengthSquared();
            return len;
        }

        public int CompareTo(Node other)
        {
            // Equal totals return 0, so tie order depends on the caller's collection.
            return Cost.CompareTo(other.Cost);
        }

        /// <summary>
        /// The cost fields are left unchanged here; Init recomputes them.
        /// </summary>
        public void Reset()
        {
            _position = Coordinate.Zero;
            _goal = Coordinate.Zero;
            _parent = null;
        }
    }
}
