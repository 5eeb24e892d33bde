// Stand-in for FMOD's Studio API (FMOD, FMOD.Studio): event instances and buses keep their state (started, stopped, released, volume); nothing is heard.
using System.Collections.Generic;

namespace FMOD
{
    public enum RESULT
    {
        OK,
        ERR_INVALID_HANDLE
    }
}

namespace FMOD.Studio
{
    public enum STOP_MODE
    {
        ALLOWFADEOUT,
        IMMEDIATE
    }

    public struct EventInstance
    {
        // What the FMOD system keeps for one instance; a default EventInstance has none (an invalid handle).
        internal sealed class State
        {
            public System.Guid eventGuid;
            public bool playing;
            public float volume = 1f;
            public bool released;
        }

        internal static readonly List<State> live = new List<State>();

        internal State state;

        internal EventInstance(System.Guid eventGuid)
        {
            state = new State { eventGuid = eventGuid };
            live.Add(state);
        }

        // A released instance stays valid until it has stopped.
        bool isValid() => state != null && (!state.released || state.playing);

        public RESULT start()
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.playing = true;
            return RESULT.OK;
        }

        // Stopping a released instance frees it, as FMOD does once a released instance stops.
        public RESULT stop(STOP_MODE mode)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.playing = false;
            if (state.released) live.Remove(state);
            return RESULT.OK;
        }

        public RESULT release()
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.released = true;
            if (!state.playing) live.Remove(state);
            return RESULT.OK;
        }

        public RESULT setVolume(float volume)
        {
            if (!isValid()) return RESULT.ERR_INVALID_HANDLE;
            state.volume = volume;
            return RESULT.OK;
        }
    }

    public struct Bus
    {
        internal sealed class State
        {
            public string path;
            public float volume = 1f;
        }

        internal State state;

        internal Bus(State state)
        {
            this.state = state;
        }

        public RESULT setVolume(float volume)
        {
            if (state == null) return RESULT.ERR_INVALID_HANDLE;
            state.volume = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume)
        {
            volume = state?.volume ?? 0f;
            return state == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        // Which bus an event is routed to comes from the banks, which are not here: only the master bus ("bus:/") knows its events, all of them.
        public RESULT stopAllEvents(STOP_MODE stopMode)
        {
            if (state == null) return RESULT.ERR_INVALID_HANDLE;
            if (state.path == "bus:/")
                foreach (EventInstance.State e in EventInstance.live.ToArray())
                    new EventInstance { state = e }.stop(stopMode);
            return RESULT.OK;
        }
    }
}
