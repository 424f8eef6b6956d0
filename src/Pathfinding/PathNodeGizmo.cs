/*
 * Draws an editor gizmo at the object's position on every gizmo pass, either a cube whose edge
 * length is size or a sphere whose radius is size, in the chosen color.
 */
using DrateLix.Structures;
using UnityEngine;

namespace Pathfinding
{
    public class PathNodeGizmo : MonoBehaviour
    {
        public enum Type
        {
            Cube,
            Sphere
        }

        public Type type;
        [SerializeField]
        private float size = 0.2f;
        [SerializeField]
        private Color gizmoColor = Color.green;

        private void OnDrawGizmos()
        {
            Gizmos.color = gizmoColor;

            switch (type) {
            case Type.Cube:
                Gizmos.DrawCube(transform.position, Vector3.one * size);
                break;
            case Type.Sphere:
                Gizmos.DrawSphere(transform.position, size);
                break;
            }
        }
    }
}
