// Stand-in for Unity's UnityEngine.Coroutine and the engine's coroutine runner: a coroutine runs at once up to its first yield, then resumes on the frame loop after Update
// (after LateUpdate for WaitForEndOfFrame); a nested IEnumerator runs inside it, a Coroutine or AsyncOperation is waited for.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        enum Wait
        {
            NextFrame,
            Seconds,
            EndOfFrame,
            Coroutine,
            Operation
        }

        internal readonly MonoBehaviour engineOwner;
        internal readonly IEnumerator engineRoutine;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        readonly List<Coroutine> waiters = new List<Coroutine>();
        Wait wait;
        double until;
        int yieldedFrame;
        AsyncOperation operation;
        bool running;
        internal bool engineFinished;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            engineOwner = owner;
            engineRoutine = routine;
            stack.Push(routine);
        }

        internal bool WaitsForEndOfFrame
        {
            get { return !engineFinished && wait == Wait.EndOfFrame; }
        }

        // Whether the coroutine is due to go on in the update phase of this frame.
        internal bool Due
        {
            get
            {
                if (engineFinished || running || yieldedFrame >= Time.frameCount)
                    return false;
                switch (wait)
                {
                    case Wait.NextFrame: return true;
                    case Wait.Seconds: return Time.engineTime >= until - 1e-6;
                    case Wait.Operation: return operation.isDone;
                    default: return false;
                }
            }
        }

        // Runs the coroutine until it yields something to wait for, or ends.
        internal void Advance()
        {
            if (engineFinished || running)
                return;
            running = true;
            try
            {
                while (!engineFinished)
                {
                    if (stack.Count == 0)
                    {
                        running = false;
                        Finish(true);
                        return;
                    }
                    IEnumerator top = stack.Peek();
                    bool moved;
                    try
                    {
                        moved = top.MoveNext();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        running = false;
                        Finish(false);
                        return;
                    }
                    if (engineFinished)
                        return;
                    if (!moved)
                    {
                        stack.Pop();
                        continue;
                    }
                    object yielded = top.Current;
                    yieldedFrame = Time.frameCount;
                    switch (yielded)
                    {
                        case WaitForSeconds seconds:
                            wait = Wait.Seconds;
                            until = Time.engineTime + seconds.engineSeconds;
                            return;
                        case WaitForEndOfFrame _:
                            wait = Wait.EndOfFrame;
                            return;
                        case Coroutine other:
                            if (other.engineFinished)
                                continue;
                            wait = Wait.Coroutine;
                            other.waiters.Add(this);
                            return;
                        case AsyncOperation op:
                            if (op.isDone)
                                continue;
                            wait = Wait.Operation;
                            operation = op;
                            return;
                        case IEnumerator nested:
                            stack.Push(nested);
                            continue;
                        default:
                            wait = Wait.NextFrame;
                            return;
                    }
                }
            }
            finally
            {
                running = false;
            }
        }

        // Ends the coroutine; those that wait for it go on now if it ran to its end, on the next frame if it was stopped.
        internal void Finish(bool completed)
        {
            if (engineFinished)
                return;
            engineFinished = true;
            stack.Clear();
            EngineLoop.coroutines.Remove(this);
            engineOwner?.engineCoroutines.Remove(this);
            List<Coroutine> waiting = new List<Coroutine>(waiters);
            waiters.Clear();
            foreach (Coroutine waiter in waiting)
            {
                waiter.wait = Wait.NextFrame;
                if (completed)
                    waiter.Advance();
            }
        }
    }
}
