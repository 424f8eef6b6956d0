/*
 * Shows the two end markers of a line being drawn. UpdateParts turns both parts along the line's
 * direction and places each a quarter of the size beyond its end point. ChangeContent swaps only
 * their material.
 */
using UnityEngine;

namespace DrateLix.Builders
{
  public class LineCursor : TransformObject<Content>
  {
    public LineCursorPart startPart;
    public LineCursorPart finishPart;
    public float size;

    public LineCursor(LineCursorContent content, TransformObject parent, float size) : base(content, parent, Vector3.zero, Quaternion.identity)
    {
      this.size = size;
      startPart = content.cursorContent.Create(this, size);
      startPart.name = "StartCursorPart";
      finishPart = content.cursorContent.Create(this, size);
      finishPart.name = "FinishCursorPart";
    }

    public void UpdateParts(Vector3 startPosition, Vector3 finishPosition)
    {
      var angle = MathHelper.GetAngle(startPosition, finishPosition);
      startPart.localRotation = Quaternion.Euler(0, -angle, 0);
      finishPart.localRotation = Quaternion.Euler(0, -angle + 180, 0);
      // The start part is pushed backwards along the line and the finish part forwards past its
      // end, each by size / 4; size 8 gives an offset of 2.
      Vector3 localPosition1 = MathHelper.PointOnCircle(size / 4f, angle - 180, startPosition);
      Vector3 localPosition2 = MathHelper.PointOnCircle(size / 4f, angle, finishPosition);
      startPart.localPosition = localPosition1;
      // The unshifted end points are kept separately from the offset display positions.
      startPart.originalPosition = startPosition;
      finishPart.localPosition = localPosition2;
      finishPart.originalPosition = finishPosition;
    }

    public void ChangeContent(LineCursorContent contentCursor)
    {
      startPart.ChangeContent(contentCursor.cursorContent);
      finishPart.ChangeContent(contentCursor.cursorContent);
    }
  }
}
