/*
 * Read-only Json.NET converter for Int32, Int64 and object targets. Integer tokens go through
 * JsonHelper.ConvertWeaklyTypedValue with the target type, float tokens become single-precision
 * floats, and any other token is deserialized by the serializer as usual.
 */
using System;
using Newtonsoft.Json;

public class JsonInt64Converter : JsonConverter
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
        if(reader.TokenType == JsonToken.Integer)
        {
            return JsonHelper.ConvertWeaklyTypedValue(reader.Value, objectType);
        }

        if(reader.TokenType == JsonToken.Float)
        {
            // Convert.ToSingle narrows the reader's value to float, so digits beyond float
            // precision are lost.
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
