using Assets.Code.Attributes;
using Assets.Code.Library;
using Assets.Code.Pathfinding;
using Assets.Code.Persistence;
using Assets.Code.Utility;
using System.Collections;
using System.Linq;
using System.Runtime.Serialization;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    /// <summary>
    /// Two-stage action: the first Perform call starts eating and shows the food, the second ends
    /// it, removes the food and marks it finished.
    /// </summary>
    public class EatAction : BaseAction
    {
        [SerializeField]
        private GameObject kin;

        [SerializeField]
        private GameObject target;

        [SerializeField]
        private Block foodEaten;

        [SerializeField]
        private Vector3 finishedPosition;

        // references
        private GameObject foodModel;

        public EatAction()
        {
        }

        public override void Init()
        {
            actionPriority = ActionPriority.High;
            actionType = ActionType.Eat;
            moveToTarget = true;
            faceTarget = false;        
            base.Init();
        }

        public override string ActionAnimationName()
        {
            return "EatGround";
        }

        /// <summary>
        /// The food model is not serialized, so a loaded action that had already started has to
        /// rebuild it.
        /// </summary>
        [OnLateDeserialized]
        public void OnLateDeserialized(StreamingContext context)
        {
            if (Started)
            {
                // kin could be in the sleeping-bag
                StartCoroutine(DelayedRestart());
            }
        }

        /// <summary>
        /// Waits one frame, then until the kin is active again, before recreating the food,
        /// replaying the eat animation and facing the table.
        /// </summary>
        private IEnumerator DelayedRestart()
        {
            yield return null;
            while (!kin.activeInHierarchy)
            {
                yield return null;
            }
            ShowFood();
            var actions = kin.GetComponent<ActionsTaken>();
            actions.AddAction(ActionAnimationName(), true);
            var cs = kin.GetComponent<CharacterSteering>();
            cs.FaceDirection(target.transform.forward);
        }

        public override bool Perform(Command commandComponent)
        {
            if (!Started)
            {
                Started = true;

                kin = commandComponent.Performer;
                target = commandComponent.TargetObject;

                if (target.CompareTag("Table"))
                {
                    MoveToChairPosition();
                }
                
                ShowFood();
            }
            else
            {
                if (commandComponent.TargetObject.CompareTag("Table"))
                {
                    FinishedEating();
                }
                if (foodModel != null)
                {
                    Object.Destroy(foodModel);
                }
                Finished = true;
            }
            // Always returns false, whichever stage ran.
            return false;
        }

        private void ShowFood()
        {
            CreateModel(foodEaten.ID);
        }

        /// <summary>
        /// Replaces any existing food model. If the resource named by the block does not load, no
        /// new model is created.
        /// </summary>
        private void CreateModel(ushort id)
        {
            if (foodModel != null)
            {
                Object.Destroy(foodModel);
            }
            var resourcePath = Engine.BlockManager[id].Name;
            var foodResource = Resources.Load<GameObject>(resourcePath);
            if (foodResource == null) return;
            foodModel = Object.Instantiate(foodResource);
            foodModel.transform.SetParent(kin.FindChild("FoodHolder", true), false);

            // Some food has indeterminate rotation point, this next block ensures it is anchored at the centre of the geometry
            var rotationPoint = foodModel.FindRotationPoint();
            rotationPoint.localRotation = Quaternion.identity;
            var collider = foodModel.GetComponentInChildren<BoxCollider>(true);  // so we can estimate the size
            // Shifts the model back by half its scaled collider width, e.g. size.x 0.4 at scale 1
            // gives x = -0.2.
            rotationPoint.localPosition = new Vector3(-collider.size.x * rotationPoint.localScale.x, 0, 0) / 2;

            // Some foods come in odd sizes, this next block ensures all food is normalized against its maximal dimension
            var dim = Mathf.Max(collider.size.x, collider.size.y, collider.size.z);
            // The largest collider dimension becomes 0.75, e.g. a maximum of 2 gives a scale of
            // 0.375.
            foodModel.transform.localScale = new Vector3(1 / dim, 1 / dim, 1 / dim) * .75f;
        }

        private void MoveToChairPosition()
        {
            // Saved before teleporting so FinishedEating can move the kin back off the table spot.
            // It is serialized to survive a reload.
            finishedPosition = kin.transform.position;
            // the chairs are positioned where the table was destroyed.. this is not quite in the right place as kin eat in front of the chair!
            var destination = target.transform.position.VectorMidPointRound();
            destination.y = target.transform.position.y;        // to ensure we have the right height.  
            kin.transform.position = destination;
            var cs = kin.GetComponent<CharacterSteering>();
            cs.FaceDirection(target.transform.forward);
            cs.ToggleFixingStuck(false);        // so the steering doesn't cause us to move - as we are currently on penetrating terrain we will just jump up!
        }

        private void FinishedEating()
        {
            kin.transform.position = DetermineFinishPosition(finishedPosition);
            var cs = kin.GetComponent<CharacterSteering>();
            cs.ToggleFixingStuck(true);
        }

        /// <summary>
        /// Searches cubes of growing radius around the saved spot (radius 1 is 3x3x3) and returns
        /// the first coordinate that passes OnCube, in iteration order.
        /// </summary>
        private Vector3 DetermineFinishPosition(Vector3 oldPos)
        {
            var coord = oldPos.VectorMidPointRound().ToCoordinate();
            var block = Engine.TerrainEntity[coord];
            // An empty block at the saved spot is taken as free, so the spot is used unchanged.
            if (block.Empty) return oldPos;     // already empty - should never happen

            // Blocks and chairs are immediately around the table, which when destroyed, betray any clue about whether the chair is under the table or not.
            // The code should never found itself in the position of having more than two candidate free spots..
            var radius = 1;
            var found = false;
            var candidate = coord;
            while (!found)
            {
                var cube = new CubicIterator(new Coordinate(-radius), new Coordinate(radius));     // walk the cube
                foreach (var c in cube)
                {
                    candidate = coord + c;
                    block = Engine.TerrainEntity[candidate];
                    var below = Engine.TerrainEntity[candidate + Directions.Down];
                    if (Engine.BlockManager.OnCube(block, below))
                    {
                        found = true;
                        break;      // for loop, to cube iterator
                    }
                }
                radius += 1;
            }

            return candidate.ToVector3();
        }

        public override void CancelAction()
        {
            // finishedPosition is only set once a table action has started, so it is restored only
            // then.
            if (Started && target.CompareTag("Table"))
            {
                FinishedEating();
            }
            if (foodModel != null)
            {
                Object.Destroy(foodModel);
            }
            base.CancelAction();
        }

        public override void UpdatePerformDelay(GameObject perfomer)
        {
            // The long delay is the eating time. The short one covers the step before eating
            // starts.
            performDelay = (Started) ? 25000 : 1000;
        }

        public void SetFoodModelID(ushort foodID)
        {
            foodEaten = new Block(foodID);
        }
    }
}
