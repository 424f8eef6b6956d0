/*
 * Base for 3D curves that are sampled by a 0-1 parameter t. Subclasses supply GetPoint, GetT and
 * GetTangent, and must allocate m_sampledLengths. CalcLengthTableInto fills that table with
 * cumulative arc lengths, and both length and the oriented samples read it. The Setup overloads
 * overwrite the control points in place and then rebuild the table, so the table stays in step
 * with the points. The path generators either step t uniformly or walk the curve to emit points a
 * fixed distance apart.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public abstract class Bezier3D
{
    /// <summary>
    /// Holds the cumulative length at evenly spaced t values. Entry 0 is 0 and the last entry is
    /// the whole length. It stays null until a subclass allocates it.
    /// </summary>
    protected float[] m_sampledLengths;

    [SerializeField]
    protected Vector3[] m_points;

    public abstract Vector3 GetPoint(float t);

    public abstract float GetT(Vector3 point);

    protected abstract Vector3 GetTangent(float t);

    public float length => m_sampledLengths[m_sampledLengths.Length - 1];

    public float[] SampledLengths => m_sampledLengths;

    /// <summary>
    /// Setting this replaces the array without rebuilding m_sampledLengths. Only Setup refreshes
    /// the table.
    /// </summary>
    public virtual Vector3[] points
    {
        get { return m_points; }
        set { m_points = value; }
    }

    protected Bezier3D(Vector3[] points)
    {
        m_points = points;
    }

    public virtual void Setup(Vector3 p0, Vector3 p1)
    {
        m_points[0] = p0;
        m_points[1] = p1;
        CalcLengthTableInto(m_sampledLengths);
    }

    public virtual void Setup(Vector3 p0, Vector3 p1, Vector3 p2)
    {
        m_points[0] = p0;
        m_points[1] = p1;
        m_points[2] = p2;
        CalcLengthTableInto(m_sampledLengths);
    }

    public virtual void Setup(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        m_points[0] = p0;
        m_points[1] = p1;
        m_points[2] = p2;
        m_points[3] = p3;
        CalcLengthTableInto(m_sampledLengths);
    }

    /// <summary>
    /// The bitangent is perpendicular to both up and the tangent. Crossing the tangent with it
    /// gives a normal perpendicular to the tangent that leans toward up. If the tangent is parallel
    /// to up, the bitangent normalizes to zero and so does the normal.
    /// </summary>
    protected virtual Vector3 GetNormal3D(float t, Vector3 up)
    {
        var tang = GetTangent(t);
        var bitang = Vector3.Cross(up, tang).normalized;
        var normal = Vector3.Cross(tang, bitang);

        return normal;
    }

    // Returns a Quaternion with the correct 3D orientation for the particular t value.
    protected virtual Quaternion GetOrientation3D(float t, Vector3 up)
    {
        var tangent = GetTangent(t);
        var normal = GetNormal3D(t, up);
        if (tangent == Vector3.zero && normal == Vector3.zero) return Quaternion.identity;
        return Quaternion.LookRotation(tangent, normal);
    }

    // A bezier with a given `u` value on the spline. We also calculate an orientation quaternion
    // to help orient the sampled points when extruding geometry.
    protected virtual OrientedPoint GetOrientedPoint(float t)
    {
        // calculate orientation
        var orientation = GetOrientation3D(t, Vector3.up);
        // calculate the point a u distance along the spline
        var point = GetPoint(t);

        return new OrientedPoint(point, orientation, m_sampledLengths.Sample(t));
    }

    public virtual Quaternion GetPointOrientation(float t) => GetOrientation3D(t, Vector3.up);

    public virtual Vector3 GetPointDirection(float t) => GetTangent(t);

    /// <summary>
    /// Samples GetPoint at arr.Length evenly spaced t values and sums the straight-line distances
    /// between neighbours. With a 2-entry array, t is 0 and 1, giving [0, |GetPoint(1) -
    /// m_points[0]|]. The start is m_points[0], not GetPoint(0).
    /// </summary>
    protected void CalcLengthTableInto(float[] arr)
    {
        arr[0] = 0f;

        float l = 0f;
        Vector3 lp = m_points[0];

        for (int i = 1; i < arr.Length; ++i)
        {
            float u = i / (float)(arr.Length - 1);
            var p = GetPoint(u);
            float ds = (lp - p).magnitude;
            l += ds;
            arr[i] = l;
            lp = p;
        }
    }

    /// <summary>
    /// Overwrites every slot with a sample at evenly spaced t from 0 to 1 inclusive. With 5 slots
    /// the increment is 0.25, so t runs 0, 0.25, 0.5, 0.75, 1. It returns the same array it was
    /// given.
    /// </summary>
    public OrientedPoint[] GenerateAndApplyPathToArray(OrientedPoint[] orientedPoints)
    {
        float increment = 1f / (orientedPoints.Length - 1);

        for (var i = 0; i < orientedPoints.Length; i++)
        {
            orientedPoints[i] = GetOrientedPoint(i * increment);
        }

        return orientedPoints;
    }

    /// <summary>
    /// Yields subDivisions + 1 points: subDivisions stepped samples starting at from, then to
    /// itself, so the end is exact rather than a sum of float steps. For example, from 0 to 1 with
    /// 4 gives 0, 0.25, 0.5, 0.75, 1.
    /// </summary>
    public IEnumerable<OrientedPoint> GeneratePathFragment(float from, float to, int subDivisions)
    {
        float step = (to - from) / subDivisions;
        float t = from;
        for (int i = 0; i < subDivisions; ++i)
        {
            yield return GetOrientedPoint(t);
            t += step;
        }
        yield return GetOrientedPoint(to);
    }

    /// <summary>
    /// Returns a fixed 10 unless a subclass overrides it, and ignores resolution.
    /// </summary>
    public virtual int OptimalDivisions(float resolution = 1f) => 10;

    /// <summary>
    /// Steps t by 1/divisions and sums the chord distance. Each time the sum reaches spacing, it
    /// emits a point moved back along the last segment by the overshoot, which is carried as the
    /// new sum. Emitted points take the current sample's rotation, and their uCoord is 0.
    /// </summary>
    public IEnumerable<OrientedPoint> GenerateEvenlySpacedOrientedPath(float spacing, int divisions)
    {
        var previousPoint = GetOrientedPoint(0);
        yield return previousPoint;

        float accumulatedDistance = 0;

        float t = 0;

        float lastEvenlySpacedPoint = 0f;

        while (t < 1)
        {
            t += 1.0f / divisions;
            OrientedPoint pointOnCurve = GetOrientedPoint(t);
            accumulatedDistance += Vector3.Distance(previousPoint.position, pointOnCurve.position);

            // One segment can emit several points. With spacing 1 and a sum of 2.5, it emits a
            // point 1.5 back from the sample, then one 0.5 back, and carries 0.5.
            while (accumulatedDistance >= spacing)
            {
                float overshootDst = accumulatedDistance - spacing;
                OrientedPoint newEvenlySpacedPoint = new OrientedPoint(
                    pointOnCurve.position + (previousPoint.position - pointOnCurve.position).normalized * overshootDst,
                    pointOnCurve.rotation);

                yield return newEvenlySpacedPoint;
                accumulatedDistance = overshootDst;
                previousPoint = newEvenlySpacedPoint;
                lastEvenlySpacedPoint = t;
            }

            previousPoint = pointOnCurve;
        }

        // This holds the t of the sample that produced the last emitted point. The t = 1 end is
        // appended only while that value is below 1.
        if (lastEvenlySpacedPoint < 1)
            yield return GetOrientedPoint(1);
    }

    public IEnumerable<Vector3> GenerateEvenlySpacedPath(float spacing, int divisions)
    {
        var previousPoint = GetPoint(0);
        yield return previousPoint;

        float accumulatedDistance = 0;

        float t = 0;

        float lastEvenlySpacedPoint = 0f;

        while (t < 1)
        {
            t += 1.0f / divisions;
            Vector3 pointOnCurve = GetPoint(t);
            accumulatedDistance += Vector3.Distance(previousPoint, pointOnCurve);

            while (accumulatedDistance >= spacing)
            {
                float overshootDst = accumulatedDistance - spacing;
                Vector3 newEvenlySpacedPoint = pointOnCurve + (previousPoint - pointOnCurve).normalized * overshootDst;

                yield return newEvenlySpacedPoint;
                accumulatedDistance = overshootDst;
                previousPoint = newEvenlySpacedPoint;
                lastEvenlySpacedPoint = t;
            }

            previousPoint = pointOnCurve;
        }

        if (lastEvenlySpacedPoint < 1)
            yield return GetPoint(1);
    }

	/// <summary>
	/// Does the same walk but writes into the caller's array, which must have room for every
	/// emitted point. It returns the number of slots filled.
	/// </summary>
	public int GenerateEvenlySpacedPath(float spacing, int divisions, Vector3[] points)
	{
        int arrayCount = 0;
		var previousPoint = GetPoint(0);
        points[arrayCount++] = previousPoint;

		float accumulatedDistance = 0;

		float t = 0;

		float lastEvenlySpacedPoint = 0f;

		while (t < 1)
		{
			t += 1.0f / divisions;
			Vector3 pointOnCurve = GetPoint(t);
			accumulatedDistance += Vector3.Distance(previousPoint, pointOnCurve);

			while (accumulatedDistance >= spacing)
			{
				float overshootDst = accumulatedDistance - spacing;
				Vector3 newEvenlySpacedPoint = pointOnCurve + (previousPoint - pointOnCurve).normalized * overshootDst;

				points[arrayCount++] = newEvenlySpacedPoint;
				accumulatedDistance = overshootDst;
				previousPoint = newEvenlySpacedPoint;
				lastEvenlySpacedPoint = t;
			}

			previousPoint = pointOnCurve;
		}

		if (lastEvenlySpacedPoint < 1)
			points[arrayCount++] = GetPoint(1);

        return arrayCount;
	}
}
