/*
 * While the debug see-through flag is on, keeps this sprite visible and animates its material each
 * frame. The alpha threshold swings between 0.25 and 0.5 and the noise threshold between 0.2 and
 * 0.4, both at 0.2 per second. The sprite also spins around z by rotationSpeed degrees per second.
 * When the flag is off, the renderer is hidden.
 */
using System;
using UnityEngine;
using Mitevel.Animation;
using Mitevel.Audio;
using Mitevel.Basics;
using Mitevel.Patterns;
using Mitevel.Transposition;
using DG.Tweening;
using Mitevel.Debugging;

public class SeeThroughDisplacer : MonoBehaviour
{
    private int rotationSpeed;
    private Material mat;
    private Vector2 noiseUpdateRange = new Vector2(0.2f, 0.4f);
    private Vector2 alphaUpdateRange = new Vector2(0.25f, 0.5f);
    private bool alphaGoingUp;
    private bool noiseGoingUp;
    private Vector3 previousPos = Vector3.zero;
    private SpriteRenderer spriteRenderer;

    // Start is called before the first frame update
    private void Start()
    {
        spriteRenderer = GetComponent<SpriteRenderer>();
        // Reading renderer.material gives this renderer its own material instance, so the
        // threshold changes do not spread to other sprites.
        mat = spriteRenderer.material;
        alphaGoingUp = true;
        noiseGoingUp = true;
    }

    // Update is called once per frame
    private void Update()
    {
        if (Singleton<DebugParameters>.Instance.SeeThroughEnabled)
        {
            if (!spriteRenderer.enabled)
            {
                spriteRenderer.enabled = true;
            }
            previousPos = transform.position;
            UpdateAlphaThreshold();
            UpdateNoiseThreshold();
            UpdateRotation();
        }
        else
        {
            if (spriteRenderer.enabled)
            {
                spriteRenderer.enabled = false;
            }
        }
    }

    private void UpdateRotation()
    {
        Vector3 euler = transform.rotation.eulerAngles;
        // Only z changes, scaled by frame time, so the spin rate does not depend on frame rate.
        transform.rotation = Quaternion.Euler(euler.x, euler.y, euler.z + rotationSpeed * Time.deltaTime);
    }

    private void UpdateAlphaThreshold()
    {
        float curValue = mat.GetFloat("_AlphaThreshold");
        // On a frame that reaches a bound the value only changes direction and does not move. For
        // example, 0.49 plus 0.2 times 0.05 gives 0.50, and the next frame turns it downward.
        if (alphaGoingUp && curValue >= alphaUpdateRange.y)
        {
            alphaGoingUp = false;
        }
        else if (!alphaGoingUp && curValue <= alphaUpdateRange.x)
        {
            alphaGoingUp = true;
        }
        else
        {
            curValue += alphaGoingUp ? 0.2f * Time.deltaTime : -0.2f * Time.deltaTime;
        }
        mat.SetFloat("_AlphaThreshold", curValue);
    }

    private void UpdateNoiseThreshold()
    {
        float curValue = mat.GetFloat("_NoiseThreshold");
        if (noiseGoingUp && curValue >= noiseUpdateRange.y)
        {
            noiseGoingUp = false;
        }
        else if (!noiseGoingUp && curValue <= noiseUpdateRange.x)
        {
            noiseGoingUp = true;
        }
        else
        {
            curValue += noiseGoingUp ? 0.2f * Time.deltaTime : -0.2f * Time.deltaTime;
        }
        mat.SetFloat("_NoiseThreshold", curValue);
    }

    /// <summary>
    /// Tweens the parameter linearly from its current value to a random value between min and max
    /// over the given time, then calls itself again, so the drift never stops once started.
    /// </summary>
    private void SetRandomFloat(string parameter, float min, float max, float duration)
    {
        float curValue = mat.GetFloat(parameter);
        float newRandom = UnityEngine.Random.Range(min, max);
        DOTween.To(() => curValue, x => curValue = x, newRandom, duration)
            .OnUpdate(() => { mat.SetFloat(parameter, curValue); })
            .OnComplete(() => { SetRandomFloat(parameter, min, max, duration); })
            .SetEase(Ease.Linear);
    }
}
