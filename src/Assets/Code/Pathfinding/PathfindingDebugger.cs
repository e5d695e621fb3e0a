/*
 * Shows path regions as coloured debug cubes. It collects the ranges that PathFloodFillManager
 * reports. About once a second, if no worker has queued work, it widens each range to a
 * full-height chunk column, removes duplicates and places or recolours a cube for each cell that
 * has a path ID. Waiting for idle workers matters because the manager reports ranges before
 * background flood fills have finished.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Code.Entities;
using Assets.Code.Threading;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Pathfinding
{
    public partial class PathfindingDebugger : MonoBehaviour
    {
        public GameObject debugPrefab;

        private PathFloodFillManager pffManager;
        private float elapsed;

        /// <summary>
        /// Ranges reported since the last refresh; they carry over from second to second until the
        /// workers are idle.
        /// </summary>
        private List<CoordinateRange> ranges = new List<CoordinateRange>();

        /// <summary>
        /// One cube per cell, created once and afterwards only recoloured.
        /// </summary>
        private Dictionary<Coordinate, GameObject> objects = new Dictionary<Coordinate, GameObject>(); 
        private Dictionary<int, Color> colourMap = new Dictionary<int, Color>(); 

        private void Start()
        {
            pffManager = FindObjectOfType<PathFloodFillManager>(); 
            pffManager.OnProcessedRegion += PathfindingDebugger_OnProcessedRegion;
        }

        private void PathfindingDebugger_OnProcessedRegion(CoordinateRange[] regions)
        {
            ranges.AddRange(regions);
        }

        private void RefreshDebugObjects(CoordinateRange range)
        {
            var iterator = new CubicIterator(range);
            foreach (var coordinate in iterator)
            {
                // Cells that belong to no path region get no cube.
                if (Engine.TerrainEntity[coordinate].PathID == 0)
                    continue;

                Color color;
                if(ComputeColour(coordinate, out color))
                {
                    GameObject gameObject;
                    if (!objects.TryGetValue(coordinate, out gameObject))
                    {
                        gameObject = Instantiate(debugPrefab);

                        gameObject.transform.SetParent(this.gameObject.transform);
                        gameObject.transform.position = coordinate.ToVector3();

                        objects.Add(coordinate, gameObject);
                    }


                    gameObject.transform.GetChild(0).GetComponent<MeshRenderer>().material.color = color;
                }
                
            }
        }

        private void Update()
        {
            elapsed += Time.deltaTime;
            if (elapsed > 1f)
            {
                // The timer resets even when the refresh is put off, so busy workers delay it by
                // another full second.
                elapsed = 0;
                if (!Engine.WorkFactory.workers.Any(w => w.Value.Count > 0))
                {
                    ranges = ranges.Select<CoordinateRange, CoordinateRange>(r => GetFullRange(r)).Distinct().ToList();
                    foreach (var range in ranges)
                    {
                        RefreshDebugObjects(range);

                    }
                    ranges.Clear();
                }
            }
        }

        /// <summary>
        /// Snaps a range to the chunk column containing its start, spanning the whole terrain
        /// height: with ChunkSize 16 and TerrainHeight 64, a start aligned to (16,0,32) gives
        /// (16,0,32)-(31,63,47).
        /// </summary>
        private CoordinateRange GetFullRange(CoordinateRange range)
        {
            var start = Coordinate.AlignToStart(range.Start,
                new Coordinate(Engine.TerrainEntity.ChunkSize, Engine.GameManager.TerrainHeight,Engine.TerrainEntity.ChunkSize));
            var end = start +
                      new Coordinate(Engine.TerrainEntity.ChunkSize - 1, Engine.GameManager.TerrainHeight - 1,
                          Engine.TerrainEntity.ChunkSize - 1);

            return new CoordinateRange(start, end);
        }
    }
}
