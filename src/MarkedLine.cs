/*
 * A line between two transforms, with coloured ranges marked along it. Each range's start and end
 * are either absolute distances from the line start or fractions of the line length. Direction and
 * length are cached in Awake and OnValidate, while lineStart reads the live transform position.
 * Ranges convert between stored values and world points, and GetRangeForPoint maps any world point
 * to the range containing its projection onto the segment.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MarkedLine : MonoBehaviour
{
    [Serializable]
    public class RangeOnLine
    {
        public bool relative;
        public float start;
        public float end;
        public Color color;

        /// <summary>
        /// Scales by the cached length for relative ranges. On a 10-unit line, a relative value of
        /// 0.4 lands 4 units from the start, while an absolute value of 0.4 lands 0.4 units from
        /// it.
        /// </summary>
        private Vector3 GetPointPosition(MarkedLine target, float point)
        {
            var directionAndMagnitude = target.GetDirectionAndMagnitude();
            var magnitude = relative ? directionAndMagnitude.magnitude : 1;
            return target.lineStart + point * magnitude * directionAndMagnitude.direction;
        }

        public Vector3 GetStartPosition(MarkedLine target)
        {
            return GetPointPosition(target, start);
        }

        public Vector3 GetEndPosition(MarkedLine target)
        {
            return GetPointPosition(target, end);
        }

        public void SetStartPosition(MarkedLine target, Vector3 mousePosition)
        {
            var directionAndMagnitude = target.GetDirectionAndMagnitude();
            var magnitude = relative ? directionAndMagnitude.magnitude : 1;
            // Uses the straight distance from the line start to the given point rather than its
            // projection onto the line, so the stored value is never negative even for points
            // behind the start.
            start = (mousePosition - target.lineStart).magnitude / magnitude;
        }
        public void SetEndPosition(MarkedLine target, Vector3 mousePosition)
        {
            var directionAndMagnitude = target.GetDirectionAndMagnitude();
            var magnitude = relative ? directionAndMagnitude.magnitude : 1;
            end = (mousePosition - target.lineStart).magnitude / magnitude;
        }

        /// <summary>
        /// Index 0 edits start and 1 edits end; any other index is ignored.
        /// </summary>
        public void ModifyPoint(MarkedLine target, int pointIndex, Vector3 newPointValue)
        {
            if (pointIndex == 0)
            {
                SetStartPosition(target, newPointValue);
                return;
            }
            if (pointIndex == 1)
            {
                SetEndPosition(target, newPointValue);
                return;
            }
        }
    }

    [SerializeField]
    Color m_lineColor;
    [SerializeField]
    Transform m_lineStart;
    public Vector3 lineStart { get => m_lineStart.position; }
    [SerializeField]
    Transform m_lineEnd;
    public Vector3 lineEnd { get => m_lineEnd.position; }

    [SerializeField]
    [FancyArray]
    List<RangeOnLine> m_ranges;
    public List<RangeOnLine> ranges { get => m_ranges; }

    public bool IsValid => m_lineStart != null && m_lineEnd != null;

    Vector3 m_direction;
    public Vector3 direction { get => m_direction; }

    float m_magnitude;

    void Awake()
    {
        CalculateDirectionAndMagnitude();
    }

    private void OnValidate()
    {
        CalculateDirectionAndMagnitude();
    }

    /// <summary>
    /// The length is read before Normalize, which would otherwise reduce it to 1. The cached pair
    /// goes stale if the endpoints move after the last Awake or OnValidate.
    /// </summary>
    void CalculateDirectionAndMagnitude()
    {
        m_direction = m_lineEnd.position - m_lineStart.position;
        m_magnitude = m_direction.magnitude;
        m_direction.Normalize();
    }

    public (Vector3 direction, float magnitude) GetDirectionAndMagnitude()
    {
        return (m_direction, m_magnitude);
    }

    /// <summary>
    /// Clamps the point onto the segment, then compares either the absolute distance or that
    /// distance divided by the length. Bounds are inclusive and the first matching range in list
    /// order wins. A projection 4 units along a 10-unit line tests 0.4 against relative ranges and
    /// 4 against absolute ones. It returns null when no range contains the point.
    /// </summary>
    public RangeOnLine GetRangeForPoint(Vector3 point)
    {
        var closestPoint = GetClosestPoint(point);
        var absoluteDistance = (closestPoint - m_lineStart.position).magnitude;

        var relativeMagnitude = (closestPoint - m_lineStart.position).magnitude / m_magnitude;
        foreach (var range in m_ranges)
        {
            var pointToCompare = range.relative ? relativeMagnitude : absoluteDistance;
            if (pointToCompare >= range.start && pointToCompare <= range.end)
            {
                return range;
            }
        }
        return null;
    }

    public Vector3 GetClosestPoint(Vector3 worldPoint)
    {
        Geometry.Utils.GetClosestPointOnLineSegment(m_lineStart.position, m_lineEnd.position, worldPoint, out Vector3 closestPoint);
        return closestPoint;
    }
}
