using System;
using UnityEngine;

namespace Geometry
{
    //The variant of enum can be returned by methods when checking the set of polygons
    [Flags]
    public enum PolygonsRelation
    {
        /// <summary>
        /// Unknown is 0, so HasFlag(Unknown) is always true; test it by equality.
        /// </summary>
        Unknown             = 0,
        DoNotIntersects     = (1 << 0),
        Intersects          = (1 << 1),
        Contains            = (1 << 2),
        Overlaps            = (1 << 3),
    }
}
