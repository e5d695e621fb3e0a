/*
 * Lets a performer slaughter the animal this component is attached to, over two timed Perform
 * calls. Init reads the animal's meat yield and sets an axe and Farming skill 1 as requirements.
 * The first Perform only starts once the performer is within 2.5 units, and then freezes the
 * animal's movement, breeding and predator behaviour. The next call pays out the meat, raises
 * skills and queues an AnimalDieAction on the animal's own CommandQueue. CancelAction re-enables
 * those behaviours so an interrupted kill leaves the animal acting normally.
 */
using Assets.Code.Animals;
using Assets.Code.Attributes;
using Assets.Code.Behaviour;
using Assets.Code.BlockData;
using Assets.Code.Pathfinding;
using Assets.Code.SteamIntegration;
using Assets.Code.UI.Speech;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    internal class KillAnimalAction : BaseAction
    {
        // State
        [SerializeField]
        private string meat;

        [SerializeField]
        private int qty;

        /// <summary>
        /// Set only in Init, so an animal whose yield is missing, unnamed or of zero quantity gives
        /// no meat when killed.
        /// </summary>
        [SerializeField]
        private bool deathYieldsMeat;

        public KillAnimalAction()
        {
        }

        public override void Init()
        {
            actionPriority = ActionPriority.Normal;
            actionType = ActionType.KillAnimal;
            var info = gameObject.GetComponent<AnimalInfo>();
            if (info.MeatYield != null && !string.IsNullOrEmpty(info.MeatYield.blockName) && info.MeatYield.qty > 0)
            {
                deathYieldsMeat = true;
                meat = info.MeatYield.blockName;
                qty = info.MeatYield.qty;
            }
            toolRequirements = new[] { Engine.BlockManager.CreateBlock("Axe") };
            AddSkillRequirement(new Skills.Skill(Skills.SkillName.Farming, 1));
            moveToTarget = true;
            anticipateTarget = true;
            faceTarget = true;
            base.Init();
        }

        /// <summary>
        /// Stops the animal wandering off while the performer walks over to it.
        /// </summary>
        protected override void Preparation()
        {
            var rm = gameObject.GetComponent<RandomMovement>();
            if (rm != null) rm.enabled = false;
        }

        /// <summary>
        /// Clears and re-enables the waypoints and re-enables the breeding and predator behaviour
        /// that Perform may have switched off. Clearing both flags lets the same action run again
        /// from its first phase.
        /// </summary>
        public override void CancelAction()
        {
            var rm = gameObject.GetComponent<RandomMovement>();
            if (rm != null) rm.enabled = true;

            var wm = gameObject.GetComponent<WaypointManager>();
            if (wm != null) { wm.Clear(); wm.enabled = true; }

            var abc = gameObject.GetComponent<AnimalBreedingController>();
            if (abc != null) abc.enabled = true;

            var predator = gameObject.GetComponent<Predator>();
            if (predator) predator.enabled = true;
            Finished = Started = false; // reset
        }

        public override bool Perform(Command commandComponent)
        {
            if (!Started)
            {
                // Measured in straight-line world units. For example, a distance of 10 signals a
                // reset and also stops the animal's pathing and predator behaviour, because it is
                // within 16. A distance of 20 only signals the reset.
                var distance = (commandComponent.Performer.transform.position - commandComponent.TargetObject.transform.position).magnitude;
                // This code is designed to cancel the Kill command if the kin is moved far away after the command was issued
                if (distance > 2.5f)
                {
                    commandComponent.SignalReset();
                    if (distance <= 16f) // Make sure to trigger the chase behaviour
                    {
                        var wm = commandComponent.TargetObject.GetComponent<WaypointManager>();
                        wm.Clear();
                        wm.enabled = false;
                        var predator = commandComponent.TargetObject.GetComponent<Predator>();
                        if (predator) predator.enabled = false;
                    }
                }
                else
                {
                    var ss = commandComponent.Performer.GetComponent<SpeechManager>();
                    if (ss != null && HelperMethods.Random.NextDouble() < 0.5)
                    {
                        ss.Say("KillAnimal");
                    }
                    // Past this point the next Perform goes to the kill phase, after the 2000
                    // delay.
                    Started = true;
                    var animalBreedingController = commandComponent.TargetObject.GetComponent<AnimalBreedingController>();
                    if (animalBreedingController != null)
                        animalBreedingController.enabled = false;       // stop animal reproduction - no more children..!

                    var wm = commandComponent.TargetObject.GetComponent<WaypointManager>();
                    wm.Clear();
                    wm.enabled = false;     //Stop any movement

                    var predator = commandComponent.TargetObject.GetComponent<Predator>();
                    if (predator) predator.enabled = false;

                    SteamHelper.Instance.UnlockAchievement(SteamStatsAndAchievements.Achievement.ACH_FIT_FOR_SURVIVAL);
                }
            }
            else
            {
                // For example, a yield of 3 of a named meat block adds 3 of that block's ID to the
                // global inventory.
                if (deathYieldsMeat)
                {
                    var bd = Engine.BlockManager.GetDefinition(meat, false);
                    Engine.GlobalInventory.AddToInventory(bd.BlockID, qty);
                }

                IncreaseSkills(commandComponent.Performer);
                // Skills are raised before the animal is handed its own death action.
                Kill(commandComponent.TargetObject);
                Finished = true;
            }
            // Completion is reported through Finished rather than through the return value.
            return false;
        }

        private static void Kill(GameObject animal)
        {
            // Adds a new AnimalDieAction component on each kill and queues it on the animal, so
            // the animal carries out its own death.
            var da = animal.AddComponent<AnimalDieAction>();
            var c = new Command(da, animal);
            var cq = animal.GetComponent<CommandQueue>();
            cq.AddWork(c);
        }

        public override void UpdatePerformDelay(GameObject performer)
        {
            performDelay = 2000f;
        }
    }
}
