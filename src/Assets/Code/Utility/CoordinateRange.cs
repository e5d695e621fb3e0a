/*
 * Describes an inclusive 3D box of cells by two corners given in any order. Min and Max put the
 * corners in order on each axis, and Size, Centre, enumeration and the perimeter helpers all work
 * from those. Equality and hashing compare the raw Start and End, so two ranges covering the same
 * cells with swapped corners are not equal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Utility
{
    /// <summary>
    /// A box of coordinates between two corners, both included. Start and End may be in any order.
    /// </summary>
    [Serializable]
    [Newtonsoft.Json.JsonObject(Newtonsoft.Json.MemberSerialization.Fields)] // saved as its corners, not as the cells it lists
    public struct CoordinateRange : IEnumerable<Coordinate>
    {
        public static readonly CoordinateRange Zero = new CoordinateRange(Coordinate.Zero, Coordinate.Zero);

        public Coordinate Start;
        public Coordinate End;

        public CoordinateRange(Coordinate start, Coordinate end)
        {
            Start = start;
            End = end;
        }

        public Coordinate Min
        {
            get { return Coordinate.Min(Start, End); }
        }

        public Coordinate Max
        {
            get { return Coordinate.Max(Start, End); }
        }

        // Number of cells along each axis
        public Coordinate Size
        {
            // Adding One counts both ends: from (2,0,5) to (4,0,5), Max - Min is (2,0,0) and Size
            // is (3,1,1).
            get { return Max - Min + Coordinate.One; }
        }

        public Vector3 Centre
        {
            // Each cell is treated as reaching from its coordinate to the next, so X from 2 to 4
            // gives (2 + 4 + 1) * 0.5 = 3.5, the middle of 2..5.
            get { return (Min.ToVector3() + Max.ToVector3() + Vector3.one) * 0.5f; }
        }

        public static int Volume(Coordinate start, Coordinate end)
        {
            return new CoordinateRange(start, end).Size.Volume();
        }

        public bool Contains(Coordinate c)
        {
            return Coordinate.Within(Start, End, c);
        }

        public CoordinateRange Shift(Coordinate offset)
        {
            return new CoordinateRange(Start + offset, End + offset);
        }

        public bool All(Func<Coordinate, bool> predicate)
        {
            return Enumerable.All(this, predicate);
        }

        public void ForEach(Action<Coordinate> action)
        {
            foreach (var c in this)
            {
                action(c);
            }
        }

        // The cells on the outside edge of the range, seen from above
        public IEnumerable<Coordinate> GetPerimeter()
        {
            return GetPerimeterSides().SelectMany(s => s);
        }

        // The four walls around the range, not overlapping at the corners
        public CoordinateRange[] GetPerimeterSides()
        {
            var min = Min;
            var max = Max;
            var sides = new List<CoordinateRange>();
            // The min-Z row across every X and Y is always included, even when the range is one
            // cell deep.
            sides.Add(new CoordinateRange(min, new Coordinate(max.X, max.Y, min.Z)));
            if (max.Z > min.Z)
            {
                // The max-Z row is added only when it differs from the min-Z row, so a one-deep
                // range is not listed twice.
                sides.Add(new CoordinateRange(new Coordinate(min.X, min.Y, max.Z), max));
            }
            // The X sides cover only the Z strictly between the two rows, so corners are not
            // repeated; with Y fixed, X 0..3 and Z 0..3 give 4 + 4 + 2 + 2 = 12 cells.
            if (max.Z - min.Z > 1)
            {
                sides.Add(new CoordinateRange(new Coordinate(min.X, min.Y, min.Z + 1), new Coordinate(min.X, max.Y, max.Z - 1)));
                // Skipped when the range is one cell wide in X, where the max-X side would repeat
                // the min-X side.
                if (max.X > min.X)
                {
                    sides.Add(new CoordinateRange(new Coordinate(max.X, min.Y, min.Z + 1), new Coordinate(max.X, max.Y, max.Z - 1)));
                }
            }
            return sides.ToArray();
        }

        public IEnumerator<Coordinate> GetEnumerator()
        {
            var min = Min;
            var max = Max;
            // Z is the outer loop and X the inner, so a 2x2x1 range yields (0,0,0), (1,0,0),
            // (0,1,0), (1,1,0).
            for (int z = min.Z; z <= max.Z; z++)
            {
                for (int y = min.Y; y <= max.Y; y++)
                {
                    for (int x = min.X; x <= max.X; x++)
                    {
                        yield return new Coordinate(x, y, z);
                    }
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public static bool operator ==(CoordinateRange a, CoordinateRange b)
        {
            return a.Start == b.Start && a.End == b.End;
        }

        public static bool operator !=(CoordinateRange a, CoordinateRange b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is CoordinateRange && this == (CoordinateRange)obj;
        }

        public override int GetHashCode()
        {
            return Start.GetHashCode() * 31 + End.GetHashCode();
        }

        public override string ToString()
        {
            return Start + " - " + End;
        }
    }
}
