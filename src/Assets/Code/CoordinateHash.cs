using System.Collections.Generic;

/// <summary>
/// A set of coordinates.
/// </summary>
public class CoordinateHash : HashSet<Coordinate>
{
    public CoordinateHash () { }

    public CoordinateHash (IEnumerable<Coordinate> coordinates) : base(coordinates) { }
}
