/*
 * Reapplies fixed pivots to this text and to its sibling caret, once in Awake and again on every
 * value change of the parent InputField.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Code.UI
{
    class FixCaretOffset : MonoBehaviour
    {
        public Vector2 desiredOffset = new Vector2(0.5f, 1.82f);
        public Vector2 caretOffset = new Vector2(0.5f, 1f);

        private void Awake()
        {
            var text = GetComponent<RectTransform>();

            // Each edit can reset the caret's layout, so the pivots are applied again through this
            // listener.
            transform.parent.GetComponent<InputField>().onValueChanged.AddListener((s) => { UpdateOffsets(text); });

            UpdateOffsets(text);
        }
        private void UpdateOffsets(RectTransform text)
        {
            text.pivot = desiredOffset;
            var caret = transform.parent.Find("InputField Input Caret");
            // If no caret child is found, only the text pivot is set, and the next value change
            // retries the lookup.
            if (caret != null)
            {
                caret.GetComponent<RectTransform>().pivot = caretOffset;
            }
        }
    }
}
