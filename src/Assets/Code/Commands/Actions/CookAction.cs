/*
 * Runs a cooking job in two calls. The first Perform puts the object's CraftingManager into its
 * operating state. The second, after the delay, raises the Crafting skill and finishes, so Perform
 * returns false and then true.
 */
namespace Assets.Code.Commands.Actions
{
    using Assets.Code.Commands.Skills;
    using Assets.Code.Objects;
    using UnityEngine;

    public class CookAction : BaseAction
    {
        #region Public Methods and Operators

        public override void Init()
        {
            this.actionPriority = ActionPriority.Normal;
            this.actionType = ActionType.Cook;
            this.AddSkillRequirement(new Skill(SkillName.Crafting, 1));
            this.moveToTarget = true;
            this.faceTarget = true;
            this.moveToTargetAfterStarted = true;

            base.Init();
        }

        public override bool Perform(Command commandComponent)
        {
            if (!this.Started)
            {
                this.Started = true;

                gameObject.GetComponent<CraftingManager>().SetOperating();
            }
            else
            {
                this.IncreaseSkills(commandComponent.Performer);
                this.Finished = true;
            }

            return this.Finished;
        }

        public override void UpdatePerformDelay(GameObject performer)
        {
            // Uses only the value stored by OverridePerformDelay or the inspector, with no skill
            // scaling; if never set, it stays at zero.
            this.performDelay = this.customPerformSeconds;
        }

        #endregion
    }
}
