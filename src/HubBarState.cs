/*
 * Serializable hub bar state that maps each prop name to a level, and for interactible props to a
 * level and a pose. Newtonsoft uses the constructors marked JsonConstructor when it deserializes.
 * The parameterless constructors are for code: the outer one creates empty dictionaries, and
 * InteractibleState defaults to -1 and -1.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable]
public class HubBarState
{
    public Dictionary<string, int> staticPropStates;
    public Dictionary<string, InteractibleState> interactiblePropStates;

    [Serializable]
    public class InteractibleState
    {
        public int level;
        public int pose;

        [JsonConstructor]
        public InteractibleState(int level, int pose)
        {
            this.level = level;
            this.pose = pose;
        }

        public InteractibleState()
        {
            // -1 matches the unapplied sentinel that HubBarManager uses.
            level = -1;
            pose = -1;
        }
    }

    [JsonConstructor]
    public HubBarState(Dictionary<string, int> staticPropStates, Dictionary<string, InteractibleState> interactiblePropStates)
    {
        this.staticPropStates = staticPropStates;
        this.interactiblePropStates = interactiblePropStates;
    }

    public HubBarState()
    {
        // Empty dictionaries let callers add entries straight away, as DebugInitializeBarState
        // does.
        staticPropStates = new Dictionary<string, int>();
        interactiblePropStates = new Dictionary<string, InteractibleState>();
    }
}
