// Stand-in for TextMeshPro's TMPro.TMP_InputField: keeps its text and raises onValueChanged when it changes. Nothing is typed or drawn.
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        [System.Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [UnityEngine.SerializeField] protected string m_Text = string.Empty;

        private OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        public OnChangeEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        /// <summary>The text entered; null is kept as empty. Setting it raises onValueChanged when it changes.</summary>
        public string text
        {
            get { return m_Text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input)
        {
            SetText(input, false);
        }

        protected virtual void SetText(string value, bool sendCallback)
        {
            string newText = value ?? string.Empty;
            if (m_Text == newText)
                return;
            m_Text = newText;
            if (sendCallback)
                m_OnValueChanged.Invoke(m_Text);
        }
    }
}
