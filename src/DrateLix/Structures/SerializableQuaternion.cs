/*
 * Serializable copy of a Quaternion's four components that converts implicitly both ways, so
 * stored rotations can be read and written as Unity quaternions.
 */
using System;
using UnityEngine;

namespace DrateLix.Structures
{
    [Serializable]
    public struct SerializableQuaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public SerializableQuaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        /// <summary>
        /// Components are copied as they are, with no normalizing.
        /// </summary>
        public static implicit operator Quaternion(SerializableQuaternion q) => new Quaternion(q.x, q.y, q.z, q.w);

        public static implicit operator SerializableQuaternion(Quaternion q) => new SerializableQuaternion(q.x, q.y, q.z, q.w);
    }
}
