// Stand-in for Unity's UnityEngine.ScriptableObject: a data object outside any scene; CreateInstance makes one with its serialized data fields filled as Unity's serializer leaves them, and calls its Awake and OnEnable.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)CreateInstance(typeof(T));
        }

        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type))
            {
                Debug.LogError("ScriptableObject.CreateInstance: " + type + " is not a concrete ScriptableObject type.");
                return null;
            }
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            instance.name = "";
            EngineLoop.scriptableObjects.Add(instance);
            SceneFill.FillAsset(instance);
            Lifecycle.Send(instance, "Awake");
            Lifecycle.Send(instance, "OnEnable");
            return instance;
        }
    }
}
