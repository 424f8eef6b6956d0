/*
 * Builds one end-marker part whose mesh size is fixed at construction. Only its material can be
 * changed later.
 */
using UnityEngine;

namespace DrateLix.Builders
{
  public class LineCursorPart : VisualTransform<VisualContent>
  {
    public Vector3 originalPosition;
    public float size { get; }

    public LineCursorPart(LineCursorPartContent content, TransformObject parent, float size) : base(content, parent, Vector3.zero, Quaternion.identity)
    {
      this.size = size;
      // Passes half the size and the full size to GridMesh.CreateMesh for a single-cell mesh.
      GridMesh.CreateMesh(mesh, 1, 1, size / 2f, size);
    }

    public void ChangeContent(LineCursorPartContent contentCursorCursorContent) => material = contentCursorCursorContent.material;

    protected override bool UseStencilFiller() => true;
  }

}
