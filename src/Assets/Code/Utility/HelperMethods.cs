using System;
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Game;
using Assets.Code.Plants;
using UnityEngine;

namespace Assets.Code.Utility
{
    /// <summary>
    /// Shared helpers: the game's random source, cursor picking against the terrain, and object utilities.
    /// </summary>
    public static class HelperMethods
    {
        /// <summary>
        /// One generator for the whole game. System.Random is not safe for concurrent use, so draw
        /// from it on one thread.
        /// </summary>
        public static readonly System.Random Random = new System.Random();

        /// <summary>
        /// Half a block on each axis: added to a cell's corner it gives the cell's centre, and as
        /// box half-extents it gives a one-block box.
        /// </summary>
        public static readonly Vector3 HalfVector3 = new Vector3(0.5f, 0.5f, 0.5f);

        private const float PickDistance = 4000f;

        public static int KinAndAnimalsLayers
        {
            // Layer mask with bit n set for layer n, one bit for each of the two named layers.
            get { return (1 << LayerMask.NameToLayer("Kin")) | (1 << LayerMask.NameToLayer("Animals")); }
        }

        public static int KinAndHighlightLayers
        {
            get { return (1 << LayerMask.NameToLayer("Kin")) | (1 << LayerMask.NameToLayer("Highlight")); }
        }

        private static Ray CursorRay()
        {
            return Camera.main.ScreenPointToRay(Input.mousePosition);
        }

        /// <summary>
        /// The first terrain block under the cursor (hit) and the direction of the face it was entered by (normal).
        /// </summary>
        public static bool GetBlockAtCursorCollider(out Coordinate hit, out Coordinate normal, bool includeObjects = false, params GameObject[] ignore)
        {
            hit = Coordinate.Zero;
            normal = Coordinate.Up;
            if (Camera.main == null || Engine.TerrainEntity == null) return false;

            // The cell visited just before the hit; the face normal is derived from it.
            Coordinate? previous = null;
            foreach (var cell in Picking.GetCellsOnRay(CursorRay(), PickDistance))
            {
                if (!Engine.TerrainEntity[cell].Empty)
                {
                    hit = cell;
                    // The step from the solid cell back to the empty one before it. For example,
                    // previous (3,5,2) and hit (3,4,2) give (0,1,0), the top face. If the very
                    // first cell is solid there is no previous cell, so Up is used.
                    normal = previous.HasValue ? previous.Value - cell : Coordinate.Up;
                    return true;
                }
                previous = cell;
            }
            return false;
        }

        /// <summary>
        /// The highest non-empty terrain block in column x, z.
        /// </summary>
        public static bool FindTopTerrainBlock(int x, int z, out Coordinate result)
        {
            var terrain = Engine.TerrainEntity;
            // Scans from the top layer (TerrainHeight - 1) down, so the first solid cell is the
            // highest.
            for (int y = GameManager.Instance.TerrainHeight - 1; y >= 0; y--)
            {
                var c = new Coordinate(x, y, z);
                if (!terrain[c].Empty)
                {
                    result = c;
                    return true;
                }
            }
            // On failure the result is the bottom of the column, not a default coordinate.
            result = new Coordinate(x, 0, z);
            return false;
        }

        /// <summary>
        /// The cell under the cursor on the horizontal layer y.
        /// </summary>
        public static Coordinate GetCoordinateAtY(int y)
        {
            var ray = CursorRay();
            // Distance along the ray to the plane through the middle of layer y. With origin y =
            // 20, direction y = -0.5 and y = 4, the distance is (4.5 - 20) / -0.5 = 31. A
            // horizontal ray gives 0, and a plane behind the camera is clamped to 0, so both fall
            // back to the cell at the ray origin.
            var distance = ray.direction.y != 0 ? (y + 0.5f - ray.origin.y) / ray.direction.y : 0f;
            var point = (ray.origin + ray.direction * Mathf.Max(distance, 0f)).ToCoordinate();
            // Y is forced to the requested layer whatever the rounding of the point gave.
            return new Coordinate(point.X, y, point.Z);
        }

        public static bool IsEmptyAround(Coordinate c, int radius)
        {
            // The Y offset is 0, so only the square on c's own layer is tested. Height is never
            // widened.
            var offset = new Coordinate(radius, 0, radius);
            return new CubicIterator(c - offset, c + offset).All(p => Engine.TerrainEntity[p].Empty);
        }

        public static void DisableComponent<T>(GameObject go) where T : UnityEngine.Behaviour
        {
            var component = go.GetComponent<T>();
            if (component != null)
            {
                component.enabled = false;
            }
        }

        public static T EnumParse<T>(string value)
        {
            // Case-insensitive; throws if value is not a name of T.
            return (T)Enum.Parse(typeof(T), value, true);
        }

        // The object a collider belongs to
        public static GameObject ColliderToGameObject(Collider collider)
        {
            return collider != null ? collider.gameObject : null;
        }

        // Turns an object about the vertical axis through its rotation point
        public static void Rotate(GameObject go, float rotation)
        {
            go.FindRotationPoint().localRotation = Quaternion.Euler(0, rotation, 0);
        }

        public static IEnumerable<GameObject> GetObjectsUnderCursor()
        {
            // Colliders met along the cursor ray, nearest first
            var ray = CursorRay();
            var found = new List<GameObject>();
            foreach (var cell in Picking.GetCellsOnRay(ray, 200f))
            {
                // A one-block box centred on each cell. Cells come in ray order, so objects are
                // collected nearest first. An object spanning several cells is kept once.
                foreach (var collider in Physics.OverlapBox(cell.ToVector3() + HalfVector3, HalfVector3))
                {
                    var go = ColliderToGameObject(collider);
                    if (go != null && !found.Contains(go))
                    {
                        found.Add(go);
                    }
                }
            }
            return found;
        }

        public static GameObject GetClosestObjectUnderCursor(bool includeKin, bool includeAnimals)
        {
            // Null when nothing under the cursor passes the tag filter.
            return GetObjectsUnderCursor().FirstOrDefault(g =>
                (includeKin || g.tag != "Kin") && (includeAnimals || g.tag != "Animal"));
        }

        // The plant prefab that grows from a seed
        public static GameObject GetPlantFromSeed(ushort seedID, Coordinate location)
        {
            var seedName = Engine.BlockManager[seedID].Name;
            // The first plant across all biomes whose seed yield has the seed's block name; null
            // if none.
            return Engine.BiomeManager.Biomes.SelectMany(b => b.Plants)
                .FirstOrDefault(p => p.GetComponent<Plant>().SeedYield.blockName == seedName);
        }

        // A value in [0, range) fixed for each place in the world
        public static float ComputeNoiseInRange(int x, int z, float range)
        {
            // unchecked lets the multiplications wrap. The same x, z always give the same value,
            // unlike Random.
            var hash = unchecked((uint)(x * 73856093 ^ z * 19349663));
            hash ^= hash >> 13;
            hash *= 0x5bd1e995;
            hash ^= hash >> 15;
            // hash % 10000 is 0 to 9999, so the result is at most 0.9999 * range and stays below
            // range. A remainder of 2500 gives 0.25 * range.
            return (hash % 10000) / 10000f * range;
        }

        // A lifeless copy of a kin or animal, for showing its model
        public static GameObject CloneKin(GameObject go)
        {
            var clone = UnityEngine.Object.Instantiate(go);
            // true includes inactive children, so behaviours under inactive objects are disabled
            // as well.
            foreach (var behaviour in clone.GetComponentsInChildren<MonoBehaviour>(true))
            {
                behaviour.enabled = false;
            }
            return clone;
        }
    }
}
