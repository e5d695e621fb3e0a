using System.Collections.Generic;
using UnityEngine;

namespace Code.Rendering
{
    /// <summary>
    /// The vertex, colour, normal and triangle lists of one mesh, gathered off the main thread
    /// and put into a UnityEngine.Mesh on it.
    /// </summary>
    public class ColourMeshCache
    {
        public string name;

        public readonly List<Vector3> Vertices = new List<Vector3>();
        public readonly List<Color> Colours = new List<Color>();
        public readonly List<Vector3> Normals = new List<Vector3>();
        public readonly List<int> Triangles = new List<int>();

        public ColourMeshCache(string name)
        {
            this.name = name;
        }

        public Mesh CreateMesh()
        {
            var mesh = new Mesh();
            AssignMesh(mesh);
            return mesh;
        }

        public void AssignMesh(Mesh mesh)
        {
            mesh.Clear();
            mesh.name = name;
            mesh.vertices = Vertices.ToArray();
            mesh.colors = Colours.ToArray();
            mesh.normals = Normals.ToArray();
            mesh.triangles = Triangles.ToArray();
            mesh.RecalculateBounds();
        }
    }
}
