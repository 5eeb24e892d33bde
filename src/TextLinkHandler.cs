/*
 * Shows a tooltip for the single TextMeshPro link under the cursor, using the link ID as the
 * tooltip text and placing it at the cursor. Entering the text starts a per-frame coroutine that
 * hit-tests links and updates the shared TextLinkTooltip. Exiting or disabling stops that
 * coroutine and hides the tooltip.
 */
using System.Collections;
using Mitevel.InputManaging;
using Mitevel.Patterns;
using Generals;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

[RequireComponent(typeof(TextMeshProUGUI))]
public class TextLinkHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    #region Fields & Properties

    [SerializeField] private TextMeshProUGUI _textMeshProComponent = null;

    private bool _pointerInside = false;
    /// <summary>
    /// Index of the link that the tooltip currently reflects, or -1 when there is none.
    /// </summary>
    private int _linkIndex = -1;
    private UIUtility.AlignementAxisGroup _alignement = null;

    public UIUtility.AlignementAxis.Horizontal horizontalAlignement;
    public UIUtility.AlignementAxis.Vertical verticalAlignement;
    public Vector2 displayOffset = Vector2.zero;

    #endregion

    #region Life Methods

    private void Awake()
    {
        if(_textMeshProComponent == null)
            _textMeshProComponent = GetComponent<TextMeshProUGUI>();

        _alignement = new UIUtility.AlignementAxisGroup(horizontalAlignement, verticalAlignement);
    }

    private void OnDisable()        
    {
        // Hides the tooltip only when this handler last saw a link under the cursor.
        if(_linkIndex != -1)
            Singleton<TextLinkTooltip>.Instance.Hide();
        _pointerInside = false;
        _linkIndex = -1;
        StopAllCoroutines();
    }

    #endregion

    #region Pointer Events

    void IPointerEnterHandler.OnPointerEnter(PointerEventData eventData)
    {
        _pointerInside = true;
        StartCoroutine(COR_OnPointerMove());
    }

    void IPointerExitHandler.OnPointerExit(PointerEventData eventData)
    {
        _pointerInside = false;
        _linkIndex = -1;
        StopAllCoroutines();
        Singleton<TextLinkTooltip>.Instance.Hide();
    }

    #endregion

    #region Coroutines

    public IEnumerator COR_OnPointerMove()
    {
        while(_pointerInside)
        {
            // Hit-tests the cursor against the link regions of the text using the UI camera. A
            // result of -1 means no link is under the cursor.
            int index = TMP_TextUtilities.FindIntersectingLink(_textMeshProComponent, InputManager.CursorScreenPosition, UIUtility.GetUICamera());
            if(index == -1)
            {
                Singleton<TextLinkTooltip>.Instance.Hide();
            }
            else if(_linkIndex != index)
            {
                Singleton<TextLinkTooltip>.Instance.Display(InputManager.CursorScreenPosition, _textMeshProComponent.textInfo.linkInfo[index].GetLinkID(), _alignement, displayOffset, false);
            }
            _linkIndex = index;

            yield return null; 
        }
    }

    #endregion

    #region IDE Methods

    /// <summary>
    /// Fills in the text reference in the editor when it is left unassigned.
    /// </summary>
    private void OnValidate()
    {
        if(_textMeshProComponent == null)
            _textMeshProComponent = GetComponent<TextMeshProUGUI>();
        return;
    }

    #endregion
}
