using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mitevel.Patterns;

namespace Mitevel.Coroutines
{
    /// <summary>
    /// Runs coroutines for objects that may be hidden, disabled or destroyed before the routine
    /// ends. CallCoroutine starts a routine at once, up to its first yield, and returns a handle:
    /// BreakCoroutine or StopCoroutine with that handle stops it, and a coroutine that yields the
    /// handle waits until the routine has ended. StopAll stops every routine, as a scene load does.
    /// </summary>
    public class CoroutineManager : Singleton<CoroutineManager>
    {
        private readonly Dictionary<IEnumerator, Coroutine> _calledRoutines = new Dictionary<IEnumerator, Coroutine>();

        protected CoroutineManager() { }

        public IEnumerator CallCoroutine(IEnumerator routine)
        {
            CalledRoutine handle = new CalledRoutine();
            // Stored before starting, since a routine that never yields ends inside StartCoroutine.
            _calledRoutines[handle] = null;
            Coroutine coroutine = StartCoroutine(Run(handle, routine));
            if (!handle.IsDone)
            {
                _calledRoutines[handle] = coroutine;
            }
            return handle;
        }

        /// <summary>
        /// Stops a routine started by CallCoroutine; a handle that has already ended is ignored.
        /// </summary>
        public void BreakCoroutine(IEnumerator handle)
        {
            if (handle == null || !_calledRoutines.TryGetValue(handle, out Coroutine coroutine))
            {
                return;
            }
            _calledRoutines.Remove(handle);
            ((CalledRoutine)handle).IsDone = true;
            if (coroutine != null)
            {
                base.StopCoroutine(coroutine);
            }
        }

        /// <summary>
        /// Stops a routine started by CallCoroutine, or one started with StartCoroutine(IEnumerator).
        /// </summary>
        public new void StopCoroutine(IEnumerator routine)
        {
            if (routine is CalledRoutine)
            {
                BreakCoroutine(routine);
            }
            else
            {
                base.StopCoroutine(routine);
            }
        }

        public void StopAll()
        {
            StopAllCoroutines();
            foreach (IEnumerator handle in _calledRoutines.Keys)
            {
                ((CalledRoutine)handle).IsDone = true;
            }
            _calledRoutines.Clear();
        }

        private IEnumerator Run(CalledRoutine handle, IEnumerator routine)
        {
            try
            {
                // Each yielded value goes to the engine as it is, so nested routines and waits
                // behave as they do in the routine itself.
                while (routine.MoveNext())
                {
                    yield return routine.Current;
                }
            }
            finally
            {
                handle.IsDone = true;
                _calledRoutines.Remove(handle);
            }
        }

        /// <summary>
        /// The handle CallCoroutine returns. Iterated by a coroutine that yields it, it only waits,
        /// one frame at a time, until the routine it stands for has ended.
        /// </summary>
        private class CalledRoutine : IEnumerator
        {
            public bool IsDone;

            public object Current => null;

            public bool MoveNext()
            {
                return !IsDone;
            }

            public void Reset() { }
        }
    }
}
