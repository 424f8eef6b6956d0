using UnityEngine;

/// <summary>
/// Debug crosses in the scene through Debug.DrawLine.
/// </summary>
public static class MeshClipper
{
    public static void DrawCross(Vector3 position, float size, Color color, float duration)
    {
        float half = size * 0.5f;
        Debug.DrawLine(position - Vector3.right * half, position + Vector3.right * half, color, duration);
        Debug.DrawLine(position - Vector3.forward * half, position + Vector3.forward * half, color, duration);
        Debug.DrawLine(position - Vector3.up * half, position + Vector3.up * half, color, duration);
    }

    /// <summary>
    /// A cross at a plane point (x, y), drawn at the given height.
    /// </summary>
    public static void DrawCross(Vector2 position, float height, float size, Color color, float duration = 0f)
    {
        DrawCross(new Vector3(position.x, height, position.y), size, color, duration);
    }
}
