/*
 * Decides whether a unit can step from one block to a neighbouring one and serves as the walkable
 * test for A*. A step is allowed when the target cell passes the block and reservation checks.
 * Ladders permit vertical moves and moves that would otherwise lack ground. Diagonal steps are
 * refused when they would cut past a corner.
 */
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Pathfinding
{
    public class PathValidator : MonoBehaviour
    {
        /// <summary>
        /// Requires ValidBlock and a squared distance of at most 3, which covers the surrounding
        /// 3×3×3 cube: (1,0,1) gives 2 and passes, while (2,0,0) gives 4 and fails.
        /// </summary>
        public bool WalkableMethod(Coordinate position, Coordinate neighbour)
        {
            var result = false;
            var block = ValidBlock(position, neighbour);
            if (block)
            {
                var dif = neighbour - position;
                var length = dif.LengthSquared();
                if (length <= 3f)
                {
                    result = true;
                }
            }
            return result;
        }

        private bool ValidBlock(Coordinate position, Coordinate neighbour)
        {
            if (!TopValid(neighbour))
            {
                return false;
            }

            // A ladder at the target cell stands in for ground beneath it.
            var topLadder = BlockReserve.Instance.IsReservedByTag(neighbour, "Ladder");

            var neigbourDown = neighbour + Coordinate.Down;
            if (!BottomValid(neigbourDown) && !topLadder)
            {
                return false;
            }

            var bottomLadder = topLadder || BlockReserve.Instance.IsReservedByTag(neigbourDown, "Ladder");

            var retVal = false;
            var neigbourGap = neighbour - position;
            // A move straight up or down is allowed only with a ladder at the target cell or
            // directly below it.
            if (bottomLadder && neigbourGap.Y != 0 && neigbourGap.X == 0 && neigbourGap.Z == 0)
            {
                retVal = true;
            }
            else
            {
                retVal = OnCube(neighbour);
                // For a flat diagonal both side cells must also be standable, so a move from
                // (0,0,0) to (1,0,1) needs (1,0,0) and (0,0,1).
                if (retVal && neigbourGap.Y == 0 && neigbourGap.LengthSquared() == 2f)
                {
                    if (!OnCube(position + neigbourGap*new Coordinate(1, 0, 0)) || !OnCube(position + neigbourGap*new Coordinate(0, 0, 1)))
                    {
                        retVal = false;
                    }
                }
                else if ((retVal || bottomLadder) && neigbourGap.Y != 0 && neigbourGap.LengthSquared() == 3f && (neigbourGap.X != 0 || neigbourGap.Z != 0))
                {
                    if (bottomLadder)
                        retVal = true;
                    // Climbing checks the side cells one level up and descending checks them at
                    // the current level: from (0,0,0) to (1,1,1) the cells (1,1,0) and (0,1,1)
                    // must be empty, and to (1,-1,1) the cells (1,0,0) and (0,0,1).
                    var forwardY = neigbourGap.Y == 1 ? 1 : 0;
                    var blockA = Engine.TerrainEntity[position + neigbourGap*new Coordinate(1, forwardY, 0)];
                    var blockB = Engine.TerrainEntity[position + neigbourGap*new Coordinate(0, forwardY, 1)];

                    // A blocked side cell refuses the step even when a ladder allowed it.
                    if (!blockA.Empty || !blockB.Empty)
                    {
                        retVal = false;
                    }
                }
                else if (bottomLadder)
                {
                    retVal = true;
                }
                else if (neigbourGap.Y != 0 && neigbourGap.X == 0 && neigbourGap.Z == 0)
                {
                    retVal = false;
                }
            }
            return retVal;
        }

        private static bool TopValid(Coordinate pos)
        {
            return BlockReserve.Instance.IsPathable(pos) && Engine.BlockManager.TopValid(Engine.TerrainEntity[pos].ID);
        }

        private static bool BottomValid(Coordinate pos)
        {
            return Engine.BlockManager.BottomValid(Engine.TerrainEntity[pos].ID) || BlockReserve.Instance.IsReservedByTag(pos, "Ladder");
        }

        /// <summary>
        /// A cell can be stood on when it passes TopValid and the cell below it is valid ground or
        /// a ladder.
        /// </summary>
        public bool OnCube(Coordinate pos)
        {
            return TopValid(pos) && BottomValid(pos + Coordinate.Down);
        }
    }
}
