/*
 * Moves a networked character along the waypoints held by the sibling WaypointManager, and handles
 * facing, ladder climbing, stepping up or down one block, gravity and recovery when the character
 * is embedded in terrain. Each frame, Update first checks scene readiness and health, then runs
 * FixStuck and re-evaluates CanFall every half second, then applies gravity. If the character is
 * not falling and waypoints remain, it validates the current leg with CheckWaypoint and then calls
 * RotateToTarget and MoveToTarget. Turning is applied to rotationPoint by a coroutine, started in
 * OnEnable, that lerps toward faceRot while rotating is set. Facing, disable state and the initial
 * position are mirrored to other peers through RPCs.
 */
using Assets.Code.Animals;
using Assets.Code.Attributes;
using Assets.Code.BlockData;
using Assets.Code.Commands;
using Assets.Code.Commands.Actions;
using Assets.Code.Disease;
using Assets.Code.Entities;
using Assets.Code.Game;
using Assets.Code.Library;
using Assets.Code.UI;
using Assets.Code.Utility;
using BeardedManStudios.Network;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Linq;
using UnityEngine;
using System.Collections.Generic;

namespace Assets.Code.Pathfinding
{
    public class CharacterSteering : SimpleNetworkedMonoBehavior
    {
        /// <summary>
        /// Direction to face once the waypoints complete, used only when no target object is set;
        /// zero means none.
        /// </summary>
        [SerializeField]
        private Vector3 facingDir = Vector3.zero;

        /// <summary>
        /// While true and waypoints remain, movement is skipped until DisabledHandler has counted
        /// DisableSeconds down to zero.
        /// </summary>
        [SerializeField]
        private bool disabled;

        /// <summary>
        /// Armed by TempDisable and turned into disabled by HandleDisableRequest when the path
        /// completes.
        /// </summary>
        [SerializeField]
        private bool disabledOnComplete;

        [SerializeField]
        private float DisableSeconds;

        /// <summary>
        /// Time accumulated for FixStuck. It is compared against movementSpeed, so with the default
        /// of 5 the stuck check runs every 5 seconds.
        /// </summary>
        [SerializeField]
        private float elapsed;

        /// <summary>
        /// Time since the current turn began. Zero tells RotateToTarget to start a turn through
        /// FaceDirection instead of retargeting one already in progress.
        /// </summary>
        [JsonIgnore]
        private float rotElapsedTime;

        /// <summary>
        /// Rotation that RotateToDir2 lerps rotationPoint toward.
        /// </summary>
        [SerializeField]
        private Quaternion faceRot;

        /// <summary>
        /// Cached result of CanFall, refreshed only every fallCheckMax seconds rather than every
        /// frame.
        /// </summary>
        private bool canFall;

        private float fallCheckMax = .5f,
            fallElapsed;

        /// <summary>
        /// Height at which the current fall began. The difference from the landing height is
        /// reported through ObjectFallenEvent.
        /// </summary>
        [SerializeField]
        private float fallingFromY;

        /// <summary>
        /// Downward speed of the current fall. It grows by GameSettings.Gravity times dt each
        /// frame.
        /// </summary>
        [SerializeField]
        private float fallingRate;

        /// <summary>
        /// Grid cell the current fall is clamped to. It is moved one cell lower whenever the
        /// character arrives and still has no ground.
        /// </summary>
        [SerializeField]
        private Coordinate fallTarget;

        /// <summary>
        /// Base speed captured in Awake from the serialized movementSpeed.
        /// </summary>
        public float OriginalSpeed
        {
            get { return originalSpeed; }
            private set { originalSpeed = value; }
        }

        /// <summary>
        /// Replaces the bonus added in MovingSpeed rather than accumulating it.
        /// </summary>
        public void SetAdditionalSpeed(float s)
        {
            additionalSpeed = s;
        }
        [SerializeField]
        private float movementSpeed = 5;

        /// <summary>
        /// Effective speed. For example, base 5, bonus 1 and a disease modifier of 0.5 give (5 + 1)
        /// × 0.5 = 3 units per second. Without a DiseaseController the modifier is 1.
        /// </summary>
        public float MovingSpeed
        {
            get
            {
                return (movementSpeed + additionalSpeed) * (diseaseController == null ? 1 :
                    diseaseController.ComputeMovementModifier());
            }
            // Writes only the base speed; the bonus and the disease modifier still apply on read.
            set { movementSpeed = value; }
        }

        public bool IsJumping
        {
            get { return jumping; }
        }

        /// <summary>
        /// Scales the lerp factor in RotateToDir2. At 10, the factor reaches 1 (full snap to
        /// faceRot) after 0.1 s of turning.
        /// </summary>
        public float rotationSpeed = 10;

        /// <summary>
        /// isFalling stops all waypoint movement in Update. jumping is set while stepping up onto a
        /// block; it makes FixStuck skip its check and keeps gravity off while the leg is valid.
        /// </summary>
        [SerializeField]
        private bool isFalling,
            jumping;

        [SerializeField]
        private float originalSpeed;

        [SerializeField]
        private bool fixStuck = true;

        [SerializeField]
        private float additionalSpeed=0;

        #region Private Components

        private PathValidator pathValidator;

        private ActionsTaken actionsTaken;

        private TerrainEntity terrainEntity;

        private WaypointManager waypointManager;

        private Health health;

        private DiseaseController diseaseController;

        private Assets.Code.Commands.CommandQueue workQueue;

        #endregion Private Components

        /// <summary>
        /// Child object that is actually rotated; the root transform only translates.
        /// </summary>
        [JsonIgnore]
        public GameObject rotationPoint;

        /// <summary>
        /// Selects the "Jumping" action for step-ups instead of "Walking".
        /// </summary>
        [JsonIgnore]
        [SerializeField]
        private bool _hasJumpAnim;

        /// <summary>
        /// Object to face once the waypoints complete. It takes precedence over facingDir and is
        /// cleared after use.
        /// </summary>
        [SerializeField]
        private GameObject target;

        private int targetCount = 0;

        /// <summary>
        /// Polled by RotateToDir2. A turn runs only while this is true.
        /// </summary>
        private bool rotating;
        /// <summary>
        /// Static buffer shared by all instances for the door overlap test, so at most three
        /// colliders are inspected.
        /// </summary>
        private static Collider[] hits = new Collider[3];

        /// <summary>
        /// Seconds left during which Update skips movement. It counts down only while waypoints
        /// remain, because the Complete check returns first.
        /// </summary>
        private float frozen;

        /// <summary>
        /// Block ID that counts as not being solid ground in CanFall-related checks, GravityHandler
        /// and FixStuck.
        /// </summary>
        private const int WATER_ID = 2;

        /// <summary>
        /// Reset to false at the start of each unblocked Update and set to true only after a valid
        /// leg has moved.
        /// </summary>
        public bool IsMoving { get; protected set; }
        public void ToggleFixingStuck(bool enabled)
        {
            fixStuck = enabled;
        }

        /// <summary>
        /// Init must run before OnWaypointsCompleted or TargetChanged can fire, since both handlers
        /// use the cached components.
        /// </summary>
        private void Awake()
        {
            Init();

            OriginalSpeed = movementSpeed;
        }

        /// <summary>
        /// Starts the long-running rotation loop. It ends once the GameObject is no longer active
        /// in the hierarchy.
        /// </summary>
        private void OnEnable()
        {
            StartCoroutine(RotateToDir2());
        }

        protected override void NetworkStart()
        {
            base.NetworkStart();

            // Non-owners ask the server for the authoritative position instead of trusting their
            // own spawn position.
            if (!IsOwner) //Server sends initial position, client requests it
            {
                RPC("RequestInitialPosition", NetworkReceivers.Server);
            }
        }

        [BRPC]
        private void RequestInitialPosition()
        {
            // Replies only to the peer that asked, carrying the server's current position.
            AuthoritativeRPC("SendInitialPosition", OwningNetWorker, this.CurrentRPCSender, false, transform.position);
        }

        [BRPC]
        protected void SendInitialPosition(Vector3 pos)
        {
            transform.position = pos;
        }

        /// <summary>
        /// Caches sibling components and subscribes to WaypointManager events. A WaypointManager
        /// must be on the same object, or the subscriptions throw.
        /// </summary>
        private void Init()
        {
            terrainEntity = Engine.TerrainEntity;

            waypointManager = GetComponent<WaypointManager>();

            pathValidator = GetComponent<PathValidator>();

            waypointManager.CompletedEvent += OnWaypointsCompleted;
            waypointManager.TargetChangedEvent += waypointManager_TargetChangedEvent;

            actionsTaken = GetComponent<ActionsTaken>();

            health = GetComponent<Health>();

            diseaseController = GetComponent<DiseaseController>();

            workQueue = GetComponent<CommandQueue>();
        }

        /// <summary>
        /// Does not stop movement now. It arms disabledOnComplete so the next path completion
        /// switches disabled on, after which DisabledHandler holds movement for the given seconds.
        /// </summary>
        public void TempDisable(float seconds)
        {
            disabled = false;
            DisableSeconds = seconds;
            disabledOnComplete = true;
            RPC("SendDisabled", NetworkReceivers.Others, disabled, seconds, disabledOnComplete);
        }

        [BRPC]
        private void SendDisabled(bool d, float s, bool c)
        {
            disabled = d;
            DisableSeconds = s;
            disabledOnComplete = c;
        }

        /// <summary>
        /// Local only: unlike FaceDirectionWhenComplete, no RPC is sent.
        /// </summary>
        public void FaceTargetWhenComplete(GameObject target)
        {
            this.target = target;
        }

        public void FaceDirectionWhenComplete(Vector3 dir)
        {
            facingDir = dir;

            RPC("SendFacingDir", NetworkReceivers.Others, dir);
        }

        [BRPC]
        private void SendFacingDir(Vector3 d)
        {
            facingDir = d;
        }

        private void waypointManager_TargetChangedEvent()
        {
            // Zeroing the timer makes the next RotateToTarget begin a fresh turn through
            // FaceDirection.
            rotElapsedTime = 0;
            jumping = false;

            Vector3 pos = transform.position;

            // Snaps height to the previous waypoint's level so every leg starts level with the
            // block it leaves. A zero previous target means no previous leg.
            if (waypointManager.PreviousTarget != Vector3.zero)
            {
                pos.y = waypointManager.PreviousTarget.y;
                transform.position = pos;
            }
        }

        [BRPC]
        protected void EnsureSynchronised(Vector3 pos)
        {
            // Corrects only if the squared distance is at least 1, meaning 1 unit or more away;
            // smaller drift is left alone.
            if ((transform.position - pos).sqrMagnitude >= 1)
            {
                transform.position = pos;
            }
        }

        private void OnWaypointsCompleted()
        {
            // The disable request is handled first so the pause starts exactly at path completion.
            HandleDisableRequest();

            SetAction("Idle");
            jumping = false;

            if (IsOwner)
            {
                if (target != null)
                {
                    Vector3 dir = target.transform.position - transform.position;
                    // The direction is flattened to the horizontal. An object directly above or
                    // below normalizes to zero and is not faced.
                    dir.y = 0;
                    dir.Normalize();

                    if (dir.sqrMagnitude > 0)
                    {
                        FaceDirection(dir);
                    }

                    target = null;
                }
                else if (facingDir != Vector3.zero)
                {
                    FaceDirection(facingDir);
                    facingDir = Vector3.zero;
                }
            }

            // Snaps height to the final waypoint's level.
            if (waypointManager.Target != Vector3.zero)
            {
                var targetTransform = transform.position;
                targetTransform.y = waypointManager.Target.y;
                transform.position = targetTransform;
            }
        }

        [BRPC]
        internal void FaceDirection(Vector3 dir)
        {
            // A zero vector is ignored. If no turn is running, this sets faceRot, starts the turn,
            // and the owner forwards the direction to others. During a turn it only retargets and
            // restarts the timer, without an RPC.
            if (dir.sqrMagnitude > 0)
            {
                if (!rotating)
                {
                    faceRot = LookRotation(dir);

                    if (!rotating)
                    {
                        rotating = true;
                        rotElapsedTime = 0;
                    }

                    if (IsOwner)
                        RPC("FaceDirection", NetworkReceivers.Others, dir);
                }
                else
                {
                    rotElapsedTime = 0;
                    faceRot = LookRotation(dir);
                }
            }
        }

        private IEnumerator RotateToDir()
        {
            rotElapsedTime = 0;

            while (rotElapsedTime <= 1)
            {
                rotElapsedTime += (Time.deltaTime);

                rotationPoint.transform.rotation =
                    Quaternion.Lerp(rotationPoint.transform.rotation, faceRot, rotElapsedTime * rotationSpeed);

                yield return null;
            }

			rotElapsedTime = 0;
			rotating = false;
		}

		private IEnumerator RotateToDir2()
		{
			while (gameObject.activeInHierarchy)
			{
				// A turn lasts up to one second of rotElapsedTime. The lerp factor rotElapsedTime
				// × rotationSpeed exceeds 1 early, which snaps to faceRot for the rest of the
				// turn.
				while (rotating && rotElapsedTime <= 1)
				{
					rotElapsedTime += (Time.deltaTime);

					rotationPoint.transform.rotation =
						Quaternion.Lerp(rotationPoint.transform.rotation, faceRot, rotElapsedTime * rotationSpeed);

					yield return null;
				}

				// Clearing rotating here lets the next FaceDirection call start a new turn.
				rotElapsedTime = 0;
				rotating = false;

				yield return null;
			}
		}

		private void SetAction(string actionName)
        {
            actionsTaken.AddAction(actionName);
        }

        /// <summary>
        /// Converts a TempDisable request into an active pause and mirrors the new state to other
        /// peers.
        /// </summary>
        private void HandleDisableRequest()
        {
            if (disabledOnComplete)
            {
                disabledOnComplete = false;
                disabled = true;

                RPC("SendDisabled", NetworkReceivers.Others, disabled, DisableSeconds, disabledOnComplete);
            }
        }

        public void Freeze(float seconds)
        {
            // Overwrites any remaining freeze rather than adding to it.
            frozen = seconds;
        }

        private void Update()
        {
            if (!GameManager.SceneReady)
                return;

			if (health != null)
			{
				// Sleeping or dead characters neither move, fall nor get unstuck.
				if (health.Sleeping || health.Status == HealthState.Dead)
				{
					return;
				}
			}

            IsMoving = false;

			float elapsedTime = Time.deltaTime;

            fallElapsed += elapsedTime;

            FixStuck(elapsedTime);

            // Ground is re-tested only every fallCheckMax (0.5 s), so canFall may lag by up to
            // that long.
            if (fallElapsed > fallCheckMax)
            {
                fallElapsed = 0;
                canFall = CanFall();
            }

            if (canFall)
            {
                // Gravity applies unless the character is jumping along a valid leg. CheckWaypoint
                // has side effects here too: on an invalid leg it can reset the current command
                // and clear the waypoints.
                if (!jumping || (waypointManager.TotalTargets == 0 || !CheckWaypoint()))
                {
                    GravityHandler(elapsedTime);
                }
            }

            // No steering while airborne; rotation still continues in the coroutine.
            if (isFalling)
                return;

            if (waypointManager.Complete)
            {
                // Only movement actions are replaced by "Idle", so other actions set elsewhere
                // survive.
                if (actionsTaken.CurrentAction == "Walking" ||
                    actionsTaken.CurrentAction == "Climbing")
                {
                    actionsTaken.AddAction("Idle");
                }

                jumping = false;
                return;
            }

            if(frozen > 0)
            {
                frozen -= Time.deltaTime;
                return;
            }

            if (waypointManager.TotalTargets > 0)
            {
                // DisabledHandler returns true while the pause lasts; when it expires, movement
                // resumes in the same frame.
                if (disabled && DisabledHandler(elapsedTime))
                    return;

                bool waypointOk = CheckWaypoint();

                if (waypointOk)
                {
                    RotateToTarget(elapsedTime);
                    MoveToTarget(elapsedTime);
                    IsMoving = true;
                }
                else
                {
                    // An invalid leg abandons the whole path. CheckWaypoint has already signalled
                    // the command queue.
                    rotElapsedTime = 0;
                    waypointManager.Clear();
                    IsMoving = false;
                }
            }
        }

        #region Gravity/Falling

        /// <summary>
        /// Returns false when the cell is reserved as a ladder, or when the block below is solid
        /// and the fractional height is at most 0.05. For example, y = 3.02 over a solid block
        /// gives 0.02, so the character cannot fall, while y = 3.30 can fall, which covers the peak
        /// of a jump.
        /// </summary>
        private bool CanFall()
        {
            Vector3 vectorPos = VectorPos;
            Coordinate coordPos = CoordPos;

            bool canFall = true;

            if (!BlockReserve.Instance.IsReservedByTag(coordPos,"Ladder"))
            {
                if (!terrainEntity[coordPos + Coordinate.Down].Empty)
                {
                    float surfaceDistance = vectorPos.y - ((int)vectorPos.y);

                    if(surfaceDistance <= .05f)
                    {
                        canFall = false;
                        isFalling = false;
                    }
                    
                }
            }
            else
            {
                canFall = false;
                isFalling = false;
            }

            return canFall;
        }

        /// <summary>
        /// Abandons the path and resets the running command, since the character is no longer where
        /// the plan assumed, then reports the fall distance.
        /// </summary>
        private void OnFallen(float distance)
        {
            waypointManager.Clear();

            if (workQueue != null && workQueue.CurrentCommand != null)
            {
                workQueue.CurrentCommand.SignalReset();
            }

            if (ObjectFallenEvent != null)
            {
                ObjectFallenEvent(distance);
            }
        }

        public event Action<float> ObjectFallenEvent;

        #endregion Gravity/Falling

        #region Rotation

        /// <summary>
        /// A leg counts as a ladder leg when the height changes by exactly 1 and the squared
        /// distance is 1, which means a purely vertical step. The character then faces the side
        /// named by the ladder block it leaves. Other legs face the horizontal direction to the
        /// target: a new turn if none has started, otherwise the running turn is retargeted.
        /// </summary>
        private void RotateToTarget(float elapsedTime)
        {
            Vector3 target = waypointManager.Target;
            Vector3 pos = this.transform.position;

            Vector3 prevTarget = waypointManager.PreviousTarget == Vector3.zero ?
                transform.position.VectorMidPointRound() : waypointManager.PreviousTarget;
            float incline = waypointManager.Target.y - prevTarget.y;

            if (incline == 1 || incline == -1)
            {
                if ((target - prevTarget).sqrMagnitude == 1)
                {
                    var block = terrainEntity[prevTarget.ToCoordinate()];
                    var blockInfo = Engine.BlockManager[block.ID];

                    var blockDir = Vector3.zero;

                    if (blockInfo.Name == "Ladder Right")
                    {
                        blockDir = Vector3.right;
                    }
                    else if (blockInfo.Name == "Ladder Left")
                    {
                        blockDir = Vector3.left;
                    }
                    else if (blockInfo.Name == "Ladder Front")
                    {
                        blockDir = Vector3.forward;
                    }
                    else if (blockInfo.Name == "Ladder Back")
                    {
                        blockDir = Vector3.back;
                    }

                    // Only the owner turns on ladders; FaceDirection forwards the result to other
                    // peers.
                    if (blockDir != Vector3.zero && IsOwner)
                    {
                        FaceDirection(blockDir);
                    }

                    return;
                }
            }

            target.y = 0;
            pos.y = 0;
            Vector3 dir = target - pos;
            dir.Normalize();

            if (dir.sqrMagnitude > 0)
            {
                if (rotElapsedTime == 0)
                    FaceDirection(dir); //This will handle the coroutine start
                else
                {
                    Quaternion dirToRot = LookRotation(dir);

                    if (dirToRot != faceRot)
                    {
                        faceRot = dirToRot;
                        rotElapsedTime = 0;
                    }
                }
            }
        }

        //Invert dir
        private Quaternion LookRotation(Vector3 dir)
        {
            // The direction is flipped only for objects that have a Health component; others use
            // it as given.
            if (health != null)
                dir = -dir;

            Quaternion lookRot = Quaternion.LookRotation(dir);

            return lookRot;
        }

        #endregion Rotation

        #region Movement

        /// <summary>
        /// Tests the leg from the previous waypoint (rounded) or the current position to the target
        /// with pathValidator.WalkableMethod. Objects without Health that are not being herded are
        /// also blocked by a Door-tagged collider at the target. On failure, the current command is
        /// reset, the path is cleared and the character idles if the queue has no work, and any
        /// Predator state is reset.
        /// </summary>
        private bool CheckWaypoint()
        {
            Vector3 previousTarget = waypointManager.PreviousTarget == Vector3.zero ?
                transform.position : waypointManager.PreviousTarget;

            //Assert waypoint map is clear
            bool waypointOk = pathValidator.WalkableMethod(previousTarget.VectorMidPointRound().ToCoordinate(),
                waypointManager.Target.ToCoordinate());

            if (health == null && !HerdAction.ActiveHerding.Contains(this.gameObject))
            {
                //Check for door collision
                int doorBlocks = Physics.OverlapBoxNonAlloc(waypointManager.Target, HelperMethods.HalfVector3, hits);

                // The overlap box uses HalfVector3 as its extents, centred on the target waypoint.
                // Only the first hits that fit in the shared three-slot buffer are checked.
                for (int i = 0; i < doorBlocks; i++)
                {
                    if (hits[i].gameObject.CompareTag("Door"))
                    {
                        waypointOk = false;

                        break;
                    }
                }
            }

            if (!waypointOk)
            {
                CommandQueue commandQueue = GetComponent<CommandQueue>();

                if (commandQueue != null)
                {
                    if (commandQueue.CommandWorkQueue.Any() && commandQueue.CurrentCommand != null)
                    {
                        commandQueue.CurrentCommand.SignalReset();
                    }
                }

                if (commandQueue == null || !commandQueue.HasWork)
                {
                    waypointManager.Clear();
                    SetAction("Idle");
                }

                Predator pred = GetComponent<Predator>();

                if (pred != null)
                {
                    pred.ResetState();
                }                
            }

            return waypointOk;
        }

        /// <summary>
        /// Ladder legs move straight toward the target in 3D. Other legs move horizontally at the
        /// current height, then adjust the height for steps up or down. Each frame advances at most
        /// MovingSpeed × dt, for example 5 × 0.02 = 0.1, and never past the target.
        /// </summary>
        private void MoveToTarget(float elapsedTime)
        {
            // Cleared every frame so jumping is true only on frames where a step-up is in
            // progress.
            jumping = false;

            float fullSpeedDistance = elapsedTime * MovingSpeed;

            Vector3 target = waypointManager.Target;
            Vector3 pos = this.transform.position;
            Vector3 prevTarget = waypointManager.PreviousTarget == Vector3.zero ?
                this.transform.position : waypointManager.PreviousTarget;
            float targetDistance;

            float incline = waypointManager.Target.y - prevTarget.y;

            if (incline == 1 || incline == -1)
            {
                if ((target - prevTarget).sqrMagnitude == 1)
                {
                    SetAction("Climbing");
                    Vector3 deltaTarget = target - pos;

                    if (deltaTarget.sqrMagnitude != 0)
                    {
                        Vector3 dir = Vector3.Normalize(deltaTarget);

                        Vector3 distance;

                        targetDistance = deltaTarget.magnitude;

                        if (targetDistance >= fullSpeedDistance)
                        {
                            distance = dir * fullSpeedDistance;
                        }
                        else
                        {
                            distance = dir * targetDistance;
                        }

                        transform.Translate(distance, Space.World);
                    }

                    return;
                }
            }

            // Horizontal motion only; the height is handled by the step logic below.
            target.y = pos.y;

            Vector3 deltaVec = target - pos;
            if (deltaVec.sqrMagnitude != 0)
            {
                Vector3 dir = Vector3.Normalize(deltaVec);

                Vector3 distance;

                targetDistance = deltaVec.magnitude;

                // Clamping to the remaining distance prevents overshooting. For example, 0.04
                // remaining with a 0.1 step moves only 0.04.
                if (targetDistance >= fullSpeedDistance)
                {
                    distance = dir * fullSpeedDistance;
                }
                else
                {
                    distance = dir * targetDistance;
                }

                transform.Translate(distance, Space.World);
            }
            else if (actionsTaken.CurrentAction == "Walking" ||
                    actionsTaken.CurrentAction == "Climbing")
            {
                SetAction("Idle");
            }

            bool moveAnim = true;

            //Jump onto the block
            if (incline > .2f)
            {
                // Step-up: percent is the remaining horizontal distance over the leg's horizontal
                // length, so it runs from 1 at the start to 0 at the target.
                var pos2 = transform.position;
                pos2.y = 0;

                var target2 = waypointManager.Target;
                target2.y = 0;

                var pre2 = prevTarget;
                pre2.y = 0;

                var distToTar = (target2 - pos2).magnitude;
                var maxDist = (target2 - pre2).magnitude;

                var percent = distToTar / maxDist;

                // Arriving exactly puts the character on the target, including its height.
                if (distToTar == 0)
                {
                    this.transform.position = waypointManager.Target;
                }
                else if (percent >= 0 && percent <= 1)
                {
                    var u = 0.785398f;
                    var v = Mathf.PI - u;

                    // Height follows sin(v × (1 − percent)) × 1.4145 × incline above the start. At
                    // percent 1 this is 0. At percent 0.5 it is about 0.924 × 1.4145 ≈ 1.31, so
                    // the arc rises above the target. At percent 0 it is about 0.7071 × 1.4145 ≈
                    // 1.0, the full incline.
                    float arcTan = (float)Math.Sin(v * (1 - percent)) * 1.4145f;

                    Vector3 set = transform.position;
                    set.y = prevTarget.y + (arcTan * incline);

                    //Don't reset the animation if moving back
                    if (percent == 0)
                    {
                        if (actionsTaken.CurrentAction == "Walking" ||
                            actionsTaken.CurrentAction == "Climbing")
                        {
                            SetAction("Idle");
                        }

                        moveAnim = false;
                    }
                    else
                    {
                        transform.position = set;
                    }
                }

                if (moveAnim)
                {
                    OnJumpToCube();
                }
            }
            //Lower down to the next block
            else if (incline < -.2f)
            {
                // Step-down uses the same percent measure as the step-up.
                var pos2 = transform.position;
                pos2.y = 0;

                var target2 = waypointManager.Target;
                target2.y = 0;

                var pre2 = prevTarget;
                pre2.y = 0;

                var distToTar = (target2 - pos2).magnitude;
                var maxDist = (target2 - pre2).magnitude;

                var percent = distToTar / maxDist;

                if (distToTar == 0)
                {
                    this.transform.position = waypointManager.Target;
                }
                else if (1 - percent >= .5f && 1 - percent <= .6f)
                {
                    // Between 50% and 60% of the way along, the character drops linearly. For
                    // example, at 55% it is 0.05 / 0.1 = 0.5 below the start.
                    float deltaJump = (1 - percent) - .5f;

                    Vector3 set = transform.position;
                    set.y = prevTarget.y - (deltaJump / .1f);

                    //Don't reset the animation if moving back
                    if (percent == 0)
                    {
                        if (actionsTaken.CurrentAction == "Walking" ||
                            actionsTaken.CurrentAction == "Climbing")
                        {
                            SetAction("Idle");
                        }

                        moveAnim = false;
                    }
                    else
                    {
                        transform.position = set;
                    }
                }
                else
                {
                    // Before halfway the height stays at the start level; past 60% it sits exactly
                    // one unit lower. The drop here is at most one unit, whatever the incline.
                    int incl = 0;

                    if (1 - percent > .6f)
                    {
                        incl = 1;
                    }

                    Vector3 set = transform.position;
                    set.y = prevTarget.y - incl;

                    //Don't reset the animation if moving back
                    if (percent == 0)
                    {
                        if (actionsTaken.CurrentAction == "Walking" ||
                            actionsTaken.CurrentAction == "Climbing")
                        {
                            SetAction("Idle");
                        }

                        moveAnim = false;
                    }
                    else
                    {
                        transform.position = set;
                    }
                }


                if (moveAnim)
                {
                    OnFlatMovement();
                }
            }
            else
            {
                OnFlatMovement();
            }
        }

        #region Fix Stuck

        /// <summary>
        /// Every movementSpeed seconds, and not while jumping, checks whether the current cell is
        /// empty, pathable and not above water. If not, it moves one unit toward the first
        /// neighbour BlockManager.OnCube accepts, trying right, left, forward and back in that
        /// order, otherwise up. It repeats at most 50 times, and clears the path if any move was
        /// made.
        /// </summary>
        private void FixStuck(float dt)
        {
            if(!fixStuck)
            {
                return;
            }

            if(jumping) //try to avoid making it stuck if it thinks its a better idea to jump somewhere
            {
                return;
            }

            elapsed += dt;

            if (elapsed >= movementSpeed)
            {
                int maxIf = 0;
                elapsed = 0;
                bool stuck = false;

                bool unstuck;
                do
                {
                    Coordinate coord = CoordPos;

                    // At or above the terrain height the nudging is abandoned: the character is
                    // teleported to a location from Controls and its path is cleared.
                    if (coord.Y >= GameManager.Instance.TerrainHeight)
                    {
                        transform.position = Controls.Instance.FindTeleportLocation().ToVector3();

                        waypointManager.Clear();

                        return;
                    }

                    Block block = terrainEntity[coord];
                    Block below = terrainEntity[coord + Coordinate.Down];

                    // A cell is acceptable only if it is empty, pathable and not directly above a
                    // water block.
                    unstuck = block.Empty && BlockReserve.Instance.IsPathable(coord) &&
                        below.ID != WATER_ID;

                    if (!unstuck)
                    {
                        stuck = true;

                        if (Engine.BlockManager.OnCube(terrainEntity[coord + Coordinate.Right],
                            terrainEntity[coord + Coordinate.Right + Coordinate.Down]))
                        {

                            transform.Translate(Vector3.right);
                        }
                        else if (Engine.BlockManager.OnCube(terrainEntity[coord + Coordinate.Left],
                            terrainEntity[coord + Coordinate.Left + Coordinate.Down]))
                        {
                            transform.Translate(Vector3.left);
                        }
                        else if (Engine.BlockManager.OnCube(terrainEntity[coord + Coordinate.Forward],
                            terrainEntity[coord + Coordinate.Forward + Coordinate.Down]))
                        {
                            transform.Translate(Vector3.forward);
                        }
                        else if (Engine.BlockManager.OnCube(terrainEntity[coord + Coordinate.Backward],
                            terrainEntity[coord + Coordinate.Backward + Coordinate.Down]))
                        {
                            transform.Translate(Vector3.back);
                        }
                        else
                        {
                            transform.Translate(Vector3.up);
                        }
                    }

                    maxIf++;

                } while (!unstuck && maxIf < 50);

                if (stuck)
                {
                    waypointManager.Clear();
                }
            }
        }

        #endregion Fix Stuck

        #region Gravity

        /// <summary>
        /// Ground counts as solid when the block below is non-water and non-empty, when the cell is
        /// reserved as a ladder, or when the block below is not pathable. With no ground and more
        /// than 0.05 above the whole unit, the fall targets the current unit level, for example y
        /// 4.3 targets 4. At or near a whole unit, the else-branch below targets the cell beneath
        /// instead.
        /// </summary>
        private void GravityHandler(float dt)
        {
            var cpos = CoordPos;

            Coordinate groundCoord = CoordPos;
            Block ground = terrainEntity[groundCoord + Coordinate.Down];

            bool ladder = !BlockReserve.Instance.IsPathable(groundCoord + Coordinate.Down) ;

            bool hasLadder = BlockReserve.Instance.IsReservedByTag(groundCoord, "Ladder");

            //trapdoor or ladder
            bool groundOk = (!ground.Empty && ground.ID != WATER_ID) || hasLadder || ladder;

            //Check Start Falling
            if (!isFalling && !groundOk)
            {
                //Don't start falling if its close to the ground...
                float dif = transform.position.y - ((int)transform.position.y);

                if (dif > .05f) //weird logic, but the peak of a jump doesnt always start falling
                {
                    isFalling = true;
                    fallingRate = 0;
                    fallingFromY = transform.position.y;
                    fallTarget = CoordPos;
                    fallTarget.Y = (int)transform.position.y;
                }
            }

            //Falling?
            if (isFalling)
            {
                //Falling
                if (groundOk == false)
                {
                    //Distance to fall
                    float fallDist = transform.position.y - fallTarget.ToVector3().y;

                    // The speed grows each frame, and the step is speed × dt, capped at the
                    // distance left to fallTarget. For example, with Gravity 20 and dt 0.02, the
                    // first frame reaches a speed of 0.4 and a step of 0.008.
                    fallingRate += GameSettings.Gravity * dt;

                    float oneFrameFall = fallingRate * dt;

                    if(oneFrameFall > fallDist)
                    {
                        oneFrameFall = fallDist;
                    }

                    transform.Translate(Vector3.up * -oneFrameFall, Space.World);

                    //Stop falling
                    if (oneFrameFall == fallDist || groundCoord == fallTarget)
                    {
                        // On reaching fallTarget, ground is re-tested at the new cell. With
                        // ground, the fall ends, reported only if the cell changed during this
                        // frame. Without ground, the target moves one cell lower and the fall
                        // continues.
                        Coordinate newGroundCoord = CoordPos;
                        Block newGround = terrainEntity[newGroundCoord + Coordinate.Down];

                        bool hasLadderNow = !BlockReserve.Instance.IsPathable(newGroundCoord + Coordinate.Down) || BlockReserve.Instance.IsReservedByTag(newGroundCoord, "Ladder");

                        bool groundOkayNow = (!newGround.Empty && newGround.ID != WATER_ID) || hasLadderNow;

                        if (groundOkayNow)
                        {
                            isFalling = false;

                            if(CoordPos != cpos)
                            {
                                OnFallen(fallingFromY - transform.position.y);
                            }
                        }
                        else
                        {
                            fallTarget = newGroundCoord + Directions.Down;
                        }
                    }
                }
                //End Falling
                else
                {
                    // Ground was found during the fall: snap to the ground cell's height and
                    // report the total drop.
                    isFalling = false;

                    Vector3 pos = transform.position;
                    pos.y = groundCoord.Y;
                    transform.position = pos;

                    OnFallen(fallingFromY - pos.y);
                }
            }
            else if (!groundOk)
            {
                // Starts a fall from near a whole-unit height, aiming at the cell below; the
                // descent begins on the next call.
                isFalling = true;
                fallingRate = 0;
                fallingFromY = transform.position.y;
                fallTarget = groundCoord + Directions.Down;
            }
        }

        #endregion Gravity

        /// <summary>
        /// Returns true while the pause lasts. On expiry it clears the flag, syncs the new state to
        /// other peers and returns false so movement proceeds immediately.
        /// </summary>
        private bool DisabledHandler(float dt)
        {
            DisableSeconds -= dt;

            if (DisableSeconds <= 0)
            {
                DisableSeconds = 0;
                disabled = false;

                RPC("SendDisabled", NetworkReceivers.Others, disabled, DisableSeconds, disabledOnComplete);

                return false;
            }
            else { return true; }
        }

        #region Actions

        private void OnJumpToCube()
        {
            if (_hasJumpAnim)
                SetAction("Jumping");
            else
                SetAction("Walking");

            // Read by FixStuck and by the gravity check in Update. MoveToTarget clears it at the
            // start of every call.
            jumping = true;
        }

        private void OnFlatMovement()
        {
            SetAction("Walking");
        }

        #endregion Actions

        #endregion Movement

        #region Helpers

        private Coordinate CoordPos
        {
            get
            {
                // The grid cell the character occupies, found by rounding the midpoint of its
                // position.
                return VectorPos.VectorMidPointRound().ToCoordinate();
            }
        }

        private Vector3 VectorPos
        {
            get
            {
                return transform.position;
            }
        }

        #endregion Helpers
    }
}
