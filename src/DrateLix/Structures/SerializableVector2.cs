/*
 * Serializable 2D vector that converts implicitly to and from Vector2, so it can be stored in
 * saved data while the maths runs on Vector2. Subtraction and equality convert first, so they
 * return Vector2 results and follow Vector2's rules.
 */
using System;
using UnityEngine;

namespace DrateLix.Structures
{
    [Serializable]
    public struct SerializableVector2
    {
        public float x;
        public float y;

        public SerializableVector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public SerializableVector2(Vector2 v) : this(v.x, v.y)
        {
        }

        /// <summary>
        /// Changes this copy in place, which on a struct affects only the variable, field or array
        /// element it is called on.
        /// </summary>
        public void Set(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        /// <summary>
        /// Formats the floats with the current culture, so the decimal separator follows the
        /// machine's settings.
        /// </summary>
        public override string ToString() => $"({x}, {y})";

        // Mixed overloads keep a SerializableVector2 and a Vector2 from matching both types' operators.
        public static Vector2 operator -(SerializableVector2 a, SerializableVector2 b) => (Vector2)a - (Vector2)b;

        public static Vector2 operator -(SerializableVector2 a, Vector2 b) => (Vector2)a - b;

        public static Vector2 operator -(Vector2 a, SerializableVector2 b) => a - (Vector2)b;

        /// <summary>
        /// Vector2 equality is approximate, so two vectors whose difference is tiny compare equal
        /// even if their fields differ.
        /// </summary>
        public static bool operator ==(SerializableVector2 a, SerializableVector2 b) => (Vector2)a == (Vector2)b;

        public static bool operator !=(SerializableVector2 a, SerializableVector2 b) => !(a == b);

        public static implicit operator Vector2(SerializableVector2 v) => new Vector2(v.x, v.y);

        public static implicit operator SerializableVector2(Vector2 v) => new SerializableVector2(v.x, v.y);
    }
}
