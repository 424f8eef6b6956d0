using UnityEngine;

namespace Geometry
{
    /// <summary>
    /// Up to two common points of two segments: one point is a crossing, two are an overlap.
    /// </summary>
    public struct SegmentsIntersection
    {
        public SegmentsRelation relation;
        private Vector2 m_point0;
        private Vector2 m_point1;
        private int m_pointsCount;

        public int PointsCount => m_pointsCount;

        public Vector2 this[int index] => index == 0 ? m_point0 : m_point1;

        public void AddIntersectionPoint(Vector2 point)
        {
            if (m_pointsCount == 0)
            {
                m_point0 = point;
                relation = SegmentsRelation.Intersects;
            }
            else
            {
                m_point1 = point;
                relation = SegmentsRelation.Overlaps;
            }
            m_pointsCount++;
        }
    }
}
