using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Ear-clipping triangulation of a simple polygon given in either winding. The triangles come out
/// clockwise in the plane, so a polygon laid on the ground (y to z) faces up.
/// </summary>
public class TriangulatorU
{
    private readonly Vector2[] m_points;

    public TriangulatorU(Vector2[] points)
    {
        m_points = points;
    }

    /// <summary>
    /// Indices into the points, each increased by startIndex. A polygon that cannot be cut further
    /// (self-intersecting) returns the triangles found so far.
    /// </summary>
    public int[] Triangulate(int startIndex = 0)
    {
        var indices = new List<int>();
        int n = m_points.Length;
        if (n < 3)
            return indices.ToArray();

        // The remaining vertices, kept counter-clockwise.
        bool counterClockwise = Area() > 0;
        var v = new List<int>(n);
        for (int i = 0; i < n; i++)
            v.Add(counterClockwise ? i : n - 1 - i);

        int guard = 2 * v.Count;
        int cur = 0;
        while (v.Count > 2 && guard-- > 0)
        {
            int prev = (cur + v.Count - 1) % v.Count;
            int next = (cur + 1) % v.Count;
            if (IsEar(prev, cur, next, v))
            {
                indices.Add(v[next] + startIndex);
                indices.Add(v[cur] + startIndex);
                indices.Add(v[prev] + startIndex);
                v.RemoveAt(cur);
                guard = 2 * v.Count;
                cur %= v.Count;
            }
            else
            {
                cur = next;
            }
        }
        return indices.ToArray();
    }

    private float Area()
    {
        float area = 0f;
        for (int p = m_points.Length - 1, q = 0; q < m_points.Length; p = q++)
            area += m_points[p].x * m_points[q].y - m_points[q].x * m_points[p].y;
        return area * 0.5f;
    }

    private bool IsEar(int u, int w, int x, List<int> v)
    {
        Vector2 a = m_points[v[u]], b = m_points[v[w]], c = m_points[v[x]];
        if (Cross(a, b, c) <= Mathf.Epsilon)
            return false;
        for (int i = 0; i < v.Count; i++)
        {
            if (i == u || i == w || i == x)
                continue;
            Vector2 p = m_points[v[i]];
            if (Cross(a, b, p) >= 0 && Cross(b, c, p) >= 0 && Cross(c, a, p) >= 0)
                return false;
        }
        return true;
    }

    private static float Cross(Vector2 o, Vector2 a, Vector2 b)
    {
        return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
    }
}
