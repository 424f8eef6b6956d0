/*
 * Explicitly numbered outcomes, 0 to 3, of comparing two segments.
 */
using UnityEngine;

namespace Geometry
{
    public enum SegmentsRelation
    {
        DoNotIntersects = 0,
        Intersects      = 1,
        Overlaps        = 2,
        ContainsPoint   = 3,
    }
}
