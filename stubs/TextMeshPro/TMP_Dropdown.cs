// Stand-in for TextMeshPro's TMPro.TMP_Dropdown: keeps its options and the selected index, and raises onValueChanged when the index changes.
// No list is shown.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable
    {
        [System.Serializable]
        public class OptionData
        {
            [SerializeField] private string m_Text;

            public OptionData() { }

            public OptionData(string text)
            {
                m_Text = text;
            }

            public string text
            {
                get { return m_Text; }
                set { m_Text = value; }
            }
        }

        [System.Serializable]
        public class DropdownEvent : UnityEvent<int> { }

        private List<OptionData> m_Options = new List<OptionData>();

        [SerializeField] private int m_Value;

        private DropdownEvent m_OnValueChanged = new DropdownEvent();

        public List<OptionData> options
        {
            get { return m_Options; }
            set
            {
                m_Options = value;
                RefreshShownValue();
            }
        }

        public DropdownEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        /// <summary>The selected option's index, clamped to the options; setting it raises onValueChanged when it changes.</summary>
        public int value
        {
            get { return m_Value; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(int input)
        {
            Set(input, false);
        }

        private void Set(int input, bool sendCallback)
        {
            int newValue = Mathf.Clamp(input, 0, Mathf.Max(0, m_Options.Count - 1));
            if (m_Value == newValue)
                return;
            m_Value = newValue;
            RefreshShownValue();
            if (sendCallback)
                m_OnValueChanged.Invoke(m_Value);
        }

        /// <summary>Shows the selected option in the caption. There is no caption to draw here.</summary>
        public void RefreshShownValue()
        {
        }

        public void AddOptions(List<string> options)
        {
            foreach (string option in options)
                m_Options.Add(new OptionData(option));
            RefreshShownValue();
        }

        /// <summary>Removes every option; the value goes back to 0.</summary>
        public void ClearOptions()
        {
            m_Options.Clear();
            m_Value = 0;
            RefreshShownValue();
        }
    }
}
