using Newtonsoft.Json;
using System;

/// <summary>
/// With CanWrite false the serializer writes values itself and never calls WriteJson. Integers
/// become Int32 unless the target is Int64; Convert.ToInt32 throws OverflowException outside that range.
/// </summary>
public class JsonInt32Converter : JsonConverter
{
    public override bool CanWrite
    {
        get { return false; }
    }

    public override void WriteJson(JsonWriter writer, object value, Newtonsoft.Json.JsonSerializer serializer)
    {
        throw new NotSupportedException();
    }

    public override object ReadJson(JsonReader reader, Type objectType, object existingValue, Newtonsoft.Json.JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Integer)
        {
            if (objectType == typeof(Int64))
            {
                return Convert.ToInt64(reader.Value);
            }
            return Convert.ToInt32(reader.Value);
        }

        if (reader.TokenType == JsonToken.Float)
        {
            return Convert.ToSingle(reader.Value);
        }

        return serializer.Deserialize(reader);
    }

    public override bool CanConvert(Type objectType)
    {
        return objectType == typeof(Int32) ||
               objectType == typeof(Int64) ||
               objectType == typeof(Object);
    }
}
