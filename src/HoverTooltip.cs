/*
 * Shows a localized hover label placed relative to a given RectTransform and widened to fit its
 * text. The first call records the prefab width as a minimum; later calls set the localization key
 * and an optional variable, force a text mesh update, then size the panel from the text's
 * preferred width.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization.Components;

public class HoverTooltip : MonoBehaviour
{
    [SerializeField]
    private RectTransform _rt;
    [SerializeField]
    private TMPro.TextMeshProUGUI _textMesh;
    [SerializeField]
    private LocalizeStringEvent _textLs;

    private float _minWidth = 0;

    public void DisplayHoverTooltip(string text, KeyValuePair<string, string> locVar, RectTransform parentRt, Vector2 offset)
    {
        // Zero marks the minimum as not yet recorded, so it is taken from the first display's
        // width.
        if(_minWidth == 0)
        {
            _minWidth = _rt.sizeDelta.x;
        }
        // Reparenting to parentRt lets the offset be applied in its space; moving back keeps the
        // world position, and the scale is then reset.
        _rt.SetParent(parentRt);
        _rt.anchoredPosition = offset;
        _rt.SetParent(transform);
        _rt.localScale = Vector3.one;
        LocUtility.Instance.UpdateLocKey(_textLs, text, false);
        // Old variables are cleared first so one from a previous label is not carried over.
        LocUtility.Instance.ClearLocVars(_textLs);
        if (!string.IsNullOrEmpty(locVar.Key))
        {
            LocUtility.Instance.UpdateLocVar<string>(_textLs, locVar.Key, locVar.Value);
        }
        _rt.gameObject.SetActive(true);
        // Forces the mesh to rebuild so preferredWidth reflects the new text.
        _textMesh.ForceMeshUpdate();
        // With a 200 minimum, a 250 preferred width gives 270, while 150 keeps 200.
        if(_textMesh.preferredWidth > _minWidth ) 
        {
            _rt.sizeDelta = new Vector2(_textMesh.preferredWidth + 20f, _rt.sizeDelta.y);
        }
        else
        {
            _rt.sizeDelta = new Vector2(_minWidth, _rt.sizeDelta.y);
        }
    }

    public void HideHoverTooltip()
    {
        _rt.gameObject.SetActive(false);
    }
}
