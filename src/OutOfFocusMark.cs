/*
 * Keeps a UI mark at the screen projection of a tracked world position or transform, held inside a
 * boundary collider. Each frame Update projects the reference into viewport space and has the
 * manager turn it into an overlay-canvas anchored position. When that point overlaps a collider on
 * the "Out of focus collider" layer, the mark is hidden. Otherwise it is pulled onto the boundary
 * and shown with a looping scale pulse. One of the Initialize overloads must run first, because it
 * supplies the manager, the boundary and the reference that Update relies on. Until then Update
 * only keeps the mark hidden.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

public class OutOfFocusMark : MonoBehaviour
{
    #region FIELDS
    private OutOfFocusMarksManager _manager;

    [Header("Component References:")]
    [SerializeField] private UIGraphicsScriptableObject _uiGraphicsSo;

    [SerializeField] private Image _iconImg;
    [SerializeField] private Image _backgroundImg;
    [SerializeField] private Image _outlineImg;
    [SerializeField] private Image _glowImg;
    [SerializeField] private Image _haloImg;

    [SerializeField] private GameObject _prowessFeedback;

    [SerializeField] private GameObject _visualContainer;

    [Header("Settings:")]
    [SerializeField] private float _scaleTweenDur;
    [SerializeField] private float _maxTweenScale;

    private Collider2D _boundaries;
    private LayerMask _layerMask;

    private RectTransform _rt;
    private Transform _referenceTransform;
    private UnityEngine.Vector2 _referencePos;
    /// <summary>
    /// True only after the fixed-position overload has run. The Transform overload clears it, so a
    /// destroyed transform hides the mark instead of falling back to an old position.
    /// </summary>
    private bool _isReferencePosSetup;

    private Tween _scaleTween;

    private Vector2 _defaultIconSize;
    #endregion

    #region BASE METHODS
    private void Start()
    {
        if (_rt == null)
        {
            _rt = GetComponent<RectTransform>();
        }
        _layerMask = LayerMask.GetMask("Out of focus collider");
    }

    private void Update()
    {
        UnityEngine.Vector3 referencePos;
        // Under Unity's equality a destroyed transform compares equal to null, so the mark then
        // drops through to the hidden branch.
        if (_referenceTransform != null)
        {
            referencePos = _referenceTransform.position;
        }
        else if (_isReferencePosSetup)
        {
            referencePos = _referencePos;
        }
        else
        {
            KillTween();
            _visualContainer.SetActive(false);
            return;
        }

        if (_boundaries == null)
        {
            return;
        }

        // Read before anything changes, so the pulse restarts only when the container goes from
        // hidden to shown and not on every frame.
        bool previousActiveState = _visualContainer.activeInHierarchy;

        UnityEngine.Vector2 viewportPos = Camera.main.WorldToViewportPoint(referencePos);
        viewportPos = new UnityEngine.Vector2(viewportPos.x, viewportPos.y);

        UnityEngine.Vector2 anchoredPos = _manager.ViewportToOverlayCanvasPos(viewportPos);
        _rt.anchoredPosition = anchoredPos;

        if (Physics2D.OverlapPoint(_rt.position, _layerMask) == null)
        {
            // ClosestPoint returns the point unchanged when it already lies inside the boundary,
            // so only marks outside it are moved onto its edge.
            _rt.position = _boundaries.ClosestPoint(_rt.position);
        }
        else
        {
            KillTween();
            _visualContainer.SetActive(false);
            return;
        }

        if (previousActiveState == false)
        {
            _visualContainer.SetActive(true);
            ResetTween();
        }
    }
    #endregion

    #region TWEEN
    private void KillTween()
    {
        if (_scaleTween.IsActive())
        {
            _scaleTween.Kill();
        }

        // Resetting the scale means a mark hidden in the middle of a pulse reappears at normal
        // size, and the next pulse starts from 1.
        _rt.localScale = Vector3.one;
    }

    private void ResetTween()
    {
        KillTween();

        // An infinite yoyo loop: with a max of 1.2 the scale goes 1 to 1.2 to 1 and repeats.
        _scaleTween = _rt.DOScale(_maxTweenScale, _scaleTweenDur).SetLoops(-1, LoopType.Yoyo);
    }
    #endregion

    #region SETUP METHODS
    public void Initialize(UnityEngine.Vector2 referencePos, Sprite visual, Color iconColorOverride, Color backgroundColorOverride, Color outlineColorOverride, Color haloColor, Material glowMat, Collider2D boundaries, OutOfFocusMarksManager manager, Vector2 iconSizeOverride)
    {
        _referenceTransform = null;
        _referencePos = referencePos;
        _isReferencePosSetup = true;
        _visualContainer.SetActive(false);

        InitializeInternal(visual, iconColorOverride, backgroundColorOverride, outlineColorOverride, haloColor, glowMat, boundaries, manager, iconSizeOverride);
    }

    public void Initialize(Transform referenceTransform, Sprite visual, Color iconColorOverride, Color backgroundColorOverride, Color outlineColorOverride, Color haloColor, Material glowMat, Collider2D boundaries, OutOfFocusMarksManager manager, Vector2 iconSizeOverride)
    {
        _referenceTransform = referenceTransform;
        _isReferencePosSetup = false;
        _visualContainer.SetActive(false);

        InitializeInternal(visual, iconColorOverride, backgroundColorOverride, outlineColorOverride, haloColor, glowMat, boundaries, manager, iconSizeOverride);
    }

    public void SetOutOfCombat(bool state)
    {
        _glowImg.gameObject.SetActive(state);
    }

    public void UpdateBoundaryCollider(Collider2D newBoundaries)
    {
        _boundaries = newBoundaries;
    }

    private void InitializeInternal(Sprite visual, Color iconColorOverride, Color backgroundColorOverride, Color outlineColorOverride, Color haloColor, Material glowMat, Collider2D boundaries, OutOfFocusMarksManager manager, Vector2 iconSizeOverride)
    {
        // Save default size if it hasn't been stored yet.
        if (_defaultIconSize == Vector2.zero)
        {
            // Zero serves as the marker for "not stored yet", and pooled marks keep this value
            // between uses, so the first size read is kept for the life of the instance.
            _defaultIconSize = _iconImg.rectTransform.sizeDelta;
        }

        // Set size
        if (iconSizeOverride == Vector2.zero)
        {
            _iconImg.rectTransform.sizeDelta = _defaultIconSize;
        }
        else
        {
            _iconImg.rectTransform.sizeDelta = iconSizeOverride;
        }

        _boundaries = boundaries;
        _iconImg.sprite = visual;
        _iconImg.color = iconColorOverride;
        _backgroundImg.color = backgroundColorOverride;
        _outlineImg.color = outlineColorOverride;
        _glowImg.material = glowMat;
        // Greys, white and black (all three channels equal) become white, and the halo alpha is
        // always 0.8. So (0.5,0.5,0.5,1) becomes (1,1,1,0.8), while (1,0,0,1) becomes (1,0,0,0.8).
        if (haloColor.r == haloColor.g &&  haloColor.g == haloColor.b)
        {
            haloColor = Color.white;
        }
        _haloImg.color = new Color(haloColor.r, haloColor.g, haloColor.b, 0.8f);

        _prowessFeedback.SetActive(false);

        // Fetched here because the manager calls Initialize straight after activating a pooled
        // mark, before its Start has run, and ResetTween below needs _rt.
        _rt = GetComponent<RectTransform>();
        _manager = manager;

        ResetTween();
    }
    #endregion
}
