/*
 * Draws a colored gizmo line from the object's position along its forward axis, scaled by length,
 * which is 2 units by default.
 */
using UnityEngine;

public class GizmosDirectionalLine : GameComponent
{
    public Vector3 direction { get { return transform.forward * length; } }
    public Color color = new Color(1, 0, 1);
    public float length = 2;

    protected override void OnDrawGizmos()
    {
        base.OnDrawGizmos();

        Gizmos.color = color;
        Gizmos.DrawLine(transform.position, transform.position + direction);
    }
}
