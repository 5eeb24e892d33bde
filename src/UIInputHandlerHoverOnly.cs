/*
 * Toggles an optional hover object on pointer enter and exit, with no tooltip or sound. Enter is
 * skipped while input is locked for loading, but exit is not, so the object can always be hidden.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using Mitevel.Patterns;

public class UIInputHandlerHoverOnly : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    private GameObject _hoverGo;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (Singleton<GameFlowManager>.Instance.InputLockLevel == InputLockLevel.LOADING) return;

        if (_hoverGo != null)
        {
            _hoverGo.SetActive(true);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (_hoverGo != null)
        {
            _hoverGo.SetActive(false);
        }
    }
}
