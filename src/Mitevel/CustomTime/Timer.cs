using UnityEngine;

namespace Mitevel.CustomTime
{
    /// <summary>
    /// A countdown read on the game clock (Time.time), or on the real clock when it is unscaled,
    /// so a scaled timer stands still while the game is paused.
    /// </summary>
    public class Timer
    {
        public float Duration { get; private set; }

        private readonly bool _useUnscaledTime;
        private float _startTime;
        private bool _isStarted;

        private float Now => _useUnscaledTime ? Time.unscaledTime : Time.time;

        public Timer(float duration, bool useUnscaledTime)
        {
            Duration = duration;
            _useUnscaledTime = useUnscaledTime;
        }

        public void Restart()
        {
            _startTime = Now;
            _isStarted = true;
        }

        public bool HasEnded()
        {
            return !_isStarted || Now - _startTime >= Duration;
        }
    }
}
