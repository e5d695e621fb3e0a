/*
 * Removes a dying animal over the network in two calls. The first Perform only marks the action
 * started, and the second, after the long delay, marks it finished and destroys the performer
 * itself through ForgeHelper.
 */
using Assets.Code.Forge;
using static Assets.Code.Utility.Engine;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    internal class AnimalDieAction : BaseAction
    {
        #region Public

        public override void Init()
        {
            actionPriority = ActionPriority.Immediate;
            actionType = ActionType.AnimalDie;
            base.Init();
        }

        public override bool Perform(Command commandComponent)
        {
            if (!Started)
            {
                Started = true;
            }
            else
            {
                Finished = true;

                ForgeHelper.NetworkDestroy(commandComponent.Performer);
            }

            return false;
        }

        public override void UpdatePerformDelay(GameObject perfomer)
        {
            // Ten standard delays, so there is a long gap between start and removal.
            performDelay = GameManager.StandardPerformDelay * 10;
        }

        #endregion
    }
}
