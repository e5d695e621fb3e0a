/*
 * Lists lazily, in the order the ray meets them, the unit cells a ray crosses up to a given
 * distance. It steps one axis at a time toward whichever cell boundary lies nearest along the ray.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Utility
{
    /// <summary>
    /// Walks the unit cells a ray passes through, in order (Amanatides and Woo).
    /// </summary>
    public static class Picking
    {
        public static IEnumerable<Coordinate> GetCellsOnRay(Ray ray, float maxDistance)
        {
            var origin = ray.origin;
            var dir = ray.direction;
            var cell = origin.ToCoordinate();
            // A zero component still gets step -1, but its tMax and tDelta are infinite, so that
            // axis is not chosen while another axis is finite.
            int stepX = dir.x > 0 ? 1 : -1, stepY = dir.y > 0 ? 1 : -1, stepZ = dir.z > 0 ? 1 : -1;
            float tMaxX = Boundary(origin.x, dir.x, cell.X), tMaxY = Boundary(origin.y, dir.y, cell.Y), tMaxZ = Boundary(origin.z, dir.z, cell.Z);
            float tDeltaX = dir.x != 0 ? Mathf.Abs(1f / dir.x) : float.PositiveInfinity;
            float tDeltaY = dir.y != 0 ? Mathf.Abs(1f / dir.y) : float.PositiveInfinity;
            float tDeltaZ = dir.z != 0 ? Mathf.Abs(1f / dir.z) : float.PositiveInfinity;

            float t = 0;
            // t is the distance at which the ray entered the current cell, so the last cell listed
            // is one entered at or before maxDistance.
            while (t <= maxDistance)
            {
                yield return cell;
                // A tie goes to the later axis, Y before X and Z before both, so a ray through an
                // edge or corner steps one axis per cell.
                if (tMaxX < tMaxY && tMaxX < tMaxZ)
                {
                    t = tMaxX;
                    tMaxX += tDeltaX;
                    cell.X += stepX;
                }
                else if (tMaxY < tMaxZ)
                {
                    t = tMaxY;
                    tMaxY += tDeltaY;
                    cell.Y += stepY;
                }
                else
                {
                    t = tMaxZ;
                    tMaxZ += tDeltaZ;
                    cell.Z += stepZ;
                }
            }
        }

        // Distance along the ray to the first cell boundary on one axis
        private static float Boundary(float origin, float dir, int cell)
        {
            // With origin x 2.3 in cell 2 and dir.x 0.5, the boundary at 3 is (3 - 2.3) / 0.5 =
            // 1.4 away; moving negative, the boundary is the cell's own lower face.
            if (dir > 0) return (cell + 1 - origin) / dir;
            if (dir < 0) return (cell - origin) / dir;
            return float.PositiveInfinity;
        }
    }
}
