/*
 * Makes a Light2D flicker while isEnabled is set. Each frame its intensity becomes the moving
 * average of the last _smoothing random values between _minValue and _maxValue. Toggle(false)
 * restores the intensity read in Awake, and ResetFlicker empties the average.
 */
using UnityEngine;
using UnityEngine.Experimental.Rendering.Universal;
using System.Collections.Generic;
using Random = UnityEngine.Random;


[RequireComponent(typeof(Light2D))]
public class LightFlicker : MonoBehaviour
{
    public bool isEnabled = false;

    [SerializeField] float _maxValue = 1f;
    [SerializeField] float _minValue = 0f;
    [SerializeField, Range(1, 50)] int _smoothing = 5;

    Queue<float> _smoothQueue;
    float _lastSum;

    Light2D _light;
    float _baseIntensity;

    void Awake()
    {
        _smoothQueue = new Queue<float>(_smoothing);
        _light = GetComponent<Light2D>();
        _baseIntensity = _light.intensity;
    }

    public void ResetFlicker()
    {
        _smoothQueue.Clear();
        _lastSum = 0f;
    }

    public void Toggle(bool on)
    {
        isEnabled = on;
        if (on == false && _light) _light.intensity = _baseIntensity;
    }

    void Update()
    {
        if (_light == null || isEnabled == false) return;

        // A while loop rather than an if also trims extra samples when _smoothing is lowered at
        // runtime.
        while (_smoothQueue.Count >= _smoothing)
            _lastSum -= _smoothQueue.Dequeue();

        float newVal = Random.Range(_minValue, _maxValue);

        _smoothQueue.Enqueue(newVal);
        _lastSum += newVal;
        _light.intensity = _lastSum / _smoothQueue.Count;
    }
}
