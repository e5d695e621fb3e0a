/*
 * Runs an A* search over Coordinates one step at a time, so the work can be spread across calls
 * such as frames. Setup seeds the start node and resets state. Each ProcessNext then either
 * evaluates one neighbour of the current node or pops the cheapest open node into the closed set.
 * Checker keeps the position-keyed open and closed dictionaries in step with the cost-sorted open
 * list, and ProcessNode decides whether a neighbour is new or a cheaper route to a known position.
 * When the goal is popped or the open set empties, Path is filled by walking Parent links back to
 * the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Assets.Code.Pathfinding.AStar
{
    public sealed class AStarSearch
    {
        /// <summary>
        /// The delegate gets the current and neighbour positions and decides whether that step is
        /// allowed. Init runs here so that Setup clears existing collections rather than null ones.
        /// </summary>
        public AStarSearch(Func<Coordinate, Coordinate, bool> isWalkableMethod)
        {
            _isWalkable = isWalkableMethod;
            Init();
        }

        /// <summary>
        /// Open nodes grouped by Cost. Several nodes can share one key, and the lowest key is taken
        /// first.
        /// </summary>
        private SortedList<float, List<Node>> _openList;
        /// <summary>
        /// Open and closed nodes by position. ProcessNode only compares against the first entry in
        /// each list.
        /// </summary>
        private Dictionary<Coordinate, List<Node>> _openCheck;
        private Dictionary<Coordinate, List<Node>> _closedCheck;

        private Coordinate _start;
        private Coordinate _goal;
        private Func<Coordinate, Coordinate, bool> _isWalkable;

        public bool Completed { get { return _completed; } }
        public bool FoundPath { get { return _foundPath; } }
        /// <summary>
        /// Filled in reverse, with the end node's position first and the start last.
        /// </summary>
        public List<Coordinate> Path;
        private HashSet<Coordinate> _invalid;

        private void Init()
        {
            Path = new List<Coordinate>();

            _openList = new SortedList<float, List<Node>>();
            _openCheck = new Dictionary<Coordinate, List<Node>>();
            _closedCheck = new Dictionary<Coordinate, List<Node>>();
            _invalid = new HashSet<Coordinate>();
        }

        /// <summary>
        /// Call this before ProcessNext for every search. It clears all prior state and puts only
        /// the start node in the open structures, so the first ProcessNext pops it.
        /// </summary>
        public void Setup(Coordinate start, Coordinate goal)
        {
            Path.Clear();
            _start = start;
            _goal = goal;
            _foundPath = false;
            _cheapestClosed = null;

            _completed = false;
            _openList.Clear();
            _openCheck.Clear();
            _closedCheck.Clear();
            _invalid.Clear();

            _startNode = new Node(start, null, goal);
            Checker(_openCheck, _startNode, 1);
        }

        private bool _completed, _foundPath;
        private Node _startNode, _cheapestClosed;

        /// <summary>
        /// Every offset from -1 to 1 produced by CubicIterator except zero, meaning all direct
        /// neighbours. EvaluateNeighbours walks this array by index.
        /// </summary>
        private static readonly Coordinate[] OneAround = new CubicIterator(new Coordinate(-1), new Coordinate(1))
            .Where(c => c != Coordinate.Zero).ToArray();

        /// <summary>
        /// Each call does one unit of work and returns, so callers keep calling until Completed is
        /// true.
        /// </summary>
        public void ProcessNext()
        {
            if (_completed)
                return;

            // While a node's neighbours are pending, each call handles exactly one of them before
            // any new node is popped.
            if (_evaluatingNeighbours)
            {
                EvaluateNeighbours(_current);
                return;
            }
            if(this._openCheck.Count == 0)
            {
                this._completed = true;
                this._foundPath = false;
                // Takes the start node out of the closed set. If it was the only closed node, the
                // search ends with an empty Path.
                Checker(this._closedCheck, this._startNode, -1);//FIX for cheapest path to interrupting node.
                if (this._closedCheck.Count == 0)
                    return;

                // No route reached the goal, so the path leads to the closed node with the lowest
                // Cost instead, giving a partial route.
                _current = this._cheapestClosed;
                if(_current != null)
                {
                    while(_current.Position != _start)
                    {
                        Path.Add(_current.Position);
                        _current = _current.Parent;
                    }
                    Path.Add(_start);
                }
                return;
            }

            // Picks the first node queued under the lowest Cost key, so ties keep insertion order.
            _current = this._openList[this._openList.Keys.Min()][0];

            Checker(this._openCheck, _current, -1);
            Checker(this._closedCheck, _current, 1);
            // Tracked as nodes close so that a failed search can still build a best partial path.
            _cheapestClosed = ComputeCheapestNode(_cheapestClosed, _current);

            if (_current.Position == _goal)
            {
                while (_current.Position != _start)
                {
                    Path.Add(_current.Position);
                    _current = _current.Parent;
                }
                Path.Add(_start);
                this._completed = true;
                this._foundPath = true;
                return;
            }
            _evaluatingNeighbours = true;
            _neighbourIndex = 0;
            EvaluateNeighbours(_current);
        }

        /// <summary>
        /// Adds (delta &gt; 0) or removes (delta &lt; 0) a node from a position dictionary, and
        /// mirrors the change in _openList when the dictionary is _openCheck. A delta of zero adds
        /// only if the position already has an entry.
        /// </summary>
        private void Checker(Dictionary<Coordinate, List<Node>> checkList, Node node, int delta)
        {
            List<Node> nodes;
            if (checkList.TryGetValue(node.Position, out nodes))
            {
                //Checker Hit
                if(delta < 0)
                {
                    nodes.Remove(node);
                    if(nodes.Count == 0)
                    {
                        checkList.Remove(node.Position);
                    }
                    
                    List<Node> openNodes;
                    // The lookup by Cost assumes the node's Cost has not changed since insertion.
                    // Emptied buckets are removed so that Keys.Min never returns an empty list.
                    if(checkList == this._openCheck && this._openList.TryGetValue(node.Cost, out openNodes))
                    {
                        openNodes.Remove(node);
                        if (openNodes.Count == 0)
                        {
                            this._openList.Remove(node.Cost);
                        }
                    }
                }
                else
                {
                    nodes.Add(node);
                    if(checkList == this._openCheck)
                    {
                        List<Node> openNodes;
                        if(this._openList.TryGetValue(node.Cost, out openNodes))
                        {
                            openNodes.Add(node);
                        }
                        else
                        {
                            openNodes = new List<Node>();
                            openNodes.Add(node);
                            this._openList.Add(node.Cost, openNodes);
                        }
                    }
                }
            }
            else if(delta > 0)
            {
                nodes = new List<Node>();
                nodes.Add(node);
                checkList.Add(node.Position, nodes);
                if (checkList == this._openCheck)
                {
                    List<Node> openNodes;
                    if (this._openList.TryGetValue(node.Cost, out openNodes))
                    {
                        openNodes.Add(node);
                    }
                    else
                    {
                        openNodes = new List<Node>();
                        openNodes.Add(node);
                        this._openList.Add(node.Cost, openNodes);
                    }
                }
                //New not in list.
            }

        }

        //NEEDED STATE FOR PROCESSING NODES ACROSS FRAMES.
        private bool _evaluatingNeighbours;//state need to evaluate neighbours across frames.
        private Node _current;//Remember which node is being evaluated.
        private int _neighbourIndex;//record what neigbour is being evaluated.

        /// <summary>
        /// Handles one offset per call. After the last offset _evaluatingNeighbours is cleared, and
        /// the next ProcessNext pops a new node.
        /// </summary>
        private void EvaluateNeighbours(Node currentNode)
        {
            Coordinate relativeCoord = OneAround[_neighbourIndex];
            Coordinate neighbourCoord = currentNode.Position + relativeCoord;
            bool walkable = _isWalkable(currentNode.Position, neighbourCoord);
            // Unwalkable targets are only recorded in _invalid and never enter the open set.
            if (walkable)
                ProcessNode(currentNode, neighbourCoord);
            else
                _invalid.Add(neighbourCoord);

            _neighbourIndex++;
            if(_neighbourIndex >= OneAround.Length)
                _evaluatingNeighbours = false;
        }

        /// <summary>
        /// Builds a candidate with currentNode as parent and compares its MoveCost with the first
        /// known node at that position. Example: a closed node with MoveCost 5 is swapped out for a
        /// candidate with MoveCost 3, while an equal or higher cost leaves everything unchanged.
        /// </summary>
        private void ProcessNode(Node currentNode, Coordinate neighbourCoord)
        {
            Node neighbourNode = new Node(neighbourCoord, currentNode, _goal);
            Node closedNode = null, openNode = null;
            if (_closedCheck.ContainsKey(neighbourCoord))
                closedNode = _closedCheck[neighbourCoord][0];
            if (_openCheck.ContainsKey(neighbourCoord))
                openNode = _openCheck[neighbourCoord][0];

            if (closedNode != null && neighbourNode.MoveCost < closedNode.MoveCost)
            {
                Checker(_closedCheck, closedNode, -1);
                _cheapestClosed = ComputeCheapestNode(_cheapestClosed, neighbourNode);
                Checker(_closedCheck, neighbourNode, 1);
            }
            else if (openNode != null && neighbourNode.MoveCost < openNode.MoveCost)
            {
                // A cheaper route to an open node replaces it, so the new node is filed in
                // _openList under its own Cost.
                Checker(_openCheck, openNode, -1);
                Checker(_openCheck, neighbourNode, 1);
            }
            else if (closedNode == null && openNode == null)
            {
                Checker(_openCheck, neighbourNode, 1);
            }

        }

        private static Node ComputeCheapestNode(Node cheapest, Node neighbourNode)
        {
            if (cheapest == null)
                return neighbourNode;

            // Because of <=, ties go to the newer node.
            if (neighbourNode.Cost <= cheapest.Cost)
                return neighbourNode;
            return cheapest;
        }
    }
}
