/*
 * Each frame, compares the parent control's interactable flag with its last value and swaps the
 * Text colour only when it changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI
{
    /// <summary>
    /// Changes the text colour to a specified colour if not interactive
    /// </summary>
    class TextInteractable : MonoBehaviour
    {
        private Selectable control;
        private Text text;
        public Color notInteractiveColour = Color.gray;
        private Color lastColour;
        private bool lastSetting = false;
        private bool first = true;

        private void Awake()
        {
            // Needs a Selectable on the parent object and a Text on this one.
            control = transform.parent.GetComponent<Selectable>();
            text = GetComponent<Text>();
            lastColour = text.color;
            lastSetting = control.interactable;
        }

        void Update()
        {
            // The first flag forces one pass, since Awake already stored the current flag; a
            // control disabled from the start would otherwise never be greyed.
            if (control.interactable != lastSetting || first)
            {
                first = false;
                lastSetting = control.interactable;
                
                if (!control.interactable)
                {
                    // Saves the current colour first so that it can be restored when the control
                    // becomes interactive again.
                    lastColour = text.color;
                    text.color = notInteractiveColour;
                }
                else
                {
                    text.color = lastColour;
                }
            }
        }
    }
}
