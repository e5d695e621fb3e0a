using System;
using Assets.Code.BlockData;
using Assets.Code.Utility;
using UnityEngine;

/// <summary>
/// One voxel of the world: the ID of its block definition (0 is empty) and the path region it belongs to.
/// Equal blocks have equal IDs, so a block also names a kind of item in an inventory.
/// </summary>
[Serializable]
public struct Block : IEquatable<Block>
{
    public ushort ID;
    public ushort PathID;

    public Block (ushort id)
    {
        ID = id;
        PathID = 0;
    }

    public bool Empty
    {
        get { return ID == 0; }
    }

    public BlockDefinition GetDefinition ()
    {
        return Engine.BlockManager[ID];
    }

    // A face of block shows when the neighbour in that direction does not hide it
    public static bool IsVisibleFace (Block block, Block neighbour, Coordinate direction)
    {
        if (block.Empty) return false;
        if (neighbour.Empty) return true;
        var manager = Engine.BlockManager;
        return manager[neighbour.ID].Transparent && !manager[block.ID].Transparent;
    }

    // The four corners of the face of the unit cube at position facing direction
    public static Vector3[] ComputeFaceQuadVertices (Vector3 position, Vector3 direction, bool backface)
    {
        var centre = position + HelperMethods.HalfVector3 + direction * 0.5f;
        var u = direction.y != 0 ? new Vector3(1, 0, 0) : new Vector3(0, 1, 0);
        var v = Vector3.Cross(direction, u);
        var verts = new Vector3[]
        {
            centre + (-u - v) * 0.5f,
            centre + (-u + v) * 0.5f,
            centre + (u + v) * 0.5f,
            centre + (u - v) * 0.5f
        };
        if (backface)
        {
            Array.Reverse(verts);
        }
        return verts;
    }

    public static bool operator == (Block a, Block b)
    {
        return a.ID == b.ID;
    }

    public static bool operator != (Block a, Block b)
    {
        return a.ID != b.ID;
    }

    public bool Equals (Block other)
    {
        return ID == other.ID;
    }

    public override bool Equals (object obj)
    {
        return obj is Block && ((Block)obj).ID == ID;
    }

    public override int GetHashCode ()
    {
        return ID;
    }

    public override string ToString ()
    {
        return ID.ToString();
    }
}
