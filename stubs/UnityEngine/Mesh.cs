// Stand-in for UnityEngine.Mesh (Unity engine; not available here). Keeps its data.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Mesh : Object
    {
        private Vector3[] _vertices = new Vector3[0];

        public Vector3[] vertices
        {
            get { return (Vector3[])_vertices.Clone(); }
            set { _vertices = value ?? new Vector3[0]; RecalculateBounds(); }
        }

        public int[] triangles { get; set; } = new int[0];
        public Color[] colors { get; set; } = new Color[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }
        /// <summary>
        /// The submesh is ignored: each call replaces the only triangle list, where Unity sets just
        /// that submesh.
        /// </summary>
        public void SetTriangles(List<int> inTriangles, int submesh) { triangles = inTriangles.ToArray(); }
        /// <summary>
        /// UVs for channels other than 0 are dropped; Unity keeps them.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }

        public void Clear()
        {
            _vertices = new Vector3[0];
            triangles = new int[0];
            colors = new Color[0];
            uv = new Vector2[0];
            normals = new Vector3[0];
            bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(_vertices[0], Vector3.zero);
            foreach (var v in _vertices) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex normal is the normalised sum of the face normals of the triangles using it.
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            int[] t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }
}
