// Stand-in for Unity UI's UnityEngine.UI.ToggleGroup: keeps at most one of its toggles on, and one on unless allowSwitchOff.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] private bool m_AllowSwitchOff;

        private readonly List<Toggle> m_Toggles = new List<Toggle>();

        /// <summary>Whether all the toggles may be off at once.</summary>
        public bool allowSwitchOff
        {
            get { return m_AllowSwitchOff; }
            set { m_AllowSwitchOff = value; }
        }

        /// <summary>Turns every other toggle off, raising their onValueChanged when sendCallback is true.</summary>
        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (Toggle other in m_Toggles.ToArray())
            {
                if (other == toggle)
                    continue;
                if (sendCallback)
                    other.isOn = false;
                else
                    other.SetIsOnWithoutNotify(false);
            }
        }

        public void RegisterToggle(Toggle toggle)
        {
            if (!m_Toggles.Contains(toggle))
                m_Toggles.Add(toggle);
        }

        public void UnregisterToggle(Toggle toggle)
        {
            m_Toggles.Remove(toggle);
        }

        public bool AnyTogglesOn()
        {
            return m_Toggles.Any(t => t.isOn);
        }

        /// <summary>Leaves one toggle on when the group forbids none, and only the first when several are.</summary>
        public void EnsureValidState()
        {
            if (!allowSwitchOff && !AnyTogglesOn() && m_Toggles.Count != 0)
                m_Toggles[0].isOn = true;

            Toggle firstOn = m_Toggles.FirstOrDefault(t => t.isOn);
            if (firstOn != null)
                NotifyToggleOn(firstOn);
        }

        protected override void Awake()
        {
            // A copy made by Instantiate keeps only the toggles that registered in it, not the original's.
            m_Toggles.RemoveAll(t => t == null || t.m_RegisteredGroup != this);
            base.Awake();
        }

        protected override void Start()
        {
            EnsureValidState();
            base.Start();
        }

        protected override void OnEnable()
        {
            EnsureValidState();
            base.OnEnable();
        }
    }
}
