/*
 * FadeIn and FadeOut only set a direction. Each Update moves progress, a 0-to-1 blend between the
 * two colours, by unscaled time over FadeSeconds, and stops at either end. Reversing during a fade
 * carries on from the current progress.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI
{
    /// <summary>
    /// Fades an image between its faded-out and faded-in colours (zone highlight on mouse over).
    /// </summary>
    public class ImageColourFader : MonoBehaviour
    {
        public Color FadedOutColour = new Color(1f, 1f, 1f, 0.2f);
        public Color FadedInColour = new Color(1f, 1f, 1f, 0.6f);
        public float FadeSeconds = 0.25f;

        private Image image;
        private float progress;
        private float direction;

        private void Awake()
        {
            image = GetComponent<Image>();
            if (image != null)
                image.color = FadedOutColour;
        }

        public void FadeIn()
        {
            direction = 1f;
            enabled = true;
        }

        public void FadeOut()
        {
            direction = -1f;
            enabled = true;
        }

        private void Update()
        {
            if (direction == 0f)
                return;

            // Example: with FadeSeconds 0.25 and frames of 0.05 seconds, each step is 0.2, so a
            // full fade takes five frames.
            progress = Mathf.Clamp01(progress + direction * Time.unscaledDeltaTime / FadeSeconds);
            if (image != null)
                image.color = Color.Lerp(FadedOutColour, FadedInColour, progress);

            // Setting direction to zero makes Update return early until the next FadeIn or
            // FadeOut.
            if (progress == 0f || progress == 1f)
                direction = 0f;
        }
    }
}
