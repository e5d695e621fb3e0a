/*
 * Decides whether a chunk falls inside a distance band around a scene object and, if it does,
 * returns a fixed state. The radii are stored squared so the band test compares squared distances
 * without taking a square root.
 */
using Assets.Code.Game;
using UnityEngine;

namespace Assets.Code.Entities
{
    public class ChunkRangeState
    {
        private ChunkStateResult stateDefinition;
        private UnityEngine.GameObject rangeObject;
        private int sqrBegin;
        private int sqrEnd;

        public ChunkRangeState(int blockRadiusBegin, int blockRadiusEnd, GameObject rangeObject, ChunkStateResult stateDefinition)
        {
            this.stateDefinition = stateDefinition;
            this.rangeObject = rangeObject;
            this.sqrBegin = blockRadiusBegin * blockRadiusBegin;
            this.sqrEnd = blockRadiusEnd * blockRadiusEnd;
        }

        public ChunkStateResult ComputeState(ChunkInfo chunk)
        {
            // Distance is measured from the chunk's start corner. Radii 10 and 20 give a band of
            // 100 to 400, inclusive at both ends, so a start 15 units away (225) matches.
            var diff = chunk.TerrainRange.Start.ToVector3() - this.rangeObject.transform.position;
            var mag = diff.sqrMagnitude;
            if (mag >= sqrBegin && mag <= sqrEnd)
            {
                return stateDefinition;
            }

            // Outside the band, all four flags are reported as off.
            return new ChunkStateResult(false, false, false, false);
        }

    }
}
