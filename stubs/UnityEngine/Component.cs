// Stand-in for Unity's UnityEngine.Component and UnityEngine.Behaviour: a part attached to a GameObject, and one that can be enabled or disabled.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject engineGameObject;

        public GameObject gameObject
        {
            get { return engineGameObject; }
        }

        public Transform transform
        {
            get { return engineGameObject != null ? engineGameObject.transform : null; }
        }

        public override string name
        {
            get { return engineGameObject != null ? engineGameObject.name : base.name; }
            set
            {
                if (engineGameObject != null)
                    engineGameObject.name = value;
                else
                    base.name = value;
            }
        }

        public string tag
        {
            get { return gameObject.tag; }
            set { gameObject.tag = value; }
        }

        public bool CompareTag(string tag)
        {
            return gameObject.CompareTag(tag);
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public Component GetComponent(Type type)
        {
            return gameObject.GetComponent(type);
        }

        public bool TryGetComponent<T>(out T component)
        {
            return gameObject.TryGetComponent(out component);
        }

        public T[] GetComponents<T>()
        {
            return gameObject.GetComponents<T>();
        }

        public Component[] GetComponents(Type type)
        {
            return gameObject.GetComponents(type);
        }

        public T GetComponentInChildren<T>()
        {
            return gameObject.GetComponentInChildren<T>(false);
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentInChildren<T>(includeInactive);
        }

        public Component GetComponentInChildren(Type type)
        {
            return gameObject.GetComponentInChildren(type, false);
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            return gameObject.GetComponentInChildren(type, includeInactive);
        }

        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            gameObject.GetComponentsInChildren(includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            return gameObject.GetComponentInParent<T>(false);
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            return gameObject.GetComponentInParent<T>(includeInactive);
        }

        public Component GetComponentInParent(Type type)
        {
            return gameObject.GetComponentInParent(type, false);
        }

        public T[] GetComponentsInParent<T>()
        {
            return gameObject.GetComponentsInParent<T>(false);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInParent<T>(includeInactive);
        }
    }

    public class Behaviour : Component
    {
        internal bool engineEnabled = true;

        // Enabling or disabling calls OnEnable/OnDisable on a MonoBehaviour whose GameObject is active.
        public bool enabled
        {
            get { return engineEnabled; }
            set
            {
                if (engineEnabled == value)
                    return;
                engineEnabled = value;
                if (this is MonoBehaviour behaviour && engineGameObject != null)
                    Lifecycle.Refresh(behaviour);
            }
        }

        public bool isActiveAndEnabled
        {
            get { return engineEnabled && engineGameObject != null && engineGameObject.activeInHierarchy; }
        }
    }
}
