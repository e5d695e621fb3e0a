/*
 * Converts between unit Coordinate offsets and Direction faces. GetDirection turns an offset into
 * one face, GetCoordinate turns a single face back into its offset, and Iterate splits a combined
 * Direction into single faces in the order of Faces.
 */
using System;
using System.Collections.Generic;

using Assets.Code.Commands;

public static class Directions
{
    /// <summary>
    /// Front is +Z and Back is -Z, matching the Z sign tests in GetDirection.
    /// </summary>
    public static readonly Coordinate Up = new Coordinate(0, 1, 0);
    public static readonly Coordinate Down = new Coordinate(0, -1, 0);
    public static readonly Coordinate Left = new Coordinate(-1, 0, 0);
    public static readonly Coordinate Right = new Coordinate(1, 0, 0);
    public static readonly Coordinate Front = new Coordinate(0, 0, 1);
    public static readonly Coordinate Back = new Coordinate(0, 0, -1);
    public static readonly Coordinate Zero = new Coordinate(0, 0, 0);

    /// <summary>
    /// Seven entries: the six unit offsets plus Zero.
    /// </summary>
    public static readonly List<Coordinate> All = new List<Coordinate>
    {
        Up,
        Down,
        Left,
        Right,
        Front,
        Back,
        Zero
    };

    /// <summary>
    /// The order here sets the order in which Iterate yields faces.
    /// </summary>
    public static readonly Direction[] Faces = {
          Direction.Left,
          Direction.Right,
          Direction.Up,
          Direction.Down,
          Direction.Front,
          Direction.Back
    };

    /// <summary>
    /// Axes are tested X, then Y, then Z, and only the sign counts, so (1, 1, 0) gives Right and
    /// (0, -2, 3) gives Down.
    /// </summary>
    public static Direction GetDirection(Coordinate dir)
    {
        // prevent diagonals
        if (dir.X < 0) return Direction.Left;
        if (dir.X > 0) return Direction.Right;
        if (dir.Y > 0) return Direction.Up;
        if (dir.Y < 0) return Direction.Down;
        if (dir.Z < 0) return Direction.Back;
        if (dir.Z > 0) return Direction.Front;
        // Reached only for (0, 0, 0).
        throw new InvalidOperationException("This coordinate does not translate to a valid direction");
    }

    public static Coordinate GetCoordinate(Direction direction)
    {
        Coordinate retVal;
        switch (direction)
        {
            case Direction.Up:
                retVal = Up;
                break;
            case Direction.Down:
                retVal = Down;
                break;
            case Direction.Left:
                retVal = Left;
                break;
            case Direction.Right:
                retVal = Right;
                break;
            case Direction.Front:
                retVal = Front;
                break;
            case Direction.Back:
                retVal = Back;
                break;
            // Only the six single faces have a case, so a combined or other value throws here.
            default:
                throw new NotImplementedException();
        }
        return retVal;
    }


    internal static IEnumerable<Direction> Iterate(Direction direction)
    {
        foreach (var face in Faces)
        {
            // A face is yielded when all of its bits are set in direction, so a value combining
            // Left and Up yields Left, then Up.
            if ((direction & face) == face)
                yield return face;
        }
    }
}
