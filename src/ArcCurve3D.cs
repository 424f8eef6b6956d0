/*
 * Models a circular arc as a curve. The base class receives only the circle center as its single
 * control point, and a Circle built in each constructor answers the position, tangent, length and
 * sampled-path queries between the stored start and end points. Both constructors build the circle
 * first, then set the endpoints, either given directly or derived from angles on that circle, and
 * fill the length table last. The sampled path is generated on first use and cached.
 */
using System;
using UnityEngine;
using ExtensionMethods;

[Serializable]
public class ArcCurve3D : Bezier3D
{
    // Based on information from this forum post:
    // http://forum.unity3d.com/threads/circular-bulge-effect-arc-spline.159092/

    private Circle m_circle;
    private Vector3 m_startPoint;
    private Vector3 m_endPoint;
    private Vector3[] m_trajectory;

    /// <summary>
    /// The center is the one point handed to the base constructor, so it sits at index 0.
    /// </summary>
    public Vector3 circleCenter
    {
        get {
            return points[0];
        }
    }

    public Vector3[] curvePath
    {
        get
        {
            // Endpoints are only assigned in the constructors, so the array cached on first access
            // stays valid for the object's lifetime.
            return m_trajectory ?? (m_trajectory = m_circle.GenerateArc(m_startPoint.ToV2(), m_endPoint.ToV2()));
        }
    }

    private void InitCircle(Vector3 circleCenter, float radius, bool clockwiseDirection)
    {
        var dir = clockwiseDirection ? Circle.Direction.CW : Circle.Direction.CCW;
        m_circle = new Circle(circleCenter.ToV2(), dir, radius);
    }

    private void InitLengthTableInfo()
    {
        // Ten samples are used. Both constructors call this last, after m_circle and both
        // endpoints have been assigned.
        m_sampledLengths = new float[10];
        CalcLengthTableInto(m_sampledLengths);
    }

    public ArcCurve3D(Vector3 circleCenter, float radius, Vector3 startPoint, Vector3 endPoint, bool clockwiseDirection) : base(new Vector3[] { circleCenter })
    {
        InitCircle(circleCenter, radius, clockwiseDirection);
        m_startPoint = startPoint;
        m_endPoint = endPoint;

        InitLengthTableInfo();
    }

    public ArcCurve3D(Vector3 circleCenter, float radius, float startPointAngle, float endPointAngle, bool clockwiseDirection) : base(new Vector3[] { circleCenter })
    {
        InitCircle(circleCenter, radius, clockwiseDirection);
        // Angles are turned into points on the circle once, so later queries work from points just
        // as the other constructor does.
        m_startPoint = m_circle.GetPointOnCircle(startPointAngle).ToV3();
        m_endPoint = m_circle.GetPointOnCircle(endPointAngle).ToV3();

        InitLengthTableInfo();
    }

    public override Vector3 GetPoint(float t)
    {
        return m_circle.PositionOnCircle(m_startPoint.ToV2(), m_endPoint.ToV2(), t).ToV3();
    }

    public override float GetT(Vector3 point)
    {
        return 0.0f;
    }

    protected override Vector3 GetTangent(float t)
    {
        return m_circle.DirectionOnCircle(m_startPoint.ToV2(), m_endPoint.ToV2(), t).ToV3();
    }

    /// <summary>
    /// The resolution argument has no effect; the count is always the number of points in the
    /// cached arc path.
    /// </summary>
    public override int OptimalDivisions(float resolution = 1.0f)
    {
        return curvePath.Length;
    }

    public float GetArcLength()
    {
        return m_circle.ArcLength(m_startPoint.ToV2(), m_endPoint.ToV2());
    }
}
