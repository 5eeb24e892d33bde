/*
 * Pools OutOfFocusMark instances through its ObjectPool base. Each mark it hands out is set up
 * with the current boundary collider, the out-of-combat state and this manager as its coordinate
 * converter. The boundary is chosen from a list by the parent canvas's width-to-height ratio, once
 * in Start and again whenever UpdateBoundaryCollider is called; that call also passes the new
 * collider to every mark in use. Released marks are only deactivated, so they stop updating until
 * they are displayed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Mitevel.Collections;

public class OutOfFocusMarksManager : ObjectPool<OutOfFocusMark>
{
    #region FIELDS
    [Header("Component References:")]
    [SerializeField] private RectTransform _overlayCanvas;

    [SerializeField] private GameObject _markPrefab;

    [SerializeField] private List<BoundaryByAspectRatio> _boundaryColliders;

    private bool _outOfCombat;

    private Collider2D _currentBoundaries;

    private Canvas _parentCanvas;

    private float _cachedAspectRatio;
    #endregion

    #region BASE METHODS
    private void Start()
    {
        InitializePool(10);
        _parentCanvas = GetComponentInParent<Canvas>();
        _cachedAspectRatio = ((RectTransform)_parentCanvas.transform).sizeDelta.x / ((RectTransform)_parentCanvas.transform).sizeDelta.y;
        // Ranges are inclusive and the first match in list order wins, so overlapping entries are
        // settled by their position. For example, a 1920x1080 canvas (ratio about 1.778) matches
        // an entry spanning 1.7 to 1.8.
        BoundaryByAspectRatio result = _boundaryColliders.FirstOrDefault(b =>
        {
            if (_cachedAspectRatio >= b.aspectRatioMin && _cachedAspectRatio <= b.aspectRatioMax)
            {
                return true;
            }
            return false;
        });

        if (result != null)
        {
            _currentBoundaries = result.boundaryCollider;
        }
        else
        {
            Debug.LogWarning("No OOF mark collider found for aspect ratio " + (((RectTransform)_parentCanvas.transform).sizeDelta.x / ((RectTransform)_parentCanvas.transform).sizeDelta.y).ToString() + ". Using 16:9 collider as default.");
            // Falls back to the first list entry whatever its range, so the list needs at least
            // one entry or this indexing throws.
            _currentBoundaries = _boundaryColliders[0].boundaryCollider;
        }
    }

    /// <summary>
    /// Start must have run first, since this reads the canvas that Start found.
    /// </summary>
    public void UpdateBoundaryCollider()
    {
        _cachedAspectRatio = ((RectTransform)_parentCanvas.transform).sizeDelta.x / ((RectTransform)_parentCanvas.transform).sizeDelta.y;
        BoundaryByAspectRatio result = _boundaryColliders.FirstOrDefault(b =>
        {
            if (_cachedAspectRatio >= b.aspectRatioMin && _cachedAspectRatio <= b.aspectRatioMax)
            {
                return true;
            }
            return false;
        });
        if (result != null)
        {
            _currentBoundaries = result.boundaryCollider;
        }
        else
        {
            Debug.LogWarning("No OOF mark collider found for aspect ratio " + (((RectTransform)_parentCanvas.transform).sizeDelta.x / ((RectTransform)_parentCanvas.transform).sizeDelta.y).ToString() + ". Using 16:9 collider as default.");
            _currentBoundaries = _boundaryColliders[0].boundaryCollider;
        }
        // Marks already on screen get the new boundary right away. Marks displayed later take it
        // from _currentBoundaries.
        foreach (OutOfFocusMark usedInstance in _usedInstances)
        {
            usedInstance.UpdateBoundaryCollider(_currentBoundaries);
        }
    }
    #endregion

    #region POOLING METHODS
    public OutOfFocusMark DisplayOutOfFocusMark(UnityEngine.Vector2 targetPos, Sprite sprite, Color iconColorOverride, Color backgroundColorOverride, Color outlineColorOverride, Color haloColorOverride, Material glowMat, Vector2 iconSizeOverride = default)
    {
        OutOfFocusMark instance = GetInstance();
        // The out-of-combat state is applied on every reuse because a pooled mark may still carry
        // the glow state from its last use.
        instance.SetOutOfCombat(_outOfCombat);
        instance.gameObject.SetActive(true);
        instance.Initialize(targetPos, sprite, iconColorOverride, backgroundColorOverride, outlineColorOverride, haloColorOverride, glowMat, _currentBoundaries, this, iconSizeOverride);
        // The caller keeps this reference and passes it back to ReleaseMark when the mark is no
        // longer needed.
        return instance;
    }

    public OutOfFocusMark DisplayOutOfFocusMark(Transform targetTransform, Sprite sprite, Color iconColorOverride, Color backgroundColorOverride, Color outlineColorOverride, Color haloColorOverride, Material glowMat, Vector2 iconSizeOverride = default)
    {
        OutOfFocusMark instance = GetInstance();
        instance.SetOutOfCombat(_outOfCombat);
        instance.gameObject.SetActive(true);
        instance.Initialize(targetTransform, sprite, iconColorOverride, backgroundColorOverride, outlineColorOverride, haloColorOverride, glowMat, _currentBoundaries, this, iconSizeOverride);
        return instance;
    }

    public void ReleaseMark(OutOfFocusMark instance)
    {
        ReleaseInstance(instance);
    }
    #endregion

    public void SetOutOfCombat(bool state)
    {
        // Stored so that marks displayed later start in the same state, even when none are in use
        // now.
        _outOfCombat = state;
        if (CollectionsUtility.NullOrEmpty(_usedInstances))
        {
            return;
        }
        foreach (OutOfFocusMark instance in _usedInstances)
        {
            instance.SetOutOfCombat(state);
        }
    }

    public UnityEngine.Vector2 ViewportToOverlayCanvasPos(UnityEngine.Vector2 viewportPos)
    {
        // Maps 0..1 viewport coordinates to a position relative to the canvas centre. On a
        // 1920x1080 canvas, viewport (0.75, 0.5) becomes (1440 - 960, 540 - 540) = (480, 0).
        // Values outside 0..1 land off the canvas, and the mark's boundary clamps them afterwards.
        return new UnityEngine.Vector2(
            (viewportPos.x * _overlayCanvas.sizeDelta.x) - (_overlayCanvas.sizeDelta.x * 0.5f),
            (viewportPos.y * _overlayCanvas.sizeDelta.y) - (_overlayCanvas.sizeDelta.y * 0.5f));
    }

    protected override void ReleaseInstanceInternal(OutOfFocusMark instance)
    {
        instance.gameObject.SetActive(false);
    }

    protected override OutOfFocusMark CreateNewInstanceInternal()
    {
        // Parented to the manager and kept inactive until DisplayOutOfFocusMark activates it.
        GameObject newGO = Instantiate(_markPrefab, transform);
        OutOfFocusMark instance = newGO.GetComponent<OutOfFocusMark>();
        newGO.SetActive(false);
        return instance;
    }
    
    [Serializable]
    public class BoundaryByAspectRatio
    {
        public Collider2D boundaryCollider;
        /// <summary>
        /// With the defaults, min equals max, so an entry matches only a ratio of exactly this
        /// value unless its range is widened.
        /// </summary>
        public float aspectRatioMin = 1.77777f;
        public float aspectRatioMax = 1.77777f;
    }
}
