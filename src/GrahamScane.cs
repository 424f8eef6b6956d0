using System.Collections.Generic;
using System.Linq;
using ClipperLib;
using UnityEngine;

/// <summary>
/// Convex hull (Graham scan) of the end points of a set of segments, counter-clockwise from the
/// lowest point. Points lying on a hull edge are left out.
/// </summary>
public static class GrahamScane
{
    public static IList<IntPoint> GrahamScanCompute(List<ISegment<Vector2>> segments)
    {
        var points = new List<IntPoint>(segments.Count * 2);
        foreach (var segment in segments)
        {
            points.Add(segment.startPoint);
            points.Add(segment.endPoint);
        }
        return ConvexHull(points);
    }

    public static IList<IntPoint> GrahamScanCompute(List<IntPoint[]> segments)
    {
        return ConvexHull(segments.SelectMany(segment => segment));
    }

    /// <summary>
    /// Index of the first segment with the same end points in either direction, or -1.
    /// </summary>
    public static int IndexOfLineSegment(IList<ISegment<Vector2>> segments, ISegment<Vector2> segment)
    {
        for (int i = 0; i < segments.Count; i++)
        {
            if (SameSegment(segments[i].startPoint, segments[i].endPoint, segment.startPoint, segment.endPoint))
                return i;
        }
        return -1;
    }

    public static int IndexOfLineSegment(IList<IntPoint[]> segments, IntPoint[] segment)
    {
        for (int i = 0; i < segments.Count; i++)
        {
            if (SameSegment(segments[i][0], segments[i][1], segment[0], segment[1]))
                return i;
        }
        return -1;
    }

    private static bool SameSegment(IntPoint a0, IntPoint a1, IntPoint b0, IntPoint b1)
    {
        return (a0 == b0 && a1 == b1) || (a0 == b1 && a1 == b0);
    }

    private static long Cross(IntPoint o, IntPoint a, IntPoint b)
    {
        return (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
    }

    private static List<IntPoint> ConvexHull(IEnumerable<IntPoint> input)
    {
        var points = input.Distinct().ToList();
        if (points.Count < 3)
            return points;

        var pivot = points[0];
        foreach (var p in points)
        {
            if (p.Y < pivot.Y || (p.Y == pivot.Y && p.X < pivot.X))
                pivot = p;
        }
        points.Remove(pivot);
        // By angle around the pivot; on a common ray the nearer point comes first.
        points.Sort((a, b) =>
        {
            long cross = Cross(pivot, a, b);
            if (cross != 0)
                return cross > 0 ? -1 : 1;
            long da = (a.X - pivot.X) * (a.X - pivot.X) + (a.Y - pivot.Y) * (a.Y - pivot.Y);
            long db = (b.X - pivot.X) * (b.X - pivot.X) + (b.Y - pivot.Y) * (b.Y - pivot.Y);
            return da.CompareTo(db);
        });

        var hull = new List<IntPoint>(points.Count + 1) { pivot };
        foreach (var p in points)
        {
            while (hull.Count >= 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0)
                hull.RemoveAt(hull.Count - 1);
            hull.Add(p);
        }
        return hull;
    }
}
