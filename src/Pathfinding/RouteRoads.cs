/*
 * Road route that joins paths across sub-routes. When both endpoints lie in sub-routes that share
 * a main route, it searches directly between their nearest nodes. Otherwise it finds a path inside
 * each endpoint's sub-route to that sub-route's connection point and runs the base route search
 * between those points. The pieces are joined in order: start segment, road segment, end segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Classes;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

namespace Pathfinding
{
    public class RouteRoads : Route
    {
        public override PathNode.Mask mask
        {
            get => PathNode.Mask.Airliners | PathNode.Mask.RoadStaff;
        }

        public override List<NodeInfo> GetPath(PathInfo info, Seeker seeker)
        {
            var fromRouteConnector = GetSubRouteConnector(info.fromPosition, info.mask);
            var toRouteConnector = GetSubRouteConnector(info.toPosition, info.mask);

            List<NodeInfo> firstToMainRoutePath = null;
            List<NodeInfo> routePath = null;
            List<NodeInfo> toMainRoutePath = null;

            if (fromRouteConnector != null
                && toRouteConnector != null
                && fromRouteConnector.mainRoute == toRouteConnector.mainRoute)
            {
                // This branch searches with a fresh pooled seeker rather than the one passed in.
                var fromPosition = GetNearestNode(info.fromPosition, info.mask, info);
                var toPosition = GetNearestNode(info.toPosition, info.mask, info);
                routePath = Seeker.GetPath(fromPosition, toPosition, info.mask);
            }
            else
            {
                if (fromRouteConnector != null)
                {
                    var fromToMainRouteInfo = PathInfo.Create(info.fromPosition, fromRouteConnector.connectionPosition,
                        info.needFullPathToPoint, info.mask);
                    firstToMainRoutePath = Seeker.GetPath(fromRouteConnector.mainRoute, fromToMainRouteInfo);
                    // Rewrites the caller's request in place, so after this call info starts at
                    // the connection point.
                    info.fromPosition = fromRouteConnector.connectionPosition;
                }

                if (toRouteConnector != null)
                {
                    var toMainRouteInfo = PathInfo.Create(toRouteConnector.connectionPosition, info.toPosition,
                        info.needFullPathToPoint, info.mask);
                    toMainRoutePath = Seeker.GetPath(toRouteConnector.mainRoute, toMainRouteInfo);
                    info.toPosition = toRouteConnector.connectionPosition;
                }

                // With no connectors at all, this is just the base route search on the unchanged
                // request.
                routePath = base.GetPath(info, seeker);
            }

            var combinedPath = new List<NodeInfo>();
            // If the road segment fails, the sub-route segments are dropped and the result is
            // null.
            if (routePath != null)
            {
                if (firstToMainRoutePath != null)
                    combinedPath.AddRange(firstToMainRoutePath);
                combinedPath.AddRange(routePath);
                if (toMainRoutePath != null)
                    combinedPath.AddRange(toMainRoutePath);
            }

            return combinedPath.Count <= 0 ? null : combinedPath;
        }
    }
}
