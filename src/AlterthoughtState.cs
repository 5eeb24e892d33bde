/*
 * Keeps per-save attribute values keyed by string id and falls back to built-in defaults when a
 * saved entry is missing. Only the saved dictionary carries JsonProperty, so the defaults are
 * never written out and are rebuilt each time the JSON constructor runs.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Mitevel.Basics;

[Serializable]
public class AlterthoughtState
{
    public const string MAX_PATIENT_CAPACITY = "Max patient capacity";
    public const string MAINTENANCE_TIME = "Maintenance time";
    
    [JsonProperty]
    private Dictionary<string, Mitevel.Attribute> alterthoughtAttributes;

    private Dictionary<string, Mitevel.Attribute> _defaultAlterthoughtAttributes;

    public Mitevel.Attribute GetAttribute(string id)
    {
        // Saved values take priority over defaults for the same id, and an id found in neither
        // dictionary returns null.
        if (alterthoughtAttributes.ContainsKey(id))
            return alterthoughtAttributes[id];
        
        if (_defaultAlterthoughtAttributes.ContainsKey(id))
            return _defaultAlterthoughtAttributes[id];

        return null;
    }

    [JsonConstructor()]
    public AlterthoughtState(Dictionary<string, Mitevel.Attribute> alterthoughtAttributes)
    {
        this.alterthoughtAttributes = alterthoughtAttributes ?? new Dictionary<string, Mitevel.Attribute>();

        _defaultAlterthoughtAttributes = new()
        {
            { MAX_PATIENT_CAPACITY, new Mitevel.Attribute(5)},
            { MAINTENANCE_TIME, new Mitevel.Attribute(3)}
        };
    }

    public AlterthoughtState()
    {
    }
}
