// Stands in for the EarCut port (EarCutLib) the game triangulates shapes with: real ear clipping of
// a polygon with holes. The holes are joined to the outline by bridges to mutually visible
// vertices, then ears are cut from the one ring. The vertices come back as the outline's points
// followed by each hole's points, in their given order; triangles are counter-clockwise.
using System.Collections.Generic;
using UnityEngine;

namespace EarCutLib
{
    public class TriangleEdge
    {
        public int index1;
        public int index2;

        public TriangleEdge(int index1, int index2)
        {
            this.index1 = index1;
            this.index2 = index2;
        }

        public void CanonicalizeEdge()
        {
            if (index1 > index2)
            {
                (index1, index2) = (index2, index1);
            }
        }
    }

    public class TriangleEdgeComparer : IComparer<TriangleEdge>
    {
        public int Compare(TriangleEdge a, TriangleEdge b)
        {
            return a.index1 != b.index1 ? a.index1.CompareTo(b.index1) : a.index2.CompareTo(b.index2);
        }
    }

    public static class EarCut
    {
        // Flattened for a mesh: each triangle's order is reversed (clockwise, Unity's front face
        // when the plane is laid on x/z).
        public static int[] triangulate(IList<Vector2> shape, ref List<Vector2> vertices, List<List<Vector2>> holes)
        {
            var edges = new List<TriangleEdge>();
            var triangles = triangulate(shape, ref vertices, ref edges, holes);
            var result = new int[triangles.Count * 3];
            flattenReversed(triangles, result);
            return result;
        }

        // edges gets the outline's and the holes' edges, as vertex indices.
        public static List<List<int>> triangulate(IList<Vector2> shape, ref List<Vector2> vertices, ref List<TriangleEdge> edges, List<List<Vector2>> holes)
        {
            vertices = new List<Vector2>(shape);
            edges = edges ?? new List<TriangleEdge>();
            var ring = MakeRing(vertices, 0, shape.Count, true, edges);
            var holeRings = new List<List<int>>();
            if (holes != null)
            {
                foreach (var hole in holes)
                {
                    int start = vertices.Count;
                    vertices.AddRange(hole);
                    holeRings.Add(MakeRing(vertices, start, hole.Count, false, edges));
                }
            }
            for (int h = 0; h < holeRings.Count; h++)
            {
                Bridge(vertices, ring, holeRings, h);
            }
            return CutEars(vertices, ring);
        }

        public static void flattenReversed(List<List<int>> triangles, int[] indices)
        {
            for (int i = 0; i < triangles.Count; i++)
            {
                indices[i * 3] = triangles[i][2];
                indices[i * 3 + 1] = triangles[i][1];
                indices[i * 3 + 2] = triangles[i][0];
            }
        }

        static List<int> MakeRing(List<Vector2> v, int start, int count, bool counterClockwise, List<TriangleEdge> edges)
        {
            var ring = new List<int>(count);
            float area = 0;
            for (int i = 0; i < count; i++)
            {
                int j = start + (i + 1) % count;
                ring.Add(start + i);
                edges.Add(new TriangleEdge(start + i, j));
                area += v[start + i].x * v[j].y - v[j].x * v[start + i].y;
            }
            if (area > 0 != counterClockwise)
            {
                ring.Reverse();
            }
            return ring;
        }

        static float Cross(Vector2 a, Vector2 b, Vector2 c) => (b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x);

        static bool Crosses(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            return Cross(a, b, c) * Cross(a, b, d) < 0 && Cross(c, d, a) * Cross(c, d, b) < 0;
        }

        static bool CrossesRing(List<Vector2> v, List<int> ring, Vector2 a, Vector2 b)
        {
            for (int i = 0; i < ring.Count; i++)
            {
                if (Crosses(a, b, v[ring[i]], v[ring[(i + 1) % ring.Count]]))
                {
                    return true;
                }
            }
            return false;
        }

        // Joins hole h to the ring by a two-way bridge from its leftmost vertex to the nearest
        // ring vertex that sees it from inside its corner, crossing no edge of the ring or of the
        // holes still apart.
        static void Bridge(List<Vector2> v, List<int> ring, List<List<int>> holes, int h)
        {
            var hole = holes[h];
            if (hole.Count == 0)
            {
                return;
            }
            int m = 0;
            for (int i = 1; i < hole.Count; i++)
            {
                if (v[hole[i]].x < v[hole[m]].x)
                {
                    m = i;
                }
            }
            Vector2 pm = v[hole[m]];
            var order = new List<int>(ring.Count);
            for (int i = 0; i < ring.Count; i++)
            {
                order.Add(i);
            }
            order.Sort((a, b) => (v[ring[a]] - pm).sqrMagnitude.CompareTo((v[ring[b]] - pm).sqrMagnitude));
            int at = order.Count > 0 ? order[0] : 0;
            foreach (int i in order)
            {
                Vector2 prev = v[ring[(i + ring.Count - 1) % ring.Count]], p = v[ring[i]], next = v[ring[(i + 1) % ring.Count]];
                bool inside = Cross(prev, p, next) >= 0
                    ? Cross(prev, p, pm) >= 0 && Cross(p, next, pm) >= 0
                    : Cross(prev, p, pm) >= 0 || Cross(p, next, pm) >= 0;
                bool crosses = !inside || CrossesRing(v, ring, p, pm);
                for (int k = h; k < holes.Count && !crosses; k++)
                {
                    crosses = CrossesRing(v, holes[k], p, pm);
                }
                if (!crosses)
                {
                    at = i;
                    break;
                }
            }
            var insert = new List<int>(hole.Count + 2);
            for (int i = 0; i <= hole.Count; i++)
            {
                insert.Add(hole[(m + i) % hole.Count]);
            }
            insert.Add(ring[at]);
            ring.InsertRange(at + 1, insert);
        }

        static List<List<int>> CutEars(List<Vector2> v, List<int> ring)
        {
            var triangles = new List<List<int>>();
            int i = 0, stall = 0;
            while (ring.Count > 2 && stall <= ring.Count)
            {
                i %= ring.Count;
                int ia = ring[(i + ring.Count - 1) % ring.Count], ib = ring[i], ic = ring[(i + 1) % ring.Count];
                float area = Cross(v[ia], v[ib], v[ic]);
                if (area == 0 || (area > 0 && IsEar(v, ring, ia, ib, ic)) || stall == ring.Count)
                {
                    if (area > 0)
                    {
                        triangles.Add(new List<int>(3) { ia, ib, ic });
                    }
                    ring.RemoveAt(i);
                    stall = 0;
                }
                else
                {
                    i++;
                    stall++;
                }
            }
            return triangles;
        }

        static bool IsEar(List<Vector2> v, List<int> ring, int ia, int ib, int ic)
        {
            Vector2 a = v[ia], b = v[ib], c = v[ic];
            for (int k = 0; k < ring.Count; k++)
            {
                Vector2 p = v[ring[k]];
                if (p == a || p == b || p == c)
                {
                    continue;
                }
                if (Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
