// Stand-in for Unity UI's UnityEngine.EventSystems.AbstractEventData and BaseEventData: the data an event carries to its handlers.
namespace UnityEngine.EventSystems
{
    public abstract class AbstractEventData
    {
        protected bool m_Used;

        /// <summary>Clears the used flag.</summary>
        public virtual void Reset()
        {
            m_Used = false;
        }
    }

    public class BaseEventData : AbstractEventData
    {
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }
}
