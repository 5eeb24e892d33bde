/*
 * Turns a Pulse object on once per cooldown and off again after one full pulse cycle, so the pulse
 * repeats at a regular interval.
 */
using UnityEngine;

public class PulseOnTimer : MonoBehaviour
{
    [SerializeField] private Pulse _pulse;
    [SerializeField] private float _cooldown;

    private float _currentCd;
    private float _timeUntilDisable;

    private void OnEnable()
    {
        _currentCd = _cooldown;
        _pulse.gameObject.SetActive(false);
    }

    private void OnDisable()
    {
        _pulse.gameObject.SetActive(false);
    }

    private void Update()
    {
        // The cooldown keeps counting down while the pulse is visible, so pulses start about every
        // `_cooldown` seconds.
        if (_currentCd > 0)
        {
            _currentCd -= Time.deltaTime;

        }
        else
        {
            _pulse.gameObject.SetActive(true);
            // Two durations cover one grow and shrink; with duration 0.5 and cooldown 3, the pulse
            // shows for about 1 second out of every 3.
            _timeUntilDisable = _pulse.PulseDuration * 2;
            _currentCd = _cooldown;
        }

        if(_timeUntilDisable > 0)
        {
            _timeUntilDisable -= Time.deltaTime;
        }
        else
        {
            // Runs every frame the timer is spent, keeping the pulse hidden between activations.
            _pulse.gameObject.SetActive(false);
        }
    }
}
