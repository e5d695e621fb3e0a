/*
 * Gives each path region one random colour for the debug view, cached by PathID so it stays the
 * same on later calls.
 */
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Pathfinding
{
    public partial class PathfindingDebugger
    {
        // One colour for every path region (flood-filled area with the same PathID)
        private bool ComputeColour(Coordinate coordinate, out Color color)
        {
            int pathID = Engine.TerrainEntity[coordinate].PathID;
            // PathID 0 is no region, so nothing is coloured.
            if (pathID == 0)
            {
                color = default(Color);
                return false;
            }

            if (!colourMap.TryGetValue(pathID, out color))
            {
                // Channels start at 0.2, which keeps colours away from black.
                var random = HelperMethods.Random;
                color = new Color(random.NextFloat(0.2f, 1f), random.NextFloat(0.2f, 1f), random.NextFloat(0.2f, 1f));
                colourMap.Add(pathID, color);
            }

            return true;
        }
    }
}
