// Stand-in for Unity UI's UnityEngine.UI.Slider: a value kept between minValue and maxValue that raises onValueChanged when it changes.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Slider : Selectable
    {
        [System.Serializable]
        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private float m_MinValue;

        [SerializeField] private float m_MaxValue = 1f;

        [SerializeField] protected float m_Value;

        private SliderEvent m_OnValueChanged = new SliderEvent();

        public SliderEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        /// <summary>The lowest value; changing it clamps the value again.</summary>
        public float minValue
        {
            get { return m_MinValue; }
            set
            {
                if (m_MinValue == value)
                    return;
                m_MinValue = value;
                Set(m_Value, true);
            }
        }

        /// <summary>The highest value; changing it clamps the value again.</summary>
        public float maxValue
        {
            get { return m_MaxValue; }
            set
            {
                if (m_MaxValue == value)
                    return;
                m_MaxValue = value;
                Set(m_Value, true);
            }
        }

        /// <summary>The value, clamped to [minValue, maxValue]; setting it raises onValueChanged when it changes.</summary>
        public virtual float value
        {
            get { return m_Value; }
            set { Set(value, true); }
        }

        public virtual void SetValueWithoutNotify(float input)
        {
            Set(input, false);
        }

        protected virtual void Set(float input, bool sendCallback)
        {
            float newValue = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_Value == newValue)
                return;
            m_Value = newValue;
            if (sendCallback)
                m_OnValueChanged.Invoke(newValue);
        }
    }
}
