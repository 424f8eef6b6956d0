/*
 * Winding order of a polygon; Unknown is the zero default.
 */
using UnityEngine;

namespace Geometry
{
    public enum PolygonDirection
    {
        Unknown,
        Clockwise,
        Count_Clockwise
    }
}
