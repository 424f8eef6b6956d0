/*
 * Snapshot of a rotation, world position and scale that maps local points to world space without
 * the Transform.
 */
using System;
using UnityEngine;

namespace DrateLix.Structures
{
    /// <summary>
    /// A copy of a transform's world pose, readable off the main thread.
    /// </summary>
    [Serializable]
    public struct TransformInfo
    {
        public Quaternion rotation;
        public Vector3 position;
        public Vector3 scale;

        /// <summary>
        /// lossyScale only approximates world scale, so a skewed parent chain is not reproduced.
        /// </summary>
        public TransformInfo(Transform transform) : this(transform.rotation, transform.position, transform.lossyScale)
        {
        }

        public TransformInfo(Quaternion rotation, Vector3 position) : this(rotation, position, Vector3.one)
        {
        }

        public TransformInfo(Quaternion rotation, Vector3 position, Vector3 scale)
        {
            this.rotation = rotation;
            this.position = position;
            this.scale = scale;
        }

        /// <summary>
        /// Scales, rotates, then offsets. For example, scale (2,1,1), no rotation, position (0,0,5)
        /// and point (1,0,0) give (2,0,5).
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(scale, point);
    }
}
