// Stand-in for Unity's yield instructions (YieldInstruction, CustomYieldInstruction, WaitForSeconds, WaitForSecondsRealtime, WaitUntil, WaitWhile, WaitForEndOfFrame) and AsyncOperation; the coroutine runner in Coroutines.cs reads them.
using System;
using System.Collections;

namespace UnityEngine
{
    public class YieldInstruction
    {
    }

    // Waits in game time (Time.time), scaled by Time.timeScale.
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float engineSeconds;

        public WaitForSeconds(float seconds)
        {
            engineSeconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    // A custom instruction is an enumerator that goes on as long as keepWaiting is true (checked once a frame).
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current
        {
            get { return null; }
        }

        public bool MoveNext()
        {
            return keepWaiting;
        }

        public virtual void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double waitUntil = -1;

        public float waitTime { get; set; }

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public override bool keepWaiting
        {
            get
            {
                if (waitUntil < 0)
                    waitUntil = Time.engineUnscaledTime + waitTime;
                if (Time.engineUnscaledTime < waitUntil - 1e-6)
                    return true;
                Reset();
                return false;
            }
        }

        public override void Reset()
        {
            waitUntil = -1;
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return !predicate(); }
        }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;

        public WaitWhile(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting
        {
            get { return predicate(); }
        }
    }

    // A piece of work that ends on a later frame (a scene load, a web request); a coroutine can wait for it.
    public class AsyncOperation : YieldInstruction
    {
        bool done;
        Action<AsyncOperation> onCompleted;

        // Polled work (a web request) reports here when it is over.
        internal Func<bool> enginePoll;

        public bool isDone
        {
            get
            {
                if (!done && enginePoll != null && enginePoll())
                    Finish();
                return done;
            }
        }

        public float progress { get; internal set; }

        public bool allowSceneActivation { get; set; } = true;

        public int priority { get; set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (done)
                    value(this);
                else
                    onCompleted += value;
            }
            remove { onCompleted -= value; }
        }

        internal void Finish()
        {
            if (done)
                return;
            done = true;
            progress = 1f;
            try
            {
                onCompleted?.Invoke(this);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
