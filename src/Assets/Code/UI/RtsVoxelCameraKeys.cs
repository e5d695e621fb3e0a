/*
 * Each frame, held keys become a direction of -1, 0 or 1 on each axis. Pan, rotate and zoom
 * amounts scaled by unscaled frame time go to the RtsVoxelCamera on the same object, so the keys
 * still work at a time scale of 0.
 */
using UnityEngine;

namespace Assets.Code.UI
{
    /// <summary>
    /// Keyboard driving of the RtsVoxelCamera: WASD / arrows pan, Q / E rotate, PageUp / PageDown zoom.
    /// </summary>
    [RequireComponent(typeof(RtsVoxelCamera))]
    public class RtsVoxelCameraKeys : MonoBehaviour
    {
        public float PanSpeed = 1f;
        public float RotateSpeed = 90f;
        public float ZoomSpeed = 40f;

        private RtsVoxelCamera rtsCamera;

        private void Awake()
        {
            rtsCamera = GetComponent<RtsVoxelCamera>();
        }

        private void Update()
        {
            var dt = Time.unscaledDeltaTime;
            var x = 0f;
            var z = 0f;
            // Opposite keys cancel out, so holding W and S together gives z 0.
            if (Input.GetKey(KeyCode.W) || Input.GetKey(KeyCode.UpArrow)) z += 1f;
            if (Input.GetKey(KeyCode.S) || Input.GetKey(KeyCode.DownArrow)) z -= 1f;
            if (Input.GetKey(KeyCode.D) || Input.GetKey(KeyCode.RightArrow)) x += 1f;
            if (Input.GetKey(KeyCode.A) || Input.GetKey(KeyCode.LeftArrow)) x -= 1f;

            if (x != 0f || z != 0f)
            {
                // move faster the further out the camera is
                var speed = PanSpeed * (10f + rtsCamera.Distance) * dt;
                // Example: with PanSpeed 1, Distance 30 and a frame of 0.02 seconds, the pan is
                // (10 + 30) × 0.02 = 0.8 units.
                rtsCamera.Pan(x * speed, z * speed);
            }

            // Rotate wraps the result into 0 to 360 degrees.
            if (Input.GetKey(KeyCode.Q)) rtsCamera.Rotate(RotateSpeed * dt);
            if (Input.GetKey(KeyCode.E)) rtsCamera.Rotate(-RotateSpeed * dt);
            // Zoom subtracts its amount from the distance, so PageUp moves closer; the distance
            // stays between MinDistance and MaxDistance.
            if (Input.GetKey(KeyCode.PageUp)) rtsCamera.Zoom(ZoomSpeed * dt);
            if (Input.GetKey(KeyCode.PageDown)) rtsCamera.Zoom(-ZoomSpeed * dt);
        }
    }
}
