/*
 * Hierarchy node built on two Unity matrices. m_localToWorldMatrix holds the world pose.
 * m_worldToLocalMatrix is used as the pose relative to the parent: localPosition reads its
 * translation, and UpdateLocalPosition multiplies it by the parent's world matrix. Changing
 * position or localPosition re-applies each child's localPosition, so world positions follow down
 * the tree. The static helpers build rotation, scale, translation and TRS matrices by hand.
 */
using DrateLix.ComponentModel.Debug;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.ComponentModel
{
    public sealed class Transform : Component
    {
        /// <summary>
        /// Both matrices start as identity, so a new transform sits at the origin with no rotation
        /// and unit scale.
        /// </summary>
        private Matrix4x4 m_localToWorldMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one);
        private Matrix4x4 m_worldToLocalMatrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one);
        private Transform m_parent;
        private readonly List<Transform> m_children = new List<Transform>();


        public Matrix4x4 localToWorldMatrix
        {
            get { return m_localToWorldMatrix; }
        }


        public Matrix4x4 worldToLocalMatrix
        {
            get { return m_worldToLocalMatrix; }
        }


        public IEnumerable<Transform> children
        {
            get { return m_children; }
        }


        /// <summary>
        /// The setter only moves this transform between children lists; neither matrix is
        /// recomputed. Assigning the same parent again removes it and adds it back, so the list
        /// holds no duplicate.
        /// </summary>
        public Transform parent
        {
            get { return m_parent; }
            set
            {
                if (value == null)
                {
                    m_parent?.m_children.Remove(this);
                }
                else
                {
                    m_parent?.m_children.Remove(this);
                    value.m_children.Add(this);
                }

                m_parent = value;
            }
        }


        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent = parent;
        }


        public override void Start()
        {
            base.Start();
        }


        /// <summary>
        /// Each child transform is destroyed with Destroy(true) before the list is cleared.
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();

            for (int i = 0; i < m_children.Count; i++)
            {
                m_children[i].Destroy(true);
            }

            m_children.Clear();
        }


        public Vector3 position
        {
            get { return (Vector3)m_localToWorldMatrix.GetColumn(3); }
            set
            {
                m_localToWorldMatrix.SetColumn(3, new Vector4(value.x, value.y, value.z, 1f));
                if (parent != null)
                {
                    // With a parent, the relative matrix becomes the inverse of the parent's world
                    // matrix times a pure translation to the new world position.
                    m_worldToLocalMatrix = parent.localToWorldMatrix.inverse * Matrix4x4.Translate(value);
                }
                else
                {
                    m_worldToLocalMatrix.SetColumn(3, new Vector4(value.x, value.y, value.z, 1f));
                }

                for (int i = 0; i < m_children.Count; i++)
                {
                    Transform child = m_children[i];
                    // Re-assigning a child's own localPosition recomputes its world matrix from
                    // this updated one. For example, with a parent moved from (1,0,0) to (5,0,0)
                    // and a child local offset of (2,0,0), the child's world position goes from
                    // (3,0,0) to (7,0,0).
                    child.localPosition = child.localPosition;
                }
            }
        }


        /// <summary>
        /// The setter recurses: each child's localPosition setter updates that child's own children
        /// in turn.
        /// </summary>
        public Vector3 localPosition
        {
            get { return (Vector3)m_worldToLocalMatrix.GetColumn(3); }
            set
            {
                UpdateLocalPosition(value);
                for (int i = 0; i < m_children.Count; i++)
                {
                    Transform child = m_children[i];
                    child.localPosition = child.localPosition;
                }
            }
        }


        /// <summary>
        /// Only this transform's matrices change here; child propagation is left to the setters
        /// that call it.
        /// </summary>
        private void UpdateLocalPosition(Vector3 value)
        {
            m_worldToLocalMatrix.SetColumn(3, new Vector4(value.x, value.y, value.z, 1f));
            if (parent != null)
            {
                m_localToWorldMatrix = parent.localToWorldMatrix * worldToLocalMatrix;
            }
            else
            {
                // A root has no parent, so its world matrix equals its relative one.
                m_localToWorldMatrix = m_worldToLocalMatrix;
            }
        }


        public Quaternion rotation
        {
            get { return m_localToWorldMatrix.rotation; }
            set
            {
                // The world matrix is rebuilt from the current position and lossyScale. The local
                // matrix is then rewritten relative to the parent, or equals the world one for a root.
                m_localToWorldMatrix = Matrix4x4.TRS(position, value, lossyScale);
                if (parent == null)
                {
                    m_worldToLocalMatrix = m_localToWorldMatrix;
                }
                else
                {
                    m_worldToLocalMatrix = parent.localToWorldMatrix.inverse * m_localToWorldMatrix;
                }
            }
        }


        public Quaternion localRotation
        {
            get { return m_worldToLocalMatrix.rotation; }
            set { }
        }


        public Vector3 lossyScale
        {
            get { return m_localToWorldMatrix.lossyScale; }
            set { }
        }


        public Vector3 localScale
        {
            get { return worldToLocalMatrix.lossyScale; }
            set { }
        }


        /// <summary>
        /// Angles are in radians. For example, RotateZ(π/2) has cos 0 and sin 1, so it maps (1,0,0)
        /// to (0,1,0).
        /// </summary>
        public static Matrix4x4 RotateX(float aAngleRad)
        {
            Matrix4x4 m = Matrix4x4.identity;
            m.m11 = m.m22 = Mathf.Cos(aAngleRad);
            m.m21 = Mathf.Sin(aAngleRad);
            m.m12 = -m.m21;
            return m;
        }


        public static Matrix4x4 RotateY(float aAngleRad)
        {
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = m.m22 = Mathf.Cos(aAngleRad);
            m.m02 = Mathf.Sin(aAngleRad);
            m.m20 = -m.m02;
            return m;
        }


        public static Matrix4x4 RotateZ(float aAngleRad)
        {
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = m.m11 = Mathf.Cos(aAngleRad);
            m.m10 = Mathf.Sin(aAngleRad);
            m.m01 = -m.m10;
            return m;
        }


        /// <summary>
        /// The input is in degrees and is converted to radians first. The product Y·X·Z applies the
        /// Z rotation to a column vector first, then X, then Y.
        /// </summary>
        public static Matrix4x4 Rotate(Vector3 aEulerAngles)
        {
            Vector3 angles = aEulerAngles * Mathf.Deg2Rad;
            return RotateY(angles.y) * RotateX(angles.x) * RotateZ(angles.z);
        }


        public static Matrix4x4 Scale(Vector3 aScale)
        {
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = aScale.x;
            m.m11 = aScale.y;
            m.m22 = aScale.z;
            return m;
        }


        /// <summary>
        /// The offset goes into the fourth column, the same column position reads.
        /// </summary>
        public static Matrix4x4 Translate(Vector3 aPosition)
        {
            Matrix4x4 m = Matrix4x4.identity;
            m.m03 = aPosition.x;
            m.m13 = aPosition.y;
            m.m23 = aPosition.z;
            return m;
        }


        /// <summary>
        /// Applied to a point, the scale acts first, then the rotation, then the translation.
        /// </summary>
        public static Matrix4x4 TRS(Vector3 aPos, Vector3 aEuler, Vector3 aScale)
        {
            return Translate(aPos) * Rotate(aEuler) * Scale(aScale);
        }
    }
}
