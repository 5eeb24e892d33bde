using System;
using System.Collections.Generic;

/// <summary>
/// A dictionary that can be a serialized field: the concrete dictionaries are declared as
/// [Serializable] subclasses closing its two types.
/// </summary>
[Serializable]
public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
{
}
