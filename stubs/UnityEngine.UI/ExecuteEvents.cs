// Stand-in for Unity UI's UnityEngine.EventSystems.ExecuteEvents: sends an event to the handlers on an object.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    public static class ExecuteEvents
    {
        public delegate void EventFunction<T1>(T1 handler, BaseEventData eventData);

        public static EventFunction<IPointerEnterHandler> pointerEnterHandler { get; } = (handler, eventData) => handler.OnPointerEnter(ValidateEventData<PointerEventData>(eventData));

        public static EventFunction<IPointerExitHandler> pointerExitHandler { get; } = (handler, eventData) => handler.OnPointerExit(ValidateEventData<PointerEventData>(eventData));

        public static EventFunction<IPointerDownHandler> pointerDownHandler { get; } = (handler, eventData) => handler.OnPointerDown(ValidateEventData<PointerEventData>(eventData));

        public static EventFunction<IPointerUpHandler> pointerUpHandler { get; } = (handler, eventData) => handler.OnPointerUp(ValidateEventData<PointerEventData>(eventData));

        public static EventFunction<IPointerClickHandler> pointerClickHandler { get; } = (handler, eventData) => handler.OnPointerClick(ValidateEventData<PointerEventData>(eventData));

        public static EventFunction<IBeginDragHandler> beginDragHandler { get; } = (handler, eventData) => handler.OnBeginDrag(ValidateEventData<PointerEventData>(eventData));

        public static EventFunction<IDragHandler> dragHandler { get; } = (handler, eventData) => handler.OnDrag(ValidateEventData<PointerEventData>(eventData));

        public static EventFunction<IEndDragHandler> endDragHandler { get; } = (handler, eventData) => handler.OnEndDrag(ValidateEventData<PointerEventData>(eventData));

        public static EventFunction<IDropHandler> dropHandler { get; } = (handler, eventData) => handler.OnDrop(ValidateEventData<PointerEventData>(eventData));

        /// <summary>Casts the event data to the type a handler takes; throws when it is of another type.</summary>
        public static T ValidateEventData<T>(BaseEventData data) where T : class
        {
            if (data is T typed)
                return typed;
            throw new System.ArgumentException($"Invalid type: {data?.GetType()} passed to event expecting {typeof(T)}");
        }

        /// <summary>
        /// Calls functor on every component of target that implements T (a disabled behaviour or an inactive object is
        /// skipped). Returns whether any handler was called; a null target has none.
        /// </summary>
        public static bool Execute<T>(GameObject target, BaseEventData eventData, EventFunction<T> functor) where T : IEventSystemHandler
        {
            if (target == null)
                return false;

            List<T> handlers = new List<T>();
            foreach (Component component in target.GetComponents<Component>())
            {
                if (component is T handler && (!(component is Behaviour behaviour) || behaviour.isActiveAndEnabled))
                    handlers.Add(handler);
            }

            foreach (T handler in handlers)
            {
                // A destroyed handler (destroyed by an earlier one) is skipped.
                if (handler is Object unityObject && unityObject == null)
                    continue;
                try
                {
                    functor(handler, eventData);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }

            return handlers.Count > 0;
        }
    }
}
