// Stand-in for RuntimeMeshBatcher (Runtime Mesh Batcher asset; not available here).
// Combines the meshes of the given objects, one child per material, in world space; the options the game leaves off are not rebuilt.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class RuntimeMeshBatcher
{
    public static GameObject CombineMeshes(GameObject[] objects, bool option1, bool option2, bool option3, MeshBatcherGridType gridType, float cellSize)
    {
        var filters = objects.Where(o => o != null)
            .SelectMany(o => o.GetComponentsInChildren<MeshFilter>())
            .Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null)
            .ToList();
        if (filters.Count == 0)
        {
            return null;
        }

        var parent = new GameObject("Combined Meshes");
        foreach (var group in filters.GroupBy(f => f.GetComponent<MeshRenderer>().sharedMaterial))
        {
            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            foreach (var filter in group)
            {
                var mesh = filter.sharedMesh;
                var matrix = filter.transform.localToWorldMatrix;
                var meshVertices = mesh.vertices;
                var meshUv = mesh.uv;
                int offset = vertices.Count;
                triangles.AddRange(mesh.triangles.Select(t => t + offset));
                for (int i = 0; i < meshVertices.Length; i++)
                {
                    vertices.Add(matrix.MultiplyPoint3x4(meshVertices[i]));
                    uvs.Add(i < meshUv.Length ? meshUv[i] : Vector2.zero);
                }
            }

            var combined = new Mesh();
            combined.SetVertices(vertices);
            combined.SetUVs(0, uvs);
            combined.SetTriangles(triangles, 0);
            combined.RecalculateNormals();

            var child = new GameObject("Combined Mesh");
            child.transform.SetParent(parent.transform, false);
            child.AddComponent<MeshFilter>().sharedMesh = combined;
            child.AddComponent<MeshRenderer>().sharedMaterial = group.Key;
        }
        return parent;
    }
}
