/*
 * Greys out this image while the parent Selectable is not interactable and restores its colour
 * when it becomes interactable again, acting only when the setting changes.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI
{
    public class ImageInteractableToggler : MonoBehaviour
    {
        Selectable control;
        Image image;
        public Color notInteractiveColour = Color.gray;
        Color lastColour;
        bool lastSetting;
        bool first = true;

        private void Awake()
        {
            control = transform.parent.GetComponent<Selectable>();
            image = GetComponent<Image>();
            lastColour = image.color;
            lastSetting = control.interactable;
        }
        private void Update()
        {
            // The first flag forces one pass, so a control that starts non-interactable is greyed
            // on its first frame.
            if (control.interactable != lastSetting || first)
            {
                first = false;
                lastSetting = control.interactable;
                if(!control.interactable)
                {
                    // The colour is saved just before greying, so changes made while the control
                    // was interactable are restored later.
                    lastColour = image.color;
                    image.color = notInteractiveColour;
                }
                else
                {
                    image.color = lastColour;
                }
            }
        }
    }
}
