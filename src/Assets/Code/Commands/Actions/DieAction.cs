using Assets.Code.Attributes;
using Assets.Code.Behaviour;
using Assets.Code.Pathfinding;
using System.Collections;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    public class DieAction : BaseAction
    {
        public DieAction() { }

        public override void Init()
        {
            actionPriority = ActionPriority.Immediate;
            actionType = ActionType.Die;
            moveToTarget = false;
            faceTarget = false;
            base.Init();
        }

        public bool Dying
        {
            get { return Started; }
        }

        public override bool Perform(Command commandComponent)
        {   
            // Death is special for kin in that it involves two phases (first a pre-death trigger, then the actual death), which are subject to free timing events.
            // If we implement death as once activity, we can get the weird situation where kin dies, is removed from the play area, but then the death is canceled because the person
            // executing it  has been removed from the commanding IEnumerable. Imagine a Milokin that dies in a bath of lava... 
            // The death is represented as the last function to be called, and will be repeated until true is returned.
            var returnValue = false;

            var performer = commandComponent.Performer;
            if (!Started)
            {
                Started = true; // So we only do this once
                var commandQueue = performer.GetComponent<CommandQueue>();
                var workItems = commandQueue.CommandWorkQueue.ToList();

                // Remove (but don't cancel) all queued instructions.. just prevents player from commanding kin just as it is having a fatal heart-attack
                foreach (var command in workItems)
                {
                    if (command.Action != null && command.Action.ActionType != ActionType.Die)
                        commandQueue.RemoveWork(command, true);
                }

                // Halt any signal movement - no need to free up a terrain entity as it will be moved later if necessary
                {
                    var signalMove = performer.GetComponent<SignalMove>();
                    signalMove.enabled = false;
                }

                // Halt any pathing 
                {
                    var wm = performer.GetComponent<WaypointManager>();
                    wm.Clear();
                    wm.enabled = false;
                }
            }
            else
            {
                var health = performer.GetComponent<Health>();
                health.Die(false);
                returnValue = true;        //  death is final, so we are finished.
                Finished = true;
            }

            return returnValue;
        }

        public override void UpdatePerformDelay(GameObject performer)
        {
            performDelay = Started ? 10000 : 1;
        }
    }
}
