// Stands in for Simplify.NET's SimplifyUtility, here over Clipper IntPoints as the game calls it:
// real line simplification, a radial-distance pass (skipped for highest quality) and then
// Ramer-Douglas-Peucker, both with the given tolerance; the first and last points always stay.
using System.Collections.Generic;
using ClipperLib;

namespace Simplifynet
{
    public static class SimplifyUtility
    {
        public static List<IntPoint> SimplifyArray(List<IntPoint> points, double tolerance, bool highestQuality)
        {
            if (points.Count <= 2)
            {
                return points;
            }
            double sqTolerance = tolerance * tolerance;
            var source = points;
            if (!highestQuality)
            {
                source = new List<IntPoint> { points[0] };
                for (int i = 1; i < points.Count; i++)
                {
                    double dx = points[i].X - source[source.Count - 1].X, dy = points[i].Y - source[source.Count - 1].Y;
                    if (dx * dx + dy * dy > sqTolerance || i == points.Count - 1)
                    {
                        source.Add(points[i]);
                    }
                }
            }
            var keep = new bool[source.Count];
            keep[0] = keep[source.Count - 1] = true;
            DouglasPeucker(source, 0, source.Count - 1, sqTolerance, keep);
            var result = new List<IntPoint>();
            for (int i = 0; i < source.Count; i++)
            {
                if (keep[i])
                {
                    result.Add(source[i]);
                }
            }
            return result;
        }

        static void DouglasPeucker(List<IntPoint> points, int first, int last, double sqTolerance, bool[] keep)
        {
            double maxSqDistance = sqTolerance;
            int index = -1;
            for (int i = first + 1; i < last; i++)
            {
                double sqDistance = SqSegmentDistance(points[i], points[first], points[last]);
                if (sqDistance > maxSqDistance)
                {
                    index = i;
                    maxSqDistance = sqDistance;
                }
            }
            if (index != -1)
            {
                keep[index] = true;
                DouglasPeucker(points, first, index, sqTolerance, keep);
                DouglasPeucker(points, index, last, sqTolerance, keep);
            }
        }

        static double SqSegmentDistance(IntPoint p, IntPoint a, IntPoint b)
        {
            double x = a.X, y = a.Y, dx = b.X - x, dy = b.Y - y;
            if (dx != 0 || dy != 0)
            {
                double t = ((p.X - x) * dx + (p.Y - y) * dy) / (dx * dx + dy * dy);
                if (t > 1)
                {
                    x = b.X;
                    y = b.Y;
                }
                else if (t > 0)
                {
                    x += dx * t;
                    y += dy * t;
                }
            }
            dx = p.X - x;
            dy = p.Y - y;
            return dx * dx + dy * dy;
        }
    }
}
