/*
 * Singleton that computes the pulsing emission colours read by every ElectricFence, so all fences
 * pulse in step. Awake publishes the instance. Update advances a phase angle and blends each
 * start/end colour pair along a sine wave.
 */
using UnityEngine;

namespace Assets.Code.Objects
{
    class ElectricFenceManager : MonoBehaviour
    {
        public static ElectricFenceManager Instance { get { return _instance; } }
        static ElectricFenceManager _instance;
        [Header("Settings")][SerializeField]
        float _pulseSpeed = 500f;
        [SerializeField]
        Color _yellowEmissionStart;
        [SerializeField]
        Color _yellowEmissionEnd;
        [SerializeField]
        Color _metalEmissionStart;
        [SerializeField]
        Color _metalEmissionEnd;
        public Color YellowEmission { get { return _yellowEmission; } }
        public Color MetalEmission { get { return _metalEmission; } }
        public Color YellowEmissionStart { get { return _yellowEmissionStart; } }
        public Color MetalEmissionStart { get { return _metalEmissionStart; } }

        Color _yellowEmission;
        Color _metalEmission;
        float _elapsed;
        float _pulsePct;

        void Awake()
        {
            _instance = this;
        }

        void Update()
        {
            // _elapsed is a phase angle in degrees. At the default speed of 500, one 360-degree
            // cycle takes 0.72 seconds.
            _elapsed += Time.deltaTime * _pulseSpeed;

            // Subtracting 360 instead of zeroing keeps the overshoot, so the pulse stays smooth.
            if (_elapsed > 360f)
                _elapsed -= 360f;

            var inRadian = _elapsed * Mathf.Deg2Rad;
            // Maps the sine from -1..1 onto 0..1. At 90 degrees the blend is 1 (the end colour),
            // and at 270 degrees it is 0 (the start colour).
            _pulsePct = (Mathf.Sin(inRadian) + 1) / 2f;
            _yellowEmission = Color.Lerp(_yellowEmissionStart, _yellowEmissionEnd, _pulsePct);
            _metalEmission = Color.Lerp(_metalEmissionStart, _metalEmissionEnd, _pulsePct);
        }
    }
}
