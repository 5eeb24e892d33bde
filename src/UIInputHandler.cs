/*
 * Reacts to pointer events on a UI element. On enter it shows an optional hover object, shows a
 * tooltip, and plays the configured hover sound. On down it plays the click sound, and on up, exit
 * or disable it hides the tooltip. The tooltip goes either to the TextLinkTooltip singleton or to
 * a HoverTooltip, depending on _useTextLinkTooltip. Collaborators come from Initialize, or else
 * Start finds them in the scene. _isTooltipUp records whether this element raised a tooltip, so
 * OnDisable hides only one it showed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class UIInputHandler : MonoBehaviour, IPointerEnterHandler,
    IPointerExitHandler, IPointerDownHandler, IPointerUpHandler
{
    /// <summary>
    /// Each value except none maps to a named menu sound in the switches below; none matches no
    /// case, so it plays nothing.
    /// </summary>
    public enum UISoundType
    {
        none, hover, click, actionClick, primaryButton
    }

    [SerializeField]
    private UISoundType _hoverSoundType, _clickSoundType;

    [SerializeField]
    private string _hoverTooltipText;
    [SerializeField]
    private Vector2 _hoverTooltipPosOffset;
    [SerializeField]
    private GameObject _hoverGo;

    [SerializeField]
    private bool _useTextLinkTooltip;
    [SerializeField]
    private UIUtility.AlignementAxis.Horizontal _textLinkTooltipHAlignement;
    [SerializeField]
    private UIUtility.AlignementAxis.Vertical _textLinkTooltipVAlignement;

    /// <summary>
    /// Set only by OverrideHoverTooltipVar and passed along with the text to HoverTooltip; the
    /// text-link path ignores it.
    /// </summary>
    private KeyValuePair<string, string> _hoverTooltipLocVar;

    private HoverTooltip _hoverTooltip;
    private AudioManager _audioManager;
    private UnityEngine.UI.Selectable _selectable;
    private RectTransform _rt;

    private bool _isTooltipUp;

    private void Start()
    {
        // A non-null _hoverTooltip means Initialize already ran, so the scene lookup is skipped
        // and the injected references are kept.
        if (_hoverTooltip == null)
        {
            _hoverTooltip = FindObjectOfType<HoverTooltip>();
            _audioManager = FindObjectOfType<AudioManager>();
            _selectable = GetComponent<UnityEngine.UI.Selectable>();
            _rt = GetComponent<RectTransform>();
        }
    }

    public void Initialize(HoverTooltip hoverTooltip, AudioManager audioManager)
    {
        _hoverTooltip = hoverTooltip;
        _audioManager = audioManager;
        _selectable = GetComponent<UnityEngine.UI.Selectable>();
        _rt = GetComponent<RectTransform>();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        // Hover is ignored while loading or without game focus; OnPointerExit has no such guard,
        // so a shown tooltip can still be hidden.
        if (Mitevel.Patterns.Singleton<GameFlowManager>.Instance.InputLockLevel == InputLockLevel.LOADING || !Mitevel.Patterns.Singleton<GameFlowManager>.Instance.GameHasFocus) return;

        if (_hoverGo != null)
        {
            _hoverGo.SetActive(true);
        }

        if (!string.IsNullOrEmpty(_hoverTooltipText))
        {
            if (_useTextLinkTooltip)
            {
                // The text-link tooltip takes a screen position, so the rect's world position is
                // projected through the main camera.
                var screenPos = Camera.main.WorldToScreenPoint(_rt.position);
                Mitevel.Patterns.Singleton<TextLinkTooltip>.Instance.Display(screenPos, _hoverTooltipText, new UIUtility.AlignementAxisGroup(_textLinkTooltipHAlignement, _textLinkTooltipVAlignement), _hoverTooltipPosOffset, false);
            }
            else
            {
                _hoverTooltip.DisplayHoverTooltip(_hoverTooltipText, _hoverTooltipLocVar, _rt, _hoverTooltipPosOffset);
            }
            // Lets OnDisable know a tooltip from this element is on screen.
            _isTooltipUp = true;
        }

        // Without an interactable Selectable the tooltip still shows above, but no hover sound
        // plays.
        if (_selectable == null) return;
        if (_selectable != null && !_selectable.IsInteractable()) return;

        switch (_hoverSoundType)
        {
            case (UISoundType.hover):
                _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "UI click faint");
                break;

            case (UISoundType.click):
                _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "UI click");
                break;

            case (UISoundType.actionClick):
                _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "UI click action");
                break;

            case (UISoundType.primaryButton):
                _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Primary button");
                break;
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (_hoverGo != null)
        {
            _hoverGo.SetActive(false);
        }

        if (!string.IsNullOrEmpty(_hoverTooltipText))
        {
            if (_useTextLinkTooltip)
            {
                Mitevel.Patterns.Singleton<TextLinkTooltip>.Instance.Hide();
            }
            else
            {
                _hoverTooltip.HideHoverTooltip();
            }
            _isTooltipUp = false;
        }
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Only the loading lock blocks the click sound; unlike hover, focus is not checked.
        if (Mitevel.Patterns.Singleton<GameFlowManager>.Instance.InputLockLevel == InputLockLevel.LOADING) return;

        if (_selectable == null) return;
        if (_selectable != null && !_selectable.IsInteractable()) return;

        switch (_clickSoundType)
        {
            case (UISoundType.hover):
                _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "UI click faint");
                break;

            case (UISoundType.click):
                _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "UI click");
                break;

            case (UISoundType.actionClick):
                _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "UI click action");
                break;

            case (UISoundType.primaryButton):
                _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "Primary button");
                break;
        }
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (Mitevel.Patterns.Singleton<GameFlowManager>.Instance.InputLockLevel == InputLockLevel.LOADING) return;

        // Only elements with a Selectable dismiss their tooltip on release; others keep it until
        // pointer exit.
        if (_selectable != null && !string.IsNullOrEmpty(_hoverTooltipText))
        {
            if (_useTextLinkTooltip)
            {
                Mitevel.Patterns.Singleton<TextLinkTooltip>.Instance.Hide();
            }
            else
            {
                _hoverTooltip.HideHoverTooltip();
            }
            _isTooltipUp = false;

            return;
        }
    }

    /// <summary>
    /// Takes effect on the next pointer enter; a tooltip already on screen keeps its old text.
    /// </summary>
    public void OverrideHoverTooltipText(string text)
    {
        _hoverTooltipText = text;
    }

    public void OverrideHoverTooltipVar(string varName, string value)
    {
        _hoverTooltipLocVar = new KeyValuePair<string, string>(varName, value);
    }

    /// <summary>
    /// Hides a tooltip this element raised, so it does not stay on screen once the element is
    /// disabled.
    /// </summary>
    private void OnDisable()
    {
        if (_isTooltipUp)
        {
            if (_useTextLinkTooltip)
            {
                Mitevel.Patterns.Singleton<TextLinkTooltip>.Instance.Hide();
            }
            else
            {
                _hoverTooltip.HideHoverTooltip();
            }
            _isTooltipUp = false;
        }
    }
}
