/*
 * Milks a Gnoop for one Milk item over two Perform calls. The first call halts the target by
 * disabling its steering and queuing an Idle action. It then starts the action only if the
 * performer is within 2.5 units; otherwise it resets the command. The second call adds the milk,
 * tells the target's Milk component it was milked, re-enables its steering and raises the
 * performer's skills.
 */
using Assets.Code.Animals;
using Assets.Code.Attributes;
using Assets.Code.Pathfinding;
using Assets.Code.Utility;

namespace Assets.Code.Commands.Actions
{
    internal class MilkAction : BaseAction
    {
        public MilkAction()
        {
        }

        public override void Init()
        {
            actionPriority = ActionPriority.Normal;
            actionType = ActionType.Milk;
            blockReach = GameSettings.StandardBlockReach;
            // Milking requires a Bucket as a tool.
            toolRequirements = new[] { Engine.BlockManager.CreateBlock("Bucket") };
            AddSkillRequirement(new Skills.Skill(Skills.SkillName.Farming, 1));
            moveToTarget = true;
            faceTarget = true;
            moveToTargetAfterStarted = true;
            base.Init();
        }

        public override void UpdatePerformDelay(UnityEngine.GameObject performer)
        {
            var asf = performer.GetComponent<Skills.AssignedSkills>();
            // A higher Farming rating shortens the wait. For example, a rating of 2 halves the
            // standard delay.
            performDelay = Engine.GameManager.StandardPerformDelay / asf.GetSkillRating(Skills.SkillName.Farming);
        }

        public override bool Perform(Command commandComponent)
        {
            if (!Started)
            {
                // Freeze the Gnoop for now
                var cs = commandComponent.TargetObject.GetComponent<CharacterSteering>();
                cs.enabled = false;
                var actions = commandComponent.TargetObject.GetComponent<ActionsTaken>();
                actions.AddAction("Idle", false);       // this will stop the Gnoop in its tracks..

                // If by some chance the kin has been moved since the command was issued, cancel and reset it
                {
                    // Beyond 2.5 units the command is reset and Started stays false, so the start
                    // checks run again on the next attempt.
                    if ((commandComponent.Performer.transform.position - commandComponent.TargetObject.transform.position).magnitude > 2.5f)
                    {
                        commandComponent.SignalReset();
                    }
                    else
                    {
                        Started = true;
                    }
                }
            }
            else
            {
                Engine.GlobalInventory.AddToInventory(Engine.BlockManager.CreateBlock("Milk").ID, 1);
                commandComponent.TargetObject.GetComponent<Milk>().HarvestMilk();

                // Unfreeze the Gnoop, so it can head off to the next milk location
                var  cs = commandComponent.TargetObject.GetComponent<CharacterSteering>();
                // Steering was disabled on the first call; turning it back on lets the Gnoop move
                // on.
                cs.enabled = true;

                IncreaseSkills(commandComponent.Performer);
                Finished = true;
            }
            // Perform always returns false, so the caller learns of completion through Finished.
            return false;
        }
    }
}
