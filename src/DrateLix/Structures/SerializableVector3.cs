/*
 * Serializable 3D vector that converts implicitly to and from Vector3, for storing positions in
 * saved data. It has display text, JSON array text and subtraction that converts to Vector3 first.
 */
using System;
using UnityEngine;

namespace DrateLix.Structures
{
    [Serializable]
    public struct SerializableVector3
    {
        public float x;
        public float y;
        public float z;

        public SerializableVector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public SerializableVector3(Vector3 v) : this(v.x, v.y, v.z)
        {
        }

        /// <summary>
        /// Uses the current culture, so on some machines the decimal point is a comma.
        /// </summary>
        public override string ToString() => $"({x}, {y}, {z})";

        /// <summary>
        /// Invariant formatting always writes a dot as the decimal point, so (1.5, 0, -2) becomes
        /// [1.5, 0, -2] on any machine.
        /// </summary>
        public string ToJson() => FormattableString.Invariant($"[{x}, {y}, {z}]");

        // Mixed overloads keep a SerializableVector3 and a Vector3 from matching both types' operators.
        public static Vector3 operator -(SerializableVector3 a, SerializableVector3 b) => (Vector3)a - (Vector3)b;

        public static Vector3 operator -(SerializableVector3 a, Vector3 b) => (Vector3)a - b;

        public static Vector3 operator -(Vector3 a, SerializableVector3 b) => a - (Vector3)b;

        public static implicit operator Vector3(SerializableVector3 v) => new Vector3(v.x, v.y, v.z);

        public static implicit operator SerializableVector3(Vector3 v) => new SerializableVector3(v.x, v.y, v.z);
    }
}
