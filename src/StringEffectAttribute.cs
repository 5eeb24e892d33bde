/*
 * Stores one string per source name and reports HasValue while any source remains. The first value
 * added for a source wins, and adding the same name again is ignored until RemoveSource drops it.
 */
using System.Collections.Generic;
using System.Linq;

public class StringEffectAttribute : IEffectAttribute
{
    public bool isEmpty;
    public Dictionary<string, string> Sources { get; private set; }

    public StringEffectAttribute()
    {
        isEmpty = true;
        Sources = new Dictionary<string, string>();
    }

    public bool HasValue()
    {
        return !isEmpty;
    }

    public void AddSource(string sourceName, string value)
    {
        if (!Sources.ContainsKey(sourceName))
        {
            Sources.Add(sourceName, value);
            isEmpty = false;
        }
    }

    public void RemoveSource(string sourceName)
    {
        if (Sources.ContainsKey(sourceName))
        {
            Sources.Remove(sourceName);
            // isEmpty goes back to true only when the last source is removed.
            if (Sources.Keys.Count == 0) isEmpty = true;
        }
    }

    public string[] GetValues()
    {
        return Sources.Values.ToArray();
    }

    public IEffectAttribute Clone()
    {
        // The copy gets its own dictionary; string values need no deeper copy.
        return new StringEffectAttribute
        {
            isEmpty = this.isEmpty,
            Sources = this.Sources.ToDictionary(x => x.Key, x => x.Value) // Custom deep copy for dictionary
        };
    }
}
