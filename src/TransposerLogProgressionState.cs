/*
 * Holds transposer log entries keyed by string id. The parameterless constructor leaves the
 * dictionary null, while the JSON constructor stores the deserialized dictionary.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

[Serializable]
public class TransposerLogProgressionState
{
    public Dictionary<string, TransposerLogEntry> tranposerLogEntries;

    public TransposerLogProgressionState() { }

    [JsonConstructor]
    public TransposerLogProgressionState(Dictionary<string, TransposerLogEntry> tranposerLogEntries)
    {
        this.tranposerLogEntries = tranposerLogEntries;
    }
}
