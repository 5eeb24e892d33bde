/*
 * Logs the name of every pointer enter, exit, press, release and drag-phase callback that Unity's
 * EventSystem raises on this object. It only writes messages to the console, which shows the order
 * in which the events arrive.
 */
using Spine.Unity;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TestEventHandlerReplacement : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IBeginDragHandler, IDragHandler, IEndDragHandler

{
        public void OnPointerDown(PointerEventData eventData)
        {
           Debug.Log("OnPointerDown");
        }

        public void OnPointerUp(PointerEventData eventData)
        {
           Debug.Log("OnPointerUp");
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
           Debug.Log("OnPointerEnter");
        }

        public void OnPointerExit(PointerEventData eventData)
        {
           Debug.Log("OnPointerExit");
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
           Debug.Log("OnBeginDrag");
        }

        public void OnDrag(PointerEventData eventData)
        {
           Debug.Log("OnDrag");
        }

        public void OnEndDrag(PointerEventData eventData)
        {
           Debug.Log("OnEndDrag");
        }
}
