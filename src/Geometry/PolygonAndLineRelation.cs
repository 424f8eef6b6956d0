using UnityEngine;

namespace Geometry
{
    //The variant of enum can be returned by methods when checking the set of lines and points related to a polygon

    public enum PolygonAndLineRelation
    {
        NotIntersects       = 0,
        Intersects          = 1,
        Contains            = 2,
        StartOnEdge         = 4,
        EndOnEdge           = 8,
        LayOnEdge           = 16, //if line lays on edge
        /// <summary>
        /// 12 equals StartOnEdge | EndOnEdge (4 + 8), although the enum has no [Flags].
        /// </summary>
        StartAndEndOnEdges  = 12, //if start and end on edges
    }
}
