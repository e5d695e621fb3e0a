// Stand-in for UnityEngine.UI.Slider (Unity UI package; not available here). Its value stays between minValue and maxValue, as Unity clamps it; setting it to a new number raises onValueChanged.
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

        /// <summary>
        /// Changing minValue or maxValue does not re-clamp value here; Unity does.
        /// </summary>
        public float minValue { get; set; } = 0f;

        public float maxValue { get; set; } = 1f;

        public float value
        {
            get { return m_Value; }
            set
            {
                value = Mathf.Clamp(value, minValue, maxValue);
                if (m_Value == value)
                    return;
                m_Value = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
