/*
 * Makes a triangulation locally Delaunay by flipping edges. Flip first scans every star for
 * unconstrained edges that fail the in-circle test and stacks them. It then pops each edge, tests
 * it against the current triangles, flips it and stacks the four edges around it, which may now
 * fail. vertices and triangulation.stars use the same indices.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Geometry
{
    /// <summary>
    /// Delaunay refinement of a triangulation by edge flips. Constraint edges and boundary edges
    /// are never flipped.
    /// </summary>
    public static class Delaunay
    {
        public static void Flip(List<Vector2> vertices, Triangulation triangulation)
        {
            var stack = new Stack<(int, int)>();
            var stars = triangulation.stars;
            for (int a = 0; a < vertices.Count; a++)
            {
                var star = stars[a];
                // A star holds pairs, one per triangle around a: a, star[j-1] and star[j] form a
                // triangle.
                for (int j = 1; j < star.Count; j += 2)
                {
                    int b = star[j];
                    // The scan takes each edge once, from its lower end, and skips constraint
                    // edges.
                    if (b < a || triangulation.IsConstraint(a, b))
                        continue;
                    // Triangles (a, x, b) and (a, b, y) share the edge a-b.
                    int x = star[j - 1];
                    // y stays -1 when no triangle follows past b, so a-b is a boundary edge and is
                    // left as it is.
                    int y = -1;
                    for (int k = 1; k < star.Count; k += 2)
                    {
                        if (star[k - 1] == b)
                        {
                            y = star[k];
                            break;
                        }
                    }
                    if (y >= 0 && InCircle(vertices[a], vertices[x], vertices[b], vertices[y]))
                        stack.Push((a, b));
                }
            }

            // An edge may have changed since it was pushed, so its quadrilateral is rebuilt from
            // a's current star, and a missing x or y drops it.
            while (stack.Count > 0)
            {
                var (a, b) = stack.Pop();
                int x = -1, y = -1;
                var star = stars[a];
                for (int i = 1; i < star.Count; i += 2)
                {
                    if (star[i - 1] == b)
                        y = star[i];
                    else if (star[i] == b)
                        x = star[i - 1];
                }
                if (x < 0 || y < 0 || !InCircle(vertices[a], vertices[x], vertices[b], vertices[y]))
                    continue;
                triangulation.Flip(a, b);
                // These are the outer edges x-a, a-y, y-b and b-x, each passed with the vertex on
                // its inner side.
                TestFlip(vertices, triangulation, stack, x, a, y);
                TestFlip(vertices, triangulation, stack, a, y, x);
                TestFlip(vertices, triangulation, stack, y, b, x);
                TestFlip(vertices, triangulation, stack, b, x, y);
            }
        }

        /// <summary>
        /// Opposite gives the vertex across a-b, negative when there is none. The ends are swapped
        /// to put the lower index first, and x and y swap with them.
        /// </summary>
        private static void TestFlip(List<Vector2> vertices, Triangulation triangulation, Stack<(int, int)> stack, int a, int b, int x)
        {
            int y = triangulation.Opposite(a, b);
            if (y < 0)
                return;
            if (b < a)
            {
                (a, b) = (b, a);
                (x, y) = (y, x);
            }
            if (!triangulation.IsConstraint(a, b) && InCircle(vertices[a], vertices[x], vertices[b], vertices[y]))
                stack.Push((a, b));
        }

        /// <summary>
        /// True when d lies strictly inside the circle through a, b and c, in either winding.
        /// </summary>
        private static bool InCircle(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            // This is the in-circle determinant with d moved to the origin, worked in double to
            // limit float error.
            double adx = a.x - d.x, ady = a.y - d.y;
            double bdx = b.x - d.x, bdy = b.y - d.y;
            double cdx = c.x - d.x, cdy = c.y - d.y;
            double det = (adx * adx + ady * ady) * (bdx * cdy - cdx * bdy)
                       - (bdx * bdx + bdy * bdy) * (adx * cdy - cdx * ady)
                       + (cdx * cdx + cdy * cdy) * (adx * bdy - bdx * ady);
            // Multiplying by the sign of the winding makes the test hold for either winding;
            // collinear a, b and c give 0 and so false.
            double orientation = (b.x - a.x) * (double)(c.y - a.y) - (b.y - a.y) * (double)(c.x - a.x);
            // For example, a (0,0), b (1,0) and c (0,1) give orientation 1, and d (0.5,0.5) gives
            // det 0.5, so the result is true. Cocircular points stay below 1e-9 and are not
            // flipped.
            return det * System.Math.Sign(orientation) > 1e-9;
        }
    }
}
