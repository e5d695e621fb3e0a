/*
 * Listens for terrain region updates and queues each changed range under a lock, so an update
 * raised on another thread can be handed to Update. Update then checks the decorations inside each
 * range against the terrain and destroys those that are now buried or no longer stand on grass.
 * OnEnable reads Engine.TerrainEntity, so the terrain must exist before this component is enabled.
 */
using System.Collections.Generic;
using Assets.Code.Entities;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Plants
{
    /// <summary>
    /// Removes the decorations (grass tufts under the decorations transform) that stand where the terrain has been
    /// changed: inside a block now, or no longer on grass.
    /// </summary>
    public class DecorationRemover : MonoBehaviour
    {
        [SerializeField]
        private Transform decorations;

        private readonly Queue<CoordinateRange> changes = new Queue<CoordinateRange>();
        private readonly object changeLock = new object();
        private TerrainEntity terrain;

        private void OnEnable()
        {
            terrain = Engine.TerrainEntity;
            terrain.RegionUpdatedEvent += OnRegionUpdated;
        }

        private void OnDisable()
        {
            if (terrain != null)
                terrain.RegionUpdatedEvent -= OnRegionUpdated;
        }

        private void OnRegionUpdated(Coordinate start, Coordinate end, TerrainEntity entity, UpdateInfo info)
        {
            // Only updates carrying the Delta flag are queued; all others are ignored.
            if ((info & UpdateInfo.Delta) != UpdateInfo.Delta)
                return;

            lock (changeLock)
            {
                // The range is widened one block upward so that a decoration sitting on top of the
                // changed area is rechecked too. For example, if the block at height 5 is dug out,
                // the tuft standing at height 6 is tested against the now-empty ground below it.
                changes.Enqueue(new CoordinateRange(start, end + Coordinate.Up));
            }
        }

        private void Update()
        {
            while (true)
            {
                CoordinateRange range;
                lock (changeLock)
                {
                    if (changes.Count == 0)
                        return;
                    range = changes.Dequeue();
                }

                foreach (Transform decoration in decorations)
                {
                    // Converts the decoration's world position to the block coordinate used to
                    // index the terrain.
                    var pos = decoration.position.VectorMidPointRound().ToCoordinate();
                    if (!range.Contains(pos))
                        continue;

                    var ground = terrain[pos + Coordinate.Down];
                    // A decoration survives only in an empty block that has a non-empty
                    // Grass-category block beneath it. Destroy takes effect at the end of the
                    // frame, so removing children here does not disturb the loop over the
                    // decorations transform.
                    if (!terrain[pos].Empty || ground.Empty || ground.GetDefinition().Category != "Grass")
                        Destroy(decoration.gameObject);
                }
            }
        }
    }
}
