/*
 * Animates a sprite background every frame. It spins the object's transform and drives a noise
 * shader's rotation, texture ratio, bonus alpha, noise offset and noise tiling through a
 * MaterialPropertyBlock. Start must run before Update, because it fetches the SpriteRenderer and
 * creates the block that every Update step reads and writes. Each ranged channel ping-pongs
 * between its bounds under its own direction flag. The block is applied to the renderer once at
 * the end of Update, leaving the shared material asset itself unchanged.
 */
using Mitevel.Utility;
using System;
using UnityEngine;
using UnityEngine.UI;

public class BackgroundAnimator : MonoBehaviour
{
    /// <summary>
    /// Both speeds are per second because Update scales them by Time.deltaTime; the object speed is
    /// degrees about Z, and a zero noise speed skips the _Rotation step.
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
    /// Direction flags start true, so each channel first climbs toward y from whatever value the
    /// block holds.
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

    private SpriteRenderer _sr;
    private MaterialPropertyBlock _propertyBlock;

    private void Start()
    {
        _sr = GetComponent<SpriteRenderer>();
        _propertyBlock = new MaterialPropertyBlock();
        // The block is pushed to the renderer in Update, so _MainTex is set here to make the
        // shader keep drawing the sprite's texture.
        _propertyBlock.SetTexture("_MainTex", _sr.sprite.texture);
    }

    private void Update()
    {
        // Object rotation.
        transform.Rotate(0f, 0f, _objectRotationSpeed * Time.deltaTime);

        // Noise rotation.
        if (_noiseRotationSpeed != 0f)
        {
            // Rotation accumulates without bounds, e.g. speed 30 at deltaTime 0.02 adds 0.6 per
            // frame.
            var curRot = _propertyBlock.GetFloat("_Rotation");
            _propertyBlock.SetFloat("_Rotation", curRot + (_noiseRotationSpeed * Time.deltaTime));
        }

        // Ratio.
        if (_mainTextToNoiseTexRatioRange != Vector2.zero &&
            _ratioChangeSpeed != 0f)
        {
            var curRatio = _propertyBlock.GetFloat("_Ratio");

            // Worked example with range (0.2, 0.8), speed 0.5 and deltaTime 0.1: a ratio of 0.75
            // going up becomes 0.8, next frame 0.8 >= 0.8 only flips the flag, and the frame after
            // drops it to 0.75.
            if (_ratioChangeGoingUp)
            {
                // The bound is tested before stepping, so the value can pass y by up to one step
                // (speed times deltaTime); a value already above y turns down at once.
                if (curRatio >= _mainTextToNoiseTexRatioRange.y)
                    _ratioChangeGoingUp = false;
                else
                    _propertyBlock.SetFloat("_Ratio", curRatio + (_ratioChangeSpeed * Time.deltaTime));
            } else
            {
                if (curRatio <= _mainTextToNoiseTexRatioRange.x)
                    _ratioChangeGoingUp = true;
                else
                    _propertyBlock.SetFloat("_Ratio", curRatio - (_ratioChangeSpeed * Time.deltaTime));
            }
        }

        // Alpha bonus.
        if (_alphaBonusRange != Vector2.zero &&
            _alphaBonusChangeSpeed != 0f)
        {
            // Same ping-pong as the ratio, on _BonusAlpha with its own range, speed and flag.
            var curAlpha = _propertyBlock.GetFloat("_BonusAlpha");

            if (_alphaBonusGoingUp)
            {
                if (curAlpha >= _alphaBonusRange.y)
                    _alphaBonusGoingUp = false;
                else
                    _propertyBlock.SetFloat("_BonusAlpha", curAlpha + (_alphaBonusChangeSpeed * Time.deltaTime));
            } else
            {
                if (curAlpha <= _alphaBonusRange.x)
                    _alphaBonusGoingUp = true;
                else
                    _propertyBlock.SetFloat("_BonusAlpha", curAlpha - (_alphaBonusChangeSpeed * Time.deltaTime));
            }
        }

        // X offset.
        if (_xOffsetRange != Vector2.zero &&
            _xOffsetChangeSpeed != 0f)
        {
            // X and Y offset share one _NoiseOffset vector, and each block changes only its own
            // component; the Vector2 cast drops z and w, which are written back as zero.
            var curOffset = (Vector2)_propertyBlock.GetVector("_NoiseOffset");

            if (_xOffsetGoingUp)
            {
                if (curOffset.x >= _xOffsetRange.y)
                    _xOffsetGoingUp = false;
                else
                    _propertyBlock.SetVector("_NoiseOffset",
                        curOffset + (Vector2.right * _xOffsetChangeSpeed * Time.deltaTime));
            } else
            {
                if (curOffset.x <= _xOffsetRange.x)
                    _xOffsetGoingUp = true;
                else
                    _propertyBlock.SetVector("_NoiseOffset",
                        curOffset - (Vector2.right * _xOffsetChangeSpeed * Time.deltaTime));
            }
        }

        // Y offset.
        if (_yOffsetRange != Vector2.zero &&
            _yOffsetChangeSpeed != 0f)
        {
            // Reading again instead of reusing the X block's copy keeps this frame's X step.
            var curOffset = (Vector2)_propertyBlock.GetVector("_NoiseOffset");

            if (_yOffsetGoingUp)
            {
                if (curOffset.y >= _yOffsetRange.y)
                    _yOffsetGoingUp = false;
                else
                    _propertyBlock.SetVector("_NoiseOffset",
                        curOffset + (Vector2.up * _yOffsetChangeSpeed * Time.deltaTime));
            } else
            {
                if (curOffset.y <= _yOffsetRange.x)
                    _yOffsetGoingUp = true;
                else
                    _propertyBlock.SetVector("_NoiseOffset",
                        curOffset - (Vector2.up * _yOffsetChangeSpeed * Time.deltaTime));
            }
        }

        // X tiling.
        if (_xTilingRange != Vector2.zero &&
            _xTilingChangeSpeed != 0f)
        {
            // Tiling follows the offset pattern on the shared _NoiseTiling vector.
            var curTiling = (Vector2)_propertyBlock.GetVector("_NoiseTiling");

            if (_xTilingGoingUp)
            {
                if (curTiling.x >= _xTilingRange.y)
                    _xTilingGoingUp = false;
                else
                    _propertyBlock.SetVector("_NoiseTiling",
                        curTiling + (Vector2.right * _xTilingChangeSpeed * Time.deltaTime));
            } else
            {
                if (curTiling.x <= _xTilingRange.x)
                    _xTilingGoingUp = true;
                else
                    _propertyBlock.SetVector("_NoiseTiling",
                        curTiling - (Vector2.right * _xTilingChangeSpeed * Time.deltaTime));
            }
        }

        // Y tiling.
        if (_yTilingRange != Vector2.zero &&
            _yTilingChangeSpeed != 0f)
        {
            var curTiling = (Vector2)_propertyBlock.GetVector("_NoiseTiling");

            if (_yTilingGoingUp)
            {
                if (curTiling.y >= _yTilingRange.y)
                    _yTilingGoingUp = false;
                else
                    _propertyBlock.SetVector("_NoiseTiling",
                        curTiling + (Vector2.up * _yTilingChangeSpeed * Time.deltaTime));
            } else
            {
                if (curTiling.y <= _yTilingRange.x)
                    _yTilingGoingUp = true;
                else
                    _propertyBlock.SetVector("_NoiseTiling",
                        curTiling - (Vector2.up * _yTilingChangeSpeed * Time.deltaTime));
            }
        }

        // Without this single push none of the frame's block edits would reach the renderer.
        _sr.SetPropertyBlock(_propertyBlock);
    }
}
