/*
 * Serializable RGBA copy of a Unity Color that converts both ways implicitly, so either type can
 * be passed where the other is expected.
 */
using System;
using UnityEngine;

namespace DrateLix.Structures
{
    [Serializable]
    public struct SerializableColor
    {
        public float r;
        public float g;
        public float b;
        public float a;

        /// <summary>
        /// Components are copied as they are, with no clamping to 0..1.
        /// </summary>
        public static implicit operator Color(SerializableColor c) => new Color(c.r, c.g, c.b, c.a);

        public static implicit operator SerializableColor(Color c) => new SerializableColor { r = c.r, g = c.g, b = c.b, a = c.a };
    }
}
