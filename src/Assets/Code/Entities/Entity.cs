/*
 * Stores blocks sparsely in chunks of CHUNK_SIZE cells per axis, keyed by the aligned start
 * coordinate of each chunk, and creates chunks on first access through the indexer. CreateMeshes
 * runs a MeshExtractor over this entity and turns each mesh it produces into a pooled GameObject
 * under this transform, with one material per buffer. Those pooled objects are remembered so that
 * OnDestroy can return them to Engine.MeshPool.
 */
using Assets.Code.Rendering;
using Assets.Code.Utility;
using Code.Rendering;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Entities
{
    public class Entity : MonoBehaviour
    {
        public const int CHUNK_SIZE = 32;


        public IEnumerable<KeyValuePair<Coordinate, Chunk>> Chunks { get { return _chunkCache;} }
        private Dictionary<Coordinate, Chunk> _chunkCache = new Dictionary<Coordinate, Chunk>();

        public Block this[Coordinate position]
        {
            get
            {
                // Every position inside one chunk aligns to the same start, so that start works as
                // the dictionary key for the whole chunk.
                Coordinate chunkStart = Coordinate.AlignToStart(position, CHUNK_SIZE);

                Chunk chunk;
                // A read also allocates a missing chunk. A pure lookup therefore grows the cache,
                // and Within reports true for that chunk afterwards.
                if (!_chunkCache.TryGetValue(chunkStart, out chunk))
                {
                    chunk = new Chunk(chunkStart, CHUNK_SIZE);
                    _chunkCache.Add(chunkStart, chunk);
                }

                return chunk[position];
            }
            set
            {
                Coordinate chunkStart = Coordinate.AlignToStart(position, CHUNK_SIZE);

                Chunk chunk;
                if (!_chunkCache.TryGetValue(chunkStart, out chunk))
                {
                    chunk = new Chunk(chunkStart, CHUNK_SIZE);
                    _chunkCache.Add(chunkStart, chunk);
                }

                chunk[position] = value;
            }
        }

        private void OnDestroy()
        {
            // Without a valid engine and pool, the objects are not returned and stay children of
            // this transform.
            if (Engine.Valid && Engine.MeshPool != null)
            {
                foreach (GameObject obj in _meshObjects)
                {
                    Engine.MeshPool.Return(obj);
                }
            }
        }

        /// <summary>
        /// Each CreateMeshes call appends to this list, so the objects from every call go back to
        /// the pool on destroy.
        /// </summary>
        private List<GameObject> _meshObjects = new List<GameObject>();
        public void CreateMeshes()
        {
            MeshExtractor extractor = new MeshExtractor(this);
            extractor.Process();

            

            foreach (KeyValuePair<Material, ColourMeshBuffer> pair in extractor.Buffers)
            {
                
                foreach (ColourMeshCache mesh in pair.Value.Meshes)
                {
                    GameObject obj = Engine.MeshPool.Instantiate(string.Format("{0} {1}", "Mesh", mesh.name));
                    obj.isStatic = true;
                    MeshFilter filter = obj.GetComponent<MeshFilter>();
                    if (filter == null)
                    {
                        filter = obj.AddComponent<MeshFilter>();
                    }
                    // A pooled object may already carry a mesh. That mesh is kept and refilled by
                    // AssignMesh rather than replaced.
                    if (filter.sharedMesh == null)
                    {
                        filter.sharedMesh = new Mesh();
                    }
                    mesh.AssignMesh(filter.sharedMesh);

                    MeshRenderer renderer = obj.GetComponent<MeshRenderer>();
                    if (renderer == null)
                    {
                        renderer = obj.AddComponent<MeshRenderer>();
                    }

                    // Pooled objects can arrive with any parent and transform, so every local
                    // value is reset to sit exactly on this entity.
                    obj.transform.parent = this.transform;
                    obj.transform.localPosition = Vector3.zero;
                    obj.transform.localRotation = Quaternion.identity;
                    renderer.sharedMaterial = pair.Key;
                    obj.transform.localScale = Vector3.one;
                    _meshObjects.Add(obj);
                }
            }
        }

        public bool Within(Coordinate pos)
        {
            // This is the offset from a chunk's first cell to its last, 31 for 32-cell chunks. A
            // chunk keyed at x = 32 therefore reaches x = 63.
            Coordinate size = new Coordinate(Entity.CHUNK_SIZE-1);
            foreach (var coord in _chunkCache.Keys)
            {
                if(Coordinate.Within(coord, coord + size, pos))
                    return true;
            }

            return false;
        }
    }
}
