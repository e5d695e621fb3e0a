using System.Collections;
using System.Collections.Generic;

using Assets.Code.Utility;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Iterator for 3d coordinates
/// 
///   Constructed with a start and end
///   Iterate finds every coordinate in between
/// </summary>
public class CubicIterator : IEnumerable<Coordinate>
{
    public Coordinate Start
    {
        get { return start; }
    }

    public Coordinate End
    {
        get { return end; }
    }

    public int Volume
    {
        get { return volume; }
    }

    public Coordinate Size
    {
        get { return size; }
    }

    public bool Finished
    {
        get { return finished; }
    }

    Coordinate start, end;
    public Coordinate Value;

    int volume;
    Coordinate size;
    bool finished;

    public CubicIterator (Coordinate start, Coordinate end)
    {
        this.start = start;
        this.end = end;
        
        Init();
    }

    public CubicIterator (CoordinateRange range)
        : this(range.Min, range.Max) { }

    void Init ()
    {
        // Bounds are inclusive, so one is added per axis: start (0,0,0) to end (2,1,0) gives size
        // (3,2,1) and volume 6.
        size = end - start;
        size += new Coordinate(1,1,1);
        volume = size.X * size.Y * size.Z;
        
        Value = start;
    }

    /// <summary>
    /// Starts again at the top.
    /// <para>
    /// Does not clear statistics or anything, no need to reinit.
    /// </para>
    /// </summary>
    public void Reset (CoordinateRange range)
    {
        Reset(range.Min, range.Max);
    }

    /// <summary>
    /// Starts again at the top.
    /// <para>
    /// Does not clear statistics or anything, no need to reinit.
    /// </para>
    /// </summary>
    public void Reset (Coordinate start, Coordinate end)
    {
        this.start = start;
        this.end = end;
        // Cleared here because Init resets Value but not finished.
        finished = false;
        Init();
    }

    public void Increment ()
    {
        // X advances fastest, then Y, then Z. The end coordinate is yielded once; only the call
        // after reaching it sets finished.
        if (Value != end)
        {
            ++Value.X;
            if (Value.X > end.X)
            {
                Value.X = start.X;
                ++Value.Y;
                if (Value.Y > end.Y)
                {
                    Value.Y = start.Y;
                    ++Value.Z;
                    if (Value.Z > end.Z)
                    {
                        // Clamps to end so the next call finishes instead of running past the
                        // range.
                        Value = end;
                    }
                }
            }
        }
        else
        {
            finished = true;
        }
    }

    public static int GetSize (Coordinate start, Coordinate end)
    {
        var size = end - start;
        size += new Coordinate(1, 1, 1);

        return size.X * size.Y * size.Z;
    }

    #region Enumerable Methods
    // Iterate through a cubic range of coordinates
    public IEnumerator<Coordinate> GetEnumerator ()
    {
        // Continues from the current Value; enumerating again after finishing yields nothing until
        // Reset.
        while (!finished)
        {
            yield return Value;
            Increment();
        }
    }

    IEnumerator IEnumerable.GetEnumerator ()
    {
        return this.GetEnumerator();
    }
    #endregion
}
