// Stand-in for Unity UI's UnityEngine.EventSystems.EventTrigger: calls the callbacks of its entries for the pointer events it receives.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Only the five pointer events exist here; Unity's enum and trigger also cover drag, drop,
    /// scroll, selection, move, submit and cancel.
    /// </summary>
    public enum EventTriggerType
    {
        PointerEnter = 0,
        PointerExit = 1,
        PointerDown = 2,
        PointerUp = 3,
        PointerClick = 4
    }

    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        [System.Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        [System.Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;

            public TriggerEvent callback = new TriggerEvent();
        }

        private List<Entry> m_Delegates;

        /// <summary>The entries whose callbacks are called for the event of their eventID.</summary>
        public List<Entry> triggers
        {
            get
            {
                if (m_Delegates == null)
                    m_Delegates = new List<Entry>();
                return m_Delegates;
            }
            set { m_Delegates = value; }
        }

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            // A callback may add entries: only those present when the event arrived are called.
            foreach (Entry entry in triggers.ToArray())
            {
                if (entry.eventID == id && entry.callback != null)
                    entry.callback.Invoke(eventData);
            }
        }

        public virtual void OnPointerEnter(PointerEventData eventData)
        {
            Execute(EventTriggerType.PointerEnter, eventData);
        }

        public virtual void OnPointerExit(PointerEventData eventData)
        {
            Execute(EventTriggerType.PointerExit, eventData);
        }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            Execute(EventTriggerType.PointerDown, eventData);
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            Execute(EventTriggerType.PointerUp, eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            Execute(EventTriggerType.PointerClick, eventData);
        }
    }
}
