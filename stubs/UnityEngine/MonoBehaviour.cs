// Stand-in for Unity's UnityEngine.MonoBehaviour: a script component; the frame loop calls its Awake/OnEnable/Start/Update/LateUpdate/OnDisable/OnDestroy (found by reflection) and runs its coroutines.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool engineAwoken;
        internal bool engineStarted;
        internal bool engineOnEnableCalled;
        // Added to an inactive object: its fields are filled when the object first becomes active, once all its parts are there, as a scene's are.
        internal bool engineNeedsFill;
        internal readonly List<Coroutine> engineCoroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                Debug.LogError("StartCoroutine: the routine is null.");
                return null;
            }
            if (engineDestroyed || engineGameObject == null || !engineGameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            engineCoroutines.Add(coroutine);
            EngineLoop.coroutines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.engineOwner == this)
                routine.Finish(false);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in engineCoroutines.ToArray())
                if (c.engineRoutine == routine)
                    c.Finish(false);
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in engineCoroutines.ToArray())
                c.Finish(false);
        }

        public static void print(object message)
        {
            Debug.Log(message);
        }
    }
}
