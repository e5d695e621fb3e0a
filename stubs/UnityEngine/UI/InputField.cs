// Stand-in for UnityEngine.UI.InputField (Unity UI package; not available here). Setting text to a new string shows it in its text component and raises onValueChanged; nothing is typed into it. It is focused between ActivateInputField and DeactivateInputField (the host's typing).
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        private string m_Text = string.Empty;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        /// <summary>The Text that shows what is typed (Unity's UI menu points it at the field's "Text" child).</summary>
        public Text textComponent { get; set; }

        public bool isFocused { get; private set; }

        public void ActivateInputField()
        {
            // Set at once here; Unity's field takes focus on its next update.
            isFocused = true;
        }

        public void DeactivateInputField()
        {
            isFocused = false;
        }

        public string text
        {
            get { return m_Text; }
            set
            {
                value = value ?? string.Empty;
                if (m_Text == value)
                    return;
                m_Text = value;
                if (textComponent != null)
                    textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
