using System.Linq;
using UnityEngine;

namespace Geometry
{
    /// <summary>
    /// A shape's outline copied once with its bounds, so that queries reject far points and shapes
    /// by the bounds before any edge is tested.
    /// </summary>
    public class FastShape
    {
        private Rect m_bounds;

        public Vector2[] points { get; private set; }

        public FastShape(Shape shape)
        {
            Update(shape);
        }

        public FastShape Update(Shape shape)
        {
            points = shape.mutablePoints.ToArray();
            m_bounds = Utils.PolygonBounds(points);
            return this;
        }

        /// <summary>
        /// A point on an edge counts as contained.
        /// </summary>
        public bool ContainsPoint(Vector2 point)
        {
            if (point.x < m_bounds.xMin || point.x > m_bounds.xMax || point.y < m_bounds.yMin || point.y > m_bounds.yMax)
                return false;
            return (Utils.PolygonContainsPoint(points, point) & PositionInPolygon.inPolygonOrOnEdge) != 0;
        }

        /// <summary>
        /// True when the shapes cross or one holds the other; shapes that only share edges or
        /// corners do not intersect.
        /// </summary>
        public bool IntersectsWith(FastShape other)
        {
            if (other.m_bounds.xMin >= m_bounds.xMax || other.m_bounds.xMax <= m_bounds.xMin ||
                other.m_bounds.yMin >= m_bounds.yMax || other.m_bounds.yMax <= m_bounds.yMin)
                return false;
            var relation = Utils.RelationBetweenPolygons(points, other.points, Utils.Vector2Adapter, Utils.CreateVector2);
            return relation == PolygonsRelation.Intersects || relation == PolygonsRelation.Contains;
        }
    }
}
