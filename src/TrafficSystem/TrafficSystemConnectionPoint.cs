/*
 * Ties a point in the scene where some roads meet a containing road. The points at which traffic
 * can cross between them are turned into lane connections. On Start it asks the traffic manager
 * for nearby roads and takes the first one not listed as connected as the containing road. It
 * places a square of side size around the point, aligned with that road. Transfer points are
 * collected from the containing road's lanes, half a size ahead of and behind the point. More come
 * from junction connection lanes that cross the square. BuildTransferLanes then links each
 * transfer point to the near end of every matching lane on the connected roads. Setting the
 * inspector flag reruns the whole setup on the next Update.
 */
using System.Collections.Generic;
using Geometry;
using DrateLix.Utilities;
using UnityEngine;

namespace TrafficSystem
{
    public class TrafficSystemConnectionPoint : MonoBehaviour
    {
        /// <summary>
        /// Lanes of the containing road on which a nearest point to the connection point was found.
        /// A lane is listed even when neither offset point fits on it.
        /// </summary>
        [SerializeField]
        List<Lane> m_nearLanes;
        /// <summary>
        /// Side length of the square around the point. Half of it is the offset along each lane,
        /// and junctions whose position lies within this distance are processed.
        /// </summary>
        [SerializeField]
        float size = 10;

        [SerializeField]
        int nearLanesCount;

        /// <summary>
        /// Roads that end at this point. They are excluded when choosing the containing road and
        /// are the targets of the built connections.
        /// </summary>
        [SerializeField]
        List<TrafficSystemRoad> m_connectedRoads;
        List<Road> m_allConnectedRoads;
        List<Lane> m_transferLanes;

        [SerializeField]
        Road m_containingRoad;

        /// <summary>
        /// Cached square, built lazily once a containing road exists; it stays null until then.
        /// </summary>
        List<Vector2> m_connectedPointPolygon;
        List<Vector2> connectionPointPolygon
        {
            // With size 10, k is 5, and the corners lie at position ±5 along the road direction
            // and ±5 along its normal, giving a 10 by 10 square centred on this object.
            get
            {
                if( m_containingRoad == null )
                    return null;
                if (m_connectedPointPolygon == null)
                {
                    m_connectedPointPolygon = new List<Vector2>(4);
                    float k = size / 2;
                    Vector2 v = Geometry.Utils.v2Fromv3(m_containingRoad.direction);
                    Vector2 n = Geometry.Utils.NormalForVector(v, true);
                    Vector2 connectionPointV2 = Geometry.Utils.v2Fromv3(this.transform.position);
                    m_connectedPointPolygon.Add(connectionPointV2 + v * k + n * k);
                    m_connectedPointPolygon.Add(connectionPointV2 - v * k + n * k);
                    m_connectedPointPolygon.Add(connectionPointV2 - v * k - n * k);
                    m_connectedPointPolygon.Add(connectionPointV2 + v * k - n * k);
                }
                return m_connectedPointPolygon;
            }
        }
        /// <summary>
        /// A place where traffic can move between a lane and the connected roads. laneDestination
        /// is the distance along the lane, and outbound selects which way the connection runs in
        /// BuildTransferLanes.
        /// </summary>
        struct TransferLaneConnectionPoint
        {
            public Vector3 point;
            public Lane lane;
            public float laneDestination;
            public bool outbound;
            public TransferLaneConnectionPoint(Vector3 point, Lane lane, float laneDestination, bool outbound)
            {
                this.point = point;
                this.lane = lane;
                this.laneDestination = laneDestination;
                this.outbound = outbound;
            }
        }
        List<TransferLaneConnectionPoint> m_transferLaneConnectionPoints;
        List<Junction.LaneConnections> m_laneConnections;
        List<Junction> m_connectedJunctions;

        [SerializeField]
        bool m_rebuildConnectionPoint;

        /// <summary>
        /// Lists must be created before the junction callback runs, because ProcessJunction adds to
        /// m_connectedJunctions and m_transferLaneConnectionPoints.
        /// </summary>
        void Start()
        {
            m_allConnectedRoads = new List<Road>();
            m_connectedJunctions = new List<Junction>();
            m_laneConnections = new List<Junction.LaneConnections>();
            m_transferLanes = new List<Lane>();
            TrafficSystemManagerSystem systemManager = DependencyResolver.Get<TrafficSystemManagerSystem>();
            Vector3 connectionPoint = this.transform.position;
            Vector3 connectionPointOnTheNearestLane;
            List<Road> near = new List<Road>();
            // near is filled by the manager together with the point on the nearest lane, which is
            // later used to locate this point on each lane.
            systemManager.GetNearestRoads(this.transform.position, out connectionPointOnTheNearestLane, ref near);
            for (int i = 0; i < near.Count; i++)
            {
                Road r = near[i];
                // Find returns null when no connected road wraps r, so the first nearby road that
                // is not one of the connected roads becomes the containing road.
                if (m_connectedRoads.Find(
                    (TrafficSystemRoad tr) => { return tr.road == r; }
                    ) == null)
                {
                    m_containingRoad = r;
                    break;
                }
            }
            // Without a containing road nothing further is built, and the lists created below stay
            // as they were.
            if (m_containingRoad == null)
            {
                return;
            }

            m_containingRoad.roadColor = Color.black;
            m_nearLanes = new List<Lane>();
            m_transferLaneConnectionPoints = new List<TransferLaneConnectionPoint>();
            for (int i=0;i< m_containingRoad.lanes.Count;i++)
            {
                Lane l = m_containingRoad.lanes[i];
                if ( l.NearestPointOnLane(connectionPointOnTheNearestLane, out Vector3 nearestPoint))
                {
                    // Example: if the nearest point lies at distance 40 along the lane and size is
                    // 10, the points tested are 45 ahead and 35 behind.
                    float connectionPointAtLaneDestination = l.GetDestinationForPoint(nearestPoint);
                    float connectionPointDestination = connectionPointAtLaneDestination + size / 2;
                    float connectionPointXDestination = connectionPointAtLaneDestination - size / 2;
                    Vector3 connectionPointDestinationPos = l.GetWorldPosition(connectionPointDestination);
                    Vector3 connectionPointXDestinationPos = l.GetWorldPosition(connectionPointXDestination);
                    // The point ahead (45 > 35) is marked outbound and the one behind is not; each
                    // is kept only if it lies within the lane.
                    if (l.ContainsDestination(connectionPointDestination))
                    {
                        m_transferLaneConnectionPoints.Add(new TransferLaneConnectionPoint(connectionPointDestinationPos, l, connectionPointDestination, connectionPointDestination > connectionPointXDestination));
                    }
                    if (l.ContainsDestination(connectionPointXDestination))
                    {
                        m_transferLaneConnectionPoints.Add(new TransferLaneConnectionPoint(connectionPointXDestinationPos, l, connectionPointXDestination, connectionPointXDestination > connectionPointDestination));
                    }
                    
                        m_nearLanes.Add(l);
                }
            }

            for (int i = 0; i < m_connectedRoads.Count; i++)
            {
                // Each connected road is given this point's position and the square polygon, and
                // is also gathered into m_allConnectedRoads.
                m_connectedRoads[i].road.ClipLanesWithPolygon(this.transform.position, connectionPointPolygon);
                m_allConnectedRoads.Add(m_connectedRoads[i].road);
            }

            // The callback returns false for every junction. Junctions are compared by squared
            // distance, so those within size of the point are processed.
            systemManager.trafficSystem.GetTrafficAgentsParentByType( delegate(Junction junction)
                {
                    if ((junction.junctionPosition - connectionPoint).sqrMagnitude <= size * size )
                    {
                        ProcessJunction(junction);
                    }
                    return false;
                }
                );

            // Debug crosses at each transfer point: red for outbound, green for inbound.
            for (int i = 0; i < m_transferLaneConnectionPoints.Count; i++)
            {
                TransferLaneConnectionPoint t = m_transferLaneConnectionPoints[i];
                Color col = t.outbound ? Color.red : Color.green;
                MeshClipper.DrawCross(Geometry.Utils.v2Fromv3(t.point), 3, 3, col );
            }
            // Runs last so that both lane points and junction points are included.
            BuildTransferLanes();
        }
        /// <summary>
        /// For each lane connection of the junction that touches the containing road, the bezier
        /// path of its connection lane is intersected with the square. A crossing becomes a
        /// transfer point on that connection lane. It is outbound when the connection lane's end
        /// point is outside or on the edge of the square, that is, when the path leaves the square.
        /// This needs Start to have created the lists and set the containing road first.
        /// </summary>
        public void ProcessJunction( Junction junction )
        {
            m_connectedJunctions.Add(junction);
            for (int i = 0; i < junction.laneConnections.Count; i++)
            {
                Junction.LaneConnections lc = junction.laneConnections[i];
                if (lc.lane1.road == m_containingRoad || lc.lane2.road == m_containingRoad)
                {
                    ManeuverLane cl = lc.connectionLane;
                    Vector3 intersecetion;
                    if (Geometry.Utils.GetPolygonIntersectionWithPolyLine(connectionPointPolygon, cl.bezierPath, out intersecetion))
                    {
                        bool outbound = (Geometry.Utils.PolygonContainsPoint(connectionPointPolygon, Geometry.Utils.v2Fromv3(cl.endPoint)) & PositionInPolygon.outOfPolygonOrOnEdge) != 0;
                        m_transferLaneConnectionPoints.Add(
                            new TransferLaneConnectionPoint(
                                intersecetion,
                                cl, cl.GetDestinationForPoint(intersecetion),
                                outbound
                            )
                            );
                    }
                }

            }
        }

        /// <summary>
        /// Rebuilds all lane connections from the current transfer points. Each point is paired
        /// with each connected road that shares at least one typeMask bit with the point's road;
        /// connection lanes without a road skip this test. Inbound points link from their lane to
        /// the start of a connected lane whose start lies near this point. Outbound points link
        /// from a connected lane whose end lies near this point into their own lane.
        /// </summary>
        public void BuildTransferLanes()
        {
            m_laneConnections.Clear();
            m_transferLanes.Clear();
            Vector3 cp = this.transform.position;
            for (int i=0;i<m_transferLaneConnectionPoints.Count;i++)
            {
                TransferLaneConnectionPoint from = m_transferLaneConnectionPoints[i];
                
                for (int j=0; j< m_connectedRoads.Count; j++)
                {
                    Road connectedRoad = m_connectedRoads[j].road;
                    if( from.lane.road != null && ( connectedRoad.typeMask & from.lane.road.typeMask ) == 0 )
                    {
                        continue;
                    }
                    // True when p0 is closer than p1. Example: p0 at 2 units and p1 at 50 units
                    // away gives 2500 > 4, so the road starts here.
                    bool isConnectedRoadStartingPoint2 = (connectedRoad.roadBaseLine.p1 - cp).sqrMagnitude >(connectedRoad.roadBaseLine.p0 - cp).sqrMagnitude;
                    Vector3 fromPoint = from.point;
                    for (int k = 0; k < connectedRoad.lanes.Count; k++)
                    {
                        Lane to = connectedRoad.lanes[k];
                        // Lanes whose direction angle differs from the road's run the other way,
                        // so their near end flips.
                        bool isStartingPoint = to.directionAngle == connectedRoad.directionAngle ? isConnectedRoadStartingPoint2 : !isConnectedRoadStartingPoint2;
                        // Keeps only pairs where outbound equals !isStartingPoint: inbound points
                        // meet lane starts and outbound points meet lane ends.
                        if( from.outbound != !isStartingPoint )
                        {
                            continue;
                        }
                        Vector3 toPoint;
                        if ( isStartingPoint )
                        {
                            toPoint = to.startPoint;
                        }
                        else
                        {
                            toPoint = to.endPoint;
                        }
                        if( from.outbound == false )
                        {
                            m_laneConnections.Add(new Junction.LaneConnections(from.lane, to, fromPoint, toPoint, null));
                        }
                        else
                        {
                            m_laneConnections.Add(new Junction.LaneConnections(to, from.lane, toPoint, fromPoint, null));
                        }
                    }
                }
            }

        }
        public void BuildTransferLanesXX()
        {
            m_transferLanes.Clear();
            Vector3 cp = this.transform.position;
            for (int i = 0; i < m_connectedRoads.Count; i++)
            {
                Road r1 = m_connectedRoads[i].road;
                bool isConnectedRoadStartingPoint1 = (r1.roadBaseLine.p1 - cp).sqrMagnitude > (r1.roadBaseLine.p0 - cp).sqrMagnitude;
                for (int j = i + 1; j < m_connectedRoads.Count; j++)
                {
                    Road r2 = m_connectedRoads[j].road;
                    bool isConnectedRoadStartingPoint2 = (r2.roadBaseLine.p1 - cp).sqrMagnitude > (r2.roadBaseLine.p0 - cp).sqrMagnitude;
                    if ((r2.typeMask & r1.typeMask) == 0)
                    {
                        continue;
                    }
                    for (int k = 0; k < r1.lanes.Count; k++)
                    {
                        Lane l1 = r1.lanes[k];
                        bool isStartingPoint1 = l1.directionAngle == r1.directionAngle ? isConnectedRoadStartingPoint1 : !isConnectedRoadStartingPoint1;
                        Vector3 fromPoint;
                        if (isStartingPoint1)
                        {
                            fromPoint = l1.startPoint;
                        }
                        else
                        {
                            fromPoint = l1.endPoint;
                        }
                        for (int l = 0; l < r2.lanes.Count; l++)
                        {
                            Lane l2 = r2.lanes[l];
                            bool isStartingPoint2 = l2.directionAngle == r2.directionAngle ? isConnectedRoadStartingPoint2 : !isConnectedRoadStartingPoint2;
                            Vector3 toPoint;
                            if (isStartingPoint1 == isStartingPoint2)
                            {
                                continue;
                            }
                            if (isStartingPoint2)
                            {
                                toPoint = l2.startPoint;
                            }
                            else
                            {
                                toPoint = l2.endPoint;
                            }
                        }
                    }
                }
            }

        }
        private void Update()
        {
            // The flag is cleared after the rerun, so each toggle in the inspector triggers one
            // rebuild.
            if( m_rebuildConnectionPoint )
            {
                this.Start();
                m_rebuildConnectionPoint = false;
            }
        }
        /// <summary>
        /// Both checks allow drawing before Start has run or when no containing road was found.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (connectionPointPolygon != null)
            {
                Geometry.Utils.DrawPoly(connectionPointPolygon, 5, Color.cyan, 0.016f, true);
            }
            for (int i = 0; m_laneConnections != null && i < m_laneConnections.Count; i++)
            {
                m_laneConnections[i].connectionLane.DrawDebugInfo();
            }

        }
    }

}
