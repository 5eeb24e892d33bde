/*
 * Concrete serializable dictionary type mapping string keys to BarStaticProp values.
 */
using System;

namespace Mitevel.Collections
{
    [Serializable]
    public class StringBarStaticPropDict : SerializableDictionary<string, BarStaticProp>
    {
    }
}
