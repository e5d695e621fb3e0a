/*
 * Lets an animal eat at a grass block over two Perform calls: the first only marks the action
 * started, the second may turn the block into climate-appropriate dirt and then marks it finished.
 */
namespace Assets.Code.Commands.Actions
{
    using Assets.Code.BlockData;
    using Assets.Code.Entities;
    using Assets.Code.Plants;
    using Assets.Code.Utility;
    using static Assets.Code.Utility.Engine;
    using UnityEngine;

    public class AnimalEatAction : BaseAction
    {
        public Coordinate GrassBlockCoordinate;
        /// <summary>
        /// When false, eating never changes the terrain.
        /// </summary>
        public bool GrassToDirt;

        #region Public

        public override void Init()
        {
            actionPriority = ActionPriority.Normal;
            actionType = ActionType.AnimalEat;
            moveToTarget = false;
            faceTarget = false;
            base.Init();
        }

        public override bool Perform(Command commandComponent)
        {
            // The first call does nothing else, so any terrain change happens on a later call.
            if (!Started)
            {
                Started = true;
            }
            else
            {
                ChunkState state;

                // Conversion needs a 10% roll (0.05 passes, 0.2 skips) and a loaded chunk with
                // terrain at the coordinate.
                if (GrassToDirt && HelperMethods.Random.NextDouble() < 0.1 && Engine.TerrainEntity.CheckStatus(GrassBlockCoordinate, out state) && state == ChunkState.HasTerrain)
                {
                    Block currentBlock = Engine.TerrainEntity[GrassBlockCoordinate];
                    BlockDefinition currentBlockDef = Engine.BlockManager[currentBlock.ID];
                    Engine.TerrainEntity[GrassBlockCoordinate] = this.ComputeDirt(GrassBlockCoordinate.X, GrassBlockCoordinate.Z);
                    // Start and end are the same coordinate, so only that one block is reported as
                    // changed.
                    Engine.TerrainEntity.FinishedModifying(GrassBlockCoordinate, GrassBlockCoordinate, UpdateInfo.Delta);
                }

                // The action finishes whether or not the block was converted.
                Finished = true;
            }

            return false;
        }

        private Block ComputeDirt(int x, int z)
        {
            // The dirt variant comes from the climate at column x, z.
            return Engine.BiomeManager.GetBlockGradientDefinition("Dirt").ComputeBlock(Engine.BiomeManager.ComputeClimate(x,z));
        }

        public override void UpdatePerformDelay(GameObject perfomer)
        {
            // The delay is fixed and ignores the performer.
            performDelay = 300f;
        }

        #endregion
    }
}
