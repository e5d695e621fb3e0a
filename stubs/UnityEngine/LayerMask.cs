// Stand-in for UnityEngine.LayerMask (Unity engine; not available here).
using System;

namespace UnityEngine
{
    public struct LayerMask
    {
        // Unity's built-in layers, then the game's own layers (from 8) in the order its files name them.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "VoxelTerrain", "Object", "ObjectRT", "Highlight", "Kin", "Tree", "Vegetable"
        };

        public int value { get; set; }

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName ?? "") is int i && i >= 0 && layerName != "" ? i : -1;

        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";

        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };
    }
}
