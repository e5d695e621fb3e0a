// Stand-in for UnityEngine.UI.Toggle (Unity UI package; not available here). Setting isOn to a new value raises onValueChanged;
// in a ToggleGroup the others go off when it goes on, and the one on stays on.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        private bool m_IsOn;
        private ToggleGroup m_Group;

        public ToggleEvent onValueChanged = new ToggleEvent();

        public ToggleGroup group
        {
            get { return m_Group; }
            set
            {
                if (m_Group != null)
                    m_Group.UnregisterToggle(this);
                m_Group = value;
                // An inactive toggle joins the group here too; Unity registers only active ones.
                if (m_Group != null)
                {
                    m_Group.RegisterToggle(this);
                    if (m_IsOn)
                        m_Group.NotifyToggleOn(this);
                }
            }
        }

        public bool isOn
        {
            get { return m_IsOn; }
            set
            {
                if (!value && m_Group != null && !m_Group.AnyOtherTogglesOn(this))
                    value = true;
                if (m_IsOn == value)
                    return;
                m_IsOn = value;
                if (value && m_Group != null)
                    m_Group.NotifyToggleOn(this);
                onValueChanged.Invoke(value);
            }
        }
    }
}
