using System;
using System.Globalization;

namespace Mitevel.Transposition
{
    /// <summary>
    /// One value an effect works with, for one attribute. Values keep one of three forms: a whole
    /// number as a long, a ratio as a float, or a text; other number types are brought to the
    /// first two, so that readers can unbox them as long or float.
    /// </summary>
    public class Modifier
    {
        public string ModifiedAttribute { get; private set; }
        public object Value { get; private set; }
        /// <summary>
        /// Set once the value has been changed from the effect's data, so only changed values are
        /// saved.
        /// </summary>
        public bool HasValueBeenModified { get; private set; }

        public void SetValue(object value)
        {
            Value = Normalize(value);
        }

        public void SetValueModified()
        {
            HasValueBeenModified = true;
        }

        public Modifier Clone()
        {
            Modifier clone = new Modifier(ModifiedAttribute, Value);
            clone.HasValueBeenModified = HasValueBeenModified;
            return clone;
        }

        /// <summary>
        /// Whole numbers become longs and decimals floats; a text that reads as a number is taken
        /// as that number.
        /// </summary>
        private static object Normalize(object value)
        {
            switch (value)
            {
                case int i: return (long)i;
                case short s: return (long)s;
                case byte b: return (long)b;
                case double d: return (float)d;
                case decimal m: return (float)m;
                case string text:
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l))
                        return l;
                    if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f))
                        return f;
                    return text;
                default: return value;
            }
        }

        public Modifier(string modifiedAttribute, object value)
        {
            ModifiedAttribute = modifiedAttribute;
            Value = Normalize(value);
            HasValueBeenModified = false;
        }

        public Modifier(ModifierData data) : this(data.modifiedAttribute, data.value)
        {
        }
    }
}
