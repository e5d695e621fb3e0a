/*
 * Operates a crafting station over two Perform calls. The first call puts the CraftingManager on
 * this object into its operating state. The second call, after customPerformSeconds, raises the
 * performer's skills and finishes.
 */
using Assets.Code.Behaviour;
using Assets.Code.Library;
using Assets.Code.Objects;
using Assets.Code.Pathfinding;
using Assets.Code.Utility;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    public class OperateAction : BaseAction
    {
        public OperateAction()
        {
        }

        public override void Init()
        {
            actionPriority = ActionPriority.Normal;
            actionType = ActionType.Operate;
            AddSkillRequirement(new Skills.Skill(Skills.SkillName.Crafting, 1));
            moveToTarget = true;
            faceTarget = true;
            moveToTargetAfterStarted = true;
            base.Init();
        }

        public override bool Perform(Command commandComponent)
        {
            if (!Started)
            {
                Started = true;
                var cmc = GetComponent<CraftingManager>();
                cmc.SetOperating();
            }
            else
            {
                IncreaseSkills(commandComponent.Performer);
                Finished = true;
            }
            // This returns false after the first call and true after the second.
            return Finished;
        }

        public override void UpdatePerformDelay(GameObject performer)
        {
            // The wait comes from customPerformSeconds rather than from any skill rating.
            performDelay = customPerformSeconds;
        }
    }
}
