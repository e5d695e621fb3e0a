namespace Assets.Code.Utility.Mover
{
    /// <summary>
    /// The cubic iterator under the name some actions use; the same as the global CubicIterator.
    /// </summary>
    public class CubicIterator : global::CubicIterator
    {
        public CubicIterator(Coordinate start, Coordinate end) : base(start, end) { }
    }
}
