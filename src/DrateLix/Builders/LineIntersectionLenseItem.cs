/*
 * Marker mesh for one intersection, placed 0.1 above it, copying the content mesh and scaled to a
 * tenth of its size, e.g. size 20 gives scale 2.
 */
using UnityEngine;

namespace DrateLix.Builders
{
    public class LineIntersectionLenseItem : VisualTransform<LineIntersectionLenseItemContent>
    {
        public LineIntersectionLenseItem(LineIntersectionLenseItemContent content, LineIntersection intersection) 
            : base(content, intersection, Vector3.up * 0.1f, Quaternion.identity)
        {
            content.mesh.Copy(mesh);
            localScale = Vector3.one * (intersection.size / 10f);
        }
    }
}
