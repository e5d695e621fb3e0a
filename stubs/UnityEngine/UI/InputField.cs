// Stand-in for UnityEngine.UI.InputField (Unity UI package; not available here). Setting text to a new string raises onValueChanged; nothing is typed into it.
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

        public string text
        {
            get { return m_Text; }
            set
            {
                value = value ?? string.Empty;
                if (m_Text == value)
                    return;
                m_Text = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
