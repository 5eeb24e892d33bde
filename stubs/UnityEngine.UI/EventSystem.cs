// Stand-in for Unity UI's UnityEngine.EventSystems.EventSystem: the current event system and the selected object.
// No input module polls the pointer: a pointer event reaches its handlers when it is sent through ExecuteEvents.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_EventSystems = new List<EventSystem>();

        private GameObject m_CurrentSelected;

        static EventSystem()
        {
            EngineLoop.Cleared += () => s_EventSystems.Clear();
        }

        /// <summary>The first enabled event system, or null while none is.</summary>
        public static EventSystem current
        {
            get
            {
                s_EventSystems.RemoveAll(es => es == null);
                return s_EventSystems.Count > 0 ? s_EventSystems[0] : null;
            }
        }

        /// <summary>The selected object (a focused input field, a selected button...), or null.</summary>
        public GameObject currentSelectedGameObject => m_CurrentSelected;

        public void SetSelectedGameObject(GameObject selected)
        {
            m_CurrentSelected = selected;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            s_EventSystems.Add(this);
        }

        protected override void OnDisable()
        {
            s_EventSystems.Remove(this);
            base.OnDisable();
        }
    }
}
