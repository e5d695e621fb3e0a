/*
 * Gives a bed to the performing kin in one Perform call. It first takes the bed away from any
 * previous owner, then updates both the kin's KinInfo and the Bed component.
 */
namespace Assets.Code.Commands.Actions
{
    using Objects;
    using Plants;
    using UnityEngine;

    public class AssignBedAction : BaseAction
    {
        #region Public Methods and Operators

        public override void Init()
        {
            this.actionPriority = ActionPriority.High;
            this.actionType = ActionType.AssignBed;
            this.maxAssignableWorkers = 1;
            this.moveToTarget = false;

            base.Init();
        }

        public override void UpdatePerformDelay(GameObject perfomer)
        {
            this.performDelay = 1f;
        }

        public override bool Perform(Command commandComponent)
        {
            // The previous owner must be read before AssignOwner below overwrites it.
            GameObject prevOwner = gameObject.GetComponent<Bed>().Owner;
            if (prevOwner != null)
            {
                prevOwner.GetComponent<Attributes.KinInfo>().RemoveBed();
            }

            commandComponent.Performer.GetComponent<Attributes.KinInfo>().SetBed(this.gameObject);

            this.gameObject.GetComponent<Bed>().AssignOwner(commandComponent.Performer);

            // Both flags are set in the same call, so ActionStartedEvent fires before
            // ActionFinishedEvent.
            this.Started = true;
            this.Finished = true;

            return false;
        }

        #endregion
    }
}
