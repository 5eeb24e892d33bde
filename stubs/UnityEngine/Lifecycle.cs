// Stand-in-only (no Unity counterpart): how the engine stand-in adds and destroys components and calls the messages Unity sends
// (Awake, OnEnable, Start, OnDisable, OnDestroy), found by reflection, private ones too.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // The most derived parameterless instance method of that name, public or not, below the engine's own classes.
        internal static MethodInfo Find(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo found))
                return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (found != null)
                    break;
            }
            messages[(type, name)] = found;
            return found;
        }

        internal static bool Has(Object target, string name)
        {
            return Find(target.GetType(), name) != null;
        }

        // Calls the message if the object has it; an exception is logged and the loop goes on, as in Unity.
        internal static void Send(Object target, string name)
        {
            // Any message whose method returns an IEnumerator is started as a coroutine here,
            // Awake included. Unity lets Start be a coroutine but not Awake.
            MethodInfo method = Find(target.GetType(), name);
            if (method == null)
                return;
            try
            {
                object result = method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
                if (result is IEnumerator routine && target is MonoBehaviour behaviour)
                    behaviour.StartCoroutine(routine);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static Component AddComponent(GameObject go, Type type, bool fill)
        {
            if (!Object.Alive(go))
            {
                Debug.LogError("AddComponent: the GameObject has been destroyed but you are still trying to access it.");
                return null;
            }
            if (type == null || !typeof(Component).IsAssignableFrom(type))
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
                return go.transform;
            if (type.IsAbstract || type.ContainsGenericParameters)
            {
                Debug.LogError("AddComponent: can't add the abstract class " + type.Name + ".");
                return null;
            }
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (required != null && typeof(Component).IsAssignableFrom(required) && !required.IsAbstract && go.FindComponent(required) == null)
                        AddComponent(go, required, fill);
            Component component;
            try
            {
                component = (Component)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
            Attach(go, component);
            var behaviour = component as MonoBehaviour;
            // On an inactive object the fields wait for its activation (so that the start can add all of an object's components first), but a
            // placeholder's component stands for one that its object held all along: its fields are set at once.
            if (fill && behaviour != null && !go.activeInHierarchy && !go.enginePlaceholder)
                behaviour.engineNeedsFill = true;
            else if (fill)
                SceneFill.Fill(component);
            if (behaviour != null)
                Refresh(behaviour);
            return component;
        }

        internal static void Attach(GameObject go, Component component)
        {
            component.engineGameObject = go;
            go.engineComponents.Add(component);
            if (component is MonoBehaviour behaviour)
                EngineLoop.behaviours.Add(behaviour);
        }

        // Brings a behaviour's messages up to date with its object's active state and its enabled flag.
        internal static void Refresh(MonoBehaviour behaviour)
        {
            if (behaviour.engineDestroyed || behaviour.engineDestroying || behaviour.engineGameObject == null)
                return;
            bool active = behaviour.engineGameObject.activeInHierarchy;
            if (active && behaviour.engineNeedsFill)
            {
                behaviour.engineNeedsFill = false;
                SceneFill.Fill(behaviour);
            }
            if (active && !behaviour.engineAwoken)
            {
                behaviour.engineAwoken = true;
                Send(behaviour, "Awake");
                if (behaviour.engineDestroyed || behaviour.engineDestroying)
                    return;
                active = behaviour.engineGameObject.activeInHierarchy;
            }
            bool on = active && behaviour.engineEnabled;
            if (on && !behaviour.engineOnEnableCalled)
            {
                behaviour.engineOnEnableCalled = true;
                if (!behaviour.engineStarted && !EngineLoop.pendingStart.Contains(behaviour))
                    EngineLoop.pendingStart.Add(behaviour);
                Send(behaviour, "OnEnable");
            }
            else if (!on && behaviour.engineOnEnableCalled)
            {
                behaviour.engineOnEnableCalled = false;
                Send(behaviour, "OnDisable");
            }
            if (!active)
                behaviour.StopAllCoroutines();
        }

        internal static void RefreshHierarchy(GameObject go)
        {
            var behaviours = new List<MonoBehaviour>();
            CollectBehaviours(go, behaviours);
            foreach (MonoBehaviour behaviour in behaviours)
                if (behaviour.engineNeedsFill && behaviour.engineGameObject.activeInHierarchy)
                {
                    behaviour.engineNeedsFill = false;
                    SceneFill.Fill(behaviour);
                }
            foreach (MonoBehaviour behaviour in behaviours)
                Refresh(behaviour);
        }

        // Fills every behaviour of the hierarchy that waits for its fields, active or not, and those that the filling adds to it.
        internal static void FillHierarchy(GameObject go)
        {
            var behaviours = new List<MonoBehaviour>();
            for (bool filled = true; filled;)
            {
                filled = false;
                behaviours.Clear();
                CollectBehaviours(go, behaviours);
                foreach (MonoBehaviour behaviour in behaviours)
                    if (behaviour.engineNeedsFill)
                    {
                        behaviour.engineNeedsFill = false;
                        SceneFill.Fill(behaviour);
                        filled = true;
                    }
            }
        }

        static void CollectBehaviours(GameObject go, List<MonoBehaviour> into)
        {
            foreach (Component c in go.engineComponents)
                if (c is MonoBehaviour behaviour && !c.engineDestroyed)
                    into.Add(behaviour);
            foreach (Transform child in go.transform.engineChildren)
                CollectBehaviours(child.gameObject, into);
        }

        static void CollectObjects(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform child in go.transform.engineChildren)
                CollectObjects(child.gameObject, into);
        }

        internal static void Destroy(Object target)
        {
            // Everything, the messages included, happens within this call, as with Unity's
            // DestroyImmediate. Unity's Destroy waits until after the current frame's updates.
            if (!Object.Alive(target) || target.engineDestroying)
                return;
            switch (target)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the Transform of '" + target.name + "' is not allowed; destroy its GameObject instead.");
                    break;
                case Component component:
                    DestroyComponent(component);
                    break;
                default:
                    target.engineDestroying = true;
                    Send(target, "OnDisable");
                    Send(target, "OnDestroy");
                    target.engineDestroyed = true;
                    if (target is ScriptableObject asset)
                        EngineLoop.scriptableObjects.Remove(asset);
                    break;
            }
        }

        // OnDisable on every enabled behaviour of the hierarchy, then OnDestroy on every awoken one; then the objects are gone.
        static void DestroyGameObject(GameObject go)
        {
            var objects = new List<GameObject>();
            CollectObjects(go, objects);
            foreach (GameObject o in objects)
                o.engineDestroying = true;
            var behaviours = new List<MonoBehaviour>();
            CollectBehaviours(go, behaviours);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                behaviour.engineDestroying = true;
                if (behaviour.engineOnEnableCalled)
                {
                    behaviour.engineOnEnableCalled = false;
                    Send(behaviour, "OnDisable");
                }
                behaviour.StopAllCoroutines();
            }
            foreach (MonoBehaviour behaviour in behaviours)
                if (behaviour.engineAwoken)
                    Send(behaviour, "OnDestroy");
            foreach (GameObject o in objects)
            {
                foreach (Component c in o.engineComponents)
                    c.engineDestroyed = true;
                o.engineDestroyed = true;
            }
            Transform parent = go.transform.engineParent;
            if (parent != null)
                parent.engineChildren.Remove(go.transform);
            EngineLoop.destroyedSinceCompaction = true;
        }

        static void DestroyComponent(Component component)
        {
            component.engineDestroying = true;
            if (component is MonoBehaviour behaviour)
            {
                if (behaviour.engineOnEnableCalled)
                {
                    behaviour.engineOnEnableCalled = false;
                    Send(behaviour, "OnDisable");
                }
                behaviour.StopAllCoroutines();
                if (behaviour.engineAwoken)
                    Send(behaviour, "OnDestroy");
            }
            component.engineDestroyed = true;
            component.gameObject.engineComponents.Remove(component);
            EngineLoop.destroyedSinceCompaction = true;
        }
    }
}
