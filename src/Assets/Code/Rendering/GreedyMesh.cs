/*
 * Builds coloured quad meshes from a 3D grid of colours by greedy meshing. Each axis is swept
 * slice by slice. For each slice, a 2D mask of exposed faces is built between neighbouring layers.
 * Runs of equal colour in that mask are then merged into the largest rectangles and emitted as
 * quads. Cells given to AssignLocationFilters count as absent, and colours registered through
 * AssignReplacementMaterials go to their own buffers rather than the shared default one; both are
 * read while extracting, so they only take effect if set beforehand. Extract does the work in one
 * call, DelayedExtract does the same work as an iterator that pauses between slices, and both
 * close every buffer at the end so Meshes and ReplacementBuffers can be read.
 */
using Assets.Code.BlockData;
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.Utility;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace Code.Rendering
{
    public class GreedyMesh
    {
        /// <summary>
        /// Scratch array shared by every instance because it is static; CreateVertices fills it for
        /// each quad, may swap it for a reversed copy, and hands it to a buffer.
        /// </summary>
        private static Vector3[] verts = new Vector3[4];

        /// <summary>
        /// Source grid indexed [x, y, z]; GetBlock reads it without checking bounds, so callers
        /// test InBounds first.
        /// </summary>
        private Color[,,] colourData;
        /// <summary>
        /// Dimensions cached from the grid at construction; InBounds tests against these real sizes
        /// rather than the cubic sweep extent.
        /// </summary>
        private int sizeX;
        private int sizeY;
        private int sizeZ;

        /// <summary>
        /// Coordinates treated as missing cells; while this is null, no cell is filtered.
        /// </summary>
        private HashSet<Coordinate> filters;

        /// <summary>
        /// Receives every quad whose colour has no entry in replacementBuffers.
        /// </summary>
        private ColourMeshBuffer defaultBuffer = new ColourMeshBuffer("Default", false);
        /// <summary>
        /// Keyed by Color equality, so a quad lands here only when its colour matches a registered
        /// key in all four channels.
        /// </summary>
        private Dictionary<Color, ColourMeshBuffer> replacementBuffers = new Dictionary<Color, ColourMeshBuffer>();

        public GreedyMesh(Color[,,] data)
        {
            // Only the array reference is stored, so changes made to the caller's array later
            // still show up in extraction.
            this.colourData = data;

            sizeX = colourData.GetLength(0);
            sizeY = colourData.GetLength(1);
            sizeZ = colourData.GetLength(2);
        }

        /// <summary>
        /// Default (multi-use) meshes array
        /// </summary>
        public IEnumerable<ColourMeshCache> Meshes
        {
            get { return defaultBuffer.Meshes; }
        }

        /// <summary>
        /// Replacement (unique) mesh dictionary referenced by the mat color
        /// </summary>
        public Dictionary<Color, List<ColourMeshCache>> ReplacementBuffers
        {
            // Builds a new dictionary on every read, mapping each registered colour to its
            // buffer's mesh list; adding or removing keys in the result does not affect
            // replacementBuffers.
            get { return replacementBuffers.ToDictionary(r => r.Key, r => r.Value.Meshes); }
        }

        /// <summary>
        /// Assigns a boolean indicating which meshes should be extracted as single-use
        /// mat overrides
        /// </summary>
        public void AssignReplacementMaterials(bool[] useReplacement, Color[] uniqueColours)
        {
            //Create a replacement buffer for all colours to use replacement materials
            for (int i = 0; i < uniqueColours.Length; ++i)
            {
                // useReplacement is indexed in step with uniqueColours, so it needs at least as
                // many entries; a true flag registers that colour.
                if (useReplacement[i])
                {
                    // Dictionary.Add throws if the same colour is registered twice, whether it
                    // repeats in uniqueColours or across calls.
                    replacementBuffers.Add(uniqueColours[i], new ColourMeshBuffer(uniqueColours[i].ToString(), true));
                }
            }
        }

        /// <summary>
        /// Extracts all quads from the assigned colourData buffer
        /// </summary>
        public void Extract()
        {
            // The sweep is cubic: every axis runs to the largest dimension, and InBounds drops
            // positions past a shorter side.
            int maxExtent = Mathf.Max(sizeX, sizeY, sizeZ);

            Coordinate dirVec = Coordinate.Zero;
            // x is the current cell: x[d] picks the slice, and x[u], x[v] give the position within
            // it.
            int[] x = new int[3] { 0, 0, 0 };
            int[] nx = new int[3] { 0, 0, 0 };           //lookahead
            // du and dv hold the quad's width along u and its height along v.
            int[] du = new int[3] { 0, 0, 0 };
            int[] dv = new int[3] { 0, 0, 0 };
            // Face mask for one slice, indexed u + v * maxExtent; null means no face at that cell.
            Color?[] processedSlice = new Color?[maxExtent * maxExtent];

            // Together with the update at the end of the loop, these flags give exactly two
            // passes: the first with forward true, the second with it false.
            bool forward = true;
            bool backface = false;

            //Toggles between front-facing and back-facing quad mesh generation (ie. on the front of the object or the back)
            while (backface != forward)
            {
                for (int d = 0; d < 3; d++) //for each axis (x y z)
                {
                    // u and v are the two axes spanning the slice; for d = 0 they are 1 and 2, and
                    // for d = 2 they are 0 and 1.
                    int u = (d + 1) % 3;
                    int v = (d + 2) % 3;

                    x[0] = 0;
                    x[1] = 0;
                    x[2] = 0;
                    nx[0] = 0;
                    nx[1] = 0;
                    nx[2] = 0;
                    // nx is one step along d and points to the matching cell in the next layer.
                    nx[d] = 1;

                    // dirVec flips with the pass. It is the offset to the cell that may cover a
                    // face, and it is also the normal given to CreateVertices.
                    switch (d)
                    {
                        case 0:
                            dirVec = forward ? Coordinate.Left : Coordinate.Right;
                            break;

                        case 1:
                            dirVec = forward ? Coordinate.Down : Coordinate.Up;
                            break;

                        case 2:
                            dirVec = forward ? Coordinate.Backward : Coordinate.Forward;
                            break;
                    }
                    // Starting at -1 adds one extra slice, so the boundary before layer 0 is
                    // compared too; each axis covers maxExtent + 1 slices.
                    x[d] = -1;
                    while (x[d] < maxExtent)
                    {
                        int n = 0;
                        x[v] = 0;

                        //Compute the mask
                        while (x[v] < maxExtent)
                        {
                            x[u] = 0;
                            while (x[u] < maxExtent)
                            {
                                Color? this_block = null;

                                // this_block is the cell in the current layer; it stays null at
                                // x[d] = -1 and outside the grid.
                                if (x[d] >= 0 && InBounds(x[0], x[1], x[2]))
                                {
                                    this_block = GetBlock(x[0], x[1], x[2]);

                                    int vx = x[0] + dirVec.X;
                                    int vy = x[1] + dirVec.Y;
                                    int vz = x[2] + dirVec.Z;
                                    // A non-empty, unfiltered neighbour one dirVec step away
                                    // covers the face, so the face is dropped; an empty colour
                                    // still counts as a value but never as a cover.
                                    if (InBounds(vx, vy, vz))
                                    {
                                        Color? vox_next = GetBlock(vx, vy, vz);
                                        if (vox_next.HasValue && !IsEmptyColour(vox_next.Value))
                                        {
                                            this_block = null;
                                        }
                                    }
                                }

                                Color? next_block = null;
                                // next_block is the matching cell in the following layer; it is
                                // skipped on the last slice, where that layer lies past the sweep.
                                if (x[d] < maxExtent - 1 && InBounds(x[0] + nx[0], x[1] + nx[1], x[2] + nx[2]))
                                {
                                    next_block = GetBlock(x[0] + nx[0], x[1] + nx[1], x[2] + nx[2]);
                                    int vx = x[0] + nx[0] + dirVec.X;
                                    int vy = x[1] + nx[1] + dirVec.Y;
                                    int vz = x[2] + nx[2] + dirVec.Z;

                                    if (InBounds(vx, vy, vz))
                                    {
                                        Color? vox_next = GetBlock(vx, vy, vz);
                                        if (vox_next.HasValue && !IsEmptyColour(vox_next.Value))
                                        {
                                            next_block = null;
                                        }
                                    }

                                }

                                // Equal colours on both sides meet without a visible face, so that
                                // cell is cleared. Otherwise the forward pass keeps the next
                                // layer's colour and the back pass keeps the current layer's.
                                // Example: this red and next null gives null going forward and red
                                // going back.
                                processedSlice[n++] = this_block.HasValue && next_block.HasValue && this_block == next_block
                                                    ? (Color?)null
                                                    : forward ? next_block : this_block;

                                x[u]++;
                            }
                            x[v]++;
                        }

                        //Move position
                        x[d]++;

                        //Reset our vars, generate the mesh for this quad
                        n = 0;
                        // x[d] has already moved on, so it now names the plane between the two
                        // compared layers and the quads below sit on that shared boundary; n walks
                        // the mask in fill order, so n equals i + j * maxExtent.
                        for (int j = 0; j < maxExtent; ++j)
                        {
                            for (int i = 0; i < maxExtent;)
                            {
                                Color? current_slice = processedSlice[n];
                                if (current_slice.HasValue)
                                {
                                    int w;
                                    // Width grows along u while the next cell in the row holds the
                                    // same colour. Example: a row of red, red, blue gives w = 2 at
                                    // i = 0, then w = 1 for blue.
                                    for (w = 1; i + w < maxExtent && processedSlice[n + w].HasValue && processedSlice[n + w] == processedSlice[n]; w++)
                                    { }

                                    bool done = false;
                                    int h = 1;
                                    // Height grows along v one row at a time; a row joins only if
                                    // all w cells under the run match, and the first mismatch or
                                    // the last row stops it.
                                    for (; j + h < maxExtent; h++)
                                    {
                                        for (int w2 = 0; w2 < w; w2++)
                                        {
                                            Color? col = processedSlice[n + w2 + h * maxExtent];
                                            if (!col.HasValue || col != processedSlice[n])
                                            {
                                                done = true;
                                                break;
                                            }
                                        }
                                        if (done)
                                            break;
                                    }

                                    // Empty-colour cells are merged like any other but produce no
                                    // quad; they are still cleared below so later rows skip them.
                                    if (processedSlice[n].HasValue && !IsEmptyColour(processedSlice[n].Value))
                                    {
                                        // Corners are passed in the order origin, origin + width,
                                        // origin + width + height, origin + height.
                                        x[u] = i;
                                        x[v] = j;

                                        du[0] = 0;
                                        du[1] = 0;
                                        du[2] = 0;
                                        du[u] = w;
                                        dv[0] = 0;
                                        dv[1] = 0;
                                        dv[2] = 0;
                                        dv[v] = h;

                                        //create a quad consisting of 4 vertices
                                        CreateVertices(new Coordinate(x[0], x[1], x[2]),
                                                        new Coordinate(x[0] + du[0], x[1] + du[1], x[2] + du[2]),
                                                        new Coordinate(x[0] + du[0] + dv[0], x[1] + du[1] + dv[1], x[2] + du[2] + dv[2]),
                                                        new Coordinate(x[0] + dv[0], x[1] + dv[1], x[2] + dv[2]),
                                                        processedSlice[n].Value,
                                                        dirVec);

                                    }

                                    //zero out the processed mask
                                    for (int yi = 0; yi < h; ++yi)
                                    {
                                        for (int xi = 0; xi < w; ++xi)
                                        {
                                            processedSlice[n + xi + yi * maxExtent] = null;
                                        }
                                    }

                                    //and increment the position to continue work from
                                    i += w;
                                    // Skipping the whole run avoids reprocessing it; the rows
                                    // below it were already cleared, so their cells read as null
                                    // when reached.
                                    n += w;
                                }
                                else
                                {
                                    i++;
                                    n++;
                                }
                            }
                        }
                    }
                }

                forward = forward && backface;
                backface = !backface;
            }

            //mark the default buffers as complete and create the tangent data
            defaultBuffer.Close();

            // Replacement buffers are closed the same way, so every buffer is finished before
            // results are read.
            replacementBuffers.Values.ForEach(r => r.Close());
        }

        /// <summary>
        /// Functions identically to Extract, but yields periodically while processing slices
        /// and after each axis
        /// </summary>
        /// <returns></returns>
        public IEnumerator DelayedExtract()
        {
            // Same sweep and mask logic as Extract; only the pause points differ.
            int maxExtent = Mathf.Max(sizeX, sizeY, sizeZ);

            Coordinate dirVec = Coordinate.Zero;
            int[] x = new int[3] { 0, 0, 0 };
            int[] nx = new int[3] { 0, 0, 0 };           //lookahead
            int[] du = new int[3] { 0, 0, 0 };
            int[] dv = new int[3] { 0, 0, 0 };
            Color?[] processedSlice = new Color?[maxExtent * maxExtent];

            bool forward = true;
            bool backface = false;

            // Slices per pause. With maxExtent 32 this is 33 / 5 = 6, so it pauses about every 6
            // slices. Below 4 it is 0, and because the counter test uses >=, every slice pauses.
            int yieldContract = (maxExtent + 1) / 5;

            //Toggles between front-facing and back-facing quad mesh generation (ie. on the front of the object or the back)
            while (backface != forward)
            {
                for (int d = 0; d < 3; d++) //for each axis (x y z)
                {
                    int u = (d + 1) % 3;
                    int v = (d + 2) % 3;

                    x[0] = 0;
                    x[1] = 0;
                    x[2] = 0;
                    nx[0] = 0;
                    nx[1] = 0;
                    nx[2] = 0;
                    nx[d] = 1;

                    switch (d)
                    {
                        case 0:
                            dirVec = forward ? Coordinate.Left : Coordinate.Right;
                            break;

                        case 1:
                            dirVec = forward ? Coordinate.Down : Coordinate.Up;
                            break;

                        case 2:
                            dirVec = forward ? Coordinate.Backward : Coordinate.Forward;
                            break;
                    }
                    x[d] = -1;

                    // The counter restarts for each axis because every axis also ends with its own
                    // pause.
                    int yieldCounter = 0;

                    while (x[d] < maxExtent)
                    {
                        int n = 0;
                        x[v] = 0;

                        //Compute the mask
                        while (x[v] < maxExtent)
                        {
                            x[u] = 0;
                            while (x[u] < maxExtent)
                            {
                                Color? this_block = null;

                                if (x[d] >= 0 && InBounds(x[0], x[1], x[2]))
                                {
                                    this_block = GetBlock(x[0], x[1], x[2]);

                                    int vx = x[0] + dirVec.X;
                                    int vy = x[1] + dirVec.Y;
                                    int vz = x[2] + dirVec.Z;
                                    if (InBounds(vx, vy, vz))
                                    {
                                        Color? vox_next = GetBlock(vx, vy, vz);
                                        if (vox_next.HasValue && !IsEmptyColour(vox_next.Value))
                                        {
                                            this_block = null;
                                        }
                                    }
                                }

                                Color? next_block = null;
                                if (x[d] < maxExtent - 1 && InBounds(x[0] + nx[0], x[1] + nx[1], x[2] + nx[2]))
                                {
                                    next_block = GetBlock(x[0] + nx[0], x[1] + nx[1], x[2] + nx[2]);
                                    int vx = x[0] + nx[0] + dirVec.X;
                                    int vy = x[1] + nx[1] + dirVec.Y;
                                    int vz = x[2] + nx[2] + dirVec.Z;

                                    if (InBounds(vx, vy, vz))
                                    {
                                        Color? vox_next = GetBlock(vx, vy, vz);
                                        if (vox_next.HasValue && !IsEmptyColour(vox_next.Value))
                                        {
                                            next_block = null;
                                        }
                                    }

                                }

                                processedSlice[n++] = this_block.HasValue && next_block.HasValue && this_block == next_block
                                                    ? (Color?)null
                                                    : forward ? next_block : this_block;

                                x[u]++;
                            }
                            x[v]++;
                        }

                        //Move position
                        x[d]++;

                        //Reset our vars, generate the mesh for this quad
                        n = 0;
                        for (int j = 0; j < maxExtent; ++j)
                        {
                            for (int i = 0; i < maxExtent;)
                            {
                                Color? current_slice = processedSlice[n];
                                if (current_slice.HasValue)
                                {
                                    int w;
                                    for (w = 1; i + w < maxExtent && processedSlice[n + w].HasValue && processedSlice[n + w] == processedSlice[n]; w++)
                                    { }

                                    bool done = false;
                                    int h = 1;
                                    for (; j + h < maxExtent; h++)
                                    {
                                        for (int w2 = 0; w2 < w; w2++)
                                        {
                                            Color? col = processedSlice[n + w2 + h * maxExtent];
                                            if (!col.HasValue || col != processedSlice[n])
                                            {
                                                done = true;
                                                break;
                                            }
                                        }
                                        if (done)
                                            break;
                                    }

                                    if (processedSlice[n].HasValue && !IsEmptyColour(processedSlice[n].Value))
                                    {
                                        x[u] = i;
                                        x[v] = j;

                                        du[0] = 0;
                                        du[1] = 0;
                                        du[2] = 0;
                                        du[u] = w;
                                        dv[0] = 0;
                                        dv[1] = 0;
                                        dv[2] = 0;
                                        dv[v] = h;

                                        //create a quad consisting of 4 vertices
                                        CreateVertices(new Coordinate(x[0], x[1], x[2]),
                                                        new Coordinate(x[0] + du[0], x[1] + du[1], x[2] + du[2]),
                                                        new Coordinate(x[0] + du[0] + dv[0], x[1] + du[1] + dv[1], x[2] + du[2] + dv[2]),
                                                        new Coordinate(x[0] + dv[0], x[1] + dv[1], x[2] + dv[2]),
                                                        processedSlice[n].Value,
                                                        dirVec);

                                    }

                                    //zero out the processed mask
                                    for (int yi = 0; yi < h; ++yi)
                                    {
                                        for (int xi = 0; xi < w; ++xi)
                                        {
                                            processedSlice[n + xi + yi * maxExtent] = null;
                                        }
                                    }

                                    //and increment the position to continue work from
                                    i += w;
                                    n += w;
                                }
                                else
                                {
                                    i++;
                                    n++;
                                }
                            }
                        }

                        if (++yieldCounter >= yieldContract)
                        {
                            yieldCounter = 0;
                            // When run as a Unity coroutine, yield return null resumes on the next
                            // frame.
                            yield return null;
                        }

                    }

                    // Extra pause after each axis, so a full run yields at least six times (two
                    // passes by three axes) on top of the per-slice pauses.
                    yield return null;
                }

                // Same two-pass toggle as in Extract.
                forward = forward && backface;
                backface = !backface;
            }

            //mark the default buffers as complete and create the tangent data
            defaultBuffer.Close();

            replacementBuffers.Values.ForEach(r => r.Close());
        }

        /// <summary>
        /// Exact float comparison: only a colour with all four channels at zero counts as empty, so
        /// a nearly transparent black does not.
        /// </summary>
        private bool IsEmptyColour(Color c)
        {
            return c.r == 0.0f && c.b == 0 && c.g == 0.0f && c.a == 0.0f;
        }

        /// <summary>
        /// Returns null for a filtered coordinate, so that cell neither shows faces nor covers
        /// neighbours; it assumes an in-bounds position.
        /// </summary>
        private Color? GetBlock(int x, int y, int z)
        {
            Color? value = null;

            if (filters == null || !filters.Contains(new Coordinate(x, y, z)))
            {
                value = colourData[x, y, z];
            }

            return value;
        }

        /// <summary>
        /// Checks each real dimension separately, so positions the cubic sweep reaches beyond a
        /// shorter side fail here.
        /// </summary>
        private bool InBounds(int dx, int dy, int dz)
        {
            return dx >= 0 && dx < sizeX && dy >= 0 && dy < sizeY && dz >= 0 && dz < sizeZ;
        }

        /// <summary>
        /// Whatever the parameter names say, the caller's corner order lands in verts as origin,
        /// origin + height, origin + width + height, origin + width.
        /// </summary>
        private void CreateVertices(Coordinate bottomLeft, Coordinate topLeft, Coordinate topRight, Coordinate bottomRight, Color colour, Coordinate dir)
        {
            // True for the dirVec values of the forward pass, so forward and back faces get
            // opposite vertex order.
            bool faceBackwards = dir == Coordinate.Backward || dir == Coordinate.Left || dir == Coordinate.Down;

            verts[3] = topLeft.ToVector3();
            verts[2] = topRight.ToVector3();
            verts[1] = bottomRight.ToVector3();
            verts[0] = bottomLeft.ToVector3();

            if (faceBackwards)
            {
                // Reversing flips the winding order, which decides which side of the quad renders
                // as its front; it also swaps the static array for a new one that later calls
                // overwrite.
                verts = verts.Reverse().ToArray();
            }

            //add vertices to it's own mesh
            ColourMeshBuffer buffer;
            // Colours without a replacement entry fall back to the shared default buffer.
            if (!replacementBuffers.TryGetValue(colour, out buffer))
            {
                buffer = defaultBuffer;
            }

            // dir doubles as the face normal for all four vertices.
            buffer.AddVerts(colour, verts, dir.ToVector3());
        }

        /// <summary>
        /// Replaces any previous filter set, and duplicate coordinates collapse in the HashSet; it
        /// only affects extractions run afterwards.
        /// </summary>
        public void AssignLocationFilters(IEnumerable<Coordinate> removedBlocks)
        {
            filters = new HashSet<Coordinate>(removedBlocks);
        }
    }
}
