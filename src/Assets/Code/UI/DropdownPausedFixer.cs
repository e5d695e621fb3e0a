/*
 * Keeps the child named "Dropdown List" from lingering. Every frame, and on each Close call, the
 * list is destroyed if this component holds it closed or if its CanvasGroup is fully transparent.
 */
using UnityEngine;

namespace Assets.Code.UI
{
    class DropdownPausedFixer : MonoBehaviour
    {
        private bool open;

        public void Close()
        {
            // Close flips the flag, so calls alternate. For example, the first call sets open to
            // true, and a list with alpha above zero survives it.
            open = !open;
            var dropdownList = transform.Find("Dropdown List");
            if (dropdownList != null)
            {
                if (!open || dropdownList.GetComponent<CanvasGroup>().alpha == 0.0f)
                {
                    Destroy(dropdownList.gameObject);
                    open = false;
                }
            }
        }

        private void Update()
        {
            var dropdownList = transform.Find("Dropdown List");
            if (dropdownList != null)
            {
                if (!open || dropdownList.GetComponent<CanvasGroup>().alpha == 0.0f)
                {
                    Destroy(dropdownList.gameObject);
                    open = false;
                }
            }
        }
    }
}
