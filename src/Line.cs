using System;
using UnityEngine;


	/// <summary>
	/// Equality depends on order, but the hash is symmetric, so a line and its reverse share a hash
	/// without being Equal.
	/// </summary>
	[Serializable]
	public struct Line
	{
		/// <summary>
		/// Start point of the line.
		/// </summary>
		public Vector3 p0;
		
		/// <summary>
		/// End point of the line.
		/// </summary>
		public Vector3 p1;

		/// <summary>
		/// Zero line
		/// </summary>
		public static Line zero { get { return new Line(Vector3.zero, Vector3.zero); } }

		/// <summary>
		/// Returns an angle of the line in relation to the x axis/
		/// </summary>
		public float angle { get { return MathHelper.GetAngle(p0, p1); } }

		/// <summary>
		/// Constructor for the line.
		/// </summary>
		/// <param name="p0"> Start point of the line.</param>
		/// <param name="p1"> End point of the line.</param>
		public Line(Vector3 p0, Vector3 p1)
		{
			this.p0 = p0;
			this.p1 = p1;
		}

		/// <summary>
		/// Returns the Length of the line.
		/// </summary>
		/// 
		public float length
		{
			get { return Vector3.Distance(p0, p1); }
		}

		/// <summary>
		/// Returns the point of the line depending on the percentage value of the (p0 -> p1) line.
		/// </summary>
		/// <param name="t"> 0 - 1 percentage value</param>
		/// <returns> A point on the line.</returns>
		public Vector3 GetPoint(float t)
		{
			return p0 + t * (p1 - p0);
		}

		/// <summary>
		/// Function which takes a point and returns the closest Line (with restriction) or Vector (without restriction) to the given point.
		/// </summary>
		/// <param name="point"> An input point</param>
		/// <param name="checkInBounds"> Whether the result will be the closest point of a line, considering the line's begining and it's end or just an infinite vector/</param>
		/// <returns></returns>
		public Vector3 GetClosestPointToPoint(Vector3 point, bool checkInBounds = true)
		{
			return MathHelper.GetClosestPointOnLineSegment(p0, p1, point, checkInBounds);
		}

		/// <summary>
		/// Distance between p0 and p1.
		/// </summary>
		/// <returns></returns>
		public float Distance()
		{
			return Vector3.Distance(p0, p1);
		}

		/// <summary>
		/// Normalized vector between p0 and p1 in the form: (p0 - p1 / |p0 - p1|).
		/// </summary>
		/// <returns></returns>
		public Vector3 GetNormalizedVector()
		{
			// Points from p1 toward p0, the reverse of the p0 to p1 direction.
			return (p0 - p1).normalized;
		}

		/// <summary>
		/// Function which takes the direction vectors of two lines, takes their dot product and returns the angle between them in degrees.
		/// </summary>
		/// <param name="line1"> A line.</param>
		/// <param name="line2"> Another line.</param>
		/// <returns></returns>
		public static float GetClosestAngle(Line line1, Line line2)
		{
			Vector3 vector1 = line1.GetNormalizedVector();
			Vector3 vector2 = line2.GetNormalizedVector();
			var cosine = Vector3.Dot(vector1, vector2);
			var sqrMagA = Vector3.SqrMagnitude(vector1);
			var sqrMagB = Vector3.SqrMagnitude(vector2);
			// Both vectors are already unit length, so this mainly rescales rounding. The clamp
			// keeps Acos from returning NaN. A zero-length line still gives 0/0, which the check
			// below logs.
			var cosineFloat = (float)(cosine / Math.Sqrt(sqrMagA * sqrMagB));

			if (cosineFloat < -1)
			{
				cosineFloat = -1;
			}
			else if (cosineFloat > 1)
			{
				cosineFloat = 1;
			}

			// In degrees, the result lies between 0 and 180.
			var angleFinalAlt = Mathf.Rad2Deg * (float)Math.Acos(cosineFloat);
			if (Single.IsNaN(angleFinalAlt)) UnityEngine.Debug.LogError("NaN value");
			return angleFinalAlt;
		}

		/// <summary>
		/// A function which returns true or false when an input point lies on the line.
		/// </summary>
		/// <param name="point"> An input point.</param>
		/// <returns></returns>
		public bool Contains(Vector3 point)
		{
			var delta = 0.001f;
			// The sum of distances equals the length only for points between the endpoints. The
			// tolerance is absolute and is not scaled by length.
			return Mathf.Abs(Vector3.Distance(p0, point) + Vector3.Distance(p1, point) - Vector3.Distance(p0, p1)) < delta;
		}

		/// <summary>
		/// Function that takes a point and returns a 0-1 coeficient for the line closest to the given point.
		/// </summary>
		/// <param name="point">A given point</param>
		/// <returns></returns>
		public float GetT(Vector3 point, bool checkInBounds = true)
		{
			// t is measured back from p1. With p0 = (0,0,0), p1 = (10,0,0) and point (3,5,0), the
			// closest point is 7 from p1, so the result is 1 - 0.7 = 0.3. A zero-length line
			// divides by zero.
			var t =
				Vector3.Distance(MathHelper.GetClosestPointOnLineSegment(p0, p1, point, checkInBounds), p1) /
				Vector3.Distance(p0, p1);
			return 1 - t;
		}

		public Line Inverse()
		{
			return new Line(p1, p0);
		}

		public Line Inverse(bool inverse)
		{
			if (inverse)
				return Inverse();

			return this;
		}

		public override int GetHashCode()
		{
			return p0.GetHashCode() + p1.GetHashCode();
		}

		public bool isValid()
		{
			// Vector3 != is Unity's approximate comparison, so nearly coincident endpoints also
			// count as invalid. Equals below compares exactly.
			return p0 != p1;
		}

		public override bool Equals(object obj)
		{
			Line l;
			if (obj is Line)
				l = (Line)obj;
			else return false;
			return p0.Equals(l.p0) && p1.Equals(l.p1);
		}

		public override string ToString()
		{
			return string.Format("(p0({0:F1}, {1:F1}, {2:F1}), p1({3:F1}, {4:F1}, {5:F1}))", p0.x, p0.y, p0.z, p1.x, p1.y, p1.z);
		}
	}
