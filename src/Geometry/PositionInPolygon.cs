using System;
using UnityEngine;

namespace Geometry
{
    /// <summary>
    /// The enum used to enumerate the type of the position of a point in relation to a polygon.
    /// </summary>
    [Flags]
    public enum PositionInPolygon
    {
        undefined                   = 0,
        outOfPolygon                = (1 << 0),
        inPolygon                   = (1 << 1),
        onEdge                      = (1 << 2),
        /// <summary>
        /// Combined masks: inPolygonOrOnEdge is 6 (2 + 4) and outOfPolygonOrOnEdge is 5 (1 + 4);
        /// test them with a bitwise AND.
        /// </summary>
        inPolygonOrOnEdge           = (1 << 1) | (1 << 2),
        outOfPolygonOrOnEdge        = (1 << 0) | (1 << 2)
    }
}
