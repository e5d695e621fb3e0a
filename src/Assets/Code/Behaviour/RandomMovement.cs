/*
 * Wanders an animal to random reachable cells near it. Update first waits for any running path.
 * Then, after a short randomized delay (or at once when forced), it arms a search. On later ticks
 * ProcessNext samples one offset per tick and starts a path as soon as a pathable cell turns up.
 * Signal lets other code force a search with a chosen radius; with manual set, only forced
 * searches move the animal.
 */
using Assets.Code.Attributes;
using Assets.Code.Library;
using Assets.Code.Pathfinding;
using Assets.Code.Utility;
using System;
using UnityEngine;


namespace Assets.Code.Behaviour
{
    //Random movements for this animal. Requires pathfind
    [RequireComponent(typeof(ActionsTaken))]
    [RequireComponent(typeof(Pathfinder))]
    [RequireComponent(typeof(WaypointManager))]
    public class RandomMovement : MonoBehaviour
    {
        public const int DefaultRadius = 5;

        const string kinTag = "Kin";

        [SerializeField]
        private bool force;
        [SerializeField]
        protected bool manual;
        [SerializeField]
        private bool searching;
        [SerializeField]
        private int searchRadius;
        [SerializeField]
        private int tries;

        protected WaypointManager waypointComponent;
        protected Pathfinder pathfinder;

        private float rndDelay = 2f;
        private float elapsed = 0f;

        private bool pathfinding = false;

        protected virtual void Awake()
        {
            searchRadius = DefaultRadius;
            pathfinder = GetComponent<Pathfinder>();
            waypointComponent = GetComponent<WaypointManager>();

            //Give this animal some variation
            rndDelay = 0.25f + ((float)HelperMethods.Random.NextDouble() * 0.5f);
        }

        /// <summary>
        /// Ignored while a search is already in progress; otherwise forces the next Update to
        /// search with the given radius, which goes back to DefaultRadius once a path starts.
        /// </summary>
        public void Signal(int searchRadius = DefaultRadius)
        {

            if (searching)
            {
                return;
            }
            if (!force)
            {
                force = true;
                searching = true;
                this.searchRadius = searchRadius;
            }
        }

        protected virtual void Update()
        {

            // Frozen animals stop here, but objects tagged Kin keep moving.
            if (Engine.DevConsole != null && Engine.DevConsole.FrozenAnimals)
            {
                if (!gameObject.CompareTag(kinTag))
                {
                    return;
                }
            }

            // Until the pathfinder reports Complete, the tick ends here and the delay timer does
            // not advance.
            if (pathfinding)
            {
                if (pathfinder.Complete)
                {
                    pathfinding = false;
                }
                else {
                    //skip this tick
                    return;
                }
            }

            elapsed += Time.deltaTime;

            if (elapsed >= rndDelay || force)
            {
                elapsed = 0f;

                // Without force, a new search starts only when manual is off and the previous
                // waypoints are finished.
                if ((!manual && waypointComponent.Complete) || force)
                {

                    if (searching)
                    {
                        if (ProcessNext())
                        {

                            force = false;
                            searchRadius = DefaultRadius;
                            searching = false;
                        }

                    }
                    else {

                        // This only arms the search; ProcessNext runs on a later tick.
                        searching = true;

                    }
                }
            }
        }

        private bool ProcessNext()
        {
            // Example with searchRadius 5: half is 2 and Next(-2, 2) gives -2 to 1 on each axis,
            // so the squared length is at most 12 and always passes the radius check below.
            var half = (int)(searchRadius / 2f);

            //Random pick a place near him
            var vecX = HelperMethods.Random.Next(-half, half);
            var vecZ = HelperMethods.Random.Next(-half, half);
            var vecY = HelperMethods.Random.Next(-half, half);

            var length = new Vector3(vecX, vecY, vecZ).sqrMagnitude;

            if (length <= searchRadius * searchRadius)
            {

                Coordinate rndLoc = new Coordinate(vecX, vecY, vecZ) + transform.position.ToCoordinate();

                //Is it viable?
                bool found = Pathfinder.IsPathable(transform.position.VectorMidPointRound().ToCoordinate(), rndLoc);
                if (found)
                {
                    pathfinding = true;
                    pathfinder.PathTo(rndLoc, false);
                    return true;
                }
                else {
                    // After 10 unpathable samples the radius grows by one; past 30 it wraps back
                    // to 1 and starts growing again.
                    tries++;
                    if (tries == 10)
                    {
                        searchRadius++;

                        if (searchRadius > 30)
                        {
                            searchRadius = 1;
                        }

                        tries = 0;
                    }
                }
            }

            return false;

        }
    }
}
