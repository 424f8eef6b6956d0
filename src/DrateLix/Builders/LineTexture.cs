/*
 * Builds its mesh once at construction as a one-by-one grid sized by size.x and size.y, and the
 * size is fixed after that.
 */
using UnityEngine;

namespace DrateLix.Builders
{
    public class LineTexture : VisualTransform<VisualContent>
    {
        public Vector2 size { get; }

        public LineTexture(LineTextureContent content, TransformObject parent, Vector2 size) : base(content, parent, Vector3.zero, Quaternion.identity)
        {
            this.size = size;
            GridMesh.CreateMesh(mesh, 1, 1, size.x, size.y);
        }
    }
}
