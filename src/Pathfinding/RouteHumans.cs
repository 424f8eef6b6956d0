/*
 * Builds a walkable triangle graph for every room zone of the terminal and answers path queries
 * for passengers and staff across it. Awake resolves the terminal builder either at once or after
 * the game controller is initialized. Each terminal update that arrives outside loading clears the
 * cached lookups and rebuilds them: every zone's triangulation becomes triangles whose corner
 * nodes are linked inside each triangle and across shared edges, and then gateway connector nodes
 * are attached to the zones they touch. Queries first handle sub-route connectors, then route
 * between zones through gateway nodes, and within a zone smooth the triangle path with a funnel
 * over the crossed portals.
 */
using System.Collections.Generic;
using Geometry;
using DrateLix.Builders.Terminals;
using DrateLix.Game.Gateways;
using DrateLix.Game.Zones;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

namespace Pathfinding
{
    public sealed class RouteHumans : Route
    {
        /// <summary>
        /// Gateways registered through AddGateway. Their nodes are also collected in
        /// m_zoneConnectorNodes so that UpdateGatewayPoints can clear their old links before
        /// linking them again.
        /// </summary>
        List<Gateway> m_gateways = new List<Gateway>();
        List<PathNode> m_zoneConnectorNodes = new List<PathNode>();

        /// <summary>
        /// Filled only by AddConnectorNodeToZone during UpdateGatewayPoints. The per-zone lists are
        /// what ConnectNodeWithZoneGateways and GetNearestGatewayPointInZone search.
        /// </summary>
        Dictionary<PathNode, Zone> m_zoneByConnectorPoint = new Dictionary<PathNode, Zone>();
        Dictionary<Zone, List<PathNode>> m_connectorPointsByZone = new Dictionary<Zone, List<PathNode>>();

        /// <summary>
        /// Triangle lookups built by ProcessTriangles. m_triangleByPathNode lets GetPathForZone see
        /// when consecutive path nodes lie in different triangles, and the keys of
        /// m_trianglesByZone are the zone set that GetZoneOfPosition searches.
        /// </summary>
        Dictionary<Triangle, List<PathNode>> m_pathNodesByTriangle = new Dictionary<Triangle, List<PathNode>>();
        Dictionary<PathNode, Triangle> m_triangleByPathNode = new Dictionary<PathNode, Triangle>();
        Dictionary<Zone, List<Triangle>> m_trianglesByZone = new Dictionary<Zone, List<Triangle>>();

        TerminalBuilder terminalBuilder;

        /// <summary>
        /// Nodes built from this mask carry both the passenger and staff flags, so both kinds of
        /// agent share the triangle graph.
        /// </summary>
        public override PathNode.Mask mask { get { return PathNode.Mask.Passenger | PathNode.Mask.TerminalStaff; } }
        

        protected override void Awake()
        {
            base.Awake();

            // The builder may not exist yet at Awake. In that case Setup is deferred until
            // GameControllerInitialized fires.
            terminalBuilder = DependencyResolver.Get<TerminalBuilder>(true);
            if (terminalBuilder == null)
            {
                Global.GameControllerInitialized += Setup;
            }
            else
            {
                Setup();
            }
            // Rebuilds once after permanent loading ends, because TerminalHasBeenUpdated ignores
            // every update while Global.isLoading is set.
            Global.PermanentLoadingFinished += LoadingFinished;
        }

        void LoadingFinished()
        {
            TerminalHasBeenUpdated();
        }

        void Setup()
        {
            // Resolved again because Setup can run from the GameControllerInitialized event after
            // Awake's lookup returned null. The subscription makes every later terminal edit
            // rebuild the graph.
            terminalBuilder = DependencyResolver.Get<TerminalBuilder>(true);
            terminalBuilder.TerminalHasBeenUpdated += TerminalHasBeenUpdated;
            TerminalHasBeenUpdated();
        }

        protected override void Start()
        {
            base.Start();

        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            // Removing a handler that was never added does nothing, so the global ones are removed
            // unconditionally. The builder handler is removed only if the builder was resolved.
            if (terminalBuilder != null)
            {
                terminalBuilder.TerminalHasBeenUpdated -= TerminalHasBeenUpdated;
            }
            Global.GameControllerInitialized -= Setup;
            Global.PermanentLoadingFinished -= LoadingFinished;
        }

        void TerminalHasBeenUpdated()
        {
            if (Global.isLoading)
            {
                return;
            }
            // ClearData must run first because ProcessTriangles uses Dictionary.Add, which throws
            // on a zone or node that is already present. Gateway points are attached last because
            // their zone lookup searches the freshly filled m_trianglesByZone.
            ClearData();
            try
            {
                var rooms = terminalBuilder.GetAllRooms();
                foreach (var zone in rooms)
                {
                    ProcessZone(zone.zone);
                }
                UpdateGatewayPoints();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Failed to regenerate navmesh {e}");
            }
        }

        /// <summary>
        /// The zone argument is ignored, and any change rebuilds the whole terminal.
        /// </summary>
        public void HasBeenChanged(Zone zone)
        {
            TerminalHasBeenUpdated();
        }

        /// <summary>
        /// m_gateways and m_zoneConnectorNodes are not cleared, so registered gateways survive a
        /// rebuild and are reattached by UpdateGatewayPoints.
        /// </summary>
        public override void ClearData()
        {
            base.ClearData();
            m_trianglesByZone.Clear();
            m_pathNodesByTriangle.Clear();
            m_triangleByPathNode.Clear();
            m_zoneByConnectorPoint.Clear();
            m_connectorPointsByZone.Clear();
        }


        public override void Scan()
        {
            base.Scan();
        }

        void ProcessZone(Zone zone)
        {
            ProcessTriangles(zone);
        }

        /// <summary>
        /// Each triangle of the zone gets three fresh corner nodes that are linked pairwise, and
        /// corner nodes are not shared between triangles. Every pair of triangles is then tested
        /// for a shared edge, and on a match the corresponding corners of the two triangles are
        /// linked and each triangle records the other under the shared portal. For example, 4
        /// triangles give 6 pair tests.
        /// </summary>
        void ProcessTriangles(Zone zone)
        {
            // Each entry holds three indices into triangulation.vertices.
            var trianglePoints = zone.triangulation.Triangles();
            var triangleList = new List<Triangle>(trianglePoints.Count);
            m_trianglesByZone.Add(zone, triangleList);
            foreach (var pointsInTriangle in trianglePoints)
            {
                var pointsList = new List<Vector2>()
                {
                    zone.triangulation.vertices[pointsInTriangle[0]],
                    zone.triangulation.vertices[pointsInTriangle[1]],
                    zone.triangulation.vertices[pointsInTriangle[2]]
                };
                var triangle = new Triangle(pointsList);
                var pathNodes = new List<PathNode>(3);
                foreach (var x in triangle)
                {
                    // The 2D corner is lifted into 3D with 0 as the extra coordinate.
                    var pathNode = new PathNode(mask, Utils.v3Fromv2(x, 0), PathNode.Type.Regular);
                    triangle.AddPathNode(pathNode);
                    // Each new corner is linked to the corners created before it, which gives
                    // three links per triangle: second to first, then third to first and second.
                    foreach (var p in pathNodes)
                    {
                        pathNode.AddConnections(p, mask);
                    }
                    pathNodes.Add(pathNode);
                    m_triangleByPathNode.Add(pathNode, triangle);
                }
                m_pathNodesByTriangle.Add(triangle, pathNodes);
                triangleList.Add(triangle);
            }
            for (int i = 0; i < triangleList.Count - 1; i++)
            {
                for (int j = i + 1; j < triangleList.Count; j++)
                {
                    var t1 = triangleList[i];
                    var t2 = triangleList[j];
                    if (Triangle.GetSharedPortal(t1, t2, out var portal))
                    {
                        // The portal is reoriented to t1's clockwise order so that its left and
                        // right ends name the same corners in both triangles. t2 stores the
                        // inverse so that the portal runs the other way seen from its side.
                        portal = t1.GetCWPortal(portal);
                        var node1 = t1.GetPathNode(portal.left);
                        var node2 = t2.GetPathNode(portal.left);
                        node1.AddConnections(node2, mask);
                        var node3 = t1.GetPathNode(portal.right);
                        var node4 = t2.GetPathNode(portal.right);
                        node3.AddConnections(node4, mask);
                        t1.AddRelatedTriangle(portal, t2);
                        t2.AddRelatedTriangle(portal.Inverse(), t1);
                    }
                }

            }
        }


        void CreateCube(Vector3 position)
        {
            var sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            sphere.transform.position = position;
        }

        /// <summary>
        /// When both ends have sub-route connectors on the same main route, the whole path is
        /// searched on that route. Otherwise each end that has a connector gets its own leg on its
        /// sub-route, and the middle is routed over the zones between the connection points. The
        /// pieces are joined as start leg, middle, end leg. If the middle is null, the legs are
        /// dropped too.
        /// </summary>
        public override List<NodeInfo> GetPath(PathInfo info, Seeker seeker)
        {
            var connectorFrom = GetSubRouteConnector(info.fromPosition, info.mask);
            var connectorTo = GetSubRouteConnector(info.toPosition, info.mask);

            List<NodeInfo> toConnectorNodes = null;
            List<NodeInfo> pathNodes = null;
            List<NodeInfo> fromConnectorNodes = null;

            if (connectorFrom != null && connectorTo != null && connectorFrom.mainRoute == connectorTo.mainRoute)
            {
                var node1 = connectorFrom.mainRoute.GetNearestNode(info.fromPosition, info.mask, info);
                var node2 = connectorFrom.mainRoute.GetNearestNode(info.toPosition, info.mask, info);
                pathNodes = Seeker.GetPath(seeker, node1, node2, info.mask);
            }
            else
            {
                Vector3 from = info.fromPosition;
                Vector3 to = info.toPosition;
                if (connectorFrom != null)
                {
                    var pathToConnector = PathInfo.Create(info.fromPosition, connectorFrom.connectionPosition, info.needFullPathToPoint, info.mask);
                    toConnectorNodes = Seeker.GetPath(seeker, connectorFrom.mainRoute, pathToConnector);
                    from = connectorFrom.connectionPosition;
                }
                if (connectorTo != null)
                {
                    var pathFromConnector = PathInfo.Create(connectorTo.connectionPosition,
                                                              info.toPosition,
                                                              info.needFullPathToPoint,
                                                              info.mask);
                    fromConnectorNodes = Seeker.GetPath(seeker, connectorTo.mainRoute, pathFromConnector);
                    to = connectorTo.connectionPosition;
                }
                pathNodes = GetPath(seeker, from, to, info.mask);
            }

            var result = new List<NodeInfo>();
            if (pathNodes != null)
            {
                if (toConnectorNodes != null)
                {
                    result.AddRange(toConnectorNodes);
                }

                result.AddRange(pathNodes);

                if (fromConnectorNodes != null)
                {
                    result.AddRange(fromConnectorNodes);
                }
            }
            // An empty result is turned into null, so callers see a single failure value.
            return result.Count > 0 ? result : null;
        }

        /// <summary>
        /// When both positions are in one zone, a single smoothed in-zone path is returned.
        /// Otherwise a temporary start node is linked to its zone's gateway nodes and searched to
        /// the gateway node nearest the destination. That node list is walked in steps: gateway
        /// steps are copied as they are, and regular steps are replaced with a smoothed in-zone
        /// path. A final in-zone leg then runs from that gateway node to the destination.
        /// </summary>
        List<NodeInfo> GetPath(Seeker seeker,
                                Vector3 fromPosition,
                                Vector3 toPosition,
                                PathNode.Mask mask)
        {
            var result = new List<NodeInfo>();
            var fromZone = GetZoneOfPosition(fromPosition.v2Fromv3());
            var toZone = GetZoneOfPosition(toPosition.v2Fromv3());

            // An end that lies outside every zone gives an empty list rather than null, so the
            // public GetPath still adds any connector legs.
            if (fromZone == null || toZone == null)
            {
                return result;
            }
            if (fromZone == toZone)
            {
                result = GetPathForZone(seeker, fromZone, fromPosition, toPosition, mask);
                return result;
            }

            var fromPositionNode = new PathNode(mask, fromPosition, PathNode.Type.Regular);
            ConnectNodeWithZoneGateways(fromPositionNode, fromZone);

            var toGatewayPoint = GetNearestGatewayPointInZone(toZone, toPosition, mask);
            if (toGatewayPoint == null)
            {
                return null;
            }

            var toGatewayPointPosition = toGatewayPoint.position;

            var toZoneGatewayPath = Seeker.GetPath(seeker, fromPositionNode, toGatewayPoint, mask);
            // With fewer than two entries there is no step to walk.
            if (toZoneGatewayPath == null || toZoneGatewayPath.Count < 2)
            {
                return null;
            }

            var hasGateway = false;
            for (var i = 0; i < toZoneGatewayPath.Count - 1; i++)
            {
                var nodeInfoA = toZoneGatewayPath[i];
                var nodeInfoB = toZoneGatewayPath[i + 1];
                var noteType = nodeInfoA.type;
                // Node A of a gateway step is added only on the first gateway step, and B is
                // always added. For example, with steps S→E1, E1→X1 and X1→E2, the second step
                // adds E1 and X1 and the third adds only E2.
                if (noteType == PathNode.Type.GatewayEntry || noteType == PathNode.Type.GatewayExit)
                {
                    if (!hasGateway)
                    {
                        result.Add(nodeInfoA);
                    }
                    result.Add(nodeInfoB);
                    hasGateway = true;
                    continue;
                }

                // The in-zone leg is computed in the zone that contains the step's starting point.
                var zone = GetZoneOfPosition(((Vector3)nodeInfoA.position).v2Fromv3());
                var zonePath = GetPathForZone(seeker, zone, nodeInfoA.position, nodeInfoB.position, mask);
                if (zonePath != null)
                {
                    result.AddRange(zonePath);
                }

            }
            // The last leg starts at the chosen gateway node. If it is null, the whole path is
            // discarded.
            var pathAfterGateway = GetPathForZone(seeker, toZone, toGatewayPointPosition, toPosition, mask);
            if (pathAfterGateway == null)
            {
                return null;
            }
            result.AddRange(pathAfterGateway);
            return result;
        }

        /// <summary>
        /// Returns only the coarse route through gateways and the search score, with no in-zone
        /// smoothing and no connector legs. When both connectors share a main route, the score is
        /// 0.
        /// </summary>
        public List<NodeInfo> GetZonesPath(Seeker seeker, PathInfo info, out float score)
        {
            var connectorFrom = GetSubRouteConnector(info.fromPosition, info.mask);
            var connectorTo = GetSubRouteConnector(info.toPosition, info.mask);
            var result = default(List<NodeInfo>);

            if (connectorFrom != null && connectorTo != null && connectorFrom.mainRoute == connectorTo.mainRoute)
            {
                var node1 = connectorFrom.mainRoute.GetNearestNode(info.fromPosition, info.mask, info);
                var node2 = connectorFrom.mainRoute.GetNearestNode(info.toPosition,  info.mask, info);
                score = 0;
                result = Seeker.GetPath(seeker, node1, node2, info.mask);
            }
            else
            {
                Vector3 from = info.fromPosition;
                Vector3 to = info.toPosition;
                if (connectorFrom != null)
                {
                    from = connectorFrom.connectionPosition;
                }
                if (connectorTo != null)
                {
                    to = connectorTo.connectionPosition;
                }
                result = GetZonesPath(seeker, from, to, info.mask, out score);
            }
            return result;
        }

        /// <summary>
        /// If either end is outside every zone, the result is an empty list with a score of
        /// float.MaxValue. If both ends are in one zone, the result is a two-point list with a
        /// score of 0. Otherwise a temporary start node is linked to its zone's gateways and
        /// searched to the gateway node nearest the destination.
        /// </summary>
        List<NodeInfo> GetZonesPath(Seeker seeker, Vector3 fromPosition, Vector3 toPosition, PathNode.Mask mask, out float score)
        {
            var result = new List<NodeInfo>();
            var fromZone = GetZoneOfPosition(fromPosition.v2Fromv3());
            var toZone = GetZoneOfPosition(toPosition.v2Fromv3());
            score = float.MaxValue;

            if (fromZone == null || toZone == null)
            {
                return result;
            }
            var startNode = new PathNode(mask, fromPosition, PathNode.Type.Regular);
            if (fromZone == toZone)
            {
                result.Add(NodeInfo.Create(startNode));
                result.Add(NodeInfo.Create(toPosition, PathNode.Type.Regular));
                score = 0;
                return result;
            }
            if (fromZone != toZone)
            {
                ConnectNodeWithZoneGateways(startNode, fromZone);

                // This is null when the destination zone has no gateway node whose mask matches.
                var entriPoint = GetNearestGatewayPointInZone(toZone, toPosition, mask);

                result = Seeker.GetPath(seeker, startNode, entriPoint, mask, out score);
                // Because && binds tighter than ||, the last node is dropped when the final two
                // nodes are both exits, or when the last node alone is an entry. For example, a
                // path ending in Exit, Entry loses the Entry.
                if (result != null && result.Count > 2)
                {
                    if (result[result.Count - 2].type == PathNode.Type.GatewayExit &&
                        result[result.Count - 1].type == PathNode.Type.GatewayExit ||
                        result[result.Count - 1].type == PathNode.Type.GatewayEntry)
                    {
                        result.RemoveAt(result.Count - 1);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The zone must be one processed in the last rebuild, because otherwise the dictionary
        /// indexer throws KeyNotFoundException. If both points lie in one triangle, a straight
        /// two-point path is returned. Otherwise a temporary node joined to the start triangle is
        /// searched to each corner of the end triangle. The corner with the lowest search cost plus
        /// straight distance to the destination wins; for example, costs 5 and 7 with remaining
        /// distances 3 and 0.5 give 8 and 7.5, so the second corner is chosen.
        /// </summary>
        List<NodeInfo> GetPathForZone(Seeker seeker,
                                           Zone zone,
                                           SerializableVector3 fromPosition,
                                           SerializableVector3 toPosition,
                                           PathNode.Mask mask)
        {
            var triangles = m_trianglesByZone[zone];
            var fromTriangle = GetTriangle(triangles, ((Vector3)fromPosition).v2Fromv3());
            var toTriangle = GetTriangle(triangles, ((Vector3)toPosition).v2Fromv3());
            // GetTriangle falls back to the nearest triangle, so a null here means the zone
            // offered no usable triangle.
            if (fromTriangle != null && toTriangle != null)
            {
                if (fromTriangle == toTriangle)
                {
                    var fromNodeInfo = NodeInfo.Create(fromPosition, PathNode.Type.Regular);
                    var toNodeInfo = NodeInfo.Create(toPosition, PathNode.Type.Regular);

                    var betweenZonePath = new List<NodeInfo>() { fromNodeInfo, toNodeInfo };
                    return betweenZonePath;
                }
                else
                {
                    var fromNode = new PathNode(mask, fromPosition, PathNode.Type.Regular);
                    fromTriangle.ConnectPathNode(fromNode);
                    var distance = float.MaxValue;
                    List<PathNode> path = null;
                    foreach (var point in toTriangle)
                    {
                        var toNode = toTriangle.GetPathNode(point);
                        var p = Seeker.GetPathNodes(seeker, fromNode, toNode, mask, out var currentDistance);
                        var dist = Vector2.Distance(Utils.v2Fromv3((Vector3)toPosition), point);
                        if (currentDistance + dist < distance)
                        {
                            distance = currentDistance + dist;
                            path = p;
                        }
                    }
                    if (path != null && path.Count > 1)
                    {
                        var portals = new List<Portal>();

                        // A zero-width portal pins the funnel to the exact start position instead
                        // of a triangle corner, and the end portal does the same for the
                        // destination.
                        var startPortal = new Portal(Utils.v2Fromv3((Vector3)fromPosition), Utils.v2Fromv3((Vector3)fromPosition));
                        portals.Add(startPortal);

                        // Index 0 is skipped because the temporary start node has no entry in
                        // m_triangleByPathNode.
                        for (var i = 1; i < path.Count - 1; i++)
                        {
                            var pathNodeA = path[i];
                            var pathNodeB = path[i + 1];
                            var triangleA = m_triangleByPathNode[pathNodeA];
                            var triangleB = m_triangleByPathNode[pathNodeB];
                            // Nodes in the same triangle cross no edge, so a portal is added only
                            // when the triangle changes. The portal comes from relatedPortals,
                            // which ProcessTriangles filled for each neighbour.
                            if (triangleA != triangleB)
                            {
                                var portal = triangleA.relatedPortals[triangleB];
                                portals.Add(portal);
                            }
                        }

                        var endPortal = new Portal(Utils.v2Fromv3((Vector3)toPosition), Utils.v2Fromv3((Vector3)toPosition));
                        portals.Add(endPortal);


                        return FunnelAgorithmProgressive.GetPathAdopted(portals, 0.5f, 0f);
                    }
                    return null;
                }
            }
            else
            {
                Debug.LogError($"Can not find a triangle in position from {fromPosition} to {toPosition}");
            }
            return null;
        }

        /// <summary>
        /// Adds links from targetNode to each gateway node of the zone for which
        /// node.mask.IsSet(targetNode.mask) holds, weighted by straight 3D distance. A zone with no
        /// gateway nodes leaves the node unlinked.
        /// </summary>
        void ConnectNodeWithZoneGateways(PathNode targetNode, Zone zone)
        {
            if (!m_connectorPointsByZone.TryGetValue(zone, out var nodes))
            {
                return;
            }

            foreach (var node in nodes) {
                if (node.mask.IsSet(targetNode.mask))
                {
                    targetNode.AddConnection(node, targetNode.mask,
                        Vector3.Distance(targetNode.position, node.position));
                }
            }
        }

        /// <summary>
        /// The first triangle that contains the point is returned. If none contains it, the
        /// triangle with the smallest squared distance is returned, so a point just outside still
        /// snaps to the mesh. An empty list gives null.
        /// </summary>
        Triangle GetTriangle(List<Triangle> triangles, Vector2 point)
        {
            foreach (var triangle in triangles)
            {
                if (triangle.ContainsPoint(point))
                {
                    return triangle;
                }
            }

            var d = float.MaxValue;
            var result = null as Triangle;
            foreach (var triangle in triangles)
            {
                var a = triangle.SqrDistanceFrom(point);
                if (a < d)
                {
                    d = a;
                    result = triangle;
                }
            }
            return result;
        }


        public Vector3 FindNearestPositionWithinZones(Vector3 initial)
        {
            var variants = new List<Vector2>();
            // With an empty candidate list, NearestFromList returns its target unchanged, so the
            // result is built from initial alone.
            return NearestFromList(variants, initial).v3Fromv2(initial.y);
        }



        Vector2 GetNearestPositionInZone(Zone parentZone, Vector2 position)
        {
            var variants = new List<Vector2>();
            var nearestInSelf = GetNearestPositionInZoneSelf(parentZone, position);
            variants.Add(nearestInSelf);
            return NearestFromList(variants, position);
        }

        /// <summary>
        /// Inside the outer shape but within a hole, the closest point on that hole's outline is
        /// used. Inside and in no hole, the position itself is used. Outside the shape, the closest
        /// point on the outer outline is used. Only the first hole that contains the point is
        /// considered.
        /// </summary>
        Vector2 GetNearestPositionInZoneSelf(Zone zone, Vector2 position)
        {
            var variants = new List<Vector2>();

            if (zone.shape.ContainsPoint(position, PositionInPolygon.inPolygon))
            {
                var isInsideHoles = false;
                foreach (var hole in zone.holes.Values)
                {
                    isInsideHoles = hole.ContainsPoint(position);
                    if (isInsideHoles)
                    {
                        Utils.GetClosestPointOnPolygon(hole.shape.mutablePoints, position, out var variant);
                        variants.Add(variant);
                        break;
                    }
                }
                if (!isInsideHoles)
                {
                    variants.Add(position);
                }
            }
            else
            {
                Utils.GetClosestPointOnPolygon(zone.shape.mutablePoints, position, out var variant);
                variants.Add(variant);
            }
            return NearestFromList(variants, position);
        }

        /// <summary>
        /// An empty list returns the target itself. Because the comparison is strict, a tie keeps
        /// the earlier entry.
        /// </summary>
        Vector2 NearestFromList(List<Vector2> variants, Vector2 target)
        {
            var nearestVariant = target;
            var minDistance = float.PositiveInfinity;
            foreach (var variant in variants)
            {
                var distance = Vector2.Distance(variant, target);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    nearestVariant = variant;
                }
            }

            return nearestVariant;
        }

        /// <summary>
        /// One pass finds the node nearest to each of the two positions. Squared distance gives the
        /// same ordering without a square root. Both entries are null when fromNodes is empty.
        /// </summary>
        public PathNode[] GetNearestNode(Vector3 fromPosition, Vector3 toPosition, List<PathNode> fromNodes, PathNode.Mask mask)
        {
            var result1 = null as PathNode;
            var result2 = null as PathNode;
            var d1 = float.MaxValue;
            var d2 = float.MaxValue;
            foreach (var pathNode in fromNodes)
            {

                var sqr1 = (fromPosition - (Vector3)pathNode.position).sqrMagnitude;
                if (sqr1 < d1)
                {
                    d1 = sqr1;
                    result1 = pathNode;
                }

                var sqr2 = (toPosition - (Vector3)pathNode.position).sqrMagnitude;
                if (sqr2 < d2)
                {
                    d2 = sqr2;
                    result2 = pathNode;
                }
            }
            return new[] { result1, result2 };
        }

        /// <summary>
        /// Uses plain Euclidean distance and returns null when fromNodes is empty.
        /// </summary>
        public PathNode GetNearestNode(Vector3 goal, List<PathNode> fromNodes, PathNode.Mask mask)
        {
            var result1 = null as PathNode;
            var d1 = float.MaxValue;
            foreach (var pathNode in fromNodes)
            {

                var distance = Vector3.Distance(goal, pathNode.position);
                if (distance < d1)
                {
                    d1 = distance;
                    result1 = pathNode;
                }
            }
            return result1;
        }

        /// <summary>
        /// Returns null when the zone has no gateway nodes or none of them has a mask that passes
        /// IsSet(mask).
        /// </summary>
        PathNode GetNearestGatewayPointInZone(Zone zone, Vector3 position, PathNode.Mask mask)
        {
            m_connectorPointsByZone.TryGetValue(zone, out var nodes);
            if (nodes == null)
            {
                return null;
            }

            var result = null as PathNode;
            var distance = float.MaxValue;
            foreach (var node in nodes)
            {
                if (node.mask.IsSet(mask))
                {
                    var newDistance = Vector3.Distance(position, node.position);
                    if (newDistance < distance)
                    {
                        distance = newDistance;
                        result = node;
                    }
                }
            }
            return result;
        }





        /// <summary>
        /// The position is available only when it lies in some zone and in none of that zone's
        /// holes.
        /// </summary>
        public bool CheckInPointAvailable(Vector3 position)
        {
            var zone = GetZoneOfPosition(position.v2Fromv3());
            if (zone == null)
            {
                return false;
            }
            foreach (var hole in zone.holes.Values)
            {
                if (hole.ContainsPoint(position.v2Fromv3()))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Picks the triangle whose first vertex a is nearest the target, and stops scanning once
        /// one is close enough. The comparison is made against the squared distance d, so a
        /// threshold of 4 stops at any vertex closer than 2 units. The zone must be in
        /// m_trianglesByZone, or the indexer throws.
        /// </summary>
        public Vector3? GetRandomPointNear(Zone zone, Vector3 target, float distance, PathNode.Mask mask)
        {
            if (zone != null)
            {
                var triangles = m_trianglesByZone[zone];
                if (triangles.Count > 0)
                {
                    var d = float.MaxValue;
                    var variant = triangles[0];
                    var t = target.v2Fromv3();
                    for (var i = 1; i < triangles.Count; i++)
                    {
                        var triangle = triangles[i];
                        var d2 = Vector2.SqrMagnitude(triangle.a - t);
                        if (d2 < d)
                        {
                            variant = triangle;
                            d = d2;
                        }
                        if (d < distance)
                        {
                            break;
                        }
                    }
                    return variant.GetRandomPoint().v3Fromv2(0f);
                }
            }
            return null;
        }

        /// <summary>
        /// If fromPoint lies outside every zone, the zone that holds its sub-route connector's
        /// connection point is used instead. Random.Range with ints excludes its upper bound, so
        /// any triangle can be picked, each with equal chance regardless of area.
        /// </summary>
        public Vector3? GetRandomPoint(Vector3 fromPoint, PathNode.Mask mask)
        {
            var zone = GetZoneOfPosition(fromPoint.v2Fromv3());
            if (zone == null)
            {
                var connector = GetSubRouteConnector(fromPoint, mask);
                if (connector != null)
                {
                    zone = GetZoneOfPosition(connector.connectionPosition.v2Fromv3());
                }
            }

            if (zone != null)
            {
                var triangles = m_trianglesByZone[zone];
                if (triangles.Count > 0)
                {
                    return triangles[Random.Range(0, triangles.Count)].GetRandomPoint().v3Fromv2(0f);
                }
            }
            return null;
        }

        /// <summary>
        /// The gateway's nodes are attached to zones only at the next rebuild, through
        /// UpdateGatewayPoints.
        /// </summary>
        public void AddGateway(Gateway gateway)
        {
            foreach (var node in gateway.GetAllPathNodes())
            {
                m_zoneConnectorNodes.Add(node);
            }
            m_gateways.Add(gateway);
        }

        /// <summary>
        /// The gateway's nodes stay in m_connectorPointsByZone until the next ClearData, so queries
        /// can still use them until then.
        /// </summary>
        public void RemoveGateway(Gateway gateway)
        {
            foreach (var node in gateway.GetAllPathNodes())
            {
                m_zoneConnectorNodes.Remove(node);
            }
            m_gateways.Remove(gateway);
        }

        /// <summary>
        /// Old links on connector nodes are cleared first. Each gateway then sets up its own
        /// connections and reports its nodes per zone through the zone lookup and
        /// AddConnectorNodeToZone callbacks.
        /// </summary>
        void UpdateGatewayPoints()
        {
            m_zoneByConnectorPoint.Clear();
            foreach (var node in m_zoneConnectorNodes)
            {
                node.ClearConnections();
            }

            foreach (var gateway in m_gateways)
            {
                gateway.SetupConnections();
                gateway.AddToZones(position => GetZoneOfPosition(position.v2Fromv3()),
                                   AddConnectorNodeToZone);
            }
        }

        /// <summary>
        /// Dictionary.Add throws if the same node is reported twice in one rebuild, and that
        /// exception ends the rebuild in TerminalHasBeenUpdated's catch. The new node is linked to
        /// each earlier node of the zone whose mask passes IsSet with its own mask. For example,
        /// the third node added to a zone links to the first two.
        /// </summary>
        void AddConnectorNodeToZone(Zone zone, PathNode connectorNode)
        {
            m_zoneByConnectorPoint.Add(connectorNode, zone);
            if (!m_connectorPointsByZone.TryGetValue(zone, out var pathNodes))
            {
                pathNodes = new List<PathNode>();
                m_connectorPointsByZone.Add(zone, pathNodes);
            }
            foreach (var pathNode in pathNodes)
            {
                if (pathNode.mask.IsSet(connectorNode.mask))
                {
                    pathNode.AddConnections(connectorNode, connectorNode.mask);
                }
            }
            pathNodes.Add(connectorNode);
        }

        void DrawHoles()
        {
        }
        /// <summary>
        /// Zones are checked in dictionary enumeration order, so where zones overlap the first
        /// match wins. Only zones from the last rebuild are searched.
        /// </summary>
        public Zone GetZoneOfPosition(Vector2 position)
        {
            foreach (var zone in m_trianglesByZone.Keys)
            {
                var fountZone = GetZoneOfPosition(zone, position);
                if (fountZone != null)
                {
                    return fountZone;
                }
            }
            return null;
        }
        Zone GetZoneOfPosition(Zone parentZone, Vector2 position)
        {
            if (parentZone.ContainsPoint(position))
            {
                return parentZone;
            }
            return null;
        }


        /// <summary>
        /// Each triangle gets its own three vertices at height 0.1, with no sharing between
        /// triangles. The UVs stay at their default zero values. A null or empty list gives null.
        /// </summary>
        Mesh CreateMesh(List<Triangle> triangles)
        {
            if (triangles == null || triangles.Count == 0)
            {
                return null;
            }

            var mesh = new Mesh();

            var vertices = new Vector3[triangles.Count * 3];
            var triangles2 = new int[triangles.Count * 3];
            var uvs = new Vector2[triangles.Count * 3];

            for (int i = 0; i < triangles.Count; i++)
            {
                List<Vector2> points = triangles[i];
                // This reverses the winding order of the triangle.
                for (int j = 0; j < points.Count; j++)
                {
                    var index = (i * 3) + j;
                    vertices[index] = Geometry.Utils.v3Fromv2(points[j], 0.1f);
                    // For triangle i = 1, j = 0, 1 and 2 give the indices 5, 4 and 3.
                    triangles2[index] = (i * 3) + 2 - j;
                }
            }

            mesh.vertices = vertices;
            mesh.triangles = triangles2;
            mesh.uv = uvs;


            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            return mesh;
        }

        /// <summary>
        /// Tests against the triangle's three indexed corners through the PointInTriangle
        /// extension, not through Triangle.ContainsPoint.
        /// </summary>
        public bool PointInTriangle(Vector2 pt, Triangle triangle)
        {
            var vertex0 = triangle[0];
            var vertex1 = triangle[1];
            var vertex2 = triangle[2];
            return pt.PointInTriangle(vertex0, vertex1, vertex2);
        }

        /// <summary>
        /// Draws cyan lines in the scene view from each gateway connector node to every node it is
        /// linked to.
        /// </summary>
        protected override void OnDrawGizmos()
        {
            base.OnDrawGizmos();

            foreach (var node in m_zoneConnectorNodes)
            {
                Gizmos.color = Color.cyan;
                foreach (var nodeInfo in node.nearestNodesInfo)
                {
                    Gizmos.DrawLine(node.position, nodeInfo.pathNode.position);
                }
            }
        }
    }
}
