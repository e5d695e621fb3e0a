/*
 * Holds four visibility and activity flags for a chunk and merges several results by OR-ing each
 * flag.
 */
using Assets.Code.Entities;
using System.Collections.Generic;
using System.Linq;

namespace Assets.Code.Entities
{
    public class ChunkStateResult
    {

        private bool visibleTerrainMeshes;
        private bool visibleTrees;
        private bool visibleObjects;
        private bool activeObjects;

        /// <summary>
        /// The parameter order puts activeObjects before visibleObjects, and ComputeMostResult
        /// passes its values in that same order.
        /// </summary>
        public ChunkStateResult(bool visibleTerrainMeshes, bool visibleTrees, bool activeObjects, bool visibleObjects)
        {
            this.activeObjects = activeObjects;
            this.visibleObjects = visibleObjects;
            this.visibleTrees = visibleTrees;
            this.visibleTerrainMeshes = visibleTerrainMeshes;
        }

        public bool VisibleTerrainMeshes
        {
            get { return visibleTerrainMeshes; }
        }

        public bool VisibleTrees
        {
            get { return visibleTrees; }
        }

        public bool VisibleObjects
        {
            get { return visibleObjects; }
        }

        public bool ActiveObjects
        {
            get { return activeObjects; }
        }

        /// <summary>
        /// A flag is on if any input has it on, so an empty sequence yields all four flags off. The
        /// sequence is materialised once because it is scanned four times.
        /// </summary>
        public static ChunkStateResult ComputeMostResult(IEnumerable<ChunkStateResult> results)
        {
            var rres = results as ChunkStateResult[] ?? results.ToArray();
            return new ChunkStateResult(rres.Any(r => r.visibleTerrainMeshes),
              rres.Any(r => r.visibleTrees),
              rres.Any(r => r.activeObjects),
              rres.Any(r => r.visibleObjects));
        }
    }
}
