/*
 * Concrete serializable dictionary type mapping string keys to BarInteractibleProp values.
 */
using System;

namespace Mitevel.Collections
{
    [Serializable]
    public class StringBarInteractiblePropDict : SerializableDictionary<string, BarInteractibleProp>
    {
    }
}
