// Stand-in for UnityEngine.UI.Slider (Unity UI package; not available here). Setting value to a new number raises onValueChanged.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
        }

        private float m_Value;

        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        public float value
        {
            get { return m_Value; }
            set
            {
                if (m_Value == value)
                    return;
                m_Value = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
