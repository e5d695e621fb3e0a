using System.Linq;
using Assets.Code.Plants;
using Assets.Code.Utility;
using UnityEngine;

namespace Game.Tests.Plants
{
    /// <summary>The biomes' plants (the host's assets), sown as the game sows them.</summary>
    public static class Garden
    {
        public static GameObject Crop(string name)
        {
            // First throws if no biome has a plant of that name.
            return Engine.BiomeManager.Biomes.SelectMany(b => b.Plants).First(p => p.name == name);
        }

        /// <summary>A plant put in the world at a cell, as PlantAction plants it.</summary>
        public static Plant Sow(GameObject prefab, Coordinate at)
        {
            var go = Object.Instantiate(prefab);
            Engine.ObjectTracker.TrackObject(go);
            go.transform.position = at.ToVector3();
            // One frame so the plant starts before the caller reads it.
            UnityPlayer.Frame();
            return go.GetComponent<Plant>();
        }
    }
}
