// Stand-in for Unity UI's UnityEngine.UI.Toggle: an on/off state that raises onValueChanged, flips on a left click and keeps to its ToggleGroup.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Toggle : Selectable, IPointerClickHandler
    {
        [System.Serializable]
        public class ToggleEvent : UnityEvent<bool> { }

        private ToggleGroup m_Group;

        // The group the toggle is registered in: its group while it is active and enabled, else none.
        internal ToggleGroup m_RegisteredGroup;

        [SerializeField] private bool m_IsOn;

        private ToggleEvent m_OnValueChanged = new ToggleEvent();

        public ToggleEvent onValueChanged
        {
            get { return m_OnValueChanged; }
            set { m_OnValueChanged = value; }
        }

        /// <summary>The group in which at most one toggle is on (exactly one unless it allows switching all off).</summary>
        public ToggleGroup group
        {
            get { return m_Group; }
            set
            {
                m_Group = value;
                SetToggleGroup(value);
            }
        }

        /// <summary>The state; setting it raises onValueChanged when it changes.</summary>
        public bool isOn
        {
            get { return m_IsOn; }
            set { Set(value, true); }
        }

        /// <summary>Sets the state without raising onValueChanged; the group still turns the others off.</summary>
        public void SetIsOnWithoutNotify(bool value)
        {
            Set(value, false);
        }

        // A toggle that joins its group on, set or enabled, turns the group's others off.
        private void SetToggleGroup(ToggleGroup newGroup)
        {
            if (m_RegisteredGroup != null)
                m_RegisteredGroup.UnregisterToggle(this);
            m_RegisteredGroup = null;

            if (newGroup != null && IsActive())
            {
                newGroup.RegisterToggle(this);
                m_RegisteredGroup = newGroup;
                if (m_IsOn)
                    newGroup.NotifyToggleOn(this);
            }
        }

        private void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value)
                return;

            m_IsOn = value;
            if (m_RegisteredGroup != null && m_RegisteredGroup.isActiveAndEnabled && IsActive())
            {
                // The group keeps one toggle on: this one stays on when it was the last one and the group forbids none.
                if (m_IsOn || (!m_RegisteredGroup.AnyTogglesOn() && !m_RegisteredGroup.allowSwitchOff))
                {
                    m_IsOn = true;
                    m_RegisteredGroup.NotifyToggleOn(this, sendCallback);
                }
            }

            if (sendCallback)
                m_OnValueChanged.Invoke(m_IsOn);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            if (!IsActive() || !IsInteractable())
                return;
            isOn = !isOn;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            SetToggleGroup(m_Group);
        }

        protected override void OnDisable()
        {
            SetToggleGroup(null);
            base.OnDisable();
        }
    }
}
