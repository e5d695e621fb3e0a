/*
 * Picks up a beehive and carries it in the performer's hand until EndCarry puts it down. The first
 * Perform finds the hive, attaches it to the ToolSlot under the performer's RightArm, and stops
 * further moving to the target. Perform never finishes the action itself, so it stays started
 * until EndCarry is called with the drop position.
 */
using Assets.Code.Animals;
using Assets.Code.Commands.Skills;
using Assets.Code.Library;
using Assets.Code.Plants;
using static Assets.Code.Utility.Engine;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    public class CarryAction : BaseAction
    {
        [SerializeField]
        private GameObject hiveGO;

        #region Public

        public override void Init()
        {
            this.actionPriority = ActionPriority.Normal;
            this.actionType = ActionType.Carry;
            this.AddSkillRequirement(new Skill(SkillName.Farming, 1));
            this.moveToTarget = true;
            this.faceTarget = true;
            base.Init();
        }

        public override string ActionAnimationName()
        {
            return string.Empty;
        }

        public override bool Perform(Command commandComponent)
        {
            if (!this.Started)
            {
                // GetComponentInParent also checks this object. A Plant here or above means the
                // hive is a child of a tree and only that child is carried; otherwise this object
                // is the hive.
                bool isOnTreeTrunk = gameObject.GetComponentInParent<Plant>() != null;

                if (isOnTreeTrunk)
                {
                    Beehive hive = this.gameObject.GetComponentInChildren<Beehive>();
                    this.hiveGO = hive.gameObject;
                }
                else
                {
                    this.hiveGO = this.gameObject;
                }

                this.Started = true;

                this.moveToTarget = false;

                // Passing false keeps local values rather than the world position, and the lines
                // below then set the offset, scale and rotation inside the slot.
                this.hiveGO.transform.SetParent(commandComponent.Performer.FindChild("RightArm", true).gameObject.FindChild("ToolSlot", true), false);

                this.hiveGO.transform.localPosition = new Vector3(-0.263f, -0.482f, -0.729f);
                this.hiveGO.transform.localScale = Vector3.one;
                this.hiveGO.transform.localRotation = Quaternion.identity;
            }

            return false;
        }

        public void EndCarry(Vector3 pos)
        {
            this.moveToTarget = true;
            // Finished is raised before the hive is moved, so finish handlers still see it in the
            // performer's hand.
            this.Finished = true;

            this.hiveGO.transform.SetParent(ObjectTracker.transform);
            this.HiveGO.transform.position = pos;
            this.HiveGO.transform.rotation = Quaternion.identity;
            this.HiveGO.transform.localScale = Vector3.one;
            var Id = this.HiveGO.GetComponent<Persistence.Identifier>();
            Id.IsChildID = false;
        }

        public override void UpdatePerformDelay(GameObject perfomer)
        {
            this.performDelay = GameManager.StandardPerformDelay / 20;
        }

        public GameObject HiveGO
        {
            get
            {
                return this.hiveGO;
            }
        }

        #endregion
    }
}
