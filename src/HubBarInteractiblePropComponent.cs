/*
 * Base for clickable hub bar props. Awake wires the pointer enter, exit and down actions inherited
 * from EventHandlerCustom to this class's handlers, then calls the CustomAwake hook. Each public
 * handler first checks the same three gates before it calls the matching virtual hook, so
 * subclasses only override those hooks. The gates are input lock level 0, the prop enabled, and no
 * header menu open. The outline is drawn through a MaterialPropertyBlock on the sprite renderer,
 * and SetOutlineValue updates it.
 */
using Mitevel.Patterns;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(Collider2D))]
[RequireComponent(typeof(SpriteRenderer))]
public class HubBarInteractiblePropComponent : EventHandlerCustom
{
    protected const string OUTLINE_WIDTH_PROP = "_OutlineWidth";
    protected const string OUTLINE_COLOR_PROP = "_OutlineColor";

    [Header("Protected")]
    [SerializeField] protected Transform _tooltipTarget;
    [SerializeField] protected float _outlineWidthMin;
    [SerializeField] protected float _outlineWidthMax;
    [SerializeField, ColorUsage(true, true)] protected Color _outlineColor;
    [SerializeField] private GameObject _highlightObject;

    protected MenuHeader _menuHeader;
    protected SpriteRenderer _sr;
    protected MaterialPropertyBlock _materialPropertyBlock;
    protected Tween _outlineTween;
    /// <summary>
    /// Starts false, and subclasses set it in CustomAwake; until then every pointer handler returns
    /// early.
    /// </summary>
    protected bool _isEnabled;
    protected bool _isZoomTargetInitialized;

    protected void Awake()
    {
        _menuHeader = FindObjectOfType<MenuHeader>();
        _sr = GetComponent<SpriteRenderer>();
        // A property block changes shader values for this renderer alone, without creating a new
        // material instance.
        _materialPropertyBlock = new MaterialPropertyBlock();
        // The outline width starts at 0, so the outline is hidden until SetOutlineValue raises it.
        _materialPropertyBlock.SetFloat(OUTLINE_WIDTH_PROP, 0);
        _materialPropertyBlock.SetColor(OUTLINE_COLOR_PROP, _outlineColor);
        // The block also carries the sprite's texture, set explicitly as _MainTex beside the
        // outline values.
        _materialPropertyBlock.SetTexture("_MainTex", _sr.sprite.texture);
        _sr.SetPropertyBlock(_materialPropertyBlock);

        _pointerEnterAction = OnPointerEnter;
        _pointerExitAction = OnPointerExit;
        _pointerDownAction = OnClick;
        // Runs last, so subclass setup can already use _menuHeader, _sr and the property block.
        CustomAwake();
    }

    protected virtual void CustomAwake()
    {
    }

    public void OnPointerEnter()
    {
        // Any lock level other than 0 blocks hover, exit and click alike.
        if (Singleton<GameFlowManager>.Instance.InputLockLevel != 0) return;
        if (!_isEnabled || _menuHeader.DisplayedMenu != MenuHeader.eMenu.NONE) return;
        _highlightObject.SetActive(true);
        CustomOnPointerEnter();
    }

    protected virtual void CustomOnPointerEnter()
    {
    }

    public void OnPointerExit()
    {
        if (Singleton<GameFlowManager>.Instance.InputLockLevel != 0) return;
        if (!_isEnabled || _menuHeader.DisplayedMenu != MenuHeader.eMenu.NONE) return;
        // Exit also goes through the gates, so when a menu opens while the prop is hovered, the
        // highlight stays on until the menu closes.
        _highlightObject.SetActive(false);
        CustomOnPointerExit();
    }

    protected virtual void CustomOnPointerExit()
    {
    }

    public void OnClick()
    {
        if (Singleton<GameFlowManager>.Instance.InputLockLevel != 0) return;
        if (!_isEnabled || _menuHeader.DisplayedMenu != MenuHeader.eMenu.NONE) return;
        CustomOnClick();
    }

    protected virtual void CustomOnClick()
    {
    }

    protected void SetOutlineValue(float value)
    {
        // Unity reports a destroyed renderer as null; in that case the outline tween is killed so
        // it stops driving a component that no longer exists.
        if (_sr == null)
        {
            if (_outlineTween.IsActive()) _outlineTween.Kill();
            return;
        }
        _materialPropertyBlock.SetFloat(OUTLINE_WIDTH_PROP, value);
        _sr.SetPropertyBlock(_materialPropertyBlock);
    }
}
