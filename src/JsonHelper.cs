using System;
using System.Globalization;

/// <summary>
/// Conversions for values that the JSON reader gives weakly typed (an integer comes as Int64).
/// </summary>
public static class JsonHelper
{
    /// <summary>
    /// The value converted to objectType; for object it stays as read.
    /// </summary>
    public static object ConvertWeaklyTypedValue(object value, Type objectType)
    {
        if (value == null || objectType == typeof(object) || objectType.IsInstanceOfType(value))
        {
            return value;
        }
        return Convert.ChangeType(value, objectType, CultureInfo.InvariantCulture);
    }
}
