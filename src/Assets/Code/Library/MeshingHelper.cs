/*
 * Turns a voxel model's bytes into one colour grid. The header sets the colour byte order and
 * whether slices are run-length coded. Each matrix is then read into its own grid at its stored
 * position. Finally every matrix is copied into a single box spanning from the lowest corner to
 * the highest.
 */
using System;
using System.IO;
using UnityEngine;

namespace Assets.Code.Library
{
    public static class MeshingHelper
    {
        private const uint CodeFlag = 2;
        private const uint NextSliceFlag = 6;

        /// <summary>
        /// Reads a Qubicle binary (.qb) model into one colour box holding all its matrices.
        /// A voxel with alpha 0 is empty (clear colour). size is the box size times scale, offset the lowest matrix position.
        /// </summary>
        public static void ParseData(byte[] data, float scale, out Color[,,] colours, out Vector3 size, out Coordinate offset)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                reader.ReadUInt32(); // version
                // Header words come in a fixed order; only colour order and compression are kept,
                // and the other words are read just to move the stream on.
                bool bgra = reader.ReadUInt32() == 1;
                reader.ReadUInt32(); // z axis orientation
                bool compressed = reader.ReadUInt32() == 1;
                reader.ReadUInt32(); // visibility mask encoded
                int matrixCount = (int)reader.ReadUInt32();

                var positions = new Coordinate[matrixCount];
                var sizes = new Coordinate[matrixCount];
                var voxels = new uint[matrixCount][,,];

                // Each matrix holds a length-prefixed name (skipped), three sizes, three signed
                // positions, and then its voxels slice by slice along z.
                for (int m = 0; m < matrixCount; m++)
                {
                    int nameLength = reader.ReadByte();
                    reader.ReadBytes(nameLength); // the matrix's name

                    int sx = (int)reader.ReadUInt32();
                    int sy = (int)reader.ReadUInt32();
                    int sz = (int)reader.ReadUInt32();
                    sizes[m] = new Coordinate(sx, sy, sz);
                    positions[m] = new Coordinate(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());

                    var matrix = new uint[sx, sy, sz];
                    voxels[m] = matrix;

                    for (int z = 0; z < sz; z++)
                    {
                        // An uncoded slice lists every voxel, with x fastest and then y.
                        if (!compressed)
                        {
                            for (int y = 0; y < sy; y++)
                                for (int x = 0; x < sx; x++)
                                    matrix[x, y, z] = reader.ReadUInt32();
                            continue;
                        }

                        // index counts the voxels written in this slice row by row; with sx 4,
                        // index 5 lands at x 1, y 1.
                        int index = 0;
                        while (true)
                        {
                            uint value = reader.ReadUInt32();
                            if (value == NextSliceFlag)
                                break;

                            uint count = 1;
                            // A run: the words 2, 3, v write v three times, while any other word
                            // is one voxel of that value.
                            if (value == CodeFlag)
                            {
                                count = reader.ReadUInt32();
                                value = reader.ReadUInt32();
                            }

                            for (uint i = 0; i < count; i++, index++)
                                matrix[index % sx, index / sx, z] = value;
                        }
                    }
                }

                // The bounding box is the least position and the greatest position plus size;
                // matrices at x 0 size 4 and at x 6 size 2 span x 0 to 8, a width of 8.
                var min = new Coordinate(int.MaxValue, int.MaxValue, int.MaxValue);
                var max = new Coordinate(int.MinValue, int.MinValue, int.MinValue);
                for (int m = 0; m < matrixCount; m++)
                {
                    min = new Coordinate(Math.Min(min.X, positions[m].X), Math.Min(min.Y, positions[m].Y), Math.Min(min.Z, positions[m].Z));
                    var end = positions[m] + sizes[m];
                    max = new Coordinate(Math.Max(max.X, end.X), Math.Max(max.Y, end.Y), Math.Max(max.Z, end.Z));
                }
                // With no matrices the sentinels would be left in place, so the box becomes empty
                // at the origin.
                if (matrixCount == 0)
                    min = max = new Coordinate(0, 0, 0);

                colours = new Color[max.X - min.X, max.Y - min.Y, max.Z - min.Z];
                for (int m = 0; m < matrixCount; m++)
                {
                    // Each matrix is shifted so the lowest corner of all matrices lands at index
                    // 0.
                    var at = positions[m] - min;
                    var matrix = voxels[m];
                    for (int x = 0; x < sizes[m].X; x++)
                        for (int y = 0; y < sizes[m].Y; y++)
                            for (int z = 0; z < sizes[m].Z; z++)
                            {
                                uint v = matrix[x, y, z];
                                // A zero top byte is alpha 0, so the cell keeps the default clear
                                // colour; every written voxel is made fully opaque.
                                if ((v >> 24) == 0)
                                    continue;
                                float first = (v & 0xFF) / 255f;
                                float second = ((v >> 8) & 0xFF) / 255f;
                                float third = ((v >> 16) & 0xFF) / 255f;
                                // With bgra the lowest byte is blue, so the first and third
                                // channels swap.
                                colours[at.X + x, at.Y + y, at.Z + z] = bgra ? new Color(third, second, first, 1f) : new Color(first, second, third, 1f);
                            }
                }

                // size is the grid's dimensions times scale, and offset is where the grid's origin
                // sits in model coordinates.
                size = new Vector3(colours.GetLength(0), colours.GetLength(1), colours.GetLength(2)) * scale;
                offset = min;
            }
        }
    }
}
