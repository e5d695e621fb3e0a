/*
 * Mines a terrain block into the global inventory. Every Perform call first clears anything
 * standing on the block above the target. The action starts only on a call where nothing is in the
 * way. A later unobstructed call removes the block, gives its resource, spawns particles, raises
 * skills and unlocks an achievement. Perform returns true on the finishing call, including when
 * the cell is already empty.
 */
using Assets.Code.Attributes;
using Assets.Code.BlockData;
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.SteamIntegration;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    internal class MineAction : BaseAction
    {
        public MineAction()
        {
        }

        public override void Init()
        {
            actionPriority = ActionPriority.Normal;
            actionType = ActionType.Mine;
            // Math.Sqrt(3) is about 1.73, and the int cast truncates it, so the reach is 1.
            blockReach = (int)System.Math.Sqrt(3);
            toolRequirements = new[] { Engine.BlockManager.CreateBlock("Pick") };
            AddSkillRequirement(new Skills.Skill(Skills.SkillName.Mining, 1));
            moveToTarget = true;
            faceTarget = true;
            moveToTargetAfterStarted = true;
            base.Init();
        }

        public override bool Perform(Command commandComponent)
        {
            var targetPosition = commandComponent.TargetObject.transform.position;
            var coord = targetPosition.ToCoordinate();
            bool finished = false;

            // Is anything on top of the terrain block?
            var isObstructed = Engine.DetectAndMoveObjectsInTheWay(coord + Directions.Up, HelperMethods.KinAndHighlightLayers, commandComponent.Performer);

            if (!Started)
            {
                // While the space above is obstructed, the action stays unstarted and the next
                // call tries again.
                if (!isObstructed)
                {
                    Started = true;
                }
            }
            else
            {
                if (!isObstructed)
                {
                    var old = Engine.TerrainEntity[coord];
                    // An already empty cell ends the action with no reward.
                    if (old.Empty)
                    {
                        finished = true;
                        Finished = true;
                    }
                    else
                    {
                        // Get resource for mined block
                        if (old.GetDefinition().Name == "Tilled Dirt")
                        {
                            // Tilled dirt yields a plain dirt block, and any block in the Grass
                            // category yields one fixed grass block, instead of the block that was
                            // mined.
                            old = Engine.BlockManager.CreateBlock("Dirt1");
                        }
                        if (old.GetDefinition().Category == "Grass")
                        {
                            old = Engine.BlockManager.CreateBlock("Grass92");
                        }
                        Engine.GlobalInventory.AddToInventory(old, 1);

                        // Destroy block
                        Engine.TerrainEntity[coord] = default(Block);
                        // After default(Block) is written into the cell, the terrain is told that
                        // the one-cell range from coord to coord changed.
                        Engine.TerrainEntity.FinishedModifying(coord, coord, UpdateInfo.Delta);

                        // Particles spawn only if a "Mine" effect is registered, and they appear
                        // half a unit above the cell.
                        if (Engine.ParticleRegister.ParticleEffects.TryGetValue("Mine", out var particle))
                        {
                            Object.Instantiate(particle.prefab, coord.ToVector3() + Vector3.up * 0.5f,
                                Quaternion.identity);
                        }

                        IncreaseSkills(commandComponent.Performer);
                        finished = true;
                        Finished = true;
                        // reward
                        SteamHelper.Instance.UnlockAchievement(SteamStatsAndAchievements.Achievement.ACH_APPRENTICE_MINER);
                    }
                }
            }
            return finished;
        }

        public override void UpdatePerformDelay(GameObject performer)
        {
            var asf = performer.GetComponent<Skills.AssignedSkills>();
            // Mining waits four times the standard delay divided by the Mining rating. For
            // example, a rating of 2 gives twice the standard delay.
            performDelay = Engine.GameManager.StandardPerformDelay * 4f / asf.GetSkillRating(Skills.SkillName.Mining);
        }
    }
}
