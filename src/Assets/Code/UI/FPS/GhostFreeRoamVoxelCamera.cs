/*
 * Drives a first-person free-roam camera over voxel terrain: each frame Update reads the keyboard
 * for horizontal moves, the mouse for yaw and pitch of a child camera, and a key for cursor
 * locking, then runs the jump and a constant-rate fall. Every walk and jump step is tested against
 * TerrainEntity blocks and BlockReserve pathability at the target cell and the cell above it, so
 * the body is two blocks tall. Horizontal limits come from the world size in Awake and must exist
 * before OnEnable clamps to them and settles the object onto the ground. Enabling shows the
 * reticle and, when cursorToggleAllowed is set, locks and hides the cursor; disabling hides the
 * reticle and always frees the cursor.
 */
using Assets.Code.Entities;
using Assets.Code.Library;
using Assets.Code.Utility;
using UnityEngine;
using static Assets.Code.Utility.Engine;

namespace Assets.Code.UI.FPS
{
    public class GhostFreeRoamVoxelCamera : MonoBehaviour
    {
        public float initialSpeed = 10.0f;
        /// <summary>
        /// Units per second added to currentSpeed for each second that movement keeps succeeding.
        /// </summary>
        public float increaseSpeed = 1.25f;
        /// <summary>
        /// Set to initialSpeed on the first moving frame and reset to 0 whenever no held key
        /// produced a move.
        /// </summary>
        private float currentSpeed;
        /// <summary>
        /// Whether the previous Update moved; compared with the new value to detect the start of a
        /// movement.
        /// </summary>
        private bool moving;

        public bool allowMovement = true;

        public bool allowRotation = true;

        // Keyboard commands
        public KeyCode forwardButton = KeyCode.W;
        public KeyCode backwardButton = KeyCode.S;
        public KeyCode rightButton = KeyCode.D;
        public KeyCode leftButton = KeyCode.A;
        public KeyCode upButton = KeyCode.E;
        public KeyCode downButton = KeyCode.Q;

        // Mouse Settings
        public float cursorSensitivity = 0.025f;
        public bool cursorToggleAllowed = true;
        public KeyCode cursorToggleButton = KeyCode.Escape;
        /// <summary>
        /// Edge latch so holding cursorToggleButton flips the cursor once per press, not once per
        /// frame.
        /// </summary>
        private bool togglePressed;

        // Speed settings
        public KeyCode toggleFastMove = KeyCode.LeftShift;
        public float fastMultiplier = 3.0f;

        // Cache the camera Transform
        private Transform camTrans;

        #region Reticle
        [SerializeField]
        private GameObject reticle;
        #endregion

        // set in Awake: Unity runs Start after the first OnEnable, which clamps to them.
        private Coordinate minBounds;
        private Coordinate maxBounds;

        private void Awake()
        {
            // Pitch and yaw go to this first child, while moves, jumps and falls go to this
            // object, so collision checks follow the body rather than the view.
            camTrans = transform.GetChild(0);
            int rad = GameSettings.WorldSizeToBlockRadius(Engine.ChunkManager.WorldSize);
            minBounds = new Coordinate(-rad, 0, -rad);
            maxBounds = new Coordinate(rad, GameManager.TerrainHeight, rad);
        }

        [SerializeField]
        private float jumpSpeed = 20.0f;

        [SerializeField]
        private float jumpTime = 0.2f;

        void OnEnable()
        {
            ClampToBounds();
            reticle.SetActive(true);
            if (cursorToggleAllowed)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }

            // Must be zero before the loop: DoGravity only clears falling when jumpTimer is zero,
            // so a leftover timer over solid ground would keep falling true and the loop would
            // never exit.
            jumpTimer = 0.0f;
            // terribly inefficient way to find the floor, hopefully this will be ok! finding a floor vertical position relies on TerrainEntity
            // is called for each dynamically loaded VoxelCamera, but at this point in the hierarchy (despite the execution order) TerrainEntity
            // has not been set.
            do
            {
                DoGravity();
            } while (falling);
        }

        /// <summary>
        /// Only X and Z are pulled back; the height is left to the gravity loop that follows in
        /// OnEnable.
        /// </summary>
        private void ClampToBounds()
        {
            if (transform.position.x < minBounds.X)
                transform.position = new Vector3(minBounds.X, transform.position.y, transform.position.z);
            if (transform.position.x > maxBounds.X)
                transform.position = new Vector3(maxBounds.X, transform.position.y, transform.position.z);
            if (transform.position.z < minBounds.Z)
                transform.position = new Vector3(transform.position.x, transform.position.y, minBounds.Z);
            if (transform.position.z > maxBounds.Z)
                transform.position = new Vector3(transform.position.x, transform.position.y, maxBounds.Z);
        }

        public void OnDisable()
        {
            if (reticle != null)
                reticle.SetActive(false);

            // make sure the mouse gets enabled
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Tries one step of dir, which already includes speed and frame time. Bounds are tested 2
        /// steps ahead and blocks 10 steps ahead, so the camera stops well short of walls: with a
        /// step of 0.2 units, the cells 2 units away are examined. Returns true only when the
        /// translate happened.
        /// </summary>
        bool DoMove(Vector3 dir)
        {
            Coordinate pos = (transform.position + dir * 2.0f).VectorMidPointRound().ToCoordinate();
            if (!Coordinate.Within(minBounds, maxBounds, pos))
                return false;

            pos = (transform.position + dir * 10.0f).VectorMidPointRound().ToCoordinate();

            Block b = Engine.TerrainEntity[pos];
            // The cell above is checked too, giving the body a height of two blocks.
            Block b2 = Engine.TerrainEntity[pos + Coordinate.Up];
            if (BlockMoveable(b, pos) && BlockMoveable(b2, pos + Coordinate.Up))
            {
                transform.Translate(dir);
                return true;
            }

            return false;
        }

        bool BlockMoveable(Block b, Coordinate pos)
        {
            return b.Empty && BlockReserve.Instance.IsPathable(pos);
        }

        /// <summary>
        /// Overload that reads the block at pos itself before applying the same test.
        /// </summary>
        bool BlockMoveable(Coordinate pos)
        {
            return BlockMoveable(Engine.TerrainEntity[pos], pos);
        }

        private void Update()
        {
            if (allowMovement)
            {
                var moveKey = Input.GetKey(toggleFastMove);
                var wasMoving = moving;

                // Growth depends on the previous frame's flag, so speed only rises while moves
                // keep succeeding.
                if (moving)
                    currentSpeed += increaseSpeed * Time.unscaledDeltaTime;

                moving = false;

                // Example at 60 fps: on the first frame a key is held, currentSpeed is still 0, so
                // v is 0; DoMove with a zero vector still succeeds when the current cells are
                // free, which sets currentSpeed to 10. On the next frame v is about 10.02 × 0.0167
                // ≈ 0.17 units, or about 0.5 with the fast key.
                float v = currentSpeed * (moveKey ? fastMultiplier : 1.0f) * Time.unscaledDeltaTime;

                if (Input.GetKey(forwardButton))
                {
                    var dir = camTrans.forward;
                    // Dropping y keeps forward and backward moves horizontal whatever the pitch.
                    dir.y = 0;
                    dir.Normalize();
                    // DoMove sits left of || so it runs for every held key, even after an earlier
                    // key already moved.
                    moving = DoMove(dir * v) || moving;
                }

                if (Input.GetKey(backwardButton))
                {
                    var dir = camTrans.forward;
                    dir.y = 0;
                    dir.Normalize();
                    moving = DoMove(-dir * v) || moving;
                }

                if (Input.GetKey(rightButton))
                    moving = DoMove(camTrans.right * v) || moving;

                if (Input.GetKey(leftButton))
                    moving = DoMove(-camTrans.right * v) || moving;

                if (moving)
                {
                    // start movement fresh
                    if (moving != wasMoving)
                        currentSpeed = initialSpeed;
                }
                else
                {
                    currentSpeed = 0;
                }
            }

            if (allowRotation)
            {
                // Read input from mouse
                // - Calculate pitch and yaw

                var currRot = camTrans.eulerAngles;
                // Mouse Y is negated so pushing the mouse up lowers the x angle and tilts the view
                // up. Example: an axis value of 0.1 gives 0.1 × 359 × 0.025 ≈ 0.9 degrees before
                // the global MOUSE_SENSITIVITY factor.
                currRot.x += (-Input.GetAxis("Mouse Y") * 359f) * cursorSensitivity * GameSettings.MOUSE_SENSITIVITY;
                currRot.y += (Input.GetAxis("Mouse X") * 359f) * cursorSensitivity * GameSettings.MOUSE_SENSITIVITY;

                camTrans.eulerAngles = currRot;
            }

            if (cursorToggleAllowed)
            {
                if (Input.GetKey(cursorToggleButton))
                {
                    if (!togglePressed)
                    {
                        togglePressed = true;

                        if (Cursor.lockState == CursorLockMode.Locked)
                            Cursor.lockState = CursorLockMode.None;
                        else
                            Cursor.lockState = CursorLockMode.Locked;

                        Cursor.visible = !Cursor.visible;
                    }
                }
                else
                {
                    togglePressed = false;
                }
            }
            else
            {
                togglePressed = false;
                // With toggling disallowed, the cursor is forced hidden every frame.
                Cursor.visible = false;
            }

            // Jump runs before gravity, so a press is judged against the falling value left by the
            // previous frame's gravity step.
            DoJump();
            DoGravity();
        }

        #region Jump
        private float jumpTimer = 0.0f;
        private float currentJumpSpeed = 0.0f;

        void DoJump()
        {
            if (jumpTimer == 0.0f)
            {
                // We're not jumping
                if (!falling && Input.GetKeyDown(KeyCode.Space))
                {
                    // The press only arms the timer; the first upward move happens on the next
                    // frame.
                    jumpTimer = jumpTime;
                    currentJumpSpeed = jumpSpeed;
                }
            }
            else
            {
                jumpTimer -= Time.unscaledDeltaTime;
                if (jumpTimer < 0.0f)
                    jumpTimer = 0.0f;

                // Speed decays linearly with the remaining time: with the defaults of 20 and 0.2,
                // 0.1 s remaining gives 10 units per second, and reaching 0 ends the jump.
                currentJumpSpeed = jumpSpeed * jumpTimer / jumpTime;

                // If either the target cell or the one above is blocked, that frame's rise is
                // skipped but the timer keeps running down.
                Coordinate pos = (transform.position + transform.up * currentJumpSpeed * Time.unscaledDeltaTime).VectorMidPointRound().ToCoordinate();
                // Move the GameObject, so any controllers or whatever else don't need to know when the Camera is jumping
                if (BlockMoveable(pos) && BlockMoveable(pos + Coordinate.Up))
                    transform.Translate(transform.up * currentJumpSpeed * Time.unscaledDeltaTime);
            }

        }
        #endregion

        #region Gravity
        private bool falling;
        void DoGravity()
        {
            // The fall is a constant Gravity/2 units per second, not an acceleration; the step is
            // taken along -movement, downward when GameSettings.Gravity is positive.
            Vector3 movement = Vector3.up * Time.unscaledDeltaTime * GameSettings.Gravity / 2.0f;
            // A zero step from zero frame time or zero gravity is replaced by a tiny one, so the
            // settling loop in OnEnable still makes progress.
            if (movement.sqrMagnitude == 0.0f)
                movement = Vector3.up * 0.001f;

            // Only one cell below the rounded position is tested, not the two-cell column used for
            // walking and jumping.
            Coordinate pos = (transform.position.VectorMidPointRound() - movement).ToCoordinate();
            if (Engine.TerrainEntity[pos].Empty && BlockReserve.Instance.IsPathable(pos))
            {
                transform.Translate(-movement);
                falling = true;
            }
            else if (jumpTimer == 0.0f)
            {
                falling = false;
                // Only the height is passed through MidpointRounding; x and z are left as they
                // are.
                transform.position = new Vector3(transform.position.x, transform.position.y.MidpointRounding(), transform.position.z);
            }
        }
        #endregion
    }
}
