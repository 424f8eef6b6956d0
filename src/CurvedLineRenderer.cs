/*
 * Draws a given point path through the sibling LineRenderer, tapering width from start to end in
 * one solid colour; Setup needs Awake to have run first.
 */
using UnityEngine;

/// <summary>
/// Draws a precomputed curve (LinkTool's link arcs) through its LineRenderer.
/// </summary>
[RequireComponent(typeof(LineRenderer))]
public class CurvedLineRenderer : MonoBehaviour
{
    private LineRenderer m_lineRenderer;

    private void Awake()
    {
        m_lineRenderer = GetComponent<LineRenderer>();
    }

    public void Setup(Vector3[] path, Color color, float startWidth, float endWidth)
    {
        // The count is set first because SetPositions does not change positionCount.
        m_lineRenderer.positionCount = path.Length;
        m_lineRenderer.SetPositions(path);
        m_lineRenderer.startWidth = startWidth;
        m_lineRenderer.endWidth = endWidth;
        UpdateColor(color);
    }

    public void UpdateColor(Color color)
    {
        // Both ends get the same colour, so the line shows no gradient.
        m_lineRenderer.startColor = color;
        m_lineRenderer.endColor = color;
    }
}
