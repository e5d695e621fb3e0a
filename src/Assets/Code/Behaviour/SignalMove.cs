/*
 * Keeps a worker in manual mode so the base wandering runs only when signalled. Every 1 to 6
 * seconds it gives an idle Kin a one-in-ten chance to signal itself a wander with radius 16.
 */
using Assets.Code.Commands;
using Assets.Code.Utility;

namespace Assets.Code.Behaviour
{
    //The state where thier waiting for a signal to move (pick up, drop off)
    public class SignalMove : RandomMovement
    {

        private CommandQueue workQueue;
        private float idleMovementDelay;
        private float idleElapsed;

        protected override void Awake()
        {

            base.Awake();

            manual = true;

            workQueue = GetComponent<CommandQueue>();


            idleMovementDelay = (float)(1d + (HelperMethods.Random.NextDouble() * 5d));
        }


        protected override void Update()
        {

            idleElapsed += UnityEngine.Time.deltaTime;


            //Kins should idle move randomly
            if (idleElapsed >= idleMovementDelay)
            {

                idleElapsed = 0f;

                // All of these must hold: kin not frozen, tag is Kin, no queued work, queue Idle,
                // and waypoints and path complete.
                if (!Engine.DevConsole.FrozenKin && gameObject.tag == "Kin" && !workQueue.HasWork && workQueue.State == CommandQueue.WorkState.Idle && waypointComponent.Complete && pathfinder.Complete && HelperMethods.Random.Next(0,10) == 1)
                {
                    Signal(16);
                }
            }

            base.Update();
        }

    }
}
