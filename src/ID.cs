using System;
using Newtonsoft.Json;

/// <summary>
/// An identifier made of one int. Subclasses hand out their values with SetID and say which
/// values are real. Two ids with the same Value are equal, with == as with Equals, so an id works
/// as a dictionary key.
/// </summary>
[Serializable]
public abstract class ID : IEquatable<ID>
{
    [JsonProperty]
    public int Value { get; protected set; }

    protected abstract void SetID();

    public abstract bool IsReal();

    public bool Equals(ID other)
    {
        return !ReferenceEquals(other, null) && Value == other.Value;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as ID);
    }

    public override int GetHashCode()
    {
        return Value;
    }

    public static bool operator ==(ID a, ID b)
    {
        return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
    }

    public static bool operator !=(ID a, ID b)
    {
        return !(a == b);
    }
}
