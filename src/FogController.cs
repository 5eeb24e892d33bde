/*
 * Rotates this UI object around its z axis every frame and animates five shader properties on its
 * own copy of the Image material. The noise rotation just accumulates. Ratio, bonus alpha, noise
 * offset and noise tiling each ping-pong between the x (lower) and y (upper) of their range, with
 * one direction flag per property kept between frames. A channel is off when its range is the zero
 * vector or its speed is zero. Start must have run so that _img and the cloned material exist.
 */
using UnityEngine;
using UnityEngine.UI;

public class FogController : MonoBehaviour
{
    [SerializeField]
    private float _objectRotationSpeed;
    [SerializeField]
    private float _noiseRotationSpeed;
    [SerializeField]
    private Vector2 _mainTextToNoiseTexRatioRange;
    [SerializeField]
    private float _ratioChangeSpeed;
    [SerializeField]
    private Vector2 _alphaBonusRange;
    [SerializeField]
    private float _alphaBonusChangeSpeed;
    [SerializeField]
    private Vector2 _offsetChangeRange;
    [SerializeField]
    private float _offsetChangeSpeed;
    [SerializeField]
    private Vector2 _tilingChangeRange;
    [SerializeField]
    private float _tilingChangeSpeed;

    private Image _img;
    /// <summary>
    /// The direction flags start rising, so each animated value first moves toward the upper bound
    /// of its range.
    /// </summary>
    private bool _ratioChangeGoingUp = true;
    private bool _alphaBonusGoingUp = true;
    private bool _offsetGoingUp = true;
    private bool _tilingGoingUp = true;

    private void Start()
    {
        _img = GetComponent<Image>();
        _img.material = new Material(_img.material); // Make sure changes don't apply to all fogs
    }

    private void Update()
    {
        transform.Rotate(0, 0, _objectRotationSpeed * Time.deltaTime);

        // The angle is never wrapped: it keeps growing, or shrinking for a negative speed, for as
        // long as the object lives.
        if(_noiseRotationSpeed != 0)
        {
            float rot = _img.material.GetFloat("_Rotation");
            _img.material.SetFloat("_Rotation", rot + _noiseRotationSpeed * Time.deltaTime);
        }

        if(_mainTextToNoiseTexRatioRange != Vector2.zero && _ratioChangeSpeed != 0)
        {
            float _ratio = _img.material.GetFloat("_Ratio");

            // Reaching a bound only flips the flag and skips the move for that frame, so the value
            // can overshoot by up to one step. Example: with range (0.2, 0.8), speed 0.5 and 60
            // fps, each step is about 0.0083. A value of 0.795 becomes about 0.803, and the next
            // frame sees it at or above 0.8 and turns down. The trip from 0.2 to 0.8 takes about
            // 1.2 seconds.
            if (_ratioChangeGoingUp)
            {
                // A value that starts above the upper bound turns down at once and falls until it
                // reaches the lower bound.
                if (_ratio >= _mainTextToNoiseTexRatioRange.y)
                {
                    _ratioChangeGoingUp = false;
                }
                else
                {
                    _img.material.SetFloat("_Ratio", _ratio + _ratioChangeSpeed * Time.deltaTime);
                }
            }
            else
            {
                if (_ratio <= _mainTextToNoiseTexRatioRange.x)
                {
                    _ratioChangeGoingUp = true;
                }
                else
                {
                    _img.material.SetFloat("_Ratio", _ratio - _ratioChangeSpeed * Time.deltaTime);
                }
            }
        }

        if(_alphaBonusRange != Vector2.zero && _alphaBonusChangeSpeed != 0)
        {          
            float _alphaBonus = _img.material.GetFloat("_BonusAlpha");
            if (_alphaBonusGoingUp)
            {
                if (_alphaBonus >= _alphaBonusRange.y)
                {
                    _alphaBonusGoingUp = false;
                }
                else
                {
                    _img.material.SetFloat("_BonusAlpha", _alphaBonus + _alphaBonusChangeSpeed * Time.deltaTime);
                }
            }
            else
            {
                if (_alphaBonus <= _alphaBonusRange.x)
                {
                    _alphaBonusGoingUp = true;
                }
                else
                {
                    _img.material.SetFloat("_BonusAlpha", _alphaBonus - _alphaBonusChangeSpeed * Time.deltaTime);
                }
            }
        }

        if(_offsetChangeRange != Vector2.zero && _offsetChangeSpeed != 0)
        {
            Vector2 _offset = _img.material.GetVector("_NoiseOffset");
            if (_offsetGoingUp)
            {
                // Only the x component is checked against the range. y moves by the same amount
                // each frame and follows x's direction, so the two stay a fixed distance apart.
                if (_offset.x >= _offsetChangeRange.y)
                {
                    _offsetGoingUp = false;
                }
                else
                {
                    _img.material.SetVector("_NoiseOffset", _offset + new Vector2(_offsetChangeSpeed, _offsetChangeSpeed) * Time.deltaTime);
                }
            }
            else
            {
                if (_offset.x <= _offsetChangeRange.x)
                {
                    _offsetGoingUp = true;
                }
                else
                {
                    _img.material.SetVector("_NoiseOffset", _offset - new Vector2(_offsetChangeSpeed, _offsetChangeSpeed) * Time.deltaTime);
                }
            }
        }

        if(_tilingChangeRange != Vector2.zero && _tilingChangeSpeed != 0)
        {
            Vector2 _tiling = _img.material.GetVector("_NoiseTiling");
            if (_tilingGoingUp)
            {
                // As with the offset, tiling x alone decides when the direction flips.
                if (_tiling.x >= _tilingChangeRange.y)
                {
                    _tilingGoingUp = false;
                }
                else
                {
                    _img.material.SetVector("_NoiseTiling", _tiling + new Vector2(_tilingChangeSpeed, _tilingChangeSpeed) * Time.deltaTime);
                }
            }
            else
            {
                if (_tiling.x <= _tilingChangeRange.x)
                {
                    _tilingGoingUp = true;
                }
                else
                {
                    _img.material.SetVector("_NoiseTiling", _tiling - new Vector2(_tilingChangeSpeed, _tilingChangeSpeed) * Time.deltaTime);
                }
            }
        }
    }
}
