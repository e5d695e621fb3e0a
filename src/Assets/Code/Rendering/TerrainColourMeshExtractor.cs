/*
 * Builds coloured face geometry for one range of terrain blocks and sorts the faces into
 * per-material buffers in four groups: plain terrain, wall, roof and floor, chosen by each block's
 * player-changed type. Process is the entry point and runs in a fixed order: the four dictionaries
 * are emptied, each non-empty block in the range is scanned for visible faces, and then every
 * buffer is closed. Callers read the filled dictionaries afterwards through the four buffer
 * properties, and Range tells them which blocks those buffers cover.
 */
using System.Collections.Generic;
using UnityEngine;
using Code.Rendering;
using Assets.Code.Entities;
using Assets.Code.Utility;
using System.Linq;
using Assets.Code.BlockData;
using System;

namespace Assets.Code.Rendering
{
    //represents one mesh in a chunk
    //color is embedded in the vertex
    public class TerrainColourMeshExtractor
    {
        /// <summary>
        /// Water blocks only test their upward neighbour, so they emit at most a top face; other
        /// blocks test every entry of Coordinate.Directions.
        /// </summary>
        private static readonly Coordinate[] WaterDirs = new Coordinate[] { Coordinate.Up };

        private CoordinateRange range;

        /// <summary>
        /// Holds faces of blocks whose player-changed type is not Wall, Roof or Floor, keyed by
        /// material like the other three lookups.
        /// </summary>
        private Dictionary<Material, ColourMeshBuffer> _terrainBuffers = new Dictionary<Material, ColourMeshBuffer>();

        private Dictionary<Material, ColourMeshBuffer> _wallBuffers = new Dictionary<Material, ColourMeshBuffer>();
        private Dictionary<Material, ColourMeshBuffer> _roofBuffers = new Dictionary<Material, ColourMeshBuffer>();
        private Dictionary<Material, ColourMeshBuffer> _floorBuffers = new Dictionary<Material, ColourMeshBuffer>();

        /// <summary>
        /// Fully transparent black; a block definition with exactly this colour creates its buffer
        /// with the second constructor argument set to true.
        /// </summary>
        static readonly Color EmptyColour = new Color(0f, 0f, 0f, 0f);

        public TerrainColourMeshExtractor(CoordinateRange range) { this.range = range; }

        public CoordinateRange Range { get { return range; } }

        /// <summary>
        /// Reused across runs; ExtractFaces resets it to the current range before iterating.
        /// </summary>
        CubicIterator _ci = new CubicIterator(CoordinateRange.Zero);

        public Dictionary<Material, ColourMeshBuffer> WallBuffers { get { return _wallBuffers; } }
        public Dictionary<Material, ColourMeshBuffer> FloorBuffers { get { return _floorBuffers; } }
        public Dictionary<Material, ColourMeshBuffer> RoofBuffers { get { return _roofBuffers; } }
        public Dictionary<Material, ColourMeshBuffer> TerrainBuffers { get { return _terrainBuffers; } }

        /// <summary>
        /// Clearing first means a second call rebuilds from scratch instead of appending to buffers
        /// that the previous run already closed.
        /// </summary>
        public void Process()
        {
            ClearBuffers();
            ExtractFaces();
            CloseBuffers();
        }

        protected virtual void ExtractFaces()
        {
            // The whole range is read from the chunk found at its start, so neighbours inside the
            // range are looked up in this chunk and those outside it through the terrain entity.
            var chunk = Engine.TerrainEntity.GetChunk(range.Start);
            _ci.Reset(range);

            foreach (var tt in _ci)
            {
                var block = chunk[tt];

                if (block.Empty)
                    continue;

                //fetch the definition for the block
                var bd = Engine.BlockManager[block.ID];

                if (bd == null) throw new Exception("no block def for: " + block.ID);

                var dirs = (bd.Category == "Water") ? 
                    WaterDirs : Coordinate.Directions;

                var blockMeshType = Engine.TerrainEntity.BlockTracker.GetPlayerChangedType(tt);

                foreach (var dir in dirs)
                {
                    //we need to do an outside chunk check if the face is on an edge
                    //AND has no visited first
                    var newTT = tt + dir;

                    //is the block adjacent to a block that has had its mesh type overridden?
                    //then we need to create this face.
                    bool needsCreate = (blockMeshType != Engine.TerrainEntity.BlockTracker.GetPlayerChangedType(newTT));

                    // A face between blocks of different player-changed types is always emitted,
                    // for example a wall block beside an unchanged block, even where the neighbour
                    // would otherwise hide it; only same-type neighbours fall through to the
                    // visibility test.
                    if (!needsCreate)
                    {
                        // Inside the range the neighbour comes from this chunk; outside it, only a
                        // chunk reporting HasTerrain is consulted, otherwise needsCreate stays
                        // false and the face is dropped, e.g. a block on the range edge beside a
                        // chunk without terrain gets no face on that side.
                        var internalCoord = Coordinate.Within(range.Start, range.End, newTT);
                        if (internalCoord)
                        {
                            needsCreate = Block.IsVisibleFace(block, chunk[newTT], dir);
                        }
                        else if (Engine.TerrainEntity.CheckStatus(newTT) == ChunkState.HasTerrain)
                        {
                            needsCreate = Block.IsVisibleFace(block, Engine.TerrainEntity[newTT], dir);
                        }
                    }
                    
                    if (needsCreate)
                    {
                        CreateFace(tt, dir, bd);
                    }
                }
            }
        }

        private void CreateFace(Coordinate pos, Coordinate dir, BlockDefinition bd)
        {
            var buffer = GetBuffer(pos, bd);

            // Vertices are placed at the block's own coordinate, so the mesh shares the coordinate
            // space of the terrain; the block colour goes into the buffer with the face and its
            // normal.
            var face = Block.ComputeFaceQuadVertices(pos.ToVector3(), dir.ToVector3(), true);

            buffer.AddVerts(bd.Colour, face, dir.ToVector3());
        }

        private ColourMeshBuffer GetBuffer(Coordinate pos, BlockDefinition bd)
        {
            // The group comes from the block's own player-changed type, the same value
            // ExtractFaces compared against its neighbours.
            var meshType = Engine.TerrainEntity.BlockTracker.GetPlayerChangedType(pos);
            return GetBuffer(meshType, bd);
        }

        protected ColourMeshBuffer GetBuffer(UpdateInfo meshType, BlockDefinition bd)
        {
            var bufferLookup = GetBufferLookup(meshType);

            ColourMeshBuffer buffer;
            // Buffers are created lazily, so a material only gets a buffer once a visible face
            // uses it, and a group with no faces stays an empty dictionary.
            if (!bufferLookup.TryGetValue(bd.Material, out buffer))
            {
                buffer = new ColourMeshBuffer(range.ToString(), bd.Colour == EmptyColour);
                bufferLookup.Add(bd.Material, buffer);
            }

            return buffer;
        }

        private Dictionary<Material, ColourMeshBuffer> GetBufferLookup(UpdateInfo meshType)
        {
            switch (meshType)
            {
                case UpdateInfo.Wall:
                    return _wallBuffers;
                case UpdateInfo.Roof:
                    return _roofBuffers;
                case UpdateInfo.Floor:
                    return _floorBuffers;
                // Any other player-changed type, including None, falls back to the terrain group.
                default:
                    return _terrainBuffers;
            }
        }

        private void CloseBuffers()
        {
            // ToList copies each value collection before the buffers are closed.
            _terrainBuffers.Values.ToList().ForEach(b => b.Close());
            _wallBuffers.Values.ToList().ForEach(b => b.Close());
            _floorBuffers.Values.ToList().ForEach(b => b.Close());
            _roofBuffers.Values.ToList().ForEach(b => b.Close());
        }

        private void ClearBuffers()
        {
            _terrainBuffers.Clear();
            _wallBuffers.Clear();
            _floorBuffers.Clear();
            _roofBuffers.Clear();
        }
    }
}
