/*
 * Fells and cuts up a tree, one wood block per Perform call. On the first call it takes the
 * trunk's wood blocks from the Remesher by colour, records their count and cancels any harvest on
 * the same object. Each call with wood remaining then removes the block closest to the performer,
 * adds one wood item to the global inventory and raises the Logging skill. Once enough wood is
 * gone the tree is felled and the command is signalled to reset once. When no wood remains, the
 * plant is destroyed and tree-chopping achievements are counted.
 */
namespace Assets.Code.Commands.Actions
{
    using System.Collections.Generic;

    using Newtonsoft.Json;

    using Assets.Code.Forge;
    using Assets.Code.Persistence;
    using Assets.Code.Plants;
    using Assets.Code.Rendering.Trees;
    using Assets.Code.SteamIntegration;
    using static Assets.Code.SteamIntegration.SteamStatsAndAchievements;
    using Assets.Code.Utility;
    using static Assets.Code.Utility.Engine;
    using Library;
    using Objects;
    using Skills;
    using UnityEngine;

    [JsonConverter(typeof(ComponentConverter))]
    public class ChopAction : BaseAction
    {
        /// <summary>
        /// Reference colour passed to Remesher.GetBlocks to pick out the trunk's wood blocks;
        /// _variancePct below is the tolerance passed with it.
        /// </summary>
        [SerializeField]
        [Tooltip("The colour of wood on this tree")]
        private Color _woodColour = new Color(0.42352942f, 0.38431373f, 0.27058825f);

        [SerializeField]
        [Range(0.0f, 0.5f)]
        [Tooltip("The amount the wood colour can vary to allow for slightly different shades of wood")]
        private float _variancePct = 0.1f;

        [System.NonSerialized]
        private GameObject meshGO;

        /// <summary>
        /// Wood block count at the start, used as the denominator of the felling ratio.
        /// </summary>
        [SerializeField]
        private int originalWoodCount;

        [SerializeField]
        private CoordinateHash treeTrunkWood;
        /// <summary>
        /// treeFell makes FellTree run once, and doReset makes SignalReset run once after felling.
        /// </summary>
        private bool treeFell;
        private bool doReset;

        private Assets.Code.Plants.Plant plant;

        #region Public

        public override void Init()
        {
            this.actionPriority = ActionPriority.Normal;
            this.actionType = ActionType.Chop;
            this.toolRequirements = new Block[1] { Engine.BlockManager.CreateBlock("Axe") };
            this.AddSkillRequirement(new Skill(SkillName.Logging, 1));
            this.maxAssignableWorkers = 4;
            this.moveToTarget = true;
            this.faceTarget = true;
            this.moveToTargetAfterStarted = true;

            base.Init();
        }

        public override bool Perform(Command commandComponent)
        {
            if (commandComponent.TargetObject == null)
            {
                this.Finished = true;
                return true;
            }

            if (this.plant == null)
            {
                this.plant = commandComponent.TargetObject.transform.GetComponentInParent<Plant>();
            }

            // Growth is switched off on every call while the tree is being chopped.
            this.plant.ToggleGrow(false);

            if (!this.Started)
            {
                var remesher = commandComponent.TargetObject.GetComponent<Remesher>();
                if (remesher != null)
                {
                    this.treeTrunkWood = new CoordinateHash(remesher.GetBlocks(this._woodColour, this._variancePct));
                    this.originalWoodCount = this.treeTrunkWood.Count;
                }
                else
                {
                    // Without a Remesher there is no wood, so the next step destroys the plant at
                    // once.
                    this.originalWoodCount = 0;
                    this.treeTrunkWood = new CoordinateHash();
                }

                this.CancelHarvest();
            }

            if (this.treeFell)
            {
                if (!this.doReset)
                {
                    this.doReset = true;
                    commandComponent.SignalReset();
                }
            }

            // Started is still false here only if the trunk had no wood on the first call. In that
            // case the achievements and ActionStartedEvent are skipped for a tree that was never
            // actually chopped.
            if (this.treeTrunkWood.Count == 0)
            {
                Destroy(this.plant.gameObject);

                this.Finished = true;

                if (this.Started)
                {
                    UnlockAchievements();
                }
            }
            else
            {
                // Started is set here before the first block is removed, so the first call both
                // starts the action and chops one block.
                this.Started = true;

                // Valid wood coordinate remains
                float smallestDistance;
                Coordinate woodLocation;

                bool found = this.ComputeClosestWood(commandComponent, out woodLocation, out smallestDistance);

                if (found)
                {
                    this.UpdateInventory(commandComponent.TargetObject.transform.position.ToCoordinate(), woodLocation, this.plant.WoodTypePrefix + "Wood");
                    this.IncreaseSkills(commandComponent.Performer);

                    // Example: with 40 wood blocks, the seventh chop leaves 33, and 33 / 40 =
                    // 0.825, so the tree falls then. The float cast avoids integer division.
                    if (!this.treeFell && this.treeTrunkWood.Count/(float) this.originalWoodCount <= .825f)
                    {
                        this.treeFell = true;
                        PlantMasterController.Instance.FellTree(commandComponent.TargetObject.transform.position.ToCoordinate());
                    }
                }
            }

            return false;
        }

        private void CancelHarvest()
        {
            HarvestAction harvest = this.GetComponent<HarvestAction>();
            if (harvest != null)
            {
                harvest.CancelAction();
                ContextActions ca = harvest.GetComponent<ContextActions>();
                if (ca != null)
                {
                    ca.DisableAction(ActionType.Harvest, "This plant is being cut down");
                }
            }
        }

        /// <summary>
        /// Counts cut trees in PlayerPrefs. The first tree only stores 1; later trees compare the
        /// new count with the thresholds. A stored 2 becomes 3 and unlocks the apprentice
        /// achievement, and a stored 29 becomes 30 and unlocks the master achievement instead.
        /// </summary>
        private static void UnlockAchievements()
        {
            // Update total trees cut down
            if (PlayerPrefs.HasKey("code_ps_t_c_t"))
            {
                int treesCutDown = PlayerPrefs.GetInt("code_ps_t_c_t");

                if (treesCutDown + 1 >= 30)
                {
                    SteamHelper.Instance.UnlockAchievement(Achievement.ACH_MASTER_LOGGER);
                }
                else if (treesCutDown + 1 >= 3)
                {
                    SteamHelper.Instance.UnlockAchievement(Achievement.ACH_APPRENTICE_LOGGER);
                }

                PlayerPrefs.SetInt("code_ps_t_c_t", treesCutDown + 1);
            }
            else
            {
                PlayerPrefs.SetInt("code_ps_t_c_t", 1);
            }
        }

        private void UpdateInventory(Coordinate treeLocation, Coordinate woodLocation, string woodName)
        {
            // Removing the block first keeps it out of later distance searches and lowers the
            // count used for the felling ratio.
            this.treeTrunkWood.Remove(woodLocation);

            Engine.GlobalInventory.AddToInventory(Engine.BlockManager.CreateBlock(woodName), 1);
            PlantMasterController.Instance.ChopTree(treeLocation, woodLocation);
        }

        /// <summary>
        /// Returns false only when no wood is left. smallestDistance is a squared distance, which
        /// keeps the same ordering without a square root.
        /// </summary>
        private bool ComputeClosestWood(Command commandComponent, out Coordinate woodLocation, out float smallestDistance)
        {
            if (meshGO == null)
            {
                meshGO = this.gameObject.transform.GetChild(0).gameObject;
            }
            
            var t = meshGO.transform;
            var local2World = t.localToWorldMatrix;
            // SetTRS replaces the whole matrix, leaving only the mesh's world rotation and this
            // object's local scale with no translation; the position is then added by hand.
            local2World.SetTRS(Vector3.zero, t.rotation, this.transform.localScale);

            woodLocation = Coordinate.Zero;
            Vector3 performerPosition = commandComponent.Performer.transform.position;
            smallestDistance = float.MaxValue;
            bool found = false;
            foreach (Coordinate working in this.treeTrunkWood)
            {
                // Each wood coordinate is rotated and scaled, then offset by this object's
                // position and by the mesh's local offset scaled the same way.
                var localWoodPos = local2World.MultiplyPoint(working.ToVector3() + HelperMethods.HalfVector3) + this.transform.position;
                localWoodPos += t.localPosition.Multiply(this.transform.localScale);
                float dist = (localWoodPos - performerPosition).sqrMagnitude;

                if (dist < smallestDistance)
                {
                    woodLocation = working;
                    smallestDistance = dist;
                    found = true;
                }
            }
            return found;
        }

        public override void UpdatePerformDelay(GameObject perfomer)
        {
            var skills = perfomer.GetComponent<AssignedSkills>();
            // Higher Logging ratings shorten the delay: rating 3 gives StandardPerformDelay, and
            // higher ratings give less.
            this.performDelay = GameManager.StandardPerformDelay * 3 / skills.GetSkillRating(SkillName.Logging);
        }

        #endregion
    }
}
