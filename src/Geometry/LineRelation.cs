/*
 * Three explicitly valued outcomes for how two lines relate: no intersection, intersecting, or
 * collinear.
 */
using UnityEngine;

namespace Geometry
{
    public enum LineRelation
    {
        DoNotIntersects = 0,
        Intersects = 1,
        Collinear = 2
    }
}
