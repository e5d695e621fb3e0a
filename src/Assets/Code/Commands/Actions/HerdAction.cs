using Assets.Code.Behaviour;
using Assets.Code.Library;
using Assets.Code.Pathfinding;
using Assets.Code.Utility;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Assets.Code.Commands.Actions
{
    public class HerdAction : BaseAction
    {
        public static HashSet<GameObject> ActiveHerding = new HashSet<GameObject>();     

        private const float ANIMAL_SHEPHERD_SPEED = 3f;

        /// <summary>
        ///  spiral-test method to get through trees, etc. for best effect
        /// </summary>
        private static Coordinate[] locations;

        // references
        private Pathfinder animalPathfinding;
        private WaypointManager animalWaypointManager;
        private RandomMovement animalMovement;
        private GameObject currentPerformer;
        private CharacterSteering animalSteering;

        // local state
        private float elapsed;

        private bool emitting;

        /// <summary>
        ///  emission variables used for pulse highlighting
        /// </summary>
        private const float PULSATE_SPEED = 0.75f;
        private int dir = 1;
        private float strength;

        public HerdAction()
        {
        }

        public override void Init()
        {
            actionPriority = ActionPriority.Normal;
            actionType = ActionType.Herd;
            AddSkillRequirement(new Skills.Skill(Skills.SkillName.Farming, 1));
            moveToTarget = true;
            faceTarget = true;
            base.Init();
        }

        public override string ActionAnimationName()
        {
            return string.Empty;
        }

        public override bool Perform(Command commandComponent)
        {
            if (!ActiveHerding.Contains(gameObject)) ActiveHerding.Add(gameObject); // fix for modified saves

            if (!Started || currentPerformer == null)
            {
                // subsequent calls represent a re-herd command
                currentPerformer = commandComponent.Performer;
                moveToTarget = false;

                animalWaypointManager = GetComponent<WaypointManager>();
                animalMovement = GetComponent<RandomMovement>();
                animalMovement.enabled = false;
                animalSteering = GetComponent<CharacterSteering>();
                animalPathfinding = GetComponent<Pathfinder>();
                animalSteering.SetAdditionalSpeed(ANIMAL_SHEPHERD_SPEED); //   walk towards performer
                elapsed = 1;
                Started = true;
            }

            return false;
        }

        /// <summary>
        /// How this works is that the Herd command places the animal inside an attraction field - standard Unity Update/FixedUpdate methods should be avoided
        /// as these tend to trigger long after the Herd command has finished if the kin has wandered off. 
        /// Internally the attraction field is behaving little more than moving to the kin + a radius offset if the animal has finished its current task.
        /// Then once it has reached it, the kin can walk off with the animal following regardless.  
        /// More work is required to make sure the animal doesn't bunch up around the player when arrived, and also the pathfinding routine needs to allow for finding a point
        /// that doesn't overlap atf be obstructed by an animal.
        /// </summary>
        private void Update()
        {
            if (currentPerformer == null) return;

            elapsed += Time.deltaTime;

            if (elapsed >= 1.0f)  //  don't want this algorithm executing multiple times a frame..
            {
                elapsed = 0;
                Emission(true);     // Highlight the animals that are heeding the call!

                animalSteering.SetAdditionalSpeed(ANIMAL_SHEPHERD_SPEED);

                // Accounting for the animal has gone out of range and has authority to stop moving..
                if (animalWaypointManager.Complete && !animalPathfinding.IsPathing)
                {
                    // Now accounting for the animal cannot actually move..
                    if (animalPathfinding.Complete || animalPathfinding.CurrentPathTarget == Coordinate.Zero)
                    {
                        if ((transform.position - currentPerformer.transform.position).sqrMagnitude > 0.25f)
                        {
                            PathToSpotNearKin();
                        }
                    }
                }
            }
        }

        private void Emission(bool emit)
        {
            if (emit && !emitting)
            {
                emitting = true;
                StartCoroutine(PulsateMesh());
            }
            else if (!emit && emitting)
            {
                emitting = false;
            }
        }

        private IEnumerator PulsateMesh()
        {
            var mrs = GetComponentsInChildren<MeshRenderer>(true);
            for (int i = 0; i < mrs.Length; i++)
            {
                var mr = mrs[i];
                if (mr != null)
                {
                    if (mr.material != null)
                    {
                        mr.material.EnableKeyword("_EMISSION");
                        mr.material.SetColor("_EmissionColor", Color.yellow);
                        mr.material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    }
                    mr.UpdateGIMaterials();
                }
            }
            while (emitting)
            {
                for (int i = 0; i < mrs.Length; i++)
                {
                    var mr = mrs[i];
                    if (mr != null && mr.material != null)
                    {
                        mr.material.SetColor("_EmissionColor", Color.yellow * strength);
                    }
                }
                strength += Time.deltaTime * PULSATE_SPEED * dir;

                if (dir == 1 && strength > 0.4f)
                {
                    dir = -1;
                    strength = 0.4f;
                }
                else if (dir == -1 && strength < 0)
                {
                    dir = 1;
                    strength = 0;
                }

                yield return null;
            }
            for (int i = 0; i < mrs.Length; i++)
            {
                var mr = mrs[i];
                if (mr != null && mr.material != null)
                {
                    mr.material.SetColor("_EmissionColor", new Color(0, 0, 0, 0));
                    mr.material.DisableKeyword("_EMISSION");
                }
            }
        }

        private void PathToSpotNearKin()
        {
            if (locations == null || locations.Length == 0)
            {
                locations = new CubicIterator(new Coordinate(-10, -4, -10), new Coordinate(10, 4, 10))
                    .OrderBy(c => c.LengthSquared()).ToArray();
            }
            for (int i = 0; i < locations.Length; i++)
            {
                var coord = locations[i] + currentPerformer.transform.position.VectorMidPointRound().ToCoordinate();

                if (animalPathfinding.IsPathable(coord))
                {
                    animalPathfinding.PathTo(coord, true);
                    break;
                }                
            }
        }

        public override void CancelAction()
        {
            Emission(false);
            ActiveHerding.Remove(gameObject);
            if (animalMovement != null) animalMovement.enabled = true;
            if (animalSteering != null) animalSteering.SetAdditionalSpeed(0);
            Started = false;
            prepared = false;
            currentPerformer = null;
            moveToTarget = true;
        }

        public override void UpdatePerformDelay(GameObject perfomer)
        {
            performDelay = Engine.GameManager.StandardPerformDelay / 20f;
        }
    }
}
