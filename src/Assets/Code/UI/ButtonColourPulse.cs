/*
 * Makes a Button pulse by moving its colour multiplier back and forth between min and max each
 * frame, and puts it back to 1 when the component is disabled or destroyed.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI
{
    public class ButtonColourPulse : MonoBehaviour
    {
        private Button button;
        private ColorBlock colours;

        public float min;
        public float speed = 1f;
        public float max = 5f;
        /// <summary>
        /// Sign of the current sweep: 1 while rising toward max, -1 while falling toward min.
        /// </summary>
        private int dir = 1;

        private void Start()
        {
            button = this.GetComponent<Button>();
            // ColorBlock is a struct, so this is a copy; every change must be written back to
            // button.colors.
            colours = button.colors;
        }

        private void Update()
        {
            // Unscaled time keeps the pulse running when the game's time scale is 0. With speed 1,
            // min 0 and max 5, one sweep takes about five seconds.
            colours.colorMultiplier += Time.unscaledDeltaTime * speed * dir;
            if (colours.colorMultiplier >= this.max || colours.colorMultiplier <= this.min)
            {
                // An overshoot is clamped back into range before the direction flips, so the value
                // never drifts past the bounds.
                colours.colorMultiplier = Mathf.Clamp(colours.colorMultiplier, min, max);
                this.dir = -this.dir;
            }

            button.colors = colours;
        }

        private void OnDisable()
        {
            // Guards against OnDisable running before Start has fetched the button.
            if (this.button != null)
            {
                this.colours.colorMultiplier = 1;
                this.button.colors = colours;
            }
        }

        private void OnDestroy()
        {
            this.OnDisable();
        }
    }
}
