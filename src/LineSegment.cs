/*
 * Holds a mutable 2D segment by its two end points, with its length computed on demand.
 */
using Geometry;
using UnityEngine;

public class LineSegment
{
    public Vector2 start;
    public Vector2 end;

    /// <summary>
    /// Recomputed on every access from the current end points.
    /// </summary>
    public float length => (end - start).magnitude;
    public LineSegment(Vector2 start, Vector2 end)
    {
        Set(start, end); 
    }

    /// <summary>
    /// Leaves both end points at the zero vector.
    /// </summary>
    public LineSegment()
    {
        ;
    }

    public void Set(Vector2 start, Vector2 end)
    {
        this.start = start;
        this.end = end;
    }

    public void Set(LineSegment lineSegment)
    {
        Set(lineSegment.start, lineSegment.end);
    }

}
