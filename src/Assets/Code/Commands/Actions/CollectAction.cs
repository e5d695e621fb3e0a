/*
 * Empties every Burden under the target object into the global inventory in a single Perform call,
 * then finishes.
 */
namespace Assets.Code.Commands.Actions
{
    using UnityEngine;

    using Assets.Code.Attributes;
    using Assets.Code.Game;
    using Assets.Code.Library;
    using Assets.Code.UI.Notifications;
    using Assets.Code.UI.Speech;
    using Assets.Code.Utility;
    using static Assets.Code.Utility.Engine;

    internal class CollectAction : BaseAction
    {
        #region Public

        public override void Init()
        {
            this.actionPriority = ActionPriority.Normal;
            this.actionType = ActionType.Collect;
            this.maxAssignableWorkers = 4;
            this.moveToTarget = true;
            this.faceTarget = true;

            base.Init();
        }

        public override bool Perform(Command commandComponent)
        {
            bool success = false;

            if (!this.Started)
            {
                this.Started = true;
            }

            // If the target is gone, the action finishes at once and returns true, the same value
            // returned when nothing was collected.
            if (commandComponent.TargetObject == null)
            {
                this.Finished = true;
                return true;
            }

            // The true argument includes inactive children, so hidden burdens are emptied too.
            Burden[] burdens = this.GetComponentsInChildren<Burden>(true);

            foreach (Burden burden in burdens)
            {
                while (burden.Items != 0)
                {
                    Assets.Code.Utility.Item item = burden.GetAnyItem();
                    // An item with no quantity stops draining this burden even if its Items count
                    // is not zero, so the while loop does not spin on an empty result.
                    bool retrieved = item.Quantity > 0;
                    if (retrieved)
                    {
                        Engine.GlobalInventory.AddToInventory(item.Block, item.Quantity);
                        success = true;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            this.Finished = true;

            // True when no item was added, false when at least one was.
            return !success;
        }

        public override void UpdatePerformDelay(GameObject perfomer)
        {
            this.performDelay = Engine.GameManager.StandardPerformDelay / 4;
        }

        #endregion
    }
}
