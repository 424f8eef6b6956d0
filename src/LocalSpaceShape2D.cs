/*
 * Wraps a serialized shape whose points are stored relative to a transform, and converts world
 * positions in and out of that space. Reads and writes take one of two paths. With rotation flags
 * on, a matrix is built from the transform's position, its per-axis modified euler angles and unit
 * scale. Otherwise the transform's own TransformPoint and InverseTransformPoint are used.
 * m_transformOffset is subtracted on writes and added on reads, and the plane projection applies
 * only to reads on the non-flag path. Other point operations, selection and render state are
 * forwarded to the wrapped shape unchanged.
 */
using System;
using UnityEngine;
using Geometry;

[Serializable]
public class LocalSpaceShape2D : IGenericShape
{
    /// <summary>
    /// Per-axis rule for euler angles in degrees. Index 0, 1 and 2 of m_modifiers control x, y and
    /// z, so the array must hold at least three entries.
    /// </summary>
    [Serializable]
    public class Vector3ValueModifier
    {
        public enum Modifier { Keep, Add, Override }

        public Vector3 value => m_value;
        public Vector3 m_value = new Vector3();
        public Modifier[] m_modifiers = new Modifier[3];

        public float GetX(Vector3 input) => GetValue(m_modifiers[0], input.x, m_value.x);
        public float GetY(Vector3 input) => GetValue(m_modifiers[1], input.y, m_value.y);
        public float GetZ(Vector3 input) => GetValue(m_modifiers[2], input.z, m_value.z);

        /// <summary>
        /// With an input of 30 and a modifier value of 10, Keep returns 30, Add returns 40 and
        /// Override returns 10. An unrecognised modifier behaves like Keep.
        /// </summary>
        static float GetValue(Modifier modifier, float inputValue, float modifierValue)
        {
            switch (modifier)
            {
                case Modifier.Keep:
                    return inputValue;
                case Modifier.Add:
                    return inputValue + modifierValue;
                case Modifier.Override:
                    return modifierValue;
                default:
                    return inputValue;
            }
        }

    }
    [SerializeField]
    SerializedShape m_shape;
    [SerializeField]
    Transform m_transform;

    [SerializeField]
    [HideInInspector]
    bool m_projectTransformToPlane;
    [SerializeField]
    [ConditionalField(nameof(m_projectTransformToPlane), true)]
    float m_planeWorldHeight;

    [SerializeField]
    bool m_useTransformOffset;
    [SerializeField]
    [ConditionalField(nameof(m_useTransformOffset), null)]
    Vector3 m_transformOffset;

    [SerializeField]
    bool m_useRotationFlags;
    [SerializeField]
    [ShowIf(nameof(m_useRotationFlags), true)]
    Vector3ValueModifier m_rotationModifiers;


    /// <summary>
    /// Each access resolves the serialized reference again, so every forwarded call reaches
    /// whatever shape m_shape currently points to.
    /// </summary>
    IGenericShape shape => m_shape.GetReference();
    public int GetPointsCount()
    {
        return shape.GetPointsCount();
    }

    /// <summary>
    /// Inverts the transform used by GetPointPosition so a point written here reads back at the
    /// same world position. The offset is removed after the inverse transform, which keeps it in
    /// local space.
    /// </summary>
    public void SetPointPosition(int pointIndex, Vector3 newPointPosition)
    {
        if (m_useRotationFlags)
        {
            var transformWorldRotation = m_transform.eulerAngles;
            transformWorldRotation = new Vector3(m_rotationModifiers.GetX(transformWorldRotation), m_rotationModifiers.GetY(transformWorldRotation), m_rotationModifiers.GetZ(transformWorldRotation));
            var rotationQuaternion = Quaternion.Euler(transformWorldRotation);
            // The matrix has unit scale, so the transform's scale is ignored on this path, unlike
            // the InverseTransformPoint call below.
            shape.SetPointPosition(pointIndex, Matrix4x4.TRS(m_transform.position, rotationQuaternion, Vector3.one).inverse.MultiplyPoint(newPointPosition) - m_transformOffset);
            return;
        }
        shape.SetPointPosition(pointIndex, m_transform.InverseTransformPoint(newPointPosition) - m_transformOffset);
    }

    public Vector3 GetPointPosition(int pointIndex)
    {
        if (m_useRotationFlags)
        {
            var transformWorldRotation = m_transform.eulerAngles;
            transformWorldRotation = new Vector3(m_rotationModifiers.GetX(transformWorldRotation), m_rotationModifiers.GetY(transformWorldRotation), m_rotationModifiers.GetZ(transformWorldRotation));
            var rotationQuaternion = Quaternion.Euler(transformWorldRotation);
            return Matrix4x4.TRS(m_transform.position, rotationQuaternion, Vector3.one).MultiplyPoint(shape.GetPointPosition(pointIndex) + m_transformOffset);
        }

        // The offset is added whether or not m_useTransformOffset is set; that flag only decides
        // whether the plane projection below is skipped.
        var worldPoint = m_transform.TransformPoint(shape.GetPointPosition(pointIndex) + m_transformOffset);
        if (m_useTransformOffset)
        {
            return worldPoint;
        }

        if (m_projectTransformToPlane)
        {
            // ProjectOnPlane with Vector3.up zeroes y while keeping x and z, so the result always
            // lies at height m_planeWorldHeight; for example (3, 7, 2) becomes (3,
            // m_planeWorldHeight, 2).
            return Vector3.ProjectOnPlane(worldPoint, Vector3.up) + Vector3.up * m_planeWorldHeight;
        }
        else
        {
            return worldPoint;
        }
    }

    public void RemovePointAt(int pointIndex)
    {
        shape.RemovePointAt(pointIndex);
    }

    /// <summary>
    /// Converts with the transform's plain inverse only, without the offset or rotation flags that
    /// SetPointPosition applies.
    /// </summary>
    public void InsertPoint(int AtIndex, Vector3 pointPosition)
    {
        shape.InsertPoint(AtIndex, m_transform.InverseTransformPoint(pointPosition));
    }

    public UnityEngine.Object GetContainingUnityObject()
    {
        return m_transform.gameObject;
    }

    /// <summary>
    /// Uses the full transform inverse, including its scale, and ignores the offset and rotation
    /// flags.
    /// </summary>
    public Vector3 GetPointInPolygonSpace(Vector3 worldPoint)
    {
        return m_transform.InverseTransformPoint(worldPoint);
    }

    public void SetEditingTargetOverride(IGenericShape editingTargetOverride)
    {

    }

    public void MoveEdge(int edgeIndex, float distance)
    {
        shape.MoveEdge(edgeIndex, distance);
    }

    /// <summary>
    /// Runs the local origin plus the offset through the same branches as GetPointPosition and
    /// keeps only the world y. With projection enabled, this is just m_planeWorldHeight.
    /// </summary>
    public float shapePlaneHeight
    {
        get
        {
            var singlePoint = Vector3.zero;
            if (m_useRotationFlags)
            {
                var transformWorldRotation = m_transform.eulerAngles;
                transformWorldRotation = new Vector3(m_rotationModifiers.GetX(transformWorldRotation), m_rotationModifiers.GetY(transformWorldRotation), m_rotationModifiers.GetZ(transformWorldRotation));
                var rotationQuaternion = Quaternion.Euler(transformWorldRotation);
                return Matrix4x4.TRS(m_transform.position, rotationQuaternion, Vector3.one).MultiplyPoint(singlePoint + m_transformOffset).y;
            }
            var worldPoint = m_transform.TransformPoint(singlePoint + m_transformOffset);
            if (m_useTransformOffset)
            {
                return worldPoint.y;
            }
            if (m_projectTransformToPlane)
            {
                var projectedPoint = Vector3.ProjectOnPlane(worldPoint, Vector3.up) + Vector3.up * m_planeWorldHeight;
                return projectedPoint.y;
            }
            else
            {
                return worldPoint.y;
            }
        }
    }

    public bool closed
    {
        get
        {
            return shape.closed;
        }
    }

    public ShapeCreator.SelectionInfo selectionInfo
    {
        get
        {
            return shape.selectionInfo;
        }
        set
        {
            shape.selectionInfo = value;
        }
    }

    public bool renderObject
    {
        get
        {
            return shape.renderObject;
        }
        set
        {
            shape.renderObject = value;
        }
    }
}
