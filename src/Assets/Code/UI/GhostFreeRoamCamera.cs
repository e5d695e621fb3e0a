using UnityEngine;

namespace Assets.Code.UI
{
    /// <summary>
    /// Debug camera (/debug): flies freely through the world, ignoring terrain and gravity.
    /// WASD move along the view, Q / E down and up, LeftShift moves faster, the mouse looks around.
    /// </summary>
    public class GhostFreeRoamCamera : MonoBehaviour
    {
        public float speed = 10f;
        public float fastMultiplier = 3f;
        public float cursorSensitivity = 0.025f;

        private void Update()
        {
            var dt = Time.unscaledDeltaTime;
            var v = speed * (Input.GetKey(KeyCode.LeftShift) ? fastMultiplier : 1f) * dt;
            var move = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) move += transform.forward;
            if (Input.GetKey(KeyCode.S)) move -= transform.forward;
            if (Input.GetKey(KeyCode.D)) move += transform.right;
            if (Input.GetKey(KeyCode.A)) move -= transform.right;
            if (Input.GetKey(KeyCode.E)) move += Vector3.up;
            if (Input.GetKey(KeyCode.Q)) move -= Vector3.up;
            transform.position += move * v;

            var rot = transform.eulerAngles;
            rot.x -= Input.GetAxis("Mouse Y") * 359f * cursorSensitivity * GameSettings.MOUSE_SENSITIVITY;
            rot.y += Input.GetAxis("Mouse X") * 359f * cursorSensitivity * GameSettings.MOUSE_SENSITIVITY;
            transform.eulerAngles = rot;
        }
    }
}
