/*
 * Opens and closes a door according to which actors stand next to it, and holds those actors still
 * while the door is moving. Every third frame, Update gathers nearby objects, keeps only Kin and
 * herded animals, and queues the open or close action on the child ActionsTaken component.
 * doorElapsed restarts whenever the queued action changes, and ActorHandler uses it to tell when
 * the door has finished moving. Only the network owner runs this logic.
 */
using Assets.Code.Attributes;
using Assets.Code.Commands.Actions;
using Assets.Code.Library;
using Assets.Code.Pathfinding;
using Assets.Code.Utility;
using BeardedManStudios.Network;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code.Objects
{
    class Door : SimpleNetworkedMonoBehavior
    {
        ActionsTaken doorActions;
        public float DoorSecondsToOpen;
        public float DoorSecondsToClose;
        [SerializeField]
        private bool _leftSide;
        private float doorElapsed;
        private int frameCount;
        List<GameObject> _actors = new List<GameObject>();

        void Awake()
        {
            doorActions = GetComponentInChildren<ActionsTaken>();
            // Starting the timer at DoorSecondsToClose makes the door count as fully closed on the
            // first check. Queuing CloseAnim makes CurrentAction match that state.
            doorElapsed = DoorSecondsToClose;
            doorActions.AddAction(CloseAnim);
        }

        /// <summary>
        /// Left-side doors use animation names with a "Left" suffix, so OpenAnim is "OpenLeft" and
        /// CloseAnim is "CloseLeft".
        /// </summary>
        private string OpenAnim { get { return "Open" + (_leftSide ? "Left" : string.Empty); } }
        private string CloseAnim { get { return "Close"+ (_leftSide ? "Left" : string.Empty); } }

        protected override void NetworkStart()
        {
            base.NetworkStart();
            // Non-owners disable this component, so Update runs only on the owning peer.
            if (!IsOwner)
                enabled = false;
        }
        
        void Update()
        {
            // The range scan runs once every three frames, but doorElapsed still grows on every
            // frame at the bottom of Update.
            frameCount++;
            if (frameCount == 3)
            {
                frameCount = 0;

                var doorPosition = transform.position.VectorMidPointRound().ToCoordinate();

                // The range covers the 3x3 cells around the door's rounded midpoint at the same
                // height, with offsets -1 to 1 on x and z, and it is filtered to the kin and
                // animal layers.
                var actorsWithinRange = Engine.GetGameObjectsIntersectingRange(new CoordinateRange(doorPosition + new Coordinate(-1, 0, -1), doorPosition + new Coordinate(1, 0, 1)), HelperMethods.KinAndAnimalsLayers);
                _actors.Clear();

                foreach (var actor in actorsWithinRange)
                {
                    // Other animals in range are ignored, so only Kin and animals in the active
                    // herd can open the door.
                    if (actor.CompareTag("Kin") || Assets.Code.Commands.Actions.HerdAction.ActiveHerding.Contains(actor))
                    {
                        _actors.Add(actor);
                    }
                }

                // When an actor reaches a fully closed door, its steering is switched off and it
                // idles. When the door is fully open, steering is switched back on. Example with
                // DoorSecondsToOpen = 1: the actor arrives and is halted, the action switches to
                // open and the timer resets, and roughly a second later a check releases the
                // actor.
                if (doorActions.CurrentAction == CloseAnim && doorElapsed >= DoorSecondsToClose)
                {
                    _actors.ForEach(a => ActorHandler(a, false));
                }
                else if (doorActions.CurrentAction == OpenAnim && doorElapsed >= DoorSecondsToOpen)
                {
                    _actors.ForEach(a => ActorHandler(a, true));
                }

                if (_actors.Count > 0)
                {
                    // The timer resets only when the action changes, so re-adding the same action
                    // each check does not restart it.
                    if (doorActions.CurrentAction != OpenAnim)
                        doorElapsed = 0;
                    doorActions.AddAction(OpenAnim);
                }
                else
                {
                    if (doorActions.CurrentAction != CloseAnim)
                        doorElapsed = 0;
                    doorActions.AddAction(CloseAnim);
                }
            }
            doorElapsed += Time.deltaTime;
        }

        void ActorHandler(GameObject actor, bool awake)
        {
            // Skips the door's own object.
            if(actor == gameObject)
            {
                return;
            }

            var steering = actor.GetComponent<CharacterSteering>();
            if (steering != null)
                steering.enabled = awake;

            // Only halting also forces the Idle action; releasing just turns steering back on.
            if (!awake)
            {
                var actions = actor.GetComponent<ActionsTaken>();
                if (actions != null)
                    actions.AddAction("Idle");
            }
        }
    }
}
