/*
 * Each frame the wheel zooms, scaled by distance, and a middle-button drag turns the camera's yaw
 * and Tilt. Screen-edge panning is then applied, but only after the cursor has moved from where it
 * was at Awake.
 */
using UnityEngine;

namespace Assets.Code.UI
{
    /// <summary>
    /// Mouse driving of the RtsVoxelCamera: wheel zooms, middle button drag rotates,
    /// and the view pans when the cursor touches the screen edge (if allowed).
    /// </summary>
    [RequireComponent(typeof(RtsVoxelCamera))]
    public class RtsVoxelCameraMouse : MonoBehaviour
    {
        public bool AllowScreenEdgeMove = true;
        public int ScreenEdgeSize = 4;
        public float EdgePanSpeed = 1f;
        public float ZoomSpeed = 20f;
        public float RotateSpeed = 3f;

        private RtsVoxelCamera rtsCamera;
        private Vector3 firstMousePosition;
        private bool mouseMoved;

        private void Awake()
        {
            rtsCamera = GetComponent<RtsVoxelCamera>();
            firstMousePosition = Input.mousePosition;
        }

        private void Update()
        {
            var scroll = Input.GetAxis("Mouse ScrollWheel");
            // Example: scroll 0.1, ZoomSpeed 20 and Distance 30 give 0.1 × 20 × 4 = 8, so the
            // camera moves 8 units closer.
            if (scroll != 0f)
                rtsCamera.Zoom(scroll * ZoomSpeed * (1f + rtsCamera.Distance / 10f));

            if (Input.GetMouseButton(Controls.MiddleButton))
            {
                rtsCamera.Rotate(Input.GetAxis("Mouse X") * RotateSpeed * GameSettings.MOUSE_SENSITIVITY);
                // Keeps the pitch between 10 and 89 degrees, short of looking straight down.
                rtsCamera.Tilt = Mathf.Clamp(rtsCamera.Tilt - Input.GetAxis("Mouse Y") * RotateSpeed * GameSettings.MOUSE_SENSITIVITY, 10f, 89f);
            }

            // the cursor rests at a corner until the player first moves it
            var mouse = Input.mousePosition;
            // Once set, the flag stays true for the life of the component.
            mouseMoved = mouseMoved || mouse != firstMousePosition;
            if (AllowScreenEdgeMove && mouseMoved)
            {
                var x = 0f;
                var z = 0f;
                // Example: with ScreenEdgeSize 4 on a screen 1920 wide, x at or below 4 pans left
                // and x at or above 1916 pans right; in a corner both axes pan.
                if (mouse.x <= ScreenEdgeSize) x = -1f;
                else if (mouse.x >= Screen.width - ScreenEdgeSize) x = 1f;
                if (mouse.y <= ScreenEdgeSize) z = -1f;
                else if (mouse.y >= Screen.height - ScreenEdgeSize) z = 1f;

                if (x != 0f || z != 0f)
                {
                    // Uses the same distance scaling as keyboard panning, so the camera pans
                    // faster when it is further out.
                    var speed = EdgePanSpeed * (10f + rtsCamera.Distance) * Time.unscaledDeltaTime;
                    rtsCamera.Pan(x * speed, z * speed);
                }
            }
        }
    }
}
