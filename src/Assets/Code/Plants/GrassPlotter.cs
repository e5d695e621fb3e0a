/*
 * Places grass prefabs on the surface of terrain regions as they are reported. Awake subscribes to
 * the terrain's region events, and the handler walks the top layer of each range carrying the
 * Source flag. It keeps columns whose layered noise falls below grassThreshold and whose top block
 * is in the Grass category, then queues the instantiation through UnityThreadManager with a small
 * random X and Z offset.
 */
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.TerrainGeneration;
using Assets.Code.Utility;
using UnityEngine;


namespace Assets.Code.Plants
{
    public class GrassPlotter : MonoBehaviour
    {
        [SerializeField]
        private GameObject grassPrefab;

        [SerializeField]
        private Transform parent;

        /// <summary>
        /// Columns whose combined noise is below this get grass, so raising it covers more ground.
        /// </summary>
        [SerializeField]
        private float grassThreshold = 0.3f;

        /// <summary>
        /// Largest horizontal jitter in blocks, applied in either direction on X and Z.
        /// </summary>
        [SerializeField]
        private float offsetness = 0.1f;

        private void Awake()
        {
            Engine.TerrainEntity.RegionUpdatedEvent += TerrainEntity_RegionUpdatedEvent;
        }

        private void TerrainEntity_RegionUpdatedEvent(Coordinate start, Coordinate end, TerrainEntity entity, UpdateInfo info)
        {
            // We only want to handle events that originated in this entity
            if ((info & UpdateInfo.Source) != UpdateInfo.Source) return;

            // Don't plot on any other level, only the top
            var there = end.Y;
            // Moving start up to End.Y makes the iterator visit each column once.
            var here = start;
            here.Y = there;

            var iterator = new CubicIterator(here, end);
            foreach (var loc in iterator)
            {
                // Find top
                Coordinate topBlock;
                // Noise is tested first, so the top-block search and block lookup run only for
                // columns that pass it.
                if (ProduceNoise(loc.X, loc.Z) < grassThreshold &&
                    HelperMethods.FindTopTerrainBlock(loc.X, loc.Z, out topBlock) &&
                    Engine.TerrainEntity[topBlock].GetDefinition().Category == "Grass")
                {
                    var pos = topBlock + Coordinate.Up;
                    // pos is captured per column; the prefab is created later, when the queued
                    // action runs.
                    UnityThreadManager.Instance.Enqueue(() =>
                    {
                        var go = Instantiate(grassPrefab);
                        go.transform.SetParent(parent, false);
                        Transform grass = go.FindChild("Grass", true);
                        go.transform.position = pos.ToVector3() + new Vector3(HelperMethods.Random.NextFloat(-offsetness, offsetness), 0, HelperMethods.Random.NextFloat(-offsetness, offsetness));
                    });
                }
            }
        }

        /// <summary>
        /// Sums three noise layers weighted 0.5, 0.35 and 0.15, which add to 1, at frequencies
        /// 0.005, 0.05 and 0.02; the coordinate offsets keep the layers from lining up.
        /// </summary>
        private static float ProduceNoise(int x, int z)
        {
            var noise = PerlinSimplexNoise.Noise(x * 0.005f, z * 0.005f) * 0.5f;

            noise += PerlinSimplexNoise.Noise((x + 100) * 0.05f, (z + 100) * 0.05f) * 0.35f;

            noise += PerlinSimplexNoise.Noise((x - 600) * 0.02f, (z + 900) * 0.02f) * 0.15f;

            return noise;
        }
    }
}
