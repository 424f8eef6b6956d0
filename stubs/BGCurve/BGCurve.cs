// Stands in for the BansheeGz BG Curve asset: a curve component holding its points and the math
// component (BGCcMath) that measures it and finds positions, tangents and closest points along
// it, for real. The points carry no control handles, so segments are straight.
using System.Collections.Generic;
using UnityEngine;

namespace BansheeGz.BGSpline.Curve
{
    public class BGCurve : MonoBehaviour
    {
        public BGCurvePoint[] Points = new BGCurvePoint[0];
    }

    [System.Serializable]
    public class BGCurvePoint
    {
        public Vector3 PositionLocal;
    }

    public class BGCurveBaseMath
    {
        public enum Field { Position, Tangent }
    }
}

namespace BansheeGz.BGSpline.Components
{
    using BansheeGz.BGSpline.Curve;

    public class BGCcMath : MonoBehaviour
    {
        public BGCurve Curve => GetComponent<BGCurve>();

        List<Vector3> Positions(bool local)
        {
            var curve = Curve;
            var result = new List<Vector3>();
            foreach (var point in curve != null ? curve.Points : new BGCurvePoint[0])
            {
                result.Add(local ? point.PositionLocal : curve.transform.TransformPoint(point.PositionLocal));
            }
            return result;
        }

        static float Length(List<Vector3> points)
        {
            float length = 0;
            for (int i = 1; i < points.Count; i++)
            {
                length += Vector3.Distance(points[i - 1], points[i]);
            }
            return length;
        }

        public float GetDistance() => Length(Positions(false));

        public Vector3 CalcByDistanceRatio(BGCurveBaseMath.Field field, float ratio, bool useLocal = false)
        {
            var position = CalcPositionAndTangentByDistanceRatio(ratio, out var tangent, useLocal);
            return field == BGCurveBaseMath.Field.Position ? position : tangent;
        }

        public Vector3 CalcPositionAndTangentByDistanceRatio(float ratio, out Vector3 tangent, bool useLocal = false)
        {
            var points = Positions(useLocal);
            tangent = Vector3.zero;
            float distance = Mathf.Clamp01(ratio) * Length(points);
            for (int i = 1; i < points.Count; i++)
            {
                Vector3 segment = points[i] - points[i - 1];
                float length = segment.magnitude;
                if (distance <= length || i == points.Count - 1)
                {
                    tangent = segment.normalized;
                    return length > 0 ? points[i - 1] + segment * Mathf.Min(distance / length, 1) : points[i];
                }
                distance -= length;
            }
            return points.Count > 0 ? points[0] : Vector3.zero;
        }

        // distance: how far along the curve the closest point lies.
        public Vector3 CalcPositionByClosestPoint(Vector3 point, out float distance, bool skipSectionsOptimization = false, bool skipPointsOptimization = false)
        {
            var points = Positions(false);
            Vector3 closest = points.Count > 0 ? points[0] : Vector3.zero;
            float best = float.MaxValue, along = 0;
            distance = 0;
            // Both optimization flags are ignored here, so every segment is checked. Each one is
            // projected onto, and the nearest projection wins; on a tie the earlier segment is
            // kept.
            for (int i = 1; i < points.Count; i++)
            {
                Vector3 segment = points[i] - points[i - 1];
                float length = segment.magnitude;
                float t = length > 0 ? Mathf.Clamp01(Vector3.Dot(point - points[i - 1], segment) / (length * length)) : 0;
                Vector3 candidate = points[i - 1] + segment * t;
                if ((candidate - point).sqrMagnitude < best)
                {
                    best = (candidate - point).sqrMagnitude;
                    closest = candidate;
                    distance = along + length * t;
                }
                along += length;
            }
            return closest;
        }
    }
}
