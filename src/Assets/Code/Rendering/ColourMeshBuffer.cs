using System.Collections.Generic;
using UnityEngine;

namespace Code.Rendering
{
    /// <summary>
    /// Gathers coloured quads into meshes, starting a new mesh when one reaches Unity's vertex limit.
    /// A buffer whose material gives the colour (materialColour) writes white vertex colours.
    /// </summary>
    public class ColourMeshBuffer
    {
        private const int MaxVertices = 65000;

        private readonly string name;
        private readonly bool materialColour;
        private readonly List<ColourMeshCache> meshes = new List<ColourMeshCache>();
        private ColourMeshCache current;

        public ColourMeshBuffer(string name, bool materialColour)
        {
            this.name = name;
            this.materialColour = materialColour;
        }

        public List<ColourMeshCache> Meshes
        {
            get { return meshes; }
        }

        /// <summary>
        /// Adds a quad (four corners in order) of one colour facing along the normal.
        /// </summary>
        public void AddVerts(Color colour, Vector3[] quad, Vector3 normal)
        {
            if (current == null || current.Vertices.Count + quad.Length > MaxVertices)
            {
                current = new ColourMeshCache(name + " " + meshes.Count);
                meshes.Add(current);
            }

            var c = materialColour ? Color.white : colour;
            int first = current.Vertices.Count;

            for (int i = 0; i < quad.Length; i++)
            {
                current.Vertices.Add(quad[i]);
                current.Colours.Add(c);
                current.Normals.Add(normal);
            }

            current.Triangles.Add(first);
            current.Triangles.Add(first + 1);
            current.Triangles.Add(first + 2);
            current.Triangles.Add(first);
            current.Triangles.Add(first + 2);
            current.Triangles.Add(first + 3);
        }

        /// <summary>
        /// Marks the buffer complete: later quads go to a new mesh.
        /// </summary>
        public void Close()
        {
            current = null;
        }
    }
}
