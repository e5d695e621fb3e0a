/*
 * Builds a greedy mesh of coloured terrain faces for one range of the world. For each axis, it
 * runs a back-face pass and then a front-face pass over every slice boundary. Each boundary fills
 * a 2D mask with the visible block ID per cell, and runs of equal cells are merged into
 * rectangles. CreateVertices turns each rectangle's local corners into world positions and appends
 * them, with the block colour and face direction, to a buffer chosen by the block's tracked type.
 * GetBlock and InBounds offset by Range.Start and read the terrain entity, so neighbours in loaded
 * chunks beyond the range still hide faces.
 */
using System;
using System.Linq;
using UnityEngine;

using Assets.Code.Utility;
using Assets.Code.Entities;

namespace Assets.Code.Rendering
{
    /// <summary>
    /// Greedy variant of the colour extractor: it emits one quad per merged rectangle of matching
    /// faces instead of one per block face.
    /// </summary>
    public class TerrainColourGreedyMeshExtractor : TerrainColourMeshExtractor
    {
        /// <summary>
        /// Scratch corner array reused for every quad; on back faces it is replaced by a reversed
        /// copy, and later quads write into that copy.
        /// </summary>
        private Vector3[] verts = new Vector3[4];

        public TerrainColourGreedyMeshExtractor(CoordinateRange range)
            : base(range)
        {
        }

        //---------------------------------------------------------------------------
        protected override void ExtractFaces()
        {
            Extract();
        }

        //---------------------------------------------------------------------------
        private void Extract()
        {
            // The X extent is used as the size of every axis, so the range is treated as a cube of
            // this edge length.
            int chunkSize = Range.Size.X;
            int w, h, u, v, n, side = 0;
            int x, y;
            Coordinate dir = Coordinate.Zero;

            int[] x_ = new int[3];
            int[] dr = new int[3];
            int[] dpos_y = new int[3];
            int[] dpos_x = new int[3];

            // One cell per (u, v) position on the current boundary, indexed n = v * chunkSize + u;
            // a value of 0 means no face there.
            ushort[] mask = new ushort[chunkSize * chunkSize];
            var maskMeshType = new UpdateInfo[mask.Length];

            // Runs exactly twice: backFace starts true, the update makes it false with b true,
            // then both end false and the loop stops, so back faces are built before front faces.
            for (bool backFace = true, b = false; b != backFace; backFace = backFace && b, b = !b)
            {
                for (int d = 0; d < 3; d++)
                {
                    // u and v are the two axes across the slice. For example, d = 1 gives u = 2
                    // and v = 0, so mask rows follow axis 0 and columns follow axis 2.
                    u = (d + 1) % 3;
                    v = (d + 2) % 3;

                    x_[0] = 0;
                    x_[1] = 0;
                    x_[2] = 0;

                    dpos_y[0] = 0;
                    dpos_y[1] = 0;
                    dpos_y[2] = 0;
                    // dpos_y is a one-step offset along d, used to reach the block on the far side
                    // of the boundary.
                    dpos_y[d] = 1;

                    switch (d)
                    {
                        case 0: dir = backFace ? Coordinate.Left : Coordinate.Right; break;
                        case 1: dir = backFace ? Coordinate.Down : Coordinate.Up; break;
                        case 2: dir = backFace ? Coordinate.Backward : Coordinate.Forward; break;
                    }

                    // Starting at -1 makes the first boundary lie before layer 0. There
                    // blockCurrent stays 0, so back faces of the first layer are still produced.
                    x_[d] = -1;

                    while (x_[d] < chunkSize)
                    {
                        n = 0;

                        for (x_[v] = 0; x_[v] < chunkSize; ++x_[v])
                        {
                            for (x_[u] = 0; x_[u] < chunkSize; ++x_[u])
                            {
                                //this is getting ugly
                                ushort blockCurrent = 0;
                                ushort blockCmp = 0;

                                //lets check the current block
                                if (x_[d] >= 0 && InBounds(x_[0], x_[1], x_[2]))
                                {
                                    // Block ID 0 is treated as empty everywhere in this method, so
                                    // a hidden face is marked by clearing the ID to 0.
                                    blockCurrent = GetBlock(x_[0], x_[1], x_[2]);

                                    //lets inspect the direction of the overhang
                                    int dx = x_[0] + dir.X;
                                    int dy = x_[1] + dir.Y;
                                    int dz = x_[2] + dir.Z;

                                    //and make sure its in bounds
                                    if (InBounds(dx, dy, dz))
                                    {
                                        //get the block
                                        ushort dirBlock = GetBlock(dx, dy, dz);
                                        if (dirBlock != 0) //if the block in the overhang dir is solid
                                        {
                                            blockCurrent = 0; //then voremap the current block since its not visible amyways
                                        }
                                    }
                                }

                                // At the last layer there is no far block inside the range, so
                                // blockCmp stays 0 and front faces of that layer are kept unless
                                // their own neighbour check clears them.
                                if (x_[d] < chunkSize - 1 &&
                                    InBounds(x_[0] + dpos_y[0], x_[1] + dpos_y[1], x_[2] + dpos_y[2]))
                                {
                                    blockCmp = GetBlock(x_[0] + dpos_y[0], x_[1] + dpos_y[1], x_[2] + dpos_y[2]);

                                    //lets inspect the direction of the overhang
                                    int dx = x_[0] + dpos_y[0] + dir.X;
                                    int dy = x_[1] + dpos_y[1] + dir.Y;
                                    int dz = x_[2] + dpos_y[2] + dir.Z;

                                    //and make sure its in bounds
                                    if (InBounds(dx, dy, dz))
                                    {
                                        //get the block
                                        ushort dirBlock = GetBlock(dx, dy, dz);
                                        if (dirBlock != 0) //if the block in the overhang dir is solid
                                        {
                                            blockCmp = 0; //then voremap the current block since its not visible amyways
                                        }
                                    }
                                }


                                // Two equal solid blocks meet here, so the shared face is internal
                                // and is left out of the mask.
                                if (blockCurrent != 0 && blockCmp != 0 && blockCurrent == blockCmp)
                                {
                                    mask[n] = 0;
                                }
                                else if (backFace)
                                {
                                    // In the back pass the face belongs to the far block, so both
                                    // its ID and its tracked type are taken from that block.
                                    mask[n] = blockCmp;

                                    var blockHere = new Coordinate(x_[0] + dpos_y[0],
                                        x_[1] + dpos_y[1], x_[2] + dpos_y[2]) + Range.Start;
                                        maskMeshType[n] = Engine.TerrainEntity.BlockTracker.GetPlayerChangedType(blockHere);
                                }
                                else
                                {
                                    // In the front pass the face belongs to the near block at x_.
                                    mask[n] = blockCurrent;

                                    var blockHere = new Coordinate(x_[0], x_[1], x_[2]) + Range.Start;
                                        maskMeshType[n] = Engine.TerrainEntity.BlockTracker.GetPlayerChangedType(blockHere);
                                }

                                ++n;
                            }
                        }

                        // The quads below must lie on the boundary plane, one past the near layer,
                        // so the coordinate is advanced before the mask is read.
                        ++x_[d];
                        n = 0;

                        for (y = 0; y < chunkSize; ++y)
                        {
                            for (x = 0; x < chunkSize; )
                            {
                                if (mask[n] != 0)
                                {
                                    // Grows the width along u while cells keep the same ID and
                                    // type. For example, a row 5,5,5,0 with equal types gives w =
                                    // 3.
                                    for (w = 1; x + w < chunkSize && mask[n + w] != 0 && mask[n + w] == mask[n] && object.Equals(maskMeshType[n + w], maskMeshType[n]); ++w) { }

                                    bool breakout = false;
                                    // Grows the height along v one row at a time and stops at the
                                    // first row where any of the w cells differs in ID or type.
                                    for (h = 1; y + h < chunkSize; ++h)
                                    {
                                        for (int _x = 0; _x < w; ++_x)
                                        {
                                            if (mask[n + _x + h * chunkSize] == 0 || mask[n + _x + h * chunkSize] != mask[n] || !object.Equals(maskMeshType[n + _x + h * chunkSize], maskMeshType[n]))
                                            {
                                                breakout = true;
                                                break;
                                            }

                                        }
                                        if (breakout)
                                            break;
                                    }

                                    if (mask[n] != 0)
                                    {
                                        // Moves x_ to the rectangle's first cell so the corners
                                        // below are taken from it, with dr spanning w along u and
                                        // dpos_x spanning h along v.
                                        x_[u] = x;
                                        x_[v] = y;

                                        dr[0] = 0;
                                        dr[1] = 0;
                                        dr[2] = 0;
                                        dr[u] = w;

                                        dpos_x[0] = 0;
                                        dpos_x[1] = 0;
                                        dpos_x[2] = 0;
                                        dpos_x[v] = h;

                                        CreateVertices(new Coordinate(x_[0], x_[1], x_[2]),
                                            new Coordinate(x_[0] + dr[0], x_[1] + dr[1], x_[2] + dr[2]),
                                            new Coordinate(x_[0] + dr[0] + dpos_x[0], x_[1] + dr[1] + dpos_x[1], x_[2] + dr[2] + dpos_x[2]),
                                            new Coordinate(x_[0] + dpos_x[0], x_[1] + dpos_x[1], x_[2] + dpos_x[2]),
                                            mask[n], maskMeshType[n], dir);
                                    }

                                    // Clears the covered cells so later cells of the scan do not
                                    // emit them a second time.
                                    for (side = 0; side < h; ++side)
                                    {
                                        for (int _x = 0; _x < w; ++_x)
                                        {
                                            mask[n + _x + side * chunkSize] = 0;
                                        }
                                    }

                                    // Jumps past the whole rectangle; x and n move together
                                    // because they index the same row.
                                    x += w;
                                    n += w;
                                }
                                else
                                {
                                    ++x;
                                    ++n;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts range-local coordinates to world coordinates before reading the terrain, so
        /// neighbours beyond the range can be read.
        /// </summary>
        ushort GetBlock(int x, int y, int z)
        {
            return Engine.TerrainEntity[x + Range.Start.X, y + Range.Start.Y, z + Range.Start.Z].ID;
        }

        bool InBounds(int dx, int dy, int dz)
        {
            // A cell counts only when its chunk reports HasTerrain. If the neighbour's chunk lacks
            // terrain, the neighbour is not read and the face stays visible.
            return Engine.TerrainEntity.CheckStatus(new Coordinate(dx, dy, dz) + Range.Start) == ChunkState.HasTerrain;
        }


        private void CreateVertices(
            Coordinate bottomLeft, Coordinate topLeft, Coordinate topRight, Coordinate bottomRight,
            ushort id, UpdateInfo meshType, Coordinate dir)
        {
            // The face side is recovered from the direction, because the caller passes only dir.
            bool backFace = (dir == Coordinate.Backward || dir == Coordinate.Left || dir == Coordinate.Down);

            // Corners arrive in range-local coordinates and are shifted by Range.Start into world
            // positions.
            var start = Range.Start.ToVector3();
            verts[3] = topLeft.ToVector3() + start;
            verts[2] = topRight.ToVector3() + start;
            verts[1] = bottomRight.ToVector3() + start;
            verts[0] = bottomLeft.ToVector3() + start;

            if (backFace)
            {
                // Reversing the corner order flips the winding, so back-face quads face the
                // opposite way from front-face quads on the same plane.
                verts = verts.Reverse().ToArray();
            }

            var bd = Engine.BlockManager[id];
            // The buffer depends on both the tracked type and the block definition, which keeps
            // differently typed faces apart; the greedy merge only joins cells whose types match.
            var buffer = GetBuffer(meshType, bd);

            // dir is passed as the normal, and the colour comes from the block's definition.
            buffer.AddVerts(Engine.BlockManager[id].Colour, verts, dir.ToVector3());
        }
    }
}
