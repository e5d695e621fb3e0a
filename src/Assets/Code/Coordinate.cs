/*
 * Holds a block's integer position in the world, with the arithmetic, comparison and bounds
 * helpers that positions need. Converting a world position floors each axis, and the alignment
 * helpers floor too, so negative positions fall into the cell below rather than toward zero.
 * Equality and hashing use all three axes, so coordinates work as dictionary keys, and the type
 * converter lets them be turned to and from strings when serialised.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Integer position of a block in the world.
/// </summary>
[Serializable, Newtonsoft.Json.JsonObject, System.ComponentModel.TypeConverter(typeof(Assets.Code.Persistence.CoordinateKeyConverter))]
public struct Coordinate : IEquatable<Coordinate>
{
    public int X;
    public int Y;
    public int Z;

    public static readonly Coordinate Zero = new Coordinate(0, 0, 0);
    public static readonly Coordinate One = new Coordinate(1, 1, 1);
    public static readonly Coordinate Up = new Coordinate(0, 1, 0);
    public static readonly Coordinate Down = new Coordinate(0, -1, 0);
    public static readonly Coordinate Left = new Coordinate(-1, 0, 0);
    public static readonly Coordinate Right = new Coordinate(1, 0, 0);
    public static readonly Coordinate Forward = new Coordinate(0, 0, 1);
    public static readonly Coordinate Backward = new Coordinate(0, 0, -1);
    /// <summary>
    /// Used as the start values in GetMinMax so any real coordinate replaces them.
    /// </summary>
    public static readonly Coordinate MaxValue = new Coordinate(int.MaxValue);
    public static readonly Coordinate MinValue = new Coordinate(int.MinValue);

    // The six face neighbours
    public static readonly Coordinate[] Directions = { Left, Right, Up, Down, Forward, Backward };

    public Coordinate (int x, int y, int z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public Coordinate (int all) : this(all, all, all) { }

    // A position in the world as the block holding it (as Vector3.ToCoordinate)
    public static implicit operator Coordinate (Vector3 v)
    {
        // Flooring, not truncation: (-0.5, 1.9, 2) becomes (-1, 1, 2).
        return new Coordinate(Mathf.FloorToInt(v.x), Mathf.FloorToInt(v.y), Mathf.FloorToInt(v.z));
    }

    public Vector3 ToVector3 ()
    {
        return new Vector3(X, Y, Z);
    }

    public float LengthSquared ()
    {
        // Each axis is cast to float before squaring, so large values do not overflow int.
        return (float)X * X + (float)Y * Y + (float)Z * Z;
    }

    public int Volume ()
    {
        // Integer product of the three axes, e.g. a size of (2, 3, 4) gives 24.
        return X * Y * Z;
    }

    public static bool Within (Coordinate start, Coordinate end, Coordinate pos)
    {
        // Start and end may be given in either order; the box includes both corners.
        var min = Min(start, end);
        var max = Max(start, end);
        return pos.X >= min.X && pos.X <= max.X && pos.Y >= min.Y && pos.Y <= max.Y && pos.Z >= min.Z && pos.Z <= max.Z;
    }

    public static Coordinate Min (Coordinate a, Coordinate b)
    {
        return new Coordinate(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
    }

    public static Coordinate Max (Coordinate a, Coordinate b)
    {
        return new Coordinate(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
    }

    public static void GetMinMax (IEnumerable<Coordinate> coords, out Coordinate min, out Coordinate max)
    {
        // With no coordinates, min stays MaxValue and max stays MinValue, so min is greater than
        // max.
        min = MaxValue;
        max = MinValue;
        foreach (var c in coords)
        {
            min = Min(min, c);
            max = Max(max, c);
        }
    }

    // Start of the cell of the given size holding pos
    public static Coordinate AlignToStart (Coordinate pos, Coordinate size)
    {
        return new Coordinate(FloorTo(pos.X, size.X), FloorTo(pos.Y, size.Y), FloorTo(pos.Z, size.Z));
    }

    public static Coordinate AlignToStart (Coordinate pos, int size)
    {
        return AlignToStart(pos, new Coordinate(size));
    }

    // Last position of the cell of the given size holding pos
    public static Coordinate AlignToEnd (Coordinate pos, Coordinate size)
    {
        // E.g. pos 5 with size 16 gives 0 + 15 = 15; pos -1 gives -16 + 15 = -1.
        return AlignToStart(pos, size) + size - One;
    }

    public static Coordinate AlignToEnd (Coordinate pos, int size)
    {
        return AlignToEnd(pos, new Coordinate(size));
    }

    private static int FloorTo (int v, int size)
    {
        // Dividing as double and flooring rounds negatives down: v = -1 with size 16 gives -16,
        // where int division would give 0.
        return (int)Math.Floor((double)v / size) * size;
    }

    public static Coordinate operator + (Coordinate a, Coordinate b)
    {
        return new Coordinate(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }

    public static Vector3 operator + (Coordinate a, Vector3 b)
    {
        return a.ToVector3() + b;
    }

    public static Coordinate operator - (Coordinate a, Coordinate b)
    {
        return new Coordinate(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }

    public static Coordinate operator - (Coordinate a)
    {
        return new Coordinate(-a.X, -a.Y, -a.Z);
    }

    public static Coordinate operator * (Coordinate a, int b)
    {
        return new Coordinate(a.X * b, a.Y * b, a.Z * b);
    }

    public static Coordinate operator * (Coordinate a, Coordinate b)
    {
        return new Coordinate(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
    }

    public static Coordinate operator / (Coordinate a, int b)
    {
        // Integer division truncates toward zero, so (-1, 0, 0) / 16 is (0, 0, 0), unlike
        // AlignToStart.
        return new Coordinate(a.X / b, a.Y / b, a.Z / b);
    }

    public static bool operator == (Coordinate a, Coordinate b)
    {
        return a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    }

    public static bool operator != (Coordinate a, Coordinate b)
    {
        return !(a == b);
    }

    public bool Equals (Coordinate other)
    {
        return this == other;
    }

    public override bool Equals (object obj)
    {
        return obj is Coordinate && this == (Coordinate)obj;
    }

    public override int GetHashCode ()
    {
        unchecked
        {
            // Each axis is multiplied by a large constant and the results are XORed; unchecked
            // lets the products wrap instead of throwing in a checked build.
            return (X * 73856093) ^ (Y * 19349663) ^ (Z * 83492791);
        }
    }

    public override string ToString ()
    {
        return string.Format("({0}, {1}, {2})", X, Y, Z);
    }
}
