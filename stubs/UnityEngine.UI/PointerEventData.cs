// Stand-in for Unity UI's UnityEngine.EventSystems.PointerEventData: a pointer event's button and screen position.
namespace UnityEngine.EventSystems
{
    public class PointerEventData : BaseEventData
    {
        public enum InputButton
        {
            Left = 0,
            Right = 1,
            Middle = 2
        }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        /// <summary>The button that raised the event; Left for a new event.</summary>
        public InputButton button { get; set; }

        /// <summary>The pointer's screen position.</summary>
        public Vector2 position { get; set; }
    }
}
