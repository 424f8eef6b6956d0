/*
 * Turns the traffic system's lane path points into a pathfinding graph and steers the generic
 * route search so paths start and end on given lanes. AddNodes creates one TSRPathNode per
 * PathPoint, links it back through PathPoint.pathNode and adds weighted edges. Edges toward
 * Airliners nodes on roads also carry the lane and its opposite lane, whose usage and load raise
 * the edge weight. GetNearestNode resolves the start lane first and then sets
 * TrafficPathInfo.startLaneUsed; IsSuitableNearestNode reads that flag to accept nodes on the
 * start lane before it is set and on the end lane after. The chosen node is then refined to the
 * path point that brackets the real position along the lane.
 */
using Pathfinding;
using DrateLix.Structures;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrafficSystem
{
    public class TrafficRoute : Pathfinding.Route
    {
        protected TrafficRoute() : base()
        {

        }

        protected override Color GetGizmoColor()
        {
            return Color.cyan;
        }

        public override PathNode.Mask mask => PathNode.Mask.Airliners | PathNode.Mask.RoadStaff | PathNode.Mask.AirfieldStaff;

        /// <summary>
        /// Nodes come only from AddNodes, so scanning has nothing to build.
        /// </summary>
        public override void Scan()
        {
            //Nothing to do here
        }

        /// <summary>
        /// The map deduplicates only within one call, so a PathPoint passed in two calls gets a
        /// second node and its pathNode is replaced; connected points get nodes even when they are
        /// not in the list.
        /// </summary>
        public void AddNodes(List<PathPoint> pathPointConnections)
        {
            List<PathNode> nodesToAdd = new List<PathNode>();
            Dictionary<PathPoint, TSRPathNode> pathPointNodeMap = new Dictionary<PathPoint, TSRPathNode>();

            for (int i = 0; i < pathPointConnections.Count; i++)
            {
                PathPoint currentPathPoint = pathPointConnections[i];
                if (!pathPointNodeMap.TryGetValue(currentPathPoint, out TSRPathNode currentNode))
                {
                    currentNode = new TSRPathNode((PathNode.Mask)currentPathPoint.parent.typeMask, currentPathPoint);
                    pathPointNodeMap.Add(currentPathPoint, currentNode);
                    nodesToAdd.Add(currentNode);
                    currentPathPoint.pathNode = currentNode;
                }

                for (int j = 0; j < currentPathPoint.connections.Count; j++)
                {
                    PathPoint.Connection connection = currentPathPoint.connections[j];
                    if (!pathPointNodeMap.TryGetValue(connection.connectedPoint, out TSRPathNode connectedNode))
                    {
                        connectedNode = new TSRPathNode((PathNode.Mask)connection.connectedPoint.parent.typeMask, connection.connectedPoint);
                        pathPointNodeMap.Add(connection.connectedPoint, connectedNode);
                        nodesToAdd.Add(connectedNode);
                        connection.connectedPoint.pathNode = connectedNode;
                    }

                    // Weight is straight-line distance times the road's pathWeight, or times 1 for
                    // lanes without a road; e.g. nodes 10 apart on a road weighted 2 give 20.
                    float roadWeight = connection.connectionLane.road?.pathWeight ?? 1;
                    float weight = (currentNode.position - connectedNode.position).magnitude * roadWeight;
                    // Plain edges go to nodes without the Airliners bit or along lanes without a
                    // road; other edges record the lane and its opposite so TSRRelativeNodeInfo
                    // can add a load penalty.
                    if ((connectedNode.mask & PathNode.Mask.Airliners) == 0 || connection.connectionLane.road == null)
                    {
                        currentNode.AddConnection(connectedNode, connectedNode.mask, weight);
                    } else
                    {
                        Lane currentLane = connection.connectionLane;
                        currentNode.AddConnection(connectedNode, connectedNode.mask, currentLane, currentLane.road.GetOppositeTo(currentLane), weight);
                    }
                }
            }

            // New nodes join the route only after all their edges are built.
            nodes.AddRange(nodesToAdd);
        }

        public override bool IsSuitableNearestNode(PathNode compareNode, PathInfo pathInfo)
        {
            TrafficPathInfo tspi = pathInfo as TrafficPathInfo;
            // Searches without TrafficPathInfo, or with nodes of other types, fall back to the
            // base rule.
            if (tspi == null)
            {
                return base.IsSuitableNearestNode(compareNode, pathInfo);
            }

            if (!(compareNode is TSRPathNode tsrCompareNode))
                return base.IsSuitableNearestNode(compareNode, pathInfo);

            // Only allow nodes that is on the lane we actually started the path on.
            bool condition = (!tspi.startLaneUsed && tsrCompareNode.pathPointConnection.parent == tspi.startLane) || (tspi.startLaneUsed && tsrCompareNode.pathPointConnection.parent == tspi.endLane);

            // Allow nodes that is at the start of the intended lane.
            if (condition == false)
            {
                // A ManeuverLane's start point lies on a node of its lane1, so that node is
                // accepted as well when its position matches the lane's start point.
                if (!tspi.startLaneUsed && (Vector3)tsrCompareNode.position == tspi.startLane.startPoint && tspi.startLane is ManeuverLane manStart && manStart.lane1 == tsrCompareNode.pathPointConnection.parent)
                {
                    return true;
                }
                if (tspi.startLaneUsed && (Vector3)tsrCompareNode.position == tspi.endLane.startPoint && tspi.endLane is ManeuverLane manEnd && manEnd.lane1 == tsrCompareNode.pathPointConnection.parent)
                {
                    return true;
                }
            }

            return condition;
        }

        public override PathNode GetNearestNode(Vector3 goal, PathNode.Mask mask, PathInfo pathInfo)
        {
            // Local switch for drawing crosses at the chosen node and path point.
            bool debug = false;

            if (!(pathInfo is TrafficPathInfo tspi))
                return base.GetNearestNode(goal, mask, pathInfo);

            bool isFrom = false;
            Lane usedLane = null;
            // The goal counts as the start only until the start lane has been used; a goal equal
            // to toPosition selects the end lane, which wins when both positions match.
            if (pathInfo.fromPosition == goal && tspi.startLaneUsed == false)
            {
                isFrom = true;
                if (tspi.startLane == null)
                {
                    return base.GetNearestNode(goal, mask, pathInfo);
                }
                usedLane = tspi.startLane;
            }
            if ((Vector3)pathInfo.toPosition == goal)
            {
                if (tspi.endLane == null)
                {
                    return base.GetNearestNode(goal, mask, pathInfo);
                }
                usedLane = tspi.endLane;
            }
            // Nearby nodes are searched around the lane's start point, not the original goal.
            goal = usedLane.startPoint;

            TSRPathNode bestDestinationableNode = null;
            TSRPathNode nextBestNode = null;
            Lane.LaneId usedLaneId = usedLane.GetLaneId();
            // The last candidate on the requested lane wins; if there is none, the last non-null
            // candidate is used.
            foreach (TSRPathNode nearestNode in GetNearestNodes(goal, mask, pathInfo))
            {
                if (nearestNode == null)
                    continue;

                if (usedLaneId.IsIdOfLane(nearestNode.pathPointConnection.parent))
                {
                    bestDestinationableNode = nearestNode;
                }

                nextBestNode = nearestNode;
            }

            TSRPathNode resultingNode = bestDestinationableNode ?? nextBestNode;
            if (resultingNode != null)
            {
                var debugSource = isFrom ? pathInfo.fromPosition : pathInfo.toPosition;
                // The original position's distance along the lane picks the bracketing path point:
                // the one ahead for the start and the one behind for the end, so the path spans
                // only the part between them.
                float destination = usedLane.GetDestinationForPoint(debugSource);
                PathPoint pathPoint = resultingNode.GetClosestPathPoint(destination, isFrom, usedLane as ManeuverLane);
                if (debug)
                {
                    Color c = isFrom ? Color.blue : Color.green;
                    MeshClipper.DrawCross(resultingNode.position, 1.5f, c, 5f);
                    MeshClipper.DrawCross(resultingNode.position, 1f, Color.red, 5f);
                    if (pathPoint != null)
                    {
                        MeshClipper.DrawCross(pathPoint.position + (isFrom ? Vector3.zero : Vector3.up), 1f, c, 5f);
                    }
                }
                if (pathPoint != null)
                {
                    resultingNode = pathPoint.pathNode;
                }
            }
            // After this, later calls and IsSuitableNearestNode work on the end lane; the flag is
            // set even when no node was found.
            if (isFrom)
                tspi.startLaneUsed = true;
            return resultingNode;
        }

        /// <summary>
        /// Only lane ids are serialized; Lane references and startLaneUsed are skipped, so after
        /// loading the lanes are looked up again on first access and startLaneUsed starts false.
        /// </summary>
        [Serializable]
        public class TrafficPathInfo : PathInfo
        {
            private Lane.LaneId m_startLaneId;
            private Lane.LaneId m_endLaneId;
            [NonSerialized]
            private Lane m_startLane;
            [NonSerialized]
            private Lane m_endLane;

            [NonSerialized]
            public bool startLaneUsed = false;
            
            /// <summary>
            /// The getter resolves the id through DependencyResolver only while the cached
            /// reference is null; the setter stores the id for non-null lanes, while null clears
            /// only the cache and keeps the old id for the next lookup.
            /// </summary>
            public Lane startLane { get { if (m_startLane == null) { m_startLane = DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem.GetLaneWithId(m_startLaneId); } return m_startLane; } protected set { if (value != null) { m_startLaneId = value.GetLaneId(); } m_startLane = value; } }
            public Lane endLane { get { if (m_endLane == null) { m_endLane = DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem.GetLaneWithId(m_endLaneId); } return m_endLane; } protected set { if (value != null) { m_endLaneId = value.GetLaneId(); } m_endLane = value; } }

            public bool stopAtTheEnd = true;

            protected TrafficPathInfo(SerializableVector3 fromPosition, SerializableVector3 toPosition, bool needFullPathToPoint, PathNode.Mask mask, Lane startLane, Lane endLane) : base(fromPosition, toPosition, needFullPathToPoint, mask)
            {
                this.startLane = startLane;
                this.endLane = endLane;
            }

            /// <summary>
            /// Copies positions, mask and lanes but not startLaneUsed or stopAtTheEnd, so a copy
            /// starts with the start unresolved and stopAtTheEnd true.
            /// </summary>
            public TrafficPathInfo(TrafficPathInfo other) : base(other.fromPosition, other.toPosition, other.needFullPathToPoint, other.mask)
            {
                m_startLaneId = other.m_startLaneId;
                m_endLaneId = other.m_endLaneId;
                m_startLane = other.m_startLane;
                m_endLane = other.m_endLane;
            }

            public static TrafficPathInfo Create(SerializableVector3 fromPosition, SerializableVector3 toPosition, bool needFullPathToPoint, PathNode.Mask mask, Lane startLane, Lane endLane)
            {
                return new TrafficPathInfo(fromPosition, toPosition, needFullPathToPoint, mask, startLane, endLane);
            }

            public override string ToString()
            {
                return "{ startLane: \"" + startLane.GetLaneId() + "\", endLane: \"" + endLane.GetLaneId() + "\", from: \"" + fromPosition + "\", to: \"" + toPosition + "\", mask: " + mask + "}";
            }

            public static TrafficPathInfo CreateFromTrip(Trip trip)
            {
                // The destination is the world position at lastLaneDestination on the trip's last
                // lane; the search uses the AirfieldStaff mask and needs a full path.
                return Create(trip.startPoint, trip.lastLane.GetWorldPosition(trip.lastLaneDestination), true, PathNode.Mask.AirfieldStaff, trip.firstLane, trip.lastLane);
            }

            public string ToJson()
            {
                return "{'startLane': " + startLane.fullLaneId.ToJson() + ", 'endLane': " + endLane.fullLaneId.ToJson() + ", 'fromPosition': " + fromPosition.ToJson() + ", 'toPosition': " + toPosition.ToJson() + "}";
            }
        }

        /// <summary>
        /// Edge whose weight adds a congestion penalty taken from the opposite lane; the static
        /// coefficients are shared by all such edges and read on every weight query.
        /// </summary>
        public class TSRRelativeNodeInfo : RelativeNodeInfo
        {
            public static float distanceCoeff = 100;
            public static float laneUsageCoeff = 0.2f;
            public static float laneLoadCoeff = 0.5f;

            private Lane m_lane;
            private Lane m_oppositeLane;

            public Lane lane { get { return m_lane; } } 

            public override float weight {get
                {
                    float weight = base.weight;
                    // This weight is always set in this case, so no need to check for null
                    float approxLaneLoad = Mathf.Clamp01(m_oppositeLane.laneUsage * laneUsageCoeff + m_oppositeLane.laneLoad * laneLoadCoeff);
                    // Example: base 20, opposite lane usage 1 and load 1 give clamp01(0.2 + 0.5) =
                    // 0.7, plus 100 × 0.7 × 2 for pathWeight 2, so 160.
                    return weight + distanceCoeff * approxLaneLoad * m_lane.road.pathWeight;
                }}

            public TSRRelativeNodeInfo(PathNode pathNode, float weight, PathNode.Mask mask, Lane lane, Lane oppositeLane) : base(pathNode, weight, mask)
            {
                m_lane = lane;
                m_oppositeLane = oppositeLane;
            }
        }

        /// <summary>
        /// Graph node tied to one PathPoint and placed at its position.
        /// </summary>
        public class TSRPathNode : PathNode
        {
            private PathPoint m_pathPoint;
            public PathPoint pathPointConnection { get { return m_pathPoint; } } 

            public TSRPathNode(PathNode.Mask mask, PathPoint pathPoint) : base(mask, pathPoint.position, PathNode.Type.Regular)
            {
                m_pathPoint = pathPoint;
            }

            /// <summary>
            /// Walks along the lane from this node's path point to find two consecutive points
            /// whose destinations bracket destination; returns the later point when forward is true
            /// and the earlier otherwise, or null when no pair is found.
            /// </summary>
            public PathPoint GetClosestPathPoint(float destination, bool forward, Lane connectionLane)
            {
                if (m_pathPoint.connections.Count == 0)
                {
                    return null;
                }

                PathPoint result = m_pathPoint;
                PathPoint result2 = m_pathPoint.connections[0].connectedPoint;

                // A given connection lane picks the first pair's second point through that lane;
                // without one, the first connection is used and its lane decides how destinations
                // are measured.
                if (connectionLane != null)
                {
                    foreach (PathPoint.Connection connection in m_pathPoint.connections)
                    {
                        if (connection.connectionLane == connectionLane)
                        {
                            result2 = connection.connectedPoint;
                            break;
                        }
                    }
                } else
                {
                    connectionLane = m_pathPoint.connections[0].connectionLane;
                }

                float destination1 = result.destination;
                float destination2 = result2.destination;

                var currentLaneDueSource = result.parent;
                // For a ManeuverLane the first pair is measured along that maneuver; later pairs
                // use each point's own destination.
                if (connectionLane is ManeuverLane ml)
                {
                    destination1 = result.GetDestinationForManeuverLane(ml);
                    destination2 = result2.GetDestinationForManeuverLane(ml);
                }

                bool found = (destination >= destination1 && destination <= destination2);
                while (!found)
                {
                    result = result2;
                    // Following connections on the starting point's parent lane keeps the walk on
                    // one lane.
                    result2 = result2.connections.Find(c => c.connectionLane == currentLaneDueSource).connectedPoint;

                    // Stops on a dead end or on a point linked to itself, and logs the latter.
                    if (result2 == null || result2.connections.Count == 0 || result == result2)
                    {
                        if (result == result2)
                        {
                            Debug.LogError(string.Format("Wrong connections case: {0}", result.position));
                        }
                        return null;
                    }
                    found = (destination >= result.destination && destination <= result2.destination);
                }

                if (!forward)
                {
                    return result;
                }
                return result2;
            }

            /// <summary>
            /// Edge carrying lane data, whose weight later includes the opposite lane's load.
            /// </summary>
            public void AddConnection(PathNode relativePathNode, PathNode.Mask mask, Lane connectionLane, Lane oppositeLane, float distance = 0f)
            {
                AddNearestNode(new TSRRelativeNodeInfo(relativePathNode, distance, mask, connectionLane, oppositeLane));
            }
        }

        public class TrafficRoutePoint : ExternalRoads.PointTarget
        {
            public float YOffset = 0;
            public Color highlightColor;

            public TrafficRoutePoint(int pointIndex, Vector3 position, float radius, object pointObject, bool useDrawMeshNow = false) : base(pointIndex, position, radius, pointObject, useDrawMeshNow)
            {
            }

            /// <summary>
            /// Keeps only the first base highlight object and adds one for the node; pointObject is
            /// expected to be a TSRPathNode.
            /// </summary>
            public override HighlightDrawer.IHighlightedObject[] GetHighlightMesh()
            {
                HighlightDrawer.IHighlightedObject[] superHighlightedObjects = base.GetHighlightMesh();
                TrafficRoute.TSRPathNode tsrNode = m_pointObject as TrafficRoute.TSRPathNode;
                var highlightedNode = new TrafficRoute.HighlightedTSRNode(tsrNode, highlightColor, YOffset);
                return new HighlightDrawer.IHighlightedObject[]{ superHighlightedObjects[0], highlightedNode };
            }
        }

        public class HighlightedTSRNode : HighlightDrawer.IHighlightedObject
        {
            private readonly TrafficRoute.TSRPathNode m_tsrNode;
            private readonly Color m_highlightColor;
            private readonly Vector3 m_offsetVector;

            public HighlightedTSRNode(TrafficRoute.TSRPathNode tsrNode, Color highlightColor, float YOffset)
            {
                m_tsrNode = tsrNode;
                m_highlightColor = highlightColor;
                m_offsetVector = new Vector3(0, YOffset, 0);
            }

            /// <summary>
            /// Sets the override colour on every outgoing connection lane before drawing it and
            /// leaves it set, then draws lines to neighbouring nodes raised by YOffset.
            /// </summary>
            public void Draw()
            {
                Vector3 selfPos = m_tsrNode.position;
                foreach (PathPoint.Connection ppc in m_tsrNode.pathPointConnection.connections)
                {
                    ppc.connectionLane.m_overrideColor = (true, m_highlightColor);
                    ppc.connectionLane.DrawDebugInfo(null);
                }

                foreach (RelativeNodeInfo tsri in m_tsrNode.nearestNodesInfo)
                {
                    InGameHandles.DrawLine(selfPos + m_offsetVector, tsri.pathNode.position + m_offsetVector, m_highlightColor);
                }
            }
        }
    }
}
