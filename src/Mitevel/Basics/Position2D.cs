using System;
using System.ComponentModel;
using System.Globalization;
using Newtonsoft.Json;
using UnityEngine;

namespace Mitevel.Basics
{
    /// <summary>
    /// Grid coordinates. Two positions with the same x and y are equal and hash alike, so a
    /// position works as a dictionary key and with ==. It is read from and written to JSON as
    /// {"x":..,"y":..}. invalid (-1, -1) stands for "no position".
    /// </summary>
    [Serializable]
    [TypeConverter(typeof(KeyConverter)), JsonConverter(typeof(ValueConverter))]
    public class Position2D : IEquatable<Position2D>
    {
        // A position is immutable, so reading one always makes a new one (never fills the object a
        // field already holds, such as the shared invalid).
        public class ValueConverter : JsonConverter<Position2D>
        {
            public override void WriteJson(JsonWriter writer, Position2D value, Newtonsoft.Json.JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("x");
                writer.WriteValue(value.x);
                writer.WritePropertyName("y");
                writer.WriteValue(value.y);
                writer.WriteEndObject();
            }

            public override Position2D ReadJson(JsonReader reader, Type objectType, Position2D existingValue, bool hasExistingValue, Newtonsoft.Json.JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;
                Newtonsoft.Json.Linq.JObject json = Newtonsoft.Json.Linq.JObject.Load(reader);
                return new Position2D((int)json["x"], (int)json["y"]);
            }
        }

        // As a dictionary key in JSON a position is written as its ToString, "(x, y)", and read back from it.
        public class KeyConverter : TypeConverter
        {
            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            {
                return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
            }

            public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            {
                if (!(value is string text))
                    return base.ConvertFrom(context, culture, value);
                string[] parts = text.Trim('(', ')', ' ').Split(',');
                return new Position2D(int.Parse(parts[0].Trim(), CultureInfo.InvariantCulture), int.Parse(parts[1].Trim(), CultureInfo.InvariantCulture));
            }
        }

        public static readonly Position2D invalid = new Position2D(-1, -1);
        public static readonly Position2D zero = new Position2D(0, 0);

        public readonly int x;
        public readonly int y;

        public Position2D(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public Position2D(float x, float y) : this(Mathf.RoundToInt(x), Mathf.RoundToInt(y))
        {
        }

        public bool Equals(Position2D other)
        {
            return !ReferenceEquals(other, null) && x == other.x && y == other.y;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Position2D);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y);
        }

        public static bool operator ==(Position2D a, Position2D b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(Position2D a, Position2D b)
        {
            return !(a == b);
        }

        public static Position2D operator +(Position2D a, Position2D b)
        {
            return new Position2D(a.x + b.x, a.y + b.y);
        }

        public static Position2D operator -(Position2D a, Position2D b)
        {
            return new Position2D(a.x - b.x, a.y - b.y);
        }

        // A world or float grid position is taken to its nearest tile, as the callers that sample
        // along a line expect (they keep only samples close to a tile's centre).
        public static implicit operator Position2D(Vector2 v)
        {
            return new Position2D(v.x, v.y);
        }

        public static implicit operator Position2D(Vector2Int v)
        {
            return new Position2D(v.x, v.y);
        }

        public static implicit operator Vector2(Position2D p)
        {
            return new Vector2(p.x, p.y);
        }

        public static implicit operator Vector3(Position2D p)
        {
            return new Vector3(p.x, p.y, 0f);
        }

        public static implicit operator Vector2Int(Position2D p)
        {
            return new Vector2Int(p.x, p.y);
        }

        public override string ToString()
        {
            return "(" + x + ", " + y + ")";
        }
    }
}
