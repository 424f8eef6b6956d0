using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The editor's Handles for the running game: lines, dotted lines, disks and polygons drawn
/// through Debug.DrawLine, and a camera frustum to skip what is off screen.
/// </summary>
public static class InGameHandles
{
    public class Frustum
    {
        // Near, left, right, bottom and top planes through the camera, normals pointing inward.
        private readonly Vector3[] m_normals = new Vector3[5];
        private readonly float[] m_distances = new float[5];
        private bool m_set;

        public void Set(Camera camera)
        {
            m_set = camera != null;
            if (!m_set)
                return;
            Transform t = camera.transform;
            Vector3 forward = t.forward, right = t.right, up = t.up;
            float tanV = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float tanH = tanV * camera.aspect;
            m_normals[0] = forward;
            m_normals[1] = (forward * tanH + right).normalized;
            m_normals[2] = (forward * tanH - right).normalized;
            m_normals[3] = (forward * tanV + up).normalized;
            m_normals[4] = (forward * tanV - up).normalized;
            for (int i = 0; i < m_normals.Length; i++)
                m_distances[i] = -Vector3.Dot(m_normals[i], t.position);
        }

        /// <summary>
        /// False only when the box lies wholly outside one plane by more than margin. Before any
        /// camera is set everything is inside.
        /// </summary>
        public bool IntersectsBox(ref Bounds box, float margin)
        {
            if (!m_set)
                return true;
            Vector3 c = box.center, e = box.extents;
            for (int i = 0; i < m_normals.Length; i++)
            {
                Vector3 n = m_normals[i];
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (Vector3.Dot(n, c) + m_distances[i] + reach < -margin)
                    return false;
            }
            return true;
        }
    }

    public static readonly Frustum cameraFrustum = new Frustum();

    public static void UpdateFrustumCulling(Camera camera)
    {
        cameraFrustum.Set(camera);
    }

    /// <summary>
    /// World size that looks about 80 pixels high at the point, as the editor's handle size.
    /// </summary>
    public static float GetHandleSize(Vector3 position)
    {
        Camera camera = Camera.main;
        if (camera == null)
            return 20f;
        Transform t = camera.transform;
        float depth = Mathf.Abs(Vector3.Dot(position - t.position, t.forward));
        return 160f * depth * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Max(Screen.height, 1);
    }

    public static void DrawLine(Vector3 p1, Vector3 p2, Color color)
    {
        Debug.DrawLine(p1, p2, color);
    }

    /// <summary>
    /// Dashes and gaps of screenSpaceSize pixels each.
    /// </summary>
    public static void DrawDottedLine(Vector3 p1, Vector3 p2, float screenSpaceSize, Color color)
    {
        float dash = screenSpaceSize * GetHandleSize(p1) / 80f;
        int count = Mathf.Clamp(Mathf.CeilToInt(Vector3.Distance(p1, p2) / dash), 1, 1000);
        for (int i = 0; i < count; i += 2)
            DrawLine(Vector3.Lerp(p1, p2, (float)i / count), Vector3.Lerp(p1, p2, (float)(i + 1) / count), color);
    }

    public static void DrawSolidDisk(Vector3 center, Vector3 normal, float radius, Color color)
    {
        normal = normal.normalized;
        Vector3 tangent = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.99f ? Vector3.up : Vector3.right).normalized;
        Vector3 bitangent = Vector3.Cross(normal, tangent);
        const int segments = 16;
        Vector3 previous = center + tangent * radius;
        for (int i = 1; i <= segments; i++)
        {
            float angle = i * 2f * Mathf.PI / segments;
            Vector3 point = center + (tangent * Mathf.Cos(angle) + bitangent * Mathf.Sin(angle)) * radius;
            DrawLine(previous, point, color);
            DrawLine(center, point, color);
            previous = point;
        }
    }

    public static void DrawPolylineLine(Vector3[] points, Color color, Vector3 offset)
    {
        for (int i = 1; i < points.Length; i++)
            DrawLine(points[i - 1] + offset, points[i] + offset, color);
    }

    /// <summary>
    /// Plane points (x, y) are drawn at (x, height, y).
    /// </summary>
    public static void DrawPolygon(IList<Vector2> polygon, float height, Color color, bool closed)
    {
        for (int i = closed ? 0 : 1; i < polygon.Count; i++)
        {
            Vector2 a = polygon[(i + polygon.Count - 1) % polygon.Count], b = polygon[i];
            DrawLine(new Vector3(a.x, height, a.y), new Vector3(b.x, height, b.y), color);
        }
    }
}
