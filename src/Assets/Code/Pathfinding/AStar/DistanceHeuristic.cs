namespace Assets.Code.Pathfinding.AStar
{
    /// <summary>
    /// Distance estimate used by the A* search.
    /// </summary>
    public enum DistanceHeuristic
    {
        Manhattan,
        Euclidean
    }
}
