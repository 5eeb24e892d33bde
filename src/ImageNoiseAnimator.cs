/*
 * Runs the same per-frame noise animation for a UI Image, but writes straight into the Image's
 * material rather than into a property block. Start swaps in a copy of that material, and every
 * Update step then reads and writes the copy. Values therefore carry over between frames and start
 * from the material's own settings. Each ranged channel ping-pongs between its bounds under its
 * own direction flag.
 */
using System;
using Mitevel.Utility;
using UnityEngine;
using UnityEngine.UI;

public class ImageNoiseAnimator : MonoBehaviour
{
    /// <summary>
    /// Speeds are per second because Update scales them by Time.deltaTime; the object speed is
    /// degrees about Z.
    /// </summary>
    [SerializeField] private float _objectRotationSpeed;
    [SerializeField] private float _noiseRotationSpeed;
    
    /// <summary>
    /// In each range below, x is the lower and y the upper turning point; a range of exactly (0, 0)
    /// or a zero speed switches that channel off.
    /// </summary>
    [SerializeField] private UnityEngine.Vector2 _mainTextToNoiseTexRatioRange;
    [SerializeField] private float _ratioChangeSpeed;
    /// <summary>
    /// Direction flags start true, so each channel first climbs toward y from the material's
    /// starting value.
    /// </summary>
    private bool _ratioChangeGoingUp = true;

    [SerializeField] private Vector2 _alphaBonusRange;
    [SerializeField] private float _alphaBonusChangeSpeed;
    private bool _alphaBonusGoingUp = true;

    [SerializeField] private Vector2 _xOffsetRange;
    [SerializeField] private float _xOffsetChangeSpeed;
    private bool _xOffsetGoingUp = true;
    
    [SerializeField] private Vector2 _yOffsetRange;
    [SerializeField] private float _yOffsetChangeSpeed;
    private bool _yOffsetGoingUp = true;
    
    [SerializeField] private Vector2 _xTilingRange;
    [SerializeField] private float _xTilingChangeSpeed;
    private bool _xTilingGoingUp = true;
    
    [SerializeField] private Vector2 _yTilingRange;
    [SerializeField] private float _yTilingChangeSpeed;
    private bool _yTilingGoingUp = true;
    
    private Image _img;
    
    private void Start()
    {
        // Needs an Image on the same object, and Start must run before Update uses _img.
        _img = GetComponent<Image>();

        // Make instance of material to prevent overwritings.
        var instanceMat = Instantiate(_img.material);
        // From here on _img.material returns the copy, so all Update reads and writes go to it.
        _img.material = instanceMat;
    }

    /// <summary>
    /// Changes land in the material at once, so no apply step is needed at the end of Update.
    /// </summary>
    private void Update()
    {
        // Object rotation.
        transform.Rotate(0f, 0f, _objectRotationSpeed * Time.deltaTime);

        // Noise rotation.
        if (_noiseRotationSpeed != 0f)
        {
            // Rotation accumulates without bounds, e.g. speed 45 at deltaTime 0.02 adds 0.9 per
            // frame.
            var curRot = _img.material.GetFloat("_Rotation");
            _img.material.SetFloat("_Rotation", curRot + (_noiseRotationSpeed * Time.deltaTime));
        }

        // Ratio.
        if (_mainTextToNoiseTexRatioRange != UnityEngine.Vector2.zero &&
            _ratioChangeSpeed != 0f)
        {
            var curRatio = _img.material.GetFloat("_Ratio");

            // Worked example with range (1, 3), speed 2 and deltaTime 0.25: 2.6 going up becomes
            // 3.1, next frame 3.1 >= 3 only flips the flag, then it drops to 2.6.
            if (_ratioChangeGoingUp)
            {
                // The bound is tested before stepping, so the value can pass y by up to one step;
                // a value already above y turns down at once.
                if (curRatio >= _mainTextToNoiseTexRatioRange.y)
                    _ratioChangeGoingUp = false;
                else
                    _img.material.SetFloat("_Ratio", curRatio + (_ratioChangeSpeed * Time.deltaTime));
            } else
            {
                if (curRatio <= _mainTextToNoiseTexRatioRange.x)
                    _ratioChangeGoingUp = true;
                else
                    _img.material.SetFloat("_Ratio", curRatio - (_ratioChangeSpeed * Time.deltaTime));
            }
        }

        // Alpha bonus.
        if (_alphaBonusRange != Vector2.zero &&
            _alphaBonusChangeSpeed != 0f)
        {
            // Same ping-pong as the ratio, on _BonusAlpha with its own range, speed and flag.
            var curAlpha = _img.material.GetFloat("_BonusAlpha");

            if (_alphaBonusGoingUp)
            {
                if (curAlpha >= _alphaBonusRange.y)
                    _alphaBonusGoingUp = false;
                else
                    _img.material.SetFloat("_BonusAlpha", curAlpha + (_alphaBonusChangeSpeed * Time.deltaTime));
            } else
            {
                if (curAlpha <= _alphaBonusRange.x)
                    _alphaBonusGoingUp = true;
                else
                    _img.material.SetFloat("_BonusAlpha", curAlpha - (_alphaBonusChangeSpeed * Time.deltaTime));
            }
        }

        // X offset.
        if (_xOffsetRange != Vector2.zero &&
            _xOffsetChangeSpeed != 0f)
        {
            // X and Y offset share one _NoiseOffset vector, and each block changes only its own
            // component; the Vector2 cast drops z and w, which are written back as zero.
            var curOffset = (Vector2)_img.material.GetVector("_NoiseOffset");

            if (_xOffsetGoingUp)
            {
                if (curOffset.x >= _xOffsetRange.y)
                    _xOffsetGoingUp = false;
                else
                    _img.material.SetVector("_NoiseOffset",
                        curOffset + (Vector2.right * _xOffsetChangeSpeed * Time.deltaTime));
            } else
            {
                if (curOffset.x <= _xOffsetRange.x)
                    _xOffsetGoingUp = true;
                else
                    _img.material.SetVector("_NoiseOffset",
                        curOffset - (Vector2.right * _xOffsetChangeSpeed * Time.deltaTime));
            }
        }

        // Y offset.
        if (_yOffsetRange != Vector2.zero &&
            _yOffsetChangeSpeed != 0f)
        {
            // Reading again instead of reusing the X block's copy keeps this frame's X step.
            var curOffset = (Vector2)_img.material.GetVector("_NoiseOffset");

            if (_yOffsetGoingUp)
            {
                if (curOffset.y >= _yOffsetRange.y)
                    _yOffsetGoingUp = false;
                else
                    _img.material.SetVector("_NoiseOffset",
                        curOffset + (Vector2.up * _yOffsetChangeSpeed * Time.deltaTime));
            } else
            {
                if (curOffset.y <= _yOffsetRange.x)
                    _yOffsetGoingUp = true;
                else
                    _img.material.SetVector("_NoiseOffset",
                        curOffset - (Vector2.up * _yOffsetChangeSpeed * Time.deltaTime));
            }
        }

        // X tiling.
        if (_xTilingRange != Vector2.zero &&
            _xTilingChangeSpeed != 0f)
        {
            // Tiling follows the offset pattern on the shared _NoiseTiling vector.
            var curTiling = (Vector2)_img.material.GetVector("_NoiseTiling");

            if (_xTilingGoingUp)
            {
                if (curTiling.x >= _xTilingRange.y)
                    _xTilingGoingUp = false;
                else
                    _img.material.SetVector("_NoiseTiling",
                        curTiling + (Vector2.right * _xTilingChangeSpeed * Time.deltaTime));
            } else
            {
                if (curTiling.x <= _xTilingRange.x)
                    _xTilingGoingUp = true;
                else
                    _img.material.SetVector("_NoiseTiling",
                        curTiling - (Vector2.right * _xTilingChangeSpeed * Time.deltaTime));
            }
        }

        // Y tiling.
        if (_yTilingRange != Vector2.zero &&
            _yTilingChangeSpeed != 0f)
        {
            // Reading again keeps this frame's X tiling step.
            var curTiling = (Vector2)_img.material.GetVector("_NoiseTiling");

            if (_yTilingGoingUp)
            {
                if (curTiling.y >= _yTilingRange.y)
                    _yTilingGoingUp = false;
                else
                    _img.material.SetVector("_NoiseTiling",
                        curTiling + (Vector2.up * _yTilingChangeSpeed * Time.deltaTime));
            } else
            {
                if (curTiling.y <= _yTilingRange.x)
                    _yTilingGoingUp = true;
                else
                    _img.material.SetVector("_NoiseTiling",
                        curTiling - (Vector2.up * _yTilingChangeSpeed * Time.deltaTime));
            }
        }
    }
}
