/*
 * A generic Unity UI base for an item widget that reacts to hover, press and drag, and snaps to
 * slot positions. The public event handlers filter input, by loading lock or right mouse button,
 * and then forward to protected virtual hooks that derived classes override.
 * InitializeObjectInternal must run before anything else. It caches the root object, its
 * RectTransform, the child visuals, and the icon, graphics and audio objects that the other
 * methods use. AssignNewItemInternal shows an item and activates the object, while ClearItem hides
 * it and drops the reference. Hover scaling tweens relative to a base scale stored by
 * SetBaseScale.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using DG.Tweening;
using Mitevel.Patterns;
using UnityEngine.Localization;

// Base class for items that can be freely dragged and snapped to positions on the slots
public class ItemDraggable<T> : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
                                IBeginDragHandler, IDragHandler, IEndDragHandler,
                                IPointerDownHandler, IPointerUpHandler
    where T: class, IItem
{
    protected Vector2 DRAG_ICON_OFFSET = new Vector2(5, 5);
    protected Color DRAG_COLOR = new Color(1f, 1f, 1f, 0.5f);

    protected UIGraphicsScriptableObject _uiGraphicsSo;
    protected IconsScriptableObject _iconsSo;
    protected AudioManager _audioManager;

    [SerializeField] protected bool _scaleOnHover;
    [SerializeField] protected float _hoverScale;
    /// <summary>
    /// Rest scale for hover tweens: entering scales to _baseScale * _hoverScale and exiting returns
    /// here, so (1,1) with _hoverScale 1.1 grows to (1.1,1.1).
    /// </summary>
    protected Vector2 _baseScale;
    /// <summary>
    /// Kept so that a new hover or exit can kill the running tween first, leaving only one tween
    /// driving the scale at a time.
    /// </summary>
    Tween _currentScaleTween;

    [SerializeField] protected bool _sfxOnHover;
    [SerializeField] protected bool _sfxOnClick;

    [SerializeField] protected UIUtility.AutoPositionParameters _autoPositionParameters;

    public GameObject BaseGameObject { get; protected set; }
    public RectTransform RT { get; protected set; }
    public IconComponent IconComponent { get; protected set; }
    public Image QualityImage { get; protected set; }
    public Image QualityOutlineImage { get; protected set; }
    public GameObject NewIndicator { get; protected set; }
    public Mitevel.Basics.Position2D SnappedPosition { get; protected set; }
    public LayerMask SnappingLayers { get; protected set; }
    public T Item { get; protected set; } // Link to the item we display
    public bool IsInSlot { get; protected set; } // Indictor to see if we are currently in a slot

    public UIUtility.AutoPositionParameters AutoPositionParameters
    {
        get
        {
            return _autoPositionParameters;
        }
        set
        {
            _autoPositionParameters = value;
        }
    }

    #region Gfx
    protected GameObject _selected;
    protected GameObject _highlighted; 
    #endregion 

    protected void InitializeObjectInternal(GameObject gameObject, IconsScriptableObject iconsSo, UIGraphicsScriptableObject uiGraphicsSo, AudioManager audioManager) 
    {
        BaseGameObject = gameObject;
        RT = BaseGameObject.GetComponent<RectTransform>();

        _iconsSo = iconsSo;
        _audioManager = audioManager;
        _uiGraphicsSo = uiGraphicsSo;

        // Default to left upper axis group since the move group and most inventories are displayed there
        _autoPositionParameters.AxisGroup.SetAxis(UIUtility.AlignementAxis.Horizontal.LEFT, UIUtility.AlignementAxis.Vertical.UPPER);

        IconComponent = BaseGameObject.GetComponentInChildren<IconComponent>();
        // The "Quality" child is required here, because this lookup has no null check. "Quality
        // outline", "New", "Selected" and "Highlight" are optional and stay null when the prefab
        // lacks them.
        QualityImage = BaseGameObject.transform.Find("Quality").GetComponent<Image>();
        QualityOutlineImage = QualityImage.transform.Find("Quality outline")?.GetComponent<Image>();
        NewIndicator = BaseGameObject.transform.Find("New")?.gameObject;

        _selected = gameObject.transform.Find("Selected")?.gameObject;
        _highlighted = gameObject.transform.Find("Highlight")?.gameObject;
        // The scale the prefab is spawned with becomes the rest scale for hover.
        SetBaseScale(gameObject.transform.localScale);
    }

    // Select-unselect functions exist to make sure we are using the prefab we are using
    // Its mainly commples to properly get what we want
    public void SetSelected(bool selected)
    {
        // The Selected visual may be missing from the prefab, but the subclass hook below still
        // runs either way.
        if (_selected != null)
        {
            _selected.SetActive(selected);
        }
        SetSelectedInternal(selected);
    }

    protected virtual void SetSelectedInternal(bool selected) { }

    public void SetHiglight(bool highlighted)
    {
        if (_highlighted != null)
        {
            _highlighted.SetActive(highlighted);
        }
    }

    public void SetParent(Transform parent, Transform baseParent)
    {
        // The transform is moved first, so the hook sees the new parent already applied and also
        // gets the base parent to work with.
        BaseGameObject.transform.SetParent(parent);
        SetParentInternal(parent, baseParent);
    }
    /// <summary>
    /// Display a new item in the object, only once per new item as its used to init stuff
    /// </summary>
    /// <param name="type"> TYPE OF THE ITEM TO INFORM THE UI</param>
    /// <param name="item"> ITEM TO DISPLAY IN THE UI </param>
    protected void AssignNewItemInternal(GenericItem.eItemType type, T item) 
    {
        // ICON
        IconComponent.Display(type, item, _iconsSo);
        // NAMING
        Item = item;
        // FEEDBACK
        BaseGameObject.SetActive(true);
    }

    protected virtual void ToggleOnDragFeedback(bool state) { }

    protected virtual void SetParentInternal(Transform parent, Transform baseParent) { }
    protected virtual void OnPointerEnter() { }
    protected virtual void OnPointerExit() { }
    protected virtual void OnPointerDownInternal(PointerEventData eventData) { }
    protected virtual void OnPointerUpInternal(PointerEventData eventData) { }
    protected virtual void OnBeginDrag() { }
    protected virtual void OnDrag() { }
    protected virtual void OnDrop() { }


    public void OnPointerEnter(PointerEventData eventData)
    {
        // Hover is ignored while inputs are locked for loading. OnPointerExit has no such check,
        // so leaving still restores the base scale.
        if (GameFlowManager.Instance.InputLockLevel == InputLockLevel.LOADING)
        {
            return;
        }
        OnPointerEnter();

        if (_scaleOnHover)
        {
            if (_currentScaleTween.IsActive())
            {
                // Kill(false) stops the tween where it is instead of jumping to its end value, so
                // the next tween starts from the current in-between scale.
                _currentScaleTween.Kill(false);
            }
            // Growing takes 0.2 seconds, and shrinking back in OnPointerExit takes 0.1 seconds.
            _currentScaleTween = RT.DOScale(_baseScale * _hoverScale, 0.2f);
        }

        if (_sfxOnHover)
            _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "UI click faint");
    }
    public void OnPointerDown(PointerEventData eventData)
    {
        if (GameFlowManager.Instance.InputLockLevel == InputLockLevel.LOADING)
        {
            return;
        }
        OnPointerDownInternal(eventData);

        if (_sfxOnClick)
            _audioManager.PlaySound(AudioManager.SFXType.menuSFX, "UI click");
    }
    public void OnPointerUp(PointerEventData eventData) 
    {
        if (GameFlowManager.Instance.InputLockLevel == InputLockLevel.LOADING)
        {
            return;
        }
        OnPointerUpInternal(eventData);
    }
    public void OnPointerExit(PointerEventData eventData)
    {
        OnPointerExit();

        if (_scaleOnHover)
        {
            if (_currentScaleTween.IsActive())
            {
                _currentScaleTween.Kill(false);
            }
            _currentScaleTween = RT.DOScale(_baseScale, 0.1f);
        }
    }
    public void OnBeginDrag(PointerEventData eventData)
    {
        // Right-button drags are dropped at each stage. Begin, drag and end each check on their
        // own, so none of the three hooks fires for a right-button drag.
        if (eventData.button == PointerEventData.InputButton.Right)
            return;
        OnBeginDrag();
    }
    public void OnDrag(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right)
            return;
        OnDrag();
    }
    public void OnEndDrag(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Right)
            return;
        OnDrop();
    }

    /// <summary>
    /// Clear entiring object slot for a preset prefab
    /// </summary>
    public void ClearItem()
    {
        // Hide hover text if any
        if (Item != null)
        {
            // Only the subclass hook is called here, not the public handler. Any hover text gets
            // hidden, but no scale tween starts, and the hook is skipped when no item is shown.
            OnPointerExit();
        }

        // Subclass cleanup runs while the object is still active and Item still refers to the old
        // item. Only after it returns are they cleared.
        ClearItemInternal();
        BaseGameObject.SetActive(false);
        Item = null;
    }
    protected virtual void ClearItemInternal() { }

    // Snapping 
    public void AssignPosition(Mitevel.Basics.Position2D snappedPosition)
    {
        SnappedPosition = snappedPosition;
        // The snapped x and y become the anchored position. The z of 0 is discarded because
        // anchoredPosition is two-dimensional.
        BaseGameObject.GetComponent<RectTransform>().anchoredPosition = new Vector3(snappedPosition.x, snappedPosition.y, 0);
    }

    public void SetBaseScale(Vector2 scale)
    {
        // The transform and the stored rest scale are set together so that hover tweens return to
        // the same scale the object shows.
        BaseGameObject.transform.localScale = scale;
        _baseScale  = scale;

    }

    /// <summary>
    /// The base version does nothing, so a derived class must override it to display an item.
    /// </summary>
    public virtual void AssignNewObject(T item)
    {
    }
}
