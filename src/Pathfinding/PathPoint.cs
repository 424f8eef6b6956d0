/*
 * Apex pairs a 2D vertex with whether it is a point, left or right apex.
 */
using UnityEngine;

namespace Pathfinding
{
    public struct Apex
    {
        public Vector2 vertex;
        public ApexTypes type;
    }

    public enum ApexTypes
    {
        Point,
        Left,
        Right
    }
}
