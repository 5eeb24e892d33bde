/*
 * Draws an isometric preview of an area of effect: each true cell of the AOE matrix becomes a
 * pooled tile image, placed by GetIsoPos relative to the matrix center, along with a target
 * marker, an optional summon icon and a background grid. DisplayAoe initializes lazily on its
 * first call and returns the previous call's tiles to FormPreviewObjectPool before laying out new
 * ones. It ends by shrinking the whole preview through SetScale so that larger areas still fit.
 */
using System.Collections.Generic;
using System.Diagnostics;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using Mitevel.Utility;
using Debug = UnityEngine.Debug;

/// <summary>
/// Class meant to manage the preview of special form AOE effect at player position when necessary.
/// </summary>
public class FormPreviewManager : MonoBehaviour
{
    public enum SpecialFormType
    {
        Eiris,
        Totem,
        Automaton,
        Mine
    }
    [SerializeField]
    private float _scaleFactor = 1;
    [SerializeField]
    private Vector2 _tileSize = new(35, 17.5f);

    [SerializeField]
    private RectTransform _target;
    [SerializeField]
    private RectTransform _eirisRt;
    [SerializeField]
    private RectTransform _summonRt;
    [SerializeField]
    private Image _summonImg;
    [SerializeField]
    private Sprite _flatTarget;
    [SerializeField]
    private Sprite _arrowTarget;
    [SerializeField]
    private Sprite _totemSprite;
    [SerializeField]
    private Sprite _automatonSprite;
    [SerializeField]
    private Sprite _delayedTarget;
    [SerializeField]
    private Sprite _delayedTargetedTarget;

    [SerializeField]
    private Sprite[] _tileSpritePerDelay;
    [SerializeField]
    private RectTransform _backgroundGrid;

    private RectTransform _rt;
    private Vector2 _basePreviewPos;
    private Image _targetImage;
    /// <summary>
    /// Half tile sizes used by GetIsoPos; with the default 35 by 17.5 tile they are 17.5 and 8.75.
    /// </summary>
    private float _halfTileW;
    private float _halfTileH;
    private FormPreviewObjectPool _pool;
    /// <summary>
    /// Tiles taken from the pool by the last DisplayAoe call; they are released at the start of the
    /// next call.
    /// </summary>
    private List<RtAndImg> _displayedObjs;
    private bool _initialized = false;
    private Tween _targetImageTween;
    private Vector3 _baseBackgroundGridScale;

    #region Initialization
    private void Initialize()
    {
        _pool = FindObjectOfType<FormPreviewObjectPool>();
        _halfTileW = _tileSize.x * 0.5f;
        _halfTileH = _tileSize.y * 0.5f;
        _targetImage = _target.GetComponent<Image>();
        _rt = GetComponent<RectTransform>();
        _basePreviewPos = _rt.anchoredPosition;
        _baseBackgroundGridScale = _backgroundGrid.localScale;
        _displayedObjs = new();
        _initialized = true;
    }
    #endregion

    /// <summary>
    /// Set the preview AOE to the given parameters.
    /// </summary>
    public void DisplayAoe(AreaOfEffect aoe, int range, bool inline, SpecialFormType specialFormType, int castingDelay, bool targeted)
    {
        if(!_initialized)
            Initialize();

        // For Mine no case matches, so the eiris transform stays the target and the summon object
        // keeps whatever active state it already had.
        RectTransform currentTargetRt = _eirisRt;
        switch(specialFormType)
        {
            case SpecialFormType.Eiris:
                _summonRt.gameObject.SetActive(false);
                break;
            case SpecialFormType.Totem:
                _summonRt.gameObject.SetActive(true);
                currentTargetRt = _summonRt;
                _summonImg.sprite = _totemSprite;
                break;
            case SpecialFormType.Automaton:
                _summonRt.gameObject.SetActive(true);
                currentTargetRt = _summonRt;
                _summonImg.sprite = _automatonSprite;
                break;
        }

        // castingDelay indexes the sprite array directly, so it must be between 0 and the array
        // length minus one.
        Sprite currentSprite = _tileSpritePerDelay[castingDelay];

        Stopwatch sw = new Stopwatch();
        sw.Start();
        // Scale is reset to one before layout; SetScale applies the final scale at the end.
        transform.localScale = Vector3.one;
        foreach(RtAndImg obj in _displayedObjs)
        {
            _pool.ReleaseObject(obj);
        }
        _displayedObjs.Clear();
        sw.Stop();

        int xCount = aoe.AOEMatrix.GetLength(0);
        int yCount = aoe.AOEMatrix.GetLength(1);
        // These offsets center the matrix on the origin, with the x axis shortened by range.
        // Example: a 5 by 3 matrix with range 2 gives xOffset (5-2-1)*0.5 = 1 and yOffset
        // (3-1)*0.5 = 1.
        float xOffset = (xCount - range - 1) * 0.5f;
        float yOffset = (yCount - 1) * 0.5f;

        sw.Restart();
        RectTransform t;
        for(int i = 0; i < xCount; i++)
        {
            for(int j = 0; j < yCount; j++)
            {
                if(aoe.AOEMatrix[i, j])
                {
                    RtAndImg obj = _pool.GetObject();
                    _displayedObjs.Add(obj);
                    obj.rt.SetParent(transform);
                    obj.rt.gameObject.SetActive(true);
                    // Each new tile is moved to the start of the sibling list, so it draws behind
                    // the other children.
                    obj.rt.SetAsFirstSibling();
                    obj.rt.anchoredPosition = GetIsoPos(i - xOffset, j - yOffset);
                    obj.rt.localScale = Vector3.one;
                    obj.img.sprite = currentSprite;
                }
            }
        }
        sw.Stop();

        sw.Restart();

        // The summon or eiris marker sits at the center cell, shifted back by range along x.
        currentTargetRt.anchoredPosition = GetIsoPos(aoe.Center.x - range - xOffset, aoe.Center.y - yOffset);
        if(inline)
        {
            _targetImage.sprite = _arrowTarget;
        }
        else
        {
            if(castingDelay == 0)
            {
                _targetImage.sprite = _flatTarget;
            }
            else
            {
                if(targeted)
                {
                    _targetImage.sprite = _delayedTargetedTarget;
                }
                else
                {
                    _targetImage.sprite = _delayedTarget;
                }
            }
        }
        // Any running fade is killed and the color is reset to opaque white before a new endless
        // two-second yoyo fade to clear starts, so loops never stack up.
        if(_targetImageTween.IsActive())
        {
            _targetImageTween.Kill();
        }
        _targetImage.color = Color.white;
        _targetImageTween = _targetImage.DOColor(Color.clear, 2)
            .SetLoops(-1, LoopType.Yoyo)
            .SetEase(Ease.Linear);
        // With no range, the target marker is hidden, the preview returns to its stored position
        // and the grid centers on the AOE center. Otherwise the target and the grid both sit on
        // the center cell.
        if(range == 0)
        {
            _target.gameObject.SetActive(false);
            _rt.anchoredPosition = _basePreviewPos;
            _backgroundGrid.anchoredPosition = GetIsoPos(aoe.Center.x - xOffset, aoe.Center.y - yOffset);
        }
        else
        {
            _target.anchoredPosition = GetIsoPos(aoe.Center.x - xOffset, aoe.Center.y - yOffset);
            _backgroundGrid.anchoredPosition = _target.anchoredPosition;
            _target.gameObject.SetActive(true);
        }
        // The grid is moved to first sibling after the tiles, so it draws beneath them.
        _backgroundGrid.SetAsFirstSibling();
        // Rough extent of the layout in tiles: the matrix diagonal plus range. Example: 5 by 3
        // with range 2 gives (int)sqrt(34) = 5, plus 2, so 7.
        int maxLength = (int)Mathf.Sqrt(yCount * yCount + xCount * xCount) + range;
        if(specialFormType != SpecialFormType.Eiris)
        {
            // Summons also show the eiris marker one more tile back along x, so the extent grows
            // by one.
            _eirisRt.anchoredPosition = GetIsoPos(aoe.Center.x - range - xOffset - 1, aoe.Center.y - yOffset);
            maxLength++;
        }
        SetScale(maxLength);

        sw.Stop();
    }

    private Vector2 GetIsoPos(float x, float y)
    {
        Vector2 pos = Vector2.zero;
        // Converts grid coordinates to isometric offsets. Example with the default tile: (1, 0)
        // gives (17.5, 8.75) and (1, 1) gives (0, 17.5).
        pos.x = (x - y) * _halfTileW;
        pos.y = (x + y) * _halfTileH;
        return pos;
    }
    private void SetScale(int maxLength)
    {
        // Extents up to 4 keep a scale of 1. Larger ones scale by 5 / maxLength, so 7 gives about
        // 0.714. Both cases are then multiplied by _scaleFactor.
        if(maxLength <= 4)
        {
            transform.localScale = Vector3.one;
        }
        else
        {
            float scale = 5f / maxLength;
            transform.localScale = new Vector3(scale, scale, 1);
        }
        transform.localScale *= _scaleFactor;
    }
}
