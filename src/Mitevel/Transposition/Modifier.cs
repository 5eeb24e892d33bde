using System;
using System.Globalization;

namespace Mitevel.Transposition
{
    /// <summary>
    /// One value an effect works with, for one attribute: a whole number (an int, or a long when
    /// it doesn't fit or code set one), a ratio as a float, or a text (such as a tile effect id).
    /// It is dynamic, so that readers can compare it with numbers and cast a whole number to int
    /// or long whichever it holds.
    /// </summary>
    public class Modifier
    {
        public string ModifiedAttribute { get; private set; }
        public dynamic Value { get; private set; }
        /// <summary>
        /// Set once the value has been changed from the effect's data, so only changed values are
        /// saved.
        /// </summary>
        public bool HasValueBeenModified { get; private set; }

        /// <summary>
        /// A double is kept as a float, as ratios are read.
        /// </summary>
        public void SetValue(object value)
        {
            Value = value is double || value is decimal ? Convert.ToSingle(value, CultureInfo.InvariantCulture) : value;
        }

        public void SetValueModified()
        {
            HasValueBeenModified = true;
        }

        public Modifier Clone()
        {
            Modifier clone = new Modifier(ModifiedAttribute, (object)Value);
            clone.HasValueBeenModified = HasValueBeenModified;
            return clone;
        }

        /// <summary>
        /// Reads a value as data files give it (a JSON number comes as a long or a double, a text
        /// may hold a number): whole numbers that fit become ints, decimals floats.
        /// </summary>
        internal static object ReadDataValue(object value)
        {
            switch (value)
            {
                case long l:
                    return l >= int.MinValue && l <= int.MaxValue ? (object)(int)l : l;
                case double d:
                    return (float)d;
                case decimal m:
                    return (float)m;
                case string text:
                    if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long whole))
                        return ReadDataValue(whole);
                    if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float ratio))
                        return ratio;
                    return text;
                default:
                    return value;
            }
        }

        public Modifier(string modifiedAttribute, object value)
        {
            ModifiedAttribute = modifiedAttribute;
            SetValue(value);
            HasValueBeenModified = false;
        }

        public Modifier(ModifierData data) : this(data.modifiedAttribute, ReadDataValue(data.value))
        {
        }
    }
}
