/*
 * Makes two kin form a relationship through repeated Perform calls. The first call checks that the
 * performer is close enough. If so, it announces the pairing in chat, freezes the target, turns it
 * toward the performer and spawns heart particles between them. UpdatePerformDelay then sets a
 * long wait before the second call, which destroys the hearts and sets Finished.
 */
using Assets.Code.Attributes;
using Assets.Code.Forge;
using Assets.Code.Pathfinding;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    public class FormRelationshipAction : BaseAction
    {
        // references
        private GameObject hearts;

        public FormRelationshipAction()
        {
        }

        public override void Init()
        {
            actionPriority = ActionPriority.Normal;
            actionType = ActionType.FormRelationship;
            moveToTarget = true;
            faceTarget = true;
            base.Init();
        }

        public override bool Perform(Command command)
        {
            if (!Started)
            {
                // Before proceeding, let's make sure the two kin are within punching distance
                if ((command.Performer.transform.position - command.TargetObject.transform.position).sqrMagnitude < 5f)
                {
                    // Started is set only inside the distance check, so a first call made from too
                    // far away leaves the action unstarted.
                    Started = true;
                    var target = command.TargetObject;
                    var cs = target.GetComponent<CharacterSteering>();
                    cs.Freeze(6f);
                    var myProfile = command.Performer.GetComponent<KinInfo>();
                    ChatController.Instance.DisplayMessage(MessageImportance.Relationship,
                        myProfile.FullName + " is now in a relationship with " + command.TargetObject.GetComponent<KinInfo>().FullName);

                    // get target to face performer
                    cs = command.TargetObject.GetComponent<CharacterSteering>();
                    // Negating target minus performer gives the direction from the target toward
                    // the performer.
                    cs.FaceDirection(-(command.TargetObject.transform.position - command.Performer.transform.position).normalized); //  required vector is *away* - hence the '-'

                    // Add some hearts above our heads
                    var prefab = Resources.Load<GameObject>("HeartParticles");
                    // The instance is kept in a field so that the second Perform call can destroy
                    // this same object.
                    hearts = Instantiate(prefab);
                    hearts.transform.position = (command.Performer.transform.position + command.TargetObject.transform.position) / 2 + Vector3.up * 3;
                }
                else
                {
                    // A squared distance of 5 or more (about 2.24 units) resets the command
                    // instead of starting the action.
                    command.SignalReset();
                }
            }
            else
            {
                Destroy(hearts);
                Finished = true;
            }
            // Perform always returns false here, even on the finishing call, so the caller must
            // watch Finished to see completion.
            return false;
        }

        public override void UpdatePerformDelay(GameObject performer)
        {
            // The delay stays short until the action starts, so the distance check repeats
            // quickly. Once started, the long wait keeps the hearts and the freeze in place until
            // the finishing call.
            performDelay = (Started) ? 6000 : 1;
        }
    }
}
