using Code.Rendering;
using UnityEngine;
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.Utility;
using System.Collections.Generic;
using Assets.Code.BlockData;
using System.Linq;

namespace Assets.Code.Rendering
{
    public class MeshExtractor
    {
        //The colour denoting no block
        static readonly Color EmptyColour = new Color(0f, 0f, 0f, 0f);

        private Dictionary<Material, ColourMeshBuffer> _buffers = new Dictionary<Material, ColourMeshBuffer>();
        private CubicIterator _ci = new CubicIterator(CoordinateRange.Zero);
        private Entity _entity;

        public MeshExtractor(Entity e)
        {
            _entity = e;
        }

        public Dictionary<Material, ColourMeshBuffer> Buffers
        {
            get { return _buffers; }
        }

        public void Process()
        {
            ClearBuffers();

            foreach (var c in _entity.Chunks)
            {
                ExtractFaces(c.Value, c.Key);
            }

            CloseBuffers();
        }

        protected virtual void ExtractFaces(Chunk chunk, Coordinate start)
        {
            var range = new CoordinateRange(start, start + new Coordinate(31));

            _ci.Reset(range);
            foreach (var c in _ci)
            {
                var cb = chunk[c];
                if (cb.Empty)
                    continue;

                var bd = Engine.BlockManager[cb.ID];

                if (bd == null)
                {
                    throw new System.Exception("no block def for: " + cb.ID);
                }

                foreach (var d in Coordinate.Directions)
                {
                    var n = c + d;
                    bool isBorderFace = false;

                    //Note:Hack do not use chunk enumeration for range checking, all algs needs them to be either bordering or individual
                    bool isWithinChunk = Coordinate.Within(range.Start, range.End, n);
                    if (isWithinChunk)
                    {
                        isBorderFace = Block.IsVisibleFace(cb, chunk[n], d);
                    }
                    else
                    {
                        isBorderFace = !_entity.Within(n) || Block.IsVisibleFace(cb, _entity[n], d);
                    }
                    if (isBorderFace)
                    {
                        CreateFace(c, d, bd);
                    }
                }
            }
        }

        private void CreateFace(Coordinate pos, Coordinate dir, BlockDefinition bd)
        {
            var buffer = GetBuffer(pos, bd);

            //These vertices are connected to their center. In order to properly scale with the vertices while retaining transforms,
            //Subtract their original coords to effectively make the mesh relative to the local pos they will be added to
            //This goes for all of them, they all need to be centered on their vector postions
            bool backface = true;
            buffer.AddVerts(bd.Colour, Block.ComputeFaceQuadVertices(pos.ToVector3(), dir.ToVector3(), backface), dir.ToVector3());
        }

        private ColourMeshBuffer GetBuffer(Coordinate pos, BlockDefinition bd)
        {
            //Base mesh if there's no continuity with any of the currently calculated meshes
            var bufs = _buffers;
            ColourMeshBuffer buffer;
            if (!bufs.TryGetValue(bd.Material, out buffer))
            {
                buffer = new ColourMeshBuffer("Mesh", bd.Colour == EmptyColour);
                bufs.Add(bd.Material, buffer);
            }

            return buffer;
        }

        private void CloseBuffers()
        {
            _buffers.Values.ToList().ForEach(b => b.Close());
        }

        private void ClearBuffers()
        {
            _buffers.Clear();
        }
    }
}
