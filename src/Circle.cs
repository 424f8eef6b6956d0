/*
 * Models a circle with a center, radius and turning direction, and answers questions about arcs
 * that run from a start point p1 to an end point p2 in that direction. Every method taking p1 and
 * p2 first computes the signed sweep between them with the same Atan2 steps. It forces the sweep
 * nonnegative for CCW and nonpositive for CW, then uses its magnitude for length, sampling,
 * containment or interpolation. Points are placed with x from Sin and y from Cos of an angle, so
 * angle 0 is the top of the circle and growing angles go clockwise when y points up. Two tangent
 * methods join equal-radius circles and write the result into a LineSegment passed by ref.
 */
using ExtensionMethods;
using System.Collections.Generic;
using UnityEngine;
using System;


public class Circle
{
    /// <summary>
    /// Serializable snapshot of a circle; the data property and the Data constructor rely on
    /// conversions between SerializableVector2 and Vector2 for center.
    /// </summary>
    [Serializable]
    public struct Data
    {
        public DrateLix.Structures.SerializableVector2 center;
        public float radius;
        public Direction direction;
    }

    /// <summary>
    /// Turning direction along the circle; it decides the sign of every arc sweep and which tangent
    /// the tangent methods produce.
    /// </summary>
    public enum Direction{
        CW,
        CCW
    }

    /// <summary>
    /// Written only by the constructor, so a Circle does not change after creation.
    /// </summary>
    private Vector2 m_center;
    private Direction m_direction;
    private float m_radius;

    public Vector2 center => m_center;
    public Direction direction => m_direction;
    public float radius => m_radius;

    /// <summary>
    /// Builds a new Data value on each read.
    /// </summary>
    public Data data => new Data()
    {
        center = m_center,
        direction = m_direction,
        radius = m_radius
    };

    public Circle(Vector2 center, Direction direction, float radius)
    {
        m_center = center;
        m_direction = direction;
        m_radius = radius;
    }

    public Circle(Data data) : this(data.center, data.direction, data.radius)
    {
    }

    /// <summary>
    /// Returns the angle from a to b with a sign. Acos of the clamped dot product gives the
    /// unsigned angle in [0, π]. That angle is kept if rotating a by it with Rotate lands on b, and
    /// negated otherwise. The dot product equals the cosine only for unit vectors, which
    /// inner_tangent_to passes. The clamp stops rounding just past ±1 from making Acos return NaN.
    /// </summary>
    private static float OrientedAngle(Vector2 a, Vector2 b)
    {
        float angle = Mathf.Acos(Mathf.Clamp(Vector2.Dot(a, b), -1.0f, 1.0f));
        Vector2 a_2 = a.Rotate(angle * Mathf.Rad2Deg);
        // Unity's Vector2 equality is approximate, so small rounding errors still match.
        if (b == a_2)
        {
            return angle;
        }
        else
        {
            return -angle;
        }
    }

    /// <summary>
    /// Joins only circles that turn the same way, and throws for unequal radii. Both endpoints are
    /// offset by the radius along one normal to the center line. The segment is therefore parallel
    /// to that line and as long as the distance between the centers.
    /// </summary>
    public bool outer_tangent_to(Circle c2, ref LineSegment shared_tangent)
    {
        if (m_direction != c2.m_direction)
        {
            return false;
        }
        
        if (m_radius != c2.m_radius)
        {
            throw new System.NotImplementedException("circles with different length radius not supported");
        }

        Vector2 center_diff = c2.m_center - m_center;
        Vector2 normal_shared_tangent;
        if (m_direction == Direction.CW)
        {
            // rotate center_diff 90 degrees
            normal_shared_tangent = new Vector2(-center_diff.y, center_diff.x).normalized;
        }
        else
        {
            // rotate center_diff -90 degrees
            normal_shared_tangent = new Vector2(center_diff.y, -center_diff.x).normalized;
        }
        shared_tangent.Set(m_center + normal_shared_tangent* m_radius,c2.m_center + normal_shared_tangent * c2.m_radius);
        return true;
    }

    /// <summary>
    /// Returns the shared inner tangent of the two circles.
    /// </summary>
    /// <param name="c2">The other circle</param>
    /// <param name="tangent">The shortest tangent is returned. Is computed from the side of the circle</param>
    /// <returns>Returns false, if the circles don't have an inner tangent</returns>
    public bool inner_tangent_to(Circle c2, ref LineSegment tangent)
    {
        // Unequal radii return false here, where outer_tangent_to throws instead.
        if (m_radius != c2.m_radius)
        {
            return false;
        }

        if (m_direction == c2.m_direction)
        {
            return false;
        }
        Vector2 delta_v = c2.m_center - m_center;
        float delta = delta_v.magnitude;
        // Centers closer than 2r mean the circles overlap, so no inner tangent passes between
        // them. At exactly 2r, double_theta is 0 and both endpoints fall on the midpoint, giving a
        // zero-length segment.
        if (delta < 2 * m_radius)
        {
            return false;
        }
        Vector2 delta_norm = delta_v.normalized;
        float sub_mag = delta / 2;
        // For equal radii, both inner tangents cross at the midpoint between the centers.
        Vector2 mid_point = m_center + (delta_v / 2);
        // Angle at the center between the center line and the radius to the tangent point, since
        // its cosine is r/(d/2). Example: r=1 and d=4 give acos(0.5)=π/3, so the tangent point is
        // 60° off the center line.
        float double_theta = Mathf.Acos(m_radius / sub_mag);

        Vector2 x_axis = new Vector2(1, 0);

        // Direction of the center line measured from the x axis, so the tangent point can be
        // written in standard cos/sin form below.
        float angle_x_axis = OrientedAngle(x_axis, delta_norm);
        Vector2 shortest_start;
        // CW adds double_theta and CCW subtracts it, which picks one of the two inner tangents.
        if (m_direction == Direction.CW)
        {
            shortest_start = m_center + new Vector2(Mathf.Cos(angle_x_axis + double_theta), Mathf.Sin(angle_x_axis + double_theta)) * m_radius;
        }
        else // CCW
        {
            shortest_start =  m_center + new Vector2(Mathf.Cos(angle_x_axis - double_theta), Mathf.Sin(angle_x_axis - double_theta)) * m_radius;
        }

        Vector2 mid_to_start = mid_point - shortest_start;
        // The end point is the start point reflected through the midpoint, which holds because the
        // circles are equal.
        Vector2 shortest_end = shortest_start + 2 * mid_to_start;

        tangent.Set(shortest_start, shortest_end);
        return true;
    }

    /// <summary>
    /// Radius times the magnitude of the sweep. Example: from direction (1,0) to (0,1) the raw
    /// sweep is π/2. CCW keeps it, while CW turns it into π/2 − 2π = −3π/2, so with radius 2 the
    /// length is 3π ≈ 9.42. Equal start and end angles give 0.
    /// </summary>
    public float ArcLength(Vector2 p1, Vector2 p2)
    {
        Vector2 start_point = p1 - m_center;
        Vector2 end_point = p2 - m_center;

        float startAngle = Mathf.Atan2(end_point.y, end_point.x);
        float stopAngle = Mathf.Atan2(start_point.y, start_point.x);
        float angle = (startAngle - stopAngle);

        // Differences of Atan2 values lie in (−2π, 2π). One wrap forces the sweep nonnegative for
        // CCW and nonpositive for CW, the same step every p1/p2 method repeats.
        if (angle < 0 && m_direction == Direction.CCW)
        {
            angle += Mathf.PI*2.0f;
        }
        else if (angle > 0 && m_direction == Direction.CW)
        {
            angle -= Mathf.PI * 2.0f;
        }

        return Mathf.Abs(m_radius * (angle));
    }
    public Vector3[] GenerateArc(Vector2 p1, Vector2 p2)
    {
        
        Vector2 start_point = p1 - m_center;
        Vector2 end_point = p2 - m_center;

        float startAngle = Mathf.Atan2(end_point.y, end_point.x);
        float stopAngle = Mathf.Atan2(start_point.y,start_point.x);
        float angle = (startAngle - stopAngle);

        if (angle < 0 && m_direction == Direction.CCW)
        {
            angle += Mathf.PI * 2.0f;
        }
        else if (angle > 0 && m_direction == Direction.CW)
        {
            angle -= Mathf.PI * 2.0f;
        }

        // Uses one segment per world unit of arc, rounded up. The inclusive loop yields pointCount
        // + 1 points, so both ends of the sweep are sampled.
        int pointCount = Mathf.CeilToInt(Mathf.Abs(m_radius * angle));
        List<Vector3> points = new List<Vector3>(pointCount);
        float startAngle_rad = start_point.AngleRad();
        

        // Negative for CCW because, with x from Sin and y from Cos, a growing angle moves
        // clockwise.
        float angle_step = Mathf.Abs(angle) / (float)pointCount * (m_direction == Direction.CCW ? -1.0f : 1.0f);
        for (int i = 0; i <= pointCount; i++)
        {
            var x = Mathf.Sin(startAngle_rad) * m_radius + m_center.x;
            var y = Mathf.Cos(startAngle_rad) * m_radius + m_center.y;
            Vector2 next = new Vector2(x, y);
            points.Add(next.ToV3());

            startAngle_rad += angle_step;
        }
        return points.ToArray();
    }

    /// <summary>
    /// Samples the full circle starting at the top point. Example: radius 1 gives ceil(2π) = 7
    /// segments and 8 points, the last landing back on the first up to rounding.
    /// </summary>
    public Vector3[] Generate()
    {
        float angle = 2.0f * Mathf.PI;

        int pointCount = Mathf.CeilToInt(Mathf.Abs(m_radius * angle));
        List<Vector3> points = new List<Vector3>(pointCount);
        float startAngle_rad = 0.0f;

        float angle_step = Mathf.Abs(angle) / (float)pointCount * (m_direction == Direction.CCW ? -1.0f : 1.0f);
        for (int i = 0; i <= pointCount; i++)
        {
            var x = Mathf.Sin(startAngle_rad) * m_radius + m_center.x;
            var y = Mathf.Cos(startAngle_rad) * m_radius + m_center.y;
            Vector2 next = new Vector2(x, y);
            points.Add(next.ToV3());

            startAngle_rad += angle_step;
        }
        return points.ToArray();
    }


    

    /// <summary>
    /// Computes if the point is on the circle and if it lies on the start-end point line segment
    /// </summary>
    /// <param name="p1">start point</param>
    /// <param name="p2">end point</param>
    /// <param name="p">point to check</param>
    /// <returns>boolean: point is on circle</returns>
    public bool IsPointOnCircle(Vector2 p1, Vector2 p2, Vector2 p, float epsilon)
    {
        // epsilon is compared with squared distances. With radius 2, a point at distance 2.01
        // differs by 0.0401, not 0.01.
        Vector2 axis = p - m_center;

        // check if the point is on the circle
        if (Mathf.Abs(axis.sqrMagnitude - (m_radius * m_radius)) > epsilon)
        {
            return false;
        }

        // check if the point lies between the start and end point
        Vector2 start_pos = p1 - m_center;
        Vector2 end_pos = p2 - m_center;

        float start_angle = Mathf.Atan2(end_pos.y, end_pos.x);
        float start_angle_y = Mathf.Atan2(start_pos.y, start_pos.x);
        float angle = (start_angle - start_angle_y);


        if (angle < 0 && m_direction == Direction.CCW)
        {
            angle += Mathf.PI * 2.0f;
        }
        else if (angle > 0 && m_direction == Direction.CW)
        {
            angle -= Mathf.PI * 2.0f;
        }

        float startAngle_rad = axis.AngleRad();
        float startPosPos = start_pos.AngleRad();
        float endAngle = Mathf.Abs(angle);
        // Offset of p from the start angle, flipped for CCW the same way GenerateArc negates its
        // step. Mathf.Repeat then wraps it into [0, 2π) so it can be compared with the sweep
        // magnitude. A point exactly at p2 counts as on the arc.
        startAngle_rad = Mathf.Repeat((startAngle_rad - startPosPos) * (m_direction == Direction.CCW ? -1.0f : 1.0f), Mathf.PI * 2.0f);
        

        return startAngle_rad <= endAngle;
    }

    public Vector2 PositionOnCircle(Vector2 p1, Vector2 p2, float positionOnLane)
    {
        Vector2 start_point = p1 - m_center;
        Vector2 end_point = p2 - m_center;

        float startAngle = Mathf.Atan2(end_point.y, end_point.x);
        float stopAngle = Mathf.Atan2(start_point.y, start_point.x);
        float angle = (startAngle - stopAngle);

        if (angle < 0 && m_direction == Direction.CCW)
        {
            angle += Mathf.PI * 2.0f;
        }
        else if (angle > 0 && m_direction == Direction.CW)
        {
            angle -= Mathf.PI * 2.0f;
        }

        // positionOnLane is the fraction of the sweep, 0 at p1 and 1 at p2. It is not clamped, so
        // other values land beyond the arc ends on the same circle.
        float finalAngle = Mathf.Abs(angle) * (m_direction == Direction.CCW ? -positionOnLane :  positionOnLane);
        float startAngle_rad = start_point.AngleRad() + finalAngle;
        var x = Mathf.Sin(startAngle_rad) * m_radius + m_center.x;
        var y = Mathf.Cos(startAngle_rad) * m_radius + m_center.y;
        return new Vector2(x, y);
    }

    /// <summary>
    /// Direction tangent to the circle
    /// </summary>
    public Vector2 DirectionOnCircle(Vector2 p1, Vector2 p2, float positionOnLane)
    {
        Vector2 start_point = p1 - m_center;
        Vector2 end_point = p2 - m_center;

        float startAngle = Mathf.Atan2(end_point.y, end_point.x);
        float stopAngle = Mathf.Atan2(start_point.y, start_point.x);
        float angle = (startAngle - stopAngle);

        if (angle < 0 && m_direction == Direction.CCW)
        {
            angle += Mathf.PI * 2.0f;
        }
        else if (angle > 0 && m_direction == Direction.CW)
        {
            angle -= Mathf.PI * 2.0f;
        }

        float finalAngle = Mathf.Abs(angle) * (m_direction == Direction.CCW ? -positionOnLane : positionOnLane);
        // A quarter turn past the position angle, toward the travel direction, gives the tangent.
        // The result is a unit vector that ignores center and radius.
        float startAngle_rad = start_point.AngleRad() + finalAngle + (m_direction == Direction.CCW ? -Mathf.PI/2 : Mathf.PI/2);
        var x = Mathf.Sin(startAngle_rad);
        var y = Mathf.Cos(startAngle_rad);
        return new Vector2(x, y);
    }

    /// <summary>
    /// Inverse of PositionOnCircle: returns where point falls along the arc as a fraction of the
    /// sweep. positionIsOnLane reports whether the point lies on the circle within epsilon, in
    /// squared units, and inside the arc.
    /// </summary>
    public float ScalarPositionForPoint(Vector2 p1, Vector2 p2, Vector2 point, out bool positionIsOnLane, float epsilon)
    {
        Vector2 axis = point - m_center;

        // check if the point is on the circle
        positionIsOnLane = Mathf.Abs(axis.sqrMagnitude - (m_radius * m_radius)) <= epsilon;

        // check if the point lies between the start and end point
        Vector2 start_pos = p1 - m_center;
        Vector2 end_pos = p2 - m_center;

        
        float start_angle = Mathf.Atan2(end_pos.y, end_pos.x);
        float start_angle_y = Mathf.Atan2(start_pos.y, start_pos.x);
        float angle = (start_angle - start_angle_y);


        if (angle < 0 && m_direction == Direction.CCW)
        {
            angle += Mathf.PI * 2.0f;
        }
        else if (angle > 0 && m_direction == Direction.CW)
        {
            angle -= Mathf.PI * 2.0f;
        }

        float startAngle_rad = axis.AngleRad();
        float startPosPos = start_pos.AngleRad();
        float endAngle = Mathf.Abs(angle);
        startAngle_rad = Mathf.Repeat((startAngle_rad - startPosPos) * (m_direction == Direction.CCW ? -1.0f : 1.0f), Mathf.PI * 2.0f);

        positionIsOnLane = positionIsOnLane && startAngle_rad <= endAngle;

        // clamp between the angles...
        startAngle_rad = Mathf.Clamp(startAngle_rad, 0.0f, endAngle);

        return startAngle_rad / endAngle;
    }

    /// <summary>
    /// Uses the same Sin-for-x, Cos-for-y layout, so angle 0 gives center + (0, radius).
    /// </summary>
    public Vector2 GetPointOnCircle(float startPointAngle)
    {
        return m_center + new Vector2(m_radius * Mathf.Sin(startPointAngle), m_radius * Mathf.Cos(startPointAngle));
    }
}
