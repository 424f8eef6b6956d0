/*
 * End marker for a guide line, placed at the origin with no rotation, adding nothing beyond the
 * base visual transform.
 */
using UnityEngine;

namespace DrateLix.Builders
{
    public class AuxiliaryLineCursor : VisualTransform<AuxiliaryLineCursorContent>
    {
        public AuxiliaryLineCursor(AuxiliaryLineCursorContent content, TransformObject parent)
            : base(content, parent, Vector3.zero, Quaternion.identity) { }
    }
}
