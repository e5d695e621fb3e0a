/*
 * Harvests a plant into the global inventory over two Perform calls. The first call only marks the
 * action started. The second comes after a delay scaled by the performer's Farming rating. It adds
 * the plant's seed and food yields, sometimes makes the performer speak, then removes the fruit or
 * the plant and raises skills. The seed count is rolled once, in Init, so every harvest by this
 * component reuses that roll.
 */
using Assets.Code.BlockData;
using Assets.Code.Library;
using Assets.Code.Plants;
using Assets.Code.UI.Speech;
using Assets.Code.Utility;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    public class HarvestAction : BaseAction
    {
        // references
        private PlantType pt;

        [SerializeField]
        private bool FruitTree;

        private int seedYield;

        public HarvestAction()
        {
        }

        public override void Init()
        {
            actionPriority = ActionPriority.Normal;
            actionType = ActionType.Harvest;
            blockReach = 1.75f;
            // Init stores this result in init, which is true only when a Plant exists among this
            // object's parents.
            bool init = ComputeRequiredWeight();
            AddSkillRequirement(new Skills.Skill(Skills.SkillName.Farming, 1));
            moveToTarget = true;
            faceTarget = true;
            moveToTargetAfterStarted = true;
            this.init = init;
        }

        private bool ComputeRequiredWeight()
        {
            var plant = GetComponentInParent<Plant>();
            if (plant == null) return false;
            if (plant.SeedYield != null && !string.IsNullOrEmpty(plant.SeedYield.blockName))
            {
                // Random.Next excludes its upper bound, so with qty 3 the call is Next(1, 4) and
                // the roll is 1, 2 or 3. With no seed yield, seedYield stays 0.
                seedYield = HelperMethods.Random.Next(1, plant.SeedYield.qty + 1); // last variable restricts to max -1 from max
            }                                                                      // setting max +1 does 1 - 4, not 1 - 3 XD
            return true;
        }

        public override string ActionAnimationName()
        {
            // pt is only set inside Perform, so the animation follows the plant type recorded at
            // the latest call.
            return pt == PlantType.FruitTree ? "HarvestFruitTree" : "Harvest";
        }

        public override bool Perform(Command commandComponent)
        {
            bool finished = false;
            var plant = commandComponent.TargetObject.GetComponentInParent<Plant>();
            // If the plant is gone, the action ends at once and reports itself done.
            if (plant == null)
            {
                Finished = true;
                return Finished;
            }

            pt = plant.PlantType;
            if (!Started)
            {
                Started = true;
            }
            else
            {
                var yields = new[] { plant.SeedYield, plant.FoodYield };
                if (yields.Length > 0)
                {
                    foreach (var y in yields)
                    {
                        // A yield is skipped when it is null, has no block name or has a zero
                        // quantity.
                        if (y == null || string.IsNullOrEmpty(y.blockName) || (y.qty == 0)) continue;
                        // Seed uses the count rolled in Init, while food gives its full qty.
                        var qty = y == plant.SeedYield ? seedYield : y.qty;
                        var bd = Engine.BlockManager.GetDefinition(y.blockName, false);
                        // An unfinished plant gives a single seed and no food.
                        if (!plant.Complete)
                        {
                            if (bd.ItemType == ItemType.Seed)
                            {
                                qty = 1;
                            }
                            else continue;
                        }
                        Engine.GlobalInventory.AddToInventory(new Block(bd.BlockID), qty);
                    }

                    var ss = commandComponent.Performer.GetComponent<SpeechManager>();
                    // There is about a 10% chance per harvest of a spoken line that names the
                    // plant.
                    if (ss != null && (HelperMethods.Random.NextDouble() < 0.1d))
                    {
                        ss.Say("Harvesting", new SpeechTag("ifn", plant.PlantName));
                    }
                }

                PostHarvest(plant);

                IncreaseSkills(commandComponent.Performer);
                finished = true;
                Finished = true;
            }
            return finished;
        }

        private void PostHarvest(Plant plant)
        {
            // trees will yield some seed, but will not destroy themselves
            if (plant.PlantType == PlantType.FruitTree)
            {
                // A fruit tree loses only its fruit and stays in place. A plain tree is left
                // untouched, and any other plant is destroyed.
                PlantMasterController.Instance.RemoveFruit(plant.transform.position.ToCoordinate());
            }
            else if (plant.PlantType != PlantType.Tree)
            {
                Object.Destroy(plant.gameObject);
            }
        }

        public override void UpdatePerformDelay(GameObject performer)
        {
            var asf = performer.GetComponent<Skills.AssignedSkills>();
            // A higher Farming rating shortens the wait. For example, a rating of 2 halves the
            // standard delay.
            performDelay = Engine.GameManager.StandardPerformDelay / asf.GetSkillRating(Skills.SkillName.Farming);
        }
    }
}
