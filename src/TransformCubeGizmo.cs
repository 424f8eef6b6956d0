/*
 * Draws a filled gizmo cube of the set size and color at the object's position shifted by offset.
 */
using UnityEngine;

public class TransformCubeGizmo : MonoBehaviour
{

    [SerializeField] private Color gizmoColor = Color.yellow;
    [SerializeField] private Vector3 size = Vector3.one;
    [SerializeField] private Vector3 offset= Vector3.zero;

    private void OnDrawGizmos()
    {
        Gizmos.color = gizmoColor;
        Gizmos.DrawCube(transform.position + offset, size);
    }
}
