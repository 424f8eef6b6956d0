/*
 * A connection onto a route, exposing the main route, its shape, the connection position and a
 * path node.
 */
using UnityEngine;

namespace Pathfinding
{
    public interface IRouteConnector
    {
        Route mainRoute { get; }

        Shape routeShape { get; }

        Vector3 connectionPosition { get; }

        PathNode pathNode { get; }
    }
}
