using System;

namespace Mitevel.Basics
{
    /// <summary>
    /// A string array held in an object, so that it can be shared and replaced as a whole, and
    /// serialized as {"value":[...]}.
    /// </summary>
    [Serializable]
    public class StringArrayWrapper
    {
        public string[] value;

        public StringArrayWrapper(string[] value)
        {
            this.value = value;
        }
    }
}
