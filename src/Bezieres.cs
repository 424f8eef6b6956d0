using System;
using UnityEngine;

  [Serializable]
    public class CubicBezier3D : Bezier3D
    {
        public Vector3 p0 => points[0];
        public Vector3 p1 => points[1];
        public Vector3 p2 => points[2];
        public Vector3 p3 => points[3];

        public CubicBezier3D(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3) : this(new Vector3[] { p0, p1, p2, p3 })
        {
        }

        public CubicBezier3D(Vector3[] points) : base(points)
        {
            // This must come before CalcLengthTableInto, which writes into the array.
            m_sampledLengths = new float[10];
            CalcLengthTableInto(m_sampledLengths);
        }

        // This is a implementation of a cubic Bezier curve equation. It uses the 4 points in the m_points field and a given 0-1 t value 
        // to define a point on the curve.
        public override Vector3 GetPoint(float t)
        {
            // Bernstein weights. At t = 0.5 they are 1/8, 3/8, 3/8 and 1/8.
            float omt = 1f - t;
            float omt2 = omt * omt;
            float t2 = t * t;

            return
                points[0] * (omt2 * omt) +
                points[1] * (3f * omt2 * t) +
                points[2] * (3f * omt * t2) +
                points[3] * (t2 * t);
        }

        public override float GetT(Vector3 point)
        {
            // For cubic curves this is always 0.
            return 0;
        }

        // Returns the tangent to the point on the curve at a given 0-1 t value.
        protected override Vector3 GetTangent(float t)
        {
            float omt = 1f - t;
            float omt2 = omt * omt;
            float t2 = t * t;


            // These coefficients are the derivative divided by 3, for example omt(1-3t) for p1.
            // Normalizing removes the scale.
            Vector3 tangent =
                points[0] * (-omt2) +
                points[1] * (3 * omt2 - 2 * omt) +
                points[2] * (-3 * t2 + 2 * t) +
                points[3] * (t2);
            return tangent.normalized;
        }

        public override int OptimalDivisions(float resolution = 1)
        {
            // Divisions grow with the end-to-end distance plus half the control-polygon length.
            // For a straight 10-unit curve with evenly spaced controls this is 10 + 15/2 = 17.5,
            // which gives 175 at resolution 1.
            float chord = Vector3.Distance(m_points[0], m_points[1]) + Vector3.Distance(m_points[1], m_points[2]) + Vector3.Distance(m_points[2], m_points[3]);
            var subDivisions = Vector3.Distance(m_points[0], m_points[3]) + chord / 2;
            return Mathf.CeilToInt(subDivisions * resolution * 10);
        }
    }

    /// <summary>
    /// Delegates to Line. A two-entry length table already holds the exact length.
    /// </summary>
    public class LineBezier3D : Bezier3D
    {
        Line m_line;

        public override Vector3[] points
        {
            get { return m_points; }
            // Rebuilding m_line keeps GetPoint in step with the new points. The length table is
            // not recomputed here.
            set { m_points = value; m_line = new Line(p0, p1); }
        }

        public Vector3 p0 => points[0];
        public Vector3 p1 => points[1];

        public Line line => m_line;

        public LineBezier3D(Vector3 p0, Vector3 p1) : this(new Line(p0, p1))
        {
        }

        public LineBezier3D(Line line) : this(new Vector3[] { line.p0, line.p1 })
        {
        }

        public LineBezier3D(Vector3[] points) : base(points)
        {
            m_line = new Line(p0, p1);
            m_sampledLengths = new float[2];
            CalcLengthTableInto(m_sampledLengths);
        }

        public override void Setup(Vector3 p0, Vector3 p1)
        {
            // m_line must be set first, because base.Setup samples GetPoint, which reads m_line.
            m_line = new Line(p0, p1);
            base.Setup(p0, p1);
        }

        // Returns the point on the line at a given 0-1 t value.
        public override Vector3 GetPoint(float t)
        {
            return m_line.GetPoint(t);
        }

        /// This function takes a point and returns a 0-1 t value for the curve closest to the given point.
        public override float GetT(Vector3 point)
        {
            return m_line.GetT(point);
        }

        // Returns the tangent to the point on the curve at a given 0-1 t value.
        protected override Vector3 GetTangent(float t)
        {
            // This is not normalized, and its magnitude equals the line length.
            return (-p0 + p1);
        }
    }

    public class QuadraticBezier3D : Bezier3D
    {
        public Vector3 p0 => m_points[0];
        public Vector3 p1 => m_points[1];
        public Vector3 p2 => m_points[2];

        public QuadraticBezier3D(Vector3 p0, Vector3 p1, Vector3 p2) : this(new Vector3[] { p0, p1, p2 })
        {
        }

        public QuadraticBezier3D(Vector3[] points) : base(points)
        {
            m_sampledLengths = new float[10];
            CalcLengthTableInto(m_sampledLengths);
        }

        // This is a implementation of a quadratic Bezier curve equation. It uses the 3 points in the m_points field and a given 0-1 t value 
        // to define a point on the curve.
        public override Vector3 GetPoint(float t)
        {
            return (1 - t) * (1 - t) * p0 + 2 * t * (1 - t) * p1 + t * t * p2;
        }

        /// <summary>
        /// Only x and z are read, so the height of the point and control points is ignored. When a
        /// equals a2/2 the double division returns infinity or NaN instead of throwing.
        /// </summary>
        public override float GetT(Vector3 point)
        {
            double a = (point.x - p1.x) * (point.z - p0.z) -
                    (point.x - p0.x) * (point.z - p1.z);
                     
            double a2 = (point.x - p2.x) * (point.z - p0.z) -
                    (point.x - p0.x) * (point.z - p2.z);

            var t = a / (a - a2 / 2);
            return (float)t;
        }

        // Returns the tangent to the point on the curve at a given 0-1 t value.
        protected override Vector3 GetTangent(float t)
        {
            // This is the exact derivative 2[(p1-p0)(1-t) + (p2-p1)t]. It is not normalized, so
            // its length varies along the curve.
            var tt = t - 1;

        return new Vector3(2 * (p0.x * (tt) - p1.x * (2 * t - 1) + p2.x * (t)), 2 * (p0.y * (tt) - p1.y * (2 * t - 1) + p2.y * (t)), 2 * (p0.z * (tt) - p1.z * (2 * t - 1) + p2.z * (t)));
        }

        public override int OptimalDivisions(float resolution = 1)
        {
            float chord = Vector3.Distance(m_points[0], m_points[1]) + Vector3.Distance(m_points[1], m_points[2]);
            var subDivisions = Vector3.Distance(m_points[0], m_points[2]) + chord / 2;
            return Mathf.CeilToInt(subDivisions * resolution * 10);
        }
    }
