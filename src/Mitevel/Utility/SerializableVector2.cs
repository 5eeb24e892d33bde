using System;
using UnityEngine;

namespace Mitevel.Utility
{
    /// <summary>
    /// A Vector2 that plain serializers can write, as {"x":..,"y":..}. It converts to and from
    /// Vector2, and to Vector3 with z = 0.
    /// </summary>
    [Serializable]
    public class SerializableVector2
    {
        public float x;
        public float y;

        public SerializableVector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static explicit operator SerializableVector2(Vector2 vector)
        {
            return new SerializableVector2(vector.x, vector.y);
        }

        public static implicit operator Vector2(SerializableVector2 vector)
        {
            return new Vector2(vector.x, vector.y);
        }

        public static implicit operator Vector3(SerializableVector2 vector)
        {
            return new Vector3(vector.x, vector.y, 0f);
        }
    }
}
