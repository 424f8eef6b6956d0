/*
 * Defines a rectangle on an object's local plane, used to scatter items at random and drawn as a
 * flat gizmo.
 */
using UnityEngine;

public class DollyPlaneInfo : MonoBehaviour
{
    public Vector3 position;
    public Vector2 size;

    public bool drawGizmo = true;
    public Color gizmoColor = new Color(0.1f, 0.3f, 0.9f, 1);

    public Vector3 GetRandomPosition ()
    {
        float halfWidth = size.x / 2f;
        float halfHeight = size.y / 2f;

        float x = Random.Range(-halfWidth, halfWidth);
        float z = Random.Range(-halfHeight, halfHeight);

        // Example: size (2, 4) picks x in [-1, 1] and z in [-2, 2] around position, then rotates
        // and moves the point by the transform, ignoring scale.
        return transform.position + transform.rotation * (position + new Vector3(x, 0, z));
    }

    private void OnDrawGizmos ()
    {
        if (drawGizmo)
        {
            Matrix4x4 oldMatrix = Gizmos.matrix;
            Gizmos.matrix = Matrix4x4.TRS(transform.position, transform.rotation, transform.lossyScale);

            Gizmos.color = gizmoColor;
            Gizmos.DrawCube(this.position, new Vector3(size.x, 0.01f, size.y));

            Gizmos.matrix = oldMatrix;
        }
    }
}
