using System.Collections.Generic;
using System.Linq;
using Assets.Code.Entities;
using Assets.Code.Utility;
using UnityEngine;

namespace Game.Tests.Building
{
    /// <summary>Helpers of the terrain, controls and building tests: blocks by name, edits as a player makes them, and the meshes' faces.</summary>
    public static class Play
    {
        /// <summary>The first empty layer over the editor world's flat floor (at y 0), where the building tests build.</summary>
        public const int Floor = 1;

        public static Coordinate C(int x, int y, int z)
        {
            return new Coordinate(x, y, z);
        }

        public static ushort Id(string name)
        {
            return Engine.BlockManager.GetDefinition(name).BlockID;
        }

        /// <summary>Sets blocks as a player's edit does: the blocks, then FinishedModifying with the kind of structure.</summary>
        public static void Build(UpdateInfo kind, ushort id, params Coordinate[] at)
        {
            foreach (var c in at)
            {
                Engine.TerrainEntity[c] = new Block(id);
                // One FinishedModifying per block over its own single cell, with Delta added to
                // the kind.
                Engine.TerrainEntity.FinishedModifying(c, c, kind | UpdateInfo.Delta);
            }
        }

        /// <summary>Whether one of the meshes has a face of the given block on its side facing the normal.</summary>
        public static bool HasFace(IEnumerable<GameObject> meshes, Coordinate block, Vector3 normal)
        {
            // The block's corner, plus half a block to its centre, plus half the normal to the
            // face. Block (2, 1, 3) facing up gives (2.5, 2, 3.5).
            var centre = block.ToVector3() + new Vector3(0.5f, 0.5f, 0.5f) + normal * 0.5f;
            // Inactive or destroyed meshes are skipped. 0.01 squared is a tolerance of 0.1 on each
            // match.
            return meshes.Where(m => m != null && m.activeSelf).Any(go => Faces(go.GetComponent<MeshFilter>().sharedMesh)
                .Any(q => (q.Key - centre).sqrMagnitude < 0.01f && (q.Value - normal).sqrMagnitude < 0.01f));
        }

        /// <summary>The centres and normals of a mesh's quads (four vertices each).</summary>
        public static List<KeyValuePair<Vector3, Vector3>> Faces(Mesh mesh)
        {
            var v = mesh.vertices;
            var n = mesh.normals;
            var faces = new List<KeyValuePair<Vector3, Vector3>>();
            // A tail of fewer than four vertices is left out.
            for (int i = 0; i + 3 < v.Length; i += 4)
                faces.Add(new KeyValuePair<Vector3, Vector3>((v[i] + v[i + 1] + v[i + 2] + v[i + 3]) / 4f, n[i]));
            return faces;
        }
    }
}
