using System.Collections.Generic;
using Mitevel.Patterns;

namespace Mitevel.CustomTime
{
    /// <summary>
    /// Holds the timers that objects poll, by the id CreateTimer returns.
    /// </summary>
    public class TimerManager : Singleton<TimerManager>
    {
        private readonly List<Timer> _timers = new List<Timer>();

        protected TimerManager() { }

        /// <summary>
        /// A timer created stopped counts as ended until it is restarted.
        /// </summary>
        public int CreateTimer(float duration, bool startNow, bool useUnscaledTime)
        {
            Timer timer = new Timer(duration, useUnscaledTime);
            if (startNow)
            {
                timer.Restart();
            }
            _timers.Add(timer);
            return _timers.Count - 1;
        }

        public Timer GetTimer(int id)
        {
            return _timers[id];
        }
    }
}
