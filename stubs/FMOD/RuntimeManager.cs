// Stand-in for FMOD's Unity integration (FMODUnity): RuntimeManager, EventReference, EventNotFoundException. No banks are loaded: every event with a GUID exists, an empty reference is not found; nothing is heard.
using System;
using System.Collections.Generic;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    [Serializable]
    public struct EventReference
    {
        public Guid Guid;
        public string Path;

        public override string ToString() => string.IsNullOrEmpty(Path) ? Guid.ToString() : Path;
    }

    public class EventNotFoundException : Exception
    {
        public EventNotFoundException(string message) : base("[FMOD] Event not found: " + message)
        {
        }
    }

    public static class RuntimeManager
    {
        static readonly Dictionary<string, Bus.State> buses = new Dictionary<string, Bus.State>();

        static RuntimeManager()
        {
            EngineLoop.Cleared += () =>
            {
                buses.Clear();
                EventInstance.live.Clear();
            };
        }

        public static EventInstance CreateInstance(Guid guid)
        {
            if (guid == Guid.Empty)
                throw new EventNotFoundException(guid.ToString());
            return new EventInstance(guid);
        }

        public static EventInstance CreateInstance(EventReference eventReference)
        {
            try
            {
                return CreateInstance(eventReference.Guid);
            }
            catch (EventNotFoundException)
            {
                throw new EventNotFoundException(eventReference.ToString());
            }
        }

        // A fire-and-forget instance, played through at once since nothing is heard; a missing event is only warned about, as FMOD's PlayOneShot does.
        public static void PlayOneShot(EventReference eventReference)
        {
            try
            {
                EventInstance instance = CreateInstance(eventReference);
                instance.start();
                instance.release();
                instance.stop(STOP_MODE.IMMEDIATE);
            }
            catch (EventNotFoundException e)
            {
                Debug.LogWarning(e.Message);
            }
        }

        public static Bus GetBus(string path)
        {
            if (!buses.TryGetValue(path, out Bus.State state))
                buses[path] = state = new Bus.State { path = path };
            return new Bus(state);
        }
    }
}
