using System; // Func
using System.IO;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using System.Reflection;

using Newtonsoft.Json;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json.Serialization;

using DrateLix.Structures;
using Geometry;
using Pathfinding;

namespace TrafficSystem 
{

public class TrafficSystemManager
{
    /// <summary>
    /// Predicate used while scanning parents; returning true stops the scan in
    /// GetTrafficAgentsParentByType and makes that parent the result.
    /// </summary>
    public delegate bool TrafficAgentsParentByTypeDelegate<AgentParentType>(AgentParentType agentsParent);

    /// <summary>
    /// Junctions registered through AddSimulatedJunction; UpdateAgents resolves their priorities
    /// once and then clears the list, so a registration lasts a single tick.
    /// </summary>
    private List<Junction> m_junctions;

    /// <summary>
    /// Static, so every manager shares it; UpdateAgents increments it before use, and its value
    /// modulo 10 picks which lanes run collision checks. CleanUp does not reset it.
    /// </summary>
    public static ulong m_ticks = 0ul;

    private List<ConnectionPoint> m_connectionPoints;
    /// <summary>
    /// Connection points found lying on a newly added road, paired with that road; ResolveUpdates
    /// connects and clears them, and RemoveRoad drops pairs whose road is removed.
    /// </summary>
    private List<(ConnectionPoint, TrafficAgentsParent)> m_pendingConnections;
    /// <summary>
    /// Parent currently being added by AddRoad or AddJunction, before it is appended to
    /// m_trafficAgentParents; GetJunctionAtPoint and GetLaneWithId check it so nested calls during
    /// the add can already find it. Callers save and restore it, so a nested AddRoad from
    /// BreakRoadWithJunction puts back the outer value.
    /// </summary>
    private TrafficAgentsParent m_addingTrafficAgentParent;

    private List<TrafficAgent> m_trafficAgents;

    /// <summary>
    /// Road lanes indexed by LaneId with LaneIdCompare; filled by AddRoad, emptied by RemoveRoad,
    /// and used by GetLaneWithId as the fast path for ids whose id2 is 0.
    /// </summary>
    private Dictionary<Lane.LaneId, Lane> m_lanesLookup;

    /// <summary>
    /// Junctions whose road set changed in RemoveRoad; UpdateDirtyJunctions handles each and then
    /// clears the list.
    /// </summary>
    private List<Junction> m_dirtyJunctions;
    /// <summary>
    /// Lanes with no road that are simulated on their own; UpdateAgents drops each one once its
    /// laneUsage is 0.
    /// </summary>
    private List<Lane> m_independentLanes;

    /// <summary>
    /// When true, lane-connection building is put off: UpdateJunction returns before
    /// BuildLaneConnections, junctions gathered by AddRoad and AddJunction go into m_newJunctions,
    /// and BuildNewJunctions builds them later.
    /// </summary>
    public bool disableJunctionUpdates;
    private List<Junction> m_newJunctions;

    /// <summary>
    /// Counts only junctions queued for the next priority pass, not every junction in the network.
    /// </summary>
    public int simulatedJunctionsCount => m_junctions.Count;

    public List<ConnectionPoint> connectionPoints
    {
        get => m_connectionPoints;
    }

    /// <summary>
    /// All roads and junctions in the order they were added; most lookups here are linear scans
    /// over this list.
    /// </summary>
    public List<TrafficAgentsParent> m_trafficAgentParents { get; private set; }
    public IReadOnlyList<TrafficAgent> trafficAgents
    {
        get => m_trafficAgents;
    }

    public List<Lane> independentLanes
    {
        get => m_independentLanes;
    }

    /// <summary>
    /// Slots indexed by a lane's simulationId; removed lanes leave null holes that AddSimulatedLane
    /// reuses, so Count can exceed simulatedLanesCount. The list is readonly, so CleanUp clears it
    /// in place.
    /// </summary>
    private readonly List<Lane> m_simulatedLanes = new List<Lane>(200);
    public IReadOnlyList<Lane> simulatedLanes
    {
        get => m_simulatedLanes;
    }
    /// <summary>
    /// Number of non-null slots in m_simulatedLanes; AddSimulatedLane compares it with Count to
    /// tell whether a hole exists.
    /// </summary>
    public int simulatedLanesCount { get; private set; }
    public IConnectionLaneBuilder connectionLaneBuilder { get; set; }

    /// <summary>
    /// Every collection is created in CleanUp, so they exist only after this call.
    /// </summary>
    public TrafficSystemManager()
    {
        CleanUp();
    }

    /// <summary>
    /// Scans every junction: a junction the road connects to gets the road attached and is noted
    /// once, and a junction lying inside the road splits it through BreakRoadWithJunction.
    /// Connection points on the road are queued, then the road is appended to the parent list and
    /// its lanes are indexed. The road joins the list only after the scan, and lanes are indexed
    /// last.
    /// </summary>
    public void AddRoad(Road newRoad, Func<Road, Junction, Road> newRoadGenerated = null)
    {
        TrafficAgentsParent prevAddingTrafficAgentParent = m_addingTrafficAgentParent;
        m_addingTrafficAgentParent = newRoad;

        // Local list with duplicates skipped, so a junction met twice is queued only once.
        List<Junction> dirtyJunctions = new List<Junction>(2);

        GetTrafficAgentsParentByType<Junction>(junction =>
        {
            if (newRoad.ConnectsToJunction(junction))
            {
                junction.AddConnectedRoad(this, newRoad);
                if (!dirtyJunctions.Contains(junction))
                {
                    dirtyJunctions.Add(junction);
                }
            }
            else if (newRoad.ContainsJunction(junction))
            {
                // The split callback passes on the junction captured here rather than the one
                // handed to the lambda.
                BreakRoadWithJunction(newRoad, junction,
                                      (road, j) => newRoadGenerated?.Invoke(road, junction));
            }

            // False keeps the scan going, so every junction is checked.
            return false;
        });

        // Only when updates are disabled are the touched junctions kept, for BuildNewJunctions to
        // build later.
        if (disableJunctionUpdates)
        {
            m_newJunctions.AddRange(dirtyJunctions);
        }

        // Points are not connected yet; ResolveUpdates connects each queued pair later.
        foreach (var connectionPoint in m_connectionPoints)
        {
            if (connectionPoint.LaysOnRoad(newRoad))
            {
                m_pendingConnections.Add((connectionPoint, newRoad));
            }
        }

        m_addingTrafficAgentParent = prevAddingTrafficAgentParent;

        m_trafficAgentParents.Add(newRoad);

        if (newRoad != null)
        {
            var lanes = newRoad.lanes;
            // Each lane id maps to its lane so GetLaneWithId can skip the linear scan for road
            // lanes.
            for (int i = 0; i < lanes.Count; i++)
            {
                var lane = lanes[i];
                m_lanesLookup[lane.GetLaneId()] = lane;
            }
        }
    }

    /// <summary>
    /// A dirty junction with no roads is removed from the parent list, one with a single road is
    /// set up with a null polygon, and one with two or more is rebuilt by UpdateJunction, which
    /// rescans all roads. For example, after deleting one arm of a three-way junction its count is
    /// 2, so it is rebuilt.
    /// </summary>
    public void UpdateDirtyJunctions()
    {
        if(m_dirtyJunctions.Count == 0)
            return;

        for (int i = 0; i < m_dirtyJunctions.Count; i++)
        {
            var junction = m_dirtyJunctions[i];
            if (junction.connectedRoadsCount == 0)
            {
                m_trafficAgentParents.Remove(junction);
            }
            else if (junction.connectedRoadsCount == 1)
            {
                junction.SetupWithPolygon(null);
            }
            else
            {
                UpdateJunction(junction);
            }
        }

        m_dirtyJunctions.Clear();
    }

    /// <summary>
    /// Gathers the whole chain of linked roads by following prevLinkedRoad back and nextLinkedRoad
    /// forward from oldRoad, so removing any piece of a split road removes every piece.
    /// BreakRoadWithJunction sets these links.
    /// </summary>
    public void RemoveRoad(Road oldRoad)
    {
        List<Road> roads = new List<Road>();
        roads.Add(oldRoad);

        Road currentRoad = oldRoad;
        while (currentRoad.prevLinkedRoad != null)
        {
            roads.Add(currentRoad.prevLinkedRoad);
            currentRoad = currentRoad.prevLinkedRoad;
        }

        currentRoad = oldRoad;
        while (currentRoad.nextLinkedRoad != null)
        {
            roads.Add(currentRoad.nextLinkedRoad);
            currentRoad = currentRoad.nextLinkedRoad;
        }

        // For a chain of several pieces every junction it touches is marked dirty; for a single
        // road only junctions left with one or no roads are marked.
        bool complexRoad = roads.Count > 1;

        for (int i = 0; i < roads.Count; i++)
        {
            currentRoad = roads[i];
            
            GetTrafficAgentsParentByType<Junction>(junction =>
                 {
                     if (currentRoad.ConnectsToJunction(junction))
                     {
                         junction.RemoveConnectedRoad(this, currentRoad);
                         if(complexRoad || junction.connectedRoadsCount <= 1)
                         {
                             if (!m_dirtyJunctions.Contains(junction))
                             {
                                 m_dirtyJunctions.Add(junction);
                             }
                         }
                     }
                     return false;
                 });

            // Lanes still in use lose their road and become independent lanes, so UpdateAgents
            // keeps simulating them until their usage reaches 0. This happens before the road
            // leaves the list and its lanes leave the lookup.
            GetIndependentLanesInRoad(currentRoad);
            m_trafficAgentParents.Remove(currentRoad);

            // Stops ResolveUpdates from connecting a road that is no longer in the network.
            m_pendingConnections.RemoveAll(pc => pc.Item2 == currentRoad);

            var lanes = currentRoad.lanes;
            for (int j = 0; j < lanes.Count; j++)
            {
                // After this, GetLaneWithId finds these lanes only through the independent-lane
                // scan.
                m_lanesLookup.Remove(lanes[j].GetLaneId());
            }
            
        }
    }
    
    public void RemoveJunction(Vector3 junctionPosition)
    {
        // Exact position match is not needed; GetJunctionAtPoint accepts a small squared-distance
        // tolerance.
        Junction junction = GetJunctionAtPoint(junctionPosition);
        RemoveJunction(junction);
    }
    
    /// <summary>
    /// Detaches all roads and drops the junction from the parent list; it does not mark junctions
    /// dirty or touch the lane lookup.
    /// </summary>
    public void RemoveJunction(Junction junction)
    {
        junction.RemoveAllConnectedRoads();
        m_trafficAgentParents.Remove(junction);
    }

    public void AddTrafficAgent(TrafficAgent trafficAgent)
    {
        // Agents without a parent are logged and never added to the update list.
        if (trafficAgent.parent == null)
        {
            Debug.LogError("AddTrafficAgent: fucked up");
            return;
        }

        m_trafficAgents.Add(trafficAgent);
    }

    public void RemoveTrafficAgent(TrafficAgent trafficAgent)
    {
        m_trafficAgents.Remove(trafficAgent);
    }

    /// <summary>
    /// Order per tick: bump the tick counter, resolve priorities of junctions registered since the
    /// last tick, simulate simulated lanes, simulate or drop independent lanes, then update agents.
    /// </summary>
    public void UpdateAgents(float dt)
    {
        m_ticks++;

        int junctionsCount = m_junctions.Count;
        if (junctionsCount != 0)
        {
            for (int i = 0; i < junctionsCount; i++)
            {
                m_junctions[i].ResolvePriorities();
            }

            // Cleared after the pass, so a junction must call AddSimulatedJunction again to be
            // resolved on the next tick.
            m_junctions.Clear();
        }

        int simulatedLanesCount = m_simulatedLanes.Count;
        int laneFrames = 10;
        // Lane i runs its collision pass only when i % 10 equals this frame, spreading collision
        // work over ten ticks. For example, m_ticks 23 gives frame 3, so lanes 3, 13, 23 and so on
        // check collisions this tick.
        int laneFrame = (int) (m_ticks % (ulong) laneFrames);
        for (int i = 0; i < simulatedLanesCount; i++)
        {
            bool simulateForCollisions = laneFrame == (i % laneFrames);

            Lane lane = m_simulatedLanes[i];
            // Null slots belong to lanes removed with RemoveSimulatedLane.
            if (lane != null)
            {
                lane.Simulate(dt, simulateForCollisions);
            }
        }

        // Walks backwards so RemoveAt does not shift entries that have not been visited. These
        // lanes stagger by their own list index, so they can share a frame with simulated lanes of
        // the same index.
        for (int i = m_independentLanes.Count - 1; i >= 0; i--)
        {
            Lane lane = m_independentLanes[i];

            // A lane with no usage is dropped without a final simulation step.
            if (lane.laneUsage == 0)
            {
                m_independentLanes.RemoveAt(i);
            }
            else
            {
                bool simulateForCollisions = laneFrame == (i % laneFrames);
                lane.Simulate(dt, simulateForCollisions);
            }
        }

        // Count is read once, so agents added during their own Update wait until the next tick.
        int agentsCount = m_trafficAgents.Count;
        for (int i = 0; i < agentsCount; i++)
        {
            m_trafficAgents[i].Update();
        }
    }

    /// <summary>
    /// Places every agent on the simulated and independent lanes; unlike UpdateAgents it removes
    /// nothing from the independent list.
    /// </summary>
    public void UpdateAgentsPositions()
    {
        void PositionLaneAgents(Lane lane)
        {
            var laneAgents = lane.agents;

            // Count is read once, before any agent is positioned.
            int laneAgentsCount = laneAgents.Count;
            for (int i = 0; i < laneAgentsCount; i++)
            {
                lane.PositionAgent(laneAgents[i]);
            }
        }

        int simulatedLanesCount = m_simulatedLanes.Count;
        for (int i = 0; i < simulatedLanesCount; i++)
        {
            Lane lane = m_simulatedLanes[i];
            if (lane != null)
            {
                PositionLaneAgents(lane);
            }
        }

        for (int i = m_independentLanes.Count - 1; i >= 0; i--)
        {
            PositionLaneAgents(m_independentLanes[i]);
        }
    }

    /// <summary>
    /// The default ignoreLaneLimitation of true skips the availability check; with false, an
    /// unavailable trip is logged and the agent is not started or added.
    /// </summary>
    internal void StartTripForAgent(TrafficAgent trafficAgent, List<PathPoint.Connection> tripRoute,
                                    bool ignoreLaneLimitation = true)
    {
        Trip trip = new Trip(tripRoute);
        if (!ignoreLaneLimitation && !trip.isAvailable)
        {
            Debug.Log("Can't start trip for agent because it's unavailable");
            return;
        }

        StartTripForAgent(trafficAgent, trip);
    }

    /// <summary>
    /// The agent is treated as a VehicleAgent; the route is marked used before the trip starts, and
    /// the agent joins the update list only after StartNewTrip, so AddTrafficAgent's parent check
    /// sees its state after starting.
    /// </summary>
    internal void StartTripForAgent(TrafficAgent trafficAgent, Trip trip, string[] infos = null)
    {
        VehicleAgent vehicleAgent = trafficAgent as VehicleAgent;
        trip.RouteIsUsed();
        vehicleAgent.StartNewTrip(trip, infos);
        AddTrafficAgent(trafficAgent);
    }

    /// <summary>
    /// Same as starting a trip, but the route is not marked used again.
    /// </summary>
    public void ResumeTripForAgent(TrafficAgent trafficAgent, Trip trip)
    {
        (trafficAgent as VehicleAgent).ResumeTrip(trip);
        AddTrafficAgent(trafficAgent);
    }

    /// <summary>
    /// Resets PathPoint.CURRENT_UID so numbering restarts for every generation, then builds a
    /// per-lane record of PathPoints keyed by lane id. For each junction, external connections are
    /// handled first, then internal ones; lanes not yet anchored then try FindPoints and build
    /// their chains. The returned list holds every PathPoint created.
    /// </summary>
    public List<PathPoint> GenerateNavigationConnections()
    {
        PathPoint.CURRENT_UID = 0;
        Dictionary<Lane.LaneId, LaneConnectionPoints> laneConnectionPoints = new Dictionary<Lane.LaneId, LaneConnectionPoints>();
        List<PathPoint> pathNodes = new List<PathPoint>();

        GetTrafficAgentsParentByType<Junction>(junction =>
        {
            for (int i = 0; i < junction.laneConnections.Count; i++)
            {
                Junction.LaneConnections laneConnection = junction.laneConnections[i];
                // The from lane span marks where an external link meets a lane: if the unclamped
                // span starts at 0, the point sits at the span end and at p0, otherwise at the
                // span start and at p1. For example, a span from 0 to 12.5 adds a point at
                // destination 12.5 located at p0.
                if (laneConnection.external)
                {
                    Lane lane = laneConnection.fromLaneSpan.lane;
                    float pointDestination = laneConnection.fromLaneSpan.start;
                    Vector3 point = laneConnection.p1;
                    if (laneConnection.unclampedFromLaneSpan.start == 0)
                    {
                        pointDestination = laneConnection.fromLaneSpan.end;
                        point = laneConnection.p0;
                    }

                    AddConnectionPoint(lane, point, pointDestination, pathNodes, laneConnectionPoints);

                    // The lane on the other side of the connection gets a direct start-to-end
                    // edge, and the link itself is added afterwards.
                    Lane connectedLane = lane == laneConnection.lane1 ? laneConnection.lane2 : laneConnection.lane1;
                    AddDirectLaneConnection(connectedLane, pathNodes, laneConnectionPoints);
                    AddLanesConnection(laneConnection, pathNodes, laneConnectionPoints);
                }
            }

            // Internal connections: each road lane on either side is anchored as leaving or
            // entering the junction, then the maneuver link is added.
            for (int i = 0; i < junction.laneConnections.Count; i++)
            {
                Junction.LaneConnections laneConnection = junction.laneConnections[i];
                if (!laneConnection.external)
                {
                    var lanes = new Lane[] {laneConnection.lane1, laneConnection.lane2};
                    foreach (Lane lane in lanes)
                    {
                        // Lanes without a road, such as maneuver lanes, get no anchor here.
                        if (lane.road != null)
                        {
                            // A road whose p1 is not at the junction starts there, so a lane
                            // running with the road leaves the junction; if the dot product is not
                            // positive the lane runs against the road and the result flips. For
                            // example, road p0 at the junction with a reversed lane gives false,
                            // so the lane enters. Unity's Vector3 comparison is approximate.
                            bool laneIsOutbound = lane.road.roadBaseLine.p1 != junction.junctionPosition;
                            bool areRoadAndLaneAligned = Vector3.Dot(lane.direction, lane.road.direction) > 0;
                            laneIsOutbound = areRoadAndLaneAligned ? laneIsOutbound : !laneIsOutbound;
                            
                            AddLaneConnection(lane, pathNodes, laneIsOutbound, laneConnectionPoints);
                        }
                    }

                    AddLanesConnection(laneConnection, pathNodes, laneConnectionPoints);
                }
            }

            return false;
        });

        // Lanes anchored at both ends during the scan were already built; the rest look for points
        // at destination 0 and at the lane's destination. A lane where either is absent is logged
        // and gets no lane edges.
        foreach (var clpKeyValue in laneConnectionPoints)
        {
            var clp = clpKeyValue.Value;
            if (!clp.IsReady)
            {
                if (!clp.FindPoints())
                {
                    Debug.Log(string.Format("Start Or End Path node not found for lane{0}", clp.lane.GetLaneId()));
                }

                if (clp.IsReady)
                {
                    clp.BuildConnections();
                }
            }
        }

        return pathNodes;
    }

    /// <summary>
    /// For a road-less maneuver lane, maps the connection point to the lane it joins: its start
    /// point gives lane1 and its end point gives lane2. Any other lane, or a point matching neither
    /// end, returns the lane unchanged.
    /// </summary>
    private static Lane TargetLaneForLane(Vector3 point, Lane lane)
    {
        if (lane.road == null)
        {
            var maneuverLane = lane as ManeuverLane;
            if (maneuverLane != null)
            {
                if (maneuverLane.startPoint == point)
                {
                    return maneuverLane.lane1;
                }

                if (maneuverLane.endPoint == point)
                {
                    return maneuverLane.lane2;
                }
            }
        }

        return lane;
    }

    /// <summary>
    /// Adds an intermediate PathPoint at pointDestination on the lane. Destinations 0 and
    /// lane.destination are skipped because they are the lane's end points, which the anchor
    /// methods create, and an existing point at the same destination is reused.
    /// </summary>
    private void AddConnectionPoint(Lane lane, Vector3 point, float pointDestination, List<PathPoint> pathNodes,
                                    Dictionary<Lane.LaneId, LaneConnectionPoints> laneConnectionPoints)
    {
        if (pointDestination == 0 || pointDestination == lane.destination)
        {
            return;
        }

        if (!laneConnectionPoints.TryGetValue(lane.GetLaneId(), out LaneConnectionPoints connectionPoints))
        {
            connectionPoints = new LaneConnectionPoints(lane);
            laneConnectionPoints[lane.GetLaneId()] = connectionPoints;
        }

        PathPoint pathPoint = connectionPoints.GetPointForDestination(pointDestination);
        if (pathPoint != null)
        {
            return;
        }

        pathPoint = new PathPoint(point, lane, pointDestination);
        pathNodes.Add(pathPoint);

        connectionPoints.AddPathPoint(pathPoint);
    }

    /// <summary>
    /// Uses the lane's own start and end points as the end positions.
    /// </summary>
    private void AddLaneConnection(Lane lane, List<PathPoint> pathNodes, bool laneIsOutbound,
                                   Dictionary<Lane.LaneId, LaneConnectionPoints> laneConnectionPoints)
    {
        AddLaneConnection(lane, lane.startPoint, lane.endPoint, laneIsOutbound, pathNodes, laneConnectionPoints);
    }

    /// <summary>
    /// Ensures the lane has PathPoints at destination 0 and at its destination, then anchors one of
    /// them: an outbound lane sets startPoint, an inbound lane sets endPoint. When a lane is seen
    /// outbound at one junction and inbound at another, the second call makes it ready and its
    /// chain is built at once.
    /// </summary>
    private void AddLaneConnection(Lane lane, Vector3 startPoint, Vector3 endPoint, bool laneIsOutbound,
                                   List<PathPoint> pathNodes,
                                   Dictionary<Lane.LaneId, LaneConnectionPoints> laneConnectionPoints)
    {
        if (!laneConnectionPoints.TryGetValue(lane.GetLaneId(), out LaneConnectionPoints connectionPoints))
        {
            connectionPoints = new LaneConnectionPoints(lane);
            laneConnectionPoints[lane.GetLaneId()] = connectionPoints;
        }

        PathPoint pathPointZero = connectionPoints.GetPointForDestination(0);
        if (pathPointZero == null)
        {
            pathPointZero = new PathPoint(startPoint, lane, 0);
            pathNodes.Add(pathPointZero);
            connectionPoints.AddPathPoint(pathPointZero);
        }

        PathPoint pathPointEnd = connectionPoints.GetPointForDestination(lane.destination);
        if (pathPointEnd == null)
        {
            pathPointEnd = new PathPoint(endPoint, lane, lane.destination);
            pathNodes.Add(pathPointEnd);
            connectionPoints.AddPathPoint(pathPointEnd);
        }

        // Only one anchor is set per call, so a lane seen from one junction only stays unready
        // until FindPoints runs.
        if (laneIsOutbound)
        {
            connectionPoints.startPoint = pathPointZero;
        }
        else
        {
            connectionPoints.endPoint = pathPointEnd;
        }

        if (!connectionPoints.IsBuilded && connectionPoints.IsReady)
        {
            connectionPoints.BuildConnections();
        }
    }

    /// <summary>
    /// Uses the lane's own start and end points as the end positions.
    /// </summary>
    private void AddDirectLaneConnection(Lane lane, List<PathPoint> pathNodes,
                                         Dictionary<Lane.LaneId, LaneConnectionPoints> laneConnectionPoints)
    {
        AddDirectLaneConnection(lane, lane.startPoint, lane.endPoint, pathNodes, laneConnectionPoints);
    }

    /// <summary>
    /// Creates or reuses the points at 0 and at the lane's destination and links them with one Lane
    /// edge, without setting anchors.
    /// </summary>
    private void AddDirectLaneConnection(Lane lane, Vector3 startPoint, Vector3 endPoint, List<PathPoint> pathNodes,
                                         Dictionary<Lane.LaneId, LaneConnectionPoints> laneConnectionPoints)
    {
        if (!laneConnectionPoints.TryGetValue(lane.GetLaneId(), out LaneConnectionPoints connectionPoints))
        {
            connectionPoints = new LaneConnectionPoints(lane);
            laneConnectionPoints[lane.GetLaneId()] = connectionPoints;
        }

        PathPoint pathPointZero = connectionPoints.GetPointForDestination(0);
        if (pathPointZero == null)
        {
            pathPointZero = new PathPoint(startPoint, lane, 0);
            pathNodes.Add(pathPointZero);
            connectionPoints.AddPathPoint(pathPointZero);
        }

        PathPoint pathPointEnd = connectionPoints.GetPointForDestination(lane.destination);
        if (pathPointEnd == null)
        {
            pathPointEnd = new PathPoint(endPoint, lane, lane.destination);
            pathNodes.Add(pathPointEnd);
            connectionPoints.AddPathPoint(pathPointEnd);
        }

        pathPointZero.AddConnection(pathPointEnd, lane, ConnectionType.Lane);
    }

    /// <summary>
    /// Links a point on the lane1 side (at p0) to a point on the lane2 side (at p1). By default the
    /// from point sits at lane1's destination and the to point at 0. When the from lane span is
    /// valid, one of them moves to the span position, which is span end if the span starts at 0 and
    /// span start otherwise. For example, a span 0 to 8 on lane1 gives a from point at 8.
    /// </summary>
    private void AddLanesConnection(Junction.LaneConnections laneConnection, List<PathPoint> pathNodes,
                                    Dictionary<Lane.LaneId, LaneConnectionPoints> laneConnectionPoints)
    {
        Lane fromLane = TargetLaneForLane(laneConnection.p0, laneConnection.lane1);
        Lane toLane = TargetLaneForLane(laneConnection.p1, laneConnection.lane2);
        var fromLaneId = fromLane.GetLaneId();
        var toLaneId = toLane.GetLaneId();

        float fromPointDestination = laneConnection.lane1.destination;
        float toPointDestination = 0;
        if (laneConnection.fromLaneSpan.IsValid())
        {
            Lane intermediaLane = laneConnection.fromLaneSpan.lane;
            float fromLaneSpanEnd = laneConnection.fromLaneSpan.start == 0
                                        ? laneConnection.fromLaneSpan.end
                                        : laneConnection.fromLaneSpan.start;
            // If lane1 was kept as is and the span lies on lane1, the from point moves; otherwise
            // the to point does.
            if (laneConnection.lane1 == fromLane)
            {
                if (intermediaLane == laneConnection.lane1)
                {
                    fromPointDestination = fromLaneSpanEnd;
                }
                else
                {
                    toPointDestination = fromLaneSpanEnd;
                }
            }
            else
            {
                // If lane1 was mapped to another lane, the moved point takes fromLane's
                // destination instead of the span position.
                if (intermediaLane == laneConnection.lane1)
                {
                    fromPointDestination = fromLane.destination;
                }
                else
                {
                    toPointDestination = fromLane.destination;
                }
            }
        }

        if (!laneConnectionPoints.TryGetValue(fromLaneId, out LaneConnectionPoints fromConnectionPoints))
        {
            fromConnectionPoints = new LaneConnectionPoints(fromLane);
            laneConnectionPoints[fromLaneId] = fromConnectionPoints;
        }

        if (!laneConnectionPoints.TryGetValue(toLaneId, out LaneConnectionPoints toConnectionPoints))
        {
            toConnectionPoints = new LaneConnectionPoints(toLane);
            laneConnectionPoints[toLane.GetLaneId()] = toConnectionPoints;
        }

        PathPoint from = fromConnectionPoints.GetPointForDestination(fromPointDestination);
        if (from == null)
        {
            from = new PathPoint(laneConnection.p0, fromLane, fromPointDestination);
            pathNodes.Add(from);
            fromConnectionPoints.AddPathPoint(from);
        }

        PathPoint to = toConnectionPoints.GetPointForDestination(toPointDestination);
        if (to == null)
        {
            to = new PathPoint(laneConnection.p1, toLane, toPointDestination);
            pathNodes.Add(to);
            toConnectionPoints.AddPathPoint(to);
        }

        // mergin maneuver path
        var connectionLane = laneConnection.connectionLane;
        // A maneuver lane that already has its own record, because intermediate points were added
        // on it, gets from and to as anchors so its points chain between them. Otherwise from and
        // to are joined by a single Maneuver edge.
        if (laneConnectionPoints != null && laneConnectionPoints.TryGetValue(connectionLane.GetLaneId(), out var connectionPoints))
        {
            connectionPoints.startPoint = from;
            connectionPoints.endPoint = to;
            if (connectionPoints.IsReady)
            {
                connectionPoints.BuildConnections();
            }
        }
        else
        {
            from.AddConnection(to, laneConnection.connectionLane, ConnectionType.Maneuver);
        }
    }

    /// <summary>
    /// Per-lane collection of PathPoints with startPoint and endPoint anchors; the list holds every
    /// point added for the lane, anchors included, until BuildConnections runs. Its chain is built
    /// at most once.
    /// </summary>
    private class LaneConnectionPoints
    {
        public readonly Lane lane;
        public PathPoint startPoint;
        public PathPoint endPoint;

        readonly List<PathPoint> m_pathPoints;

        bool m_builded;

        public IReadOnlyList<PathPoint> pathPoints => m_pathPoints;
        public bool IsReady => startPoint != null && endPoint != null;

        public bool IsBuilded => m_builded;

        public LaneConnectionPoints(Lane lane)
        {
            this.lane = lane;
            m_pathPoints = new List<PathPoint>();
        }

        public void AddPathPoint(PathPoint pathPoint)
        {
            m_pathPoints.Add(pathPoint);
        }

        /// <summary>
        /// Runs only once and only when ready, since it reads both anchors. It removes the anchors
        /// from the list, sorts the other points by destination, and chains start, the sorted
        /// points, then end with Lane edges. For example, points at 3 and 9 on a lane of
        /// destination 20 give 0→3, 3→9 and 9→20; with no other points, start links straight to
        /// end.
        /// </summary>
        public void BuildConnections()
        {
            if (m_builded)
            {
                return;
            }

            m_builded = true;

            m_pathPoints.Remove(startPoint);
            m_pathPoints.Remove(endPoint);

            if (pathPoints.Count == 0)
            {
                startPoint.AddConnection(endPoint, lane, ConnectionType.Lane);
                return;
            }

            m_pathPoints.Sort((p1, p2) => { return p1.destination.CompareTo(p2.destination); });

            startPoint.AddConnection(pathPoints[0], lane, ConnectionType.Lane);
            for (int i = 1; i < pathPoints.Count; i++)
            {
                pathPoints[i - 1].AddConnection(pathPoints[i], lane, ConnectionType.Lane);
            }

            pathPoints[pathPoints.Count - 1].AddConnection(endPoint, lane, ConnectionType.Lane);
        }

        /// <summary>
        /// Looks in the anchors first, then the list. The tolerance is float.Epsilon, the smallest
        /// positive float, so only an exactly equal destination matches.
        /// </summary>
        public PathPoint GetPointForDestination(float pointDestination)
        {
            if (startPoint != null && Mathf.Abs(startPoint.destination - pointDestination) < float.Epsilon)
            {
                return startPoint;
            }

            if (endPoint != null && Mathf.Abs(endPoint.destination - pointDestination) < float.Epsilon)
            {
                return endPoint;
            }

            foreach (PathPoint pathPoint in pathPoints)
            {
                if (Mathf.Abs(pathPoint.destination - pointDestination) < float.Epsilon)
                {
                    return pathPoint;
                }
            }

            return null;
        }

        /// <summary>
        /// Picks anchors from the listed points at destination 0 and at the lane's destination;
        /// when several match, the last one wins. Anchors already set stay unless a match replaces
        /// them.
        /// </summary>
        public bool FindPoints()
        {
            foreach (PathPoint pathPoint in pathPoints)
            {
                if (pathPoint.destination == 0)
                {
                    startPoint = pathPoint;
                }
                else if (pathPoint.destination == lane.destination)
                {
                    endPoint = pathPoint;
                }
            }

            return startPoint != null && endPoint != null;
        }
    }

    /// <summary>
    /// Each road lane gets its own start and end PathNode joined by a single RoadStaff connection;
    /// nodes are not shared between lanes, and junction lanes are not included.
    /// </summary>
    public List<Pathfinding.PathNode> GenerateRoutesRoads()
    {
        List<Pathfinding.PathNode> pathNodes = new List<Pathfinding.PathNode>();

        GetTrafficAgentsParentByType<Road>(road =>
        {
            for (int i = 0; i < road.lanes.Count; i++)
            {
                Lane lane = road.lanes[i];

                Pathfinding.PathNode sPathNode = new PathNode(Pathfinding.PathNode.Mask.RoadStaff,
                                                              (SerializableVector3) lane.startPoint,
                                                              PathNode.Type.Regular);
                Pathfinding.PathNode ePathNode = new PathNode(Pathfinding.PathNode.Mask.RoadStaff,
                                                              (SerializableVector3) lane.endPoint,
                                                              PathNode.Type.Regular);

                sPathNode.AddConnection(ePathNode, PathNode.Mask.RoadStaff);

                pathNodes.Add(sPathNode);
                pathNodes.Add(ePathNode);
            }

            return false;
        });

        return pathNodes;
    }

    /// <summary>
    /// Replaces every collection with a new empty one. The static tick counter,
    /// disableJunctionUpdates, the adding parent and connectionLaneBuilder are left as they are.
    /// </summary>
    public void CleanUp()
    {
        m_trafficAgentParents = new List<TrafficAgentsParent>();
        m_trafficAgents = new List<TrafficAgent>();
        m_lanesLookup = new Dictionary<Lane.LaneId, Lane>(new LaneIdCompare());
        m_dirtyJunctions = new List<Junction>();
        m_independentLanes = new List<Lane>();
        m_junctions = new List<Junction>();
        m_connectionPoints = new List<ConnectionPoint>();
        m_pendingConnections = new List<(ConnectionPoint, TrafficAgentsParent)>();

        m_newJunctions = new List<Junction>();

        m_simulatedLanes.Clear();
        simulatedLanesCount = 0;
    }

    /// <summary>
    /// The junction is queued for BuildNewJunctions only when updates are disabled and no road
    /// callback is given. It becomes the adding parent while UpdateJunction runs, so splits can
    /// find it, and joins the parent list afterwards.
    /// </summary>
    public void AddJunction(Junction newJunction, Func<Road, Junction, Road> newRoadGenerated = null)
    {
        if(newRoadGenerated == null && disableJunctionUpdates)
        {
            m_newJunctions.Add(newJunction);
        }

        TrafficAgentsParent prevAddingTrafficAgentParent = m_addingTrafficAgentParent;
        m_addingTrafficAgentParent = newJunction;

        UpdateJunction(newJunction, newRoadGenerated);

        m_addingTrafficAgentParent = prevAddingTrafficAgentParent;
        m_trafficAgentParents.Add(newJunction);
    }

    /// <summary>
    /// Scans all roads: roads ending at the junction are attached, and roads passing through it are
    /// split. Roads appended by a split during the scan are visited later in the same scan. Lane
    /// connections are built only if some road connects and updates are enabled.
    /// </summary>
    private void UpdateJunction(Junction newJunction, Func<Road, Junction, Road> newRoadGenerated = null)
    {
        bool newJunctionHasConnections = false;
        GetTrafficAgentsParentByType<Road>(road =>
        {
            if (road.ConnectsToJunction(newJunction))
            {
                newJunction.AddConnectedRoad(this, road);
                newJunctionHasConnections = true;
            }
            else if (road.ContainsJunction(newJunction))
            {
                BreakRoadWithJunction(road, newJunction, newRoadGenerated);
            }

            return false;
        });

        if (!newJunctionHasConnections)
        {
            return;
        }

        if (disableJunctionUpdates)
        {
            return;
        }

        newJunction.BuildLaneConnections();
    }

    /// <summary>
    /// Splits a road at a junction on it. Junctions must exist at both ends of the road, or it
    /// returns null and changes nothing. The new road comes from the callback or from Clone.
    /// </summary>
    public Road BreakRoadWithJunction(Road road, Junction junction, Func<Road, Junction, Road> createNewRoad = null)
    {
        Junction startJunction = GetJunctionAtPoint(road.roadBaseLine.p0);
        Junction endJunction = GetJunctionAtPoint(road.roadBaseLine.p1);
        if (startJunction == null || endJunction == null)
        {
            return null;
        }

        Road newRoad = createNewRoad?.Invoke(road, junction);

        if (newRoad == null)
        {
            newRoad = road.Clone();
        }

        // Detached while the road still ends at that junction, before SetRoadEnd moves its end.
        endJunction.RemoveConnectedRoad(this, road);

        road.SetRoadEnd(junction.junctionPosition);
        junction.AddConnectedRoad(this, road);

        newRoad.SetRoadStart(junction.junctionPosition);

        // The new road goes through AddRoad, so it is attached to the junctions it connects to and
        // its connection points are queued.
        AddRoad(newRoad, createNewRoad);

        startJunction.UpdateExternalConnections(road);
        // External connections of the start junction that leave through this road are also
        // registered on the split junction.
        foreach (var connectionPoint in
                 startJunction.externalConnections.Where(ecr => ecr.connectedRoad.junctionExitRoad == road)
                              .Select(ecr => ecr.connectionPoint))
        {
            junction.AddExternalConnection(connectionPoint, road);
        }

        // The old prev link is copied before it is overwritten below; these links let RemoveRoad
        // find every piece of the chain.
        newRoad.prevLinkedRoad = road.prevLinkedRoad;
        newRoad.nextLinkedRoad = road;
        road.prevLinkedRoad = newRoad;

        return newRoad;
    }

    /// <summary>
    /// Compares squared distance with epsilon, so the default 0.00001 allows about 0.0032 units of
    /// distance. The junction being added wins first, then the first match in the parent list.
    /// </summary>
    public Junction GetJunctionAtPoint(Vector3 junctionPosition, float epsilon = 0.00001f)
    {
        Junction ret = null;

        if (m_addingTrafficAgentParent is Junction addingJunction)
        {
            if ((addingJunction.junctionPosition - junctionPosition).sqrMagnitude < epsilon)
            {
                return addingJunction;
            }
        }

        GetTrafficAgentsParentByType<Junction>(junction =>
        {
            if ((junction.junctionPosition - junctionPosition).sqrMagnitude < epsilon)
            {
                ret = junction;
                return true;
            }

            return false;
        });

        return ret;
    }

    /// <summary>
    /// Tests the point in 2D against the junction polygon, counting the edge as inside. Without a
    /// polygon the junction counts as a circle of circleRadius around its position only when
    /// junctionWithNoPolygonIsCircle is set; for example, 4 units away with radius 5 gives 16 ≤ 25,
    /// so true. A null junction is false.
    /// </summary>
    public static bool IsPointInJunction(Vector3 worldPoint, Junction junction, bool junctionWithNoPolygonIsCircle,
                                         float circleRadius = 5f)
    {
        if (junction == null)
        {
            return false;
        }

        float circleRadius2 = circleRadius * circleRadius;

        var junctionPolygon = junction.junctionPolygon;
        if (junctionPolygon == null)
        {
            if (junctionWithNoPolygonIsCircle)
            {
                if ((junction.junctionPosition - worldPoint).sqrMagnitude <= circleRadius2)
                {
                    return true;
                }
            }

            return false;
        }

        if ((Utils.PolygonContainsPoint(junctionPolygon, worldPoint.v2Fromv3()) & PositionInPolygon.inPolygonOrOnEdge)
            != 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns the first junction containing the point, treating junctions without a polygon as
    /// 5-unit circles.
    /// </summary>
    public Junction GetJunctionForPoint(Vector3 worldPoint)
    {
        return GetTrafficAgentsParentByType<Junction>(junction => IsPointInJunction(worldPoint, junction, true));
    }

    /// <summary>
    /// Iterates by index and rereads Count each step, so parents appended by the lambda are visited
    /// too. It returns the first parent of type T for which the lambda is true, or null if none is
    /// or the lambda is null; lambdas that always return false visit every parent.
    /// </summary>
    public T GetTrafficAgentsParentByType<T>(
        TrafficAgentsParentByTypeDelegate<T> lambda) where T : TrafficAgentsParent
    {
        if (lambda == null)
        {
            return null;
        }

        for (int i = 0; i < m_trafficAgentParents.Count; i++)
        {
            var agentsParent = m_trafficAgentParents[i];
            if (agentsParent is T rightTypeAgentsParent)
            {
                if (lambda(rightTypeAgentsParent))
                {
                    return rightTypeAgentsParent;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// First road with this name; roads with a null name never match.
    /// </summary>
    public Road GetRoadByName(string name)
    {
        Road ret = null;
        GetTrafficAgentsParentByType<Road>(road =>
        {
            if (road.name != null && road.name == name)
            {
                ret = road;
                return true;
            }

            return false;
        });

        return ret;
    }

    public List<Road> GetRoadsByName(string name)
    {
        List<Road> ret = new List<Road>();
        GetTrafficAgentsParentByType<Road>(road =>
        {
            if (road.name != null && road.name == name)
            {
                ret.Add(road);
            }

            return false;
        });

        return ret;
    }

    /// <summary>
    /// First road in list order with this id.
    /// </summary>
    public Road GetRoadById(ulong roadId)
    {
        Road ret = null;

        GetTrafficAgentsParentByType<Road>(road =>
        {
            if (road.id == roadId)
            {
                ret = road;
                return true;
            }

            return false;
        });

        return ret;
    }

    /// <summary>
    /// A nonzero id2 marks an id looked up among junction connection lanes, which are not in the
    /// lookup. Other ids try the lookup, then the road lanes. With an adding parent, n equals Count
    /// and the extra step i == Count checks it: with 3 parents, i runs 0..3. Independent lanes are
    /// searched last when allowed.
    /// </summary>
    public Lane GetLaneWithId(Lane.LaneId laneId, bool searchIndependentLanes = true)
    {
        bool isSpawnLaneId = laneId.id2 != 0;

        if (!isSpawnLaneId)
        {
            if (m_lanesLookup.TryGetValue(laneId, out Lane lane))
            {
                return lane;
            }
        }

        int agentsParentsCount = m_trafficAgentParents.Count;
        int n = m_trafficAgentParents.Count - (m_addingTrafficAgentParent != null ? 0 : 1);
        for (int i = 0; i <= n; i++)
        {
            TrafficAgentsParent trafficAgentsParent =
                i < agentsParentsCount ? m_trafficAgentParents[i] : m_addingTrafficAgentParent;

            if (isSpawnLaneId)
            {
                if (trafficAgentsParent is Junction junction)
                {
                    var laneConnections = junction.laneConnections;
                    int laneConnectionsCount = laneConnections.Count;
                    for (int j = 0; j < laneConnectionsCount; j++)
                    {
                        var maneuverLane = laneConnections[j].connectionLane;
                        if (laneId.IsIdOfLane(maneuverLane))
                        {
                            return maneuverLane;
                        }
                    }
                }
            }
            else
            {
                if (trafficAgentsParent is Road road)
                {
                    var lanes = road.lanes;
                    int lanesCount = lanes.Count;
                    for (int j = 0; j < lanesCount; j++)
                    {
                        var lane = lanes[j];
                        if (laneId.IsIdOfLane(lane))
                        {
                            return lane;
                        }
                    }
                }
            }
        }

        if (searchIndependentLanes)
        {
            return GetIndependentLane(laneId);
        }

        return null;
    }

    /// <summary>
    /// Returns the first lane, across parents of any type, that the predicate accepts, stopping at
    /// the first match.
    /// </summary>
    public Lane GetLane(Func<Lane, bool> lamda)
    {
        Lane ret = null;

        TrafficAgentsParentByTypeDelegate<TrafficAgentsParent> @delegate = agentsParent =>
        {
            foreach (var lane in agentsParent.getLanes())
            {
                if (lamda(lane))
                {
                    ret = lane;
                    break;
                }
            }

            return ret != null;
        };

        for (int i = 0; i < m_trafficAgentParents.Count; i++)
        {
            var agentsParent = m_trafficAgentParents[i];
            if (@delegate(agentsParent))
            {
                break;
            }
        }

        return ret;
    }

    /// <summary>
    /// Same search limited to parents of type T; only the first matching lane is returned.
    /// </summary>
    public Lane GetLaneInAgentsParentWithType<T>(Func<Lane, bool> lamda) where T : TrafficAgentsParent
    {
        Lane ret = null;

        TrafficAgentsParentByTypeDelegate<T> @delegate = agentsParent =>
        {
            foreach (var lane in agentsParent.getLanes())
            {
                if (lamda(lane))
                {
                    ret = lane;
                    break;
                }
            }

            return ret != null;
        };

        GetTrafficAgentsParentByType<T>(@delegate);

        return ret;
    }

    public Lane GetRoadLanes(Func<Lane, bool> lambda)
    {
        return GetLaneInAgentsParentWithType<Road>(lambda);
    }

    public Lane GetJunctionLanes(Func<Lane, bool> lambda)
    {
        return GetLaneInAgentsParentWithType<Junction>(lambda);
    }

    /// <summary>
    /// The result is parallel to the ids; ids that resolve to nothing leave null entries, and a
    /// null list gives null.
    /// </summary>
    public Lane[] ResolveRoute(IList<Lane.LaneId> laneIds)
    {
        if (laneIds == null)
        {
            return null;
        }

        Lane[] route = new Lane[laneIds.Count];
        for (int i = 0; i < laneIds.Count; i++)
        {
            Lane lane = GetLaneWithId(laneIds[i]);
            route[i] = lane;
        }

        return route;
    }

    /// <summary>
    /// Only road-less lanes are accepted; a lane that still has a road is ignored without notice.
    /// Accepted lanes are made green, active, marked independent and drawn yellow.
    /// </summary>
    public void AddIndependentLane(Lane lane)
    {
        if (lane.road != null)
        {
            return;
        }

        lane.green = true;
        lane.isActive = true;
        lane.MarkAsIndependent();
        lane.laneColor = Color.yellow;
        m_independentLanes.Add(lane);
    }

    public Lane CreateIndependentLane(Lane.FullLaneDataProvider fullLaneData)
    {
        Lane lane = fullLaneData.CreateLane();
        AddIndependentLane(lane);

        return lane;
    }

    /// <summary>
    /// Clears the road first because AddIndependentLane ignores lanes that still have one.
    /// </summary>
    void GetIndependentLanesInRoad(Road road)
    {
        var lanes = road.lanes;
        for (int i = 0; i < lanes.Count; i++)
        {
            Lane lane = lanes[i];
            if (lane.laneUsage != 0)
            {
                lane.road = null;
                AddIndependentLane(lane);
            }
        }
    }

    /// <summary>
    /// Adds in-use junction lanes straight to the list, without AddIndependentLane's road check or
    /// flags.
    /// </summary>
    void GetIndependentLanesInJunction(Junction junction)
    {
        var lanes = junction.getLanes();
        foreach (Lane lane in lanes)
        {
            if (lane.laneUsage != 0)
            {
                m_independentLanes.Add(lane);
            }
        }
    }

    /// <summary>
    /// Linear scan, so cost grows with the number of independent lanes.
    /// </summary>
    private Lane GetIndependentLane(Lane.LaneId laneId)
    {
        for (int i = 0; i < m_independentLanes.Count; i++)
        {
            Lane independentLane = m_independentLanes[i];
            if (laneId.IsIdOfLane(independentLane))
            {
                return independentLane;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the slot index used as the lane's simulation id. With no holes (Count equals the
    /// live count) it appends; otherwise it fills the first null slot. For example, slots [A, null,
    /// C] with count 2 return 1.
    /// </summary>
    public int AddSimulatedLane(Lane lane)
    {
        int simId;

        if (m_simulatedLanes.Count == simulatedLanesCount)
        {
            simId = m_simulatedLanes.Count;
            m_simulatedLanes.Add(lane);
        }
        else
        {
            simId = m_simulatedLanes.IndexOf(null);

            m_simulatedLanes[simId] = lane;
        }

        simulatedLanesCount++;
        return simId;
    }

    /// <summary>
    /// Reads the slot from lane.simulationId: negative ids are logged, ids past the end are
    /// ignored. Otherwise the slot is nulled, not compacted, so other lanes keep their ids.
    /// lane.simulationId itself is not reset here.
    /// </summary>
    public void RemoveSimulatedLane(Lane lane)
    {
        if (lane.simulationId < 0)
        {
            Debug.LogWarning("Wrong Simulation Id for lane " + lane.GetLaneId());
            return;
        }

        if (lane.simulationId >= m_simulatedLanes.Count)
        {
            return;
        }

        m_simulatedLanes[lane.simulationId] = null;
        simulatedLanesCount--;
    }

    /// <summary>
    /// Registers the junction for the next UpdateAgents priority pass, once per tick.
    /// </summary>
    public void AddSimulatedJunction(Junction junction)
    {
        if (m_junctions.Contains(junction))
            return;

        m_junctions.Add(junction);
    }

    /// <summary>
    /// Marks the route used and offers each of its lanes as independent; lanes that still have a
    /// road are ignored.
    /// </summary>
    public void RegisterIndependentTrip(Trip trip)
    {
        trip.RouteIsUsed();

        foreach (Lane lane in trip.route)
        {
            AddIndependentLane(lane);
        }
    }

    public Junction GetJunctionWithId(ulong junctionId)
    {
        return GetTrafficAgentsParentByType<Junction>(j => j.junctionId == junctionId);
    }

    /// <summary>
    /// Connects the point to roads it already lies on and checks it against every junction; roads
    /// added later are caught by AddRoad's pending queue.
    /// </summary>
    public void AddConnectionPoint(ConnectionPoint connectionPoint)
    {
        m_connectionPoints.Add(connectionPoint);
        foreach (var agentParent in m_trafficAgentParents)
        {
            if (agentParent is Road road && connectionPoint.LaysOnRoad(road))
            {
                connectionPoint.ConnectRoad(road);
            }
            else if (agentParent is Junction junction)
            {
                connectionPoint.IntersectsWithJunction(junction);
            }
        }
    }

    /// <summary>
    /// Disconnects the point from roads it lies on and checks it against every junction again.
    /// </summary>
    public void RemoveConnectionPoint(ConnectionPoint connectionPoint)
    {
        m_connectionPoints.Remove(connectionPoint);
        foreach (var agentParent in m_trafficAgentParents)
        {
            if (agentParent is Road road && connectionPoint.LaysOnRoad(road))
            {
                connectionPoint.DisconnectRoad(road);
            }
            else if (agentParent is Junction junction)
            {
                connectionPoint.IntersectsWithJunction(junction);
            }
        }
    }

    /// <summary>
    /// Connects each queued point to its road, clears the queue and returns whether anything was
    /// connected; only pairs holding a Road are acted upon.
    /// </summary>
    public bool ResolveUpdates()
    {
        bool somethingUpdated = false;
        foreach (var (connectionPoint, lane) in m_pendingConnections)
        {
            if (lane is Road road)
            {
                somethingUpdated = true;
                connectionPoint.ConnectRoad(road);
            }
        }

        m_pendingConnections.Clear();

        return somethingUpdated;
    }

    /// <summary>
    /// Builds lane connections for junctions queued while updates were disabled, then empties the
    /// queue.
    /// </summary>
    public void BuildNewJunctions()
    {
        for (int i = 0; i < m_newJunctions.Count; i++)
        {
            m_newJunctions[i].BuildLaneConnections();
        }

        m_newJunctions.Clear();
    }

    /// <summary>
    /// Static reset through Junction and Lane; instance state is left to CleanUp.
    /// </summary>
    public static void Clear()
    {
        Junction.ResetJunctionID();
        Lane.ResetLaneID();
    }

    /// <summary>
    /// Serializes fields only, indented, with GameTypesBinder resolving type names. SetupFromJson
    /// uses the default true, relying on the type names in the text to restore the concrete data
    /// types.
    /// </summary>
    public static JsonSerializerSettings GetSerializerSettings(bool typeNameHandling = true)
    {
        JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
                                                        {
                                                            ContractResolver = new FieldsOnlyContractResolver(),
                                                            Formatting = Formatting.Indented,
                                                            TypeNameHandling = typeNameHandling
                                                                                   ? TypeNameHandling.All
                                                                                   : TypeNameHandling.None,
                                                            SerializationBinder = new GameTypesBinder()
                                                        };

        return jsonSerializerSettings;
    }

    /// <summary>
    /// Collects GetData from each parent in list order, skipping Lanes and null results, so objects
    /// come back in the same order they were added.
    /// </summary>
    private List<object> CollectSaveData(bool includeIndependentLanes)
    {
        List<object> roadsData = new List<object>();
        for (int i = 0; i < m_trafficAgentParents.Count; i++)
        {
            TrafficAgentsParent trafficAgentsParent = m_trafficAgentParents[i];

            if (trafficAgentsParent is Lane )
            {
                continue;
            }

            object data = trafficAgentsParent.GetData();
            if (data != null)
            {
                roadsData.Add(data);
            }
        }

        return roadsData;
    }

    public string GetJson(bool includeIndependentLanes = false)
    {
        List<object> roadsData = CollectSaveData(includeIndependentLanes);
        var json = JsonConvert.SerializeObject(roadsData, GetSerializerSettings());

        return json;
    }

    public byte[] GetBinary(bool includeIndependentLanes = false)
    {
        List<object> roadsData = CollectSaveData(includeIndependentLanes);
        // The stream's initial capacity is 128 bytes per object; it grows as needed.
        BinaryFormatter formatter = new BinaryFormatter();
        MemoryStream stream =
            new MemoryStream(roadsData.Count * 128);

        formatter.Serialize(stream, roadsData);
        var bytes = stream.ToArray();

        return bytes;
    }

    /// <summary>
    /// Treats every item as an IObjectCreator, optionally resets its id, then creates its object
    /// against this manager in saved order. The setup callback runs only for non-null results, and
    /// the method returns true.
    /// </summary>
    private bool SetupFromObjectsData(List<object> objectsData, bool resetObjectIds = false,
                                      Action<TrafficAgentsParent> createdObjectSetup = null)
    {
        foreach (var objectData in objectsData)
        {
            IObjectCreator creator = objectData as IObjectCreator;
            if(resetObjectIds)
            {
                creator.ResetObjectId();
            }
            var createdObject = creator.CreateObject(this);
            if(createdObject != null && createdObjectSetup != null)
            {
                createdObjectSetup(createdObject);
            }
        }

        return true;
    }

    /// <summary>
    /// JSON path: ids are kept and no setup callback runs.
    /// </summary>
    public bool SetupFromJson(string jsonString)
    {
        List<object> objectsData = JsonConvert.DeserializeObject(jsonString, GetSerializerSettings()) as List<object>;

        return SetupFromObjectsData(objectsData);
    }

    public bool SetupFromBinary(byte[] bytes, bool resetObjectIds= false, Action<TrafficAgentsParent> createdObjectSetup = null)
    {
        // GameTypesBinder resolves the types named in the stream while reading.
        BinaryFormatter formatter = new BinaryFormatter { Binder = new GameTypesBinder() };
        MemoryStream stream = new MemoryStream(bytes);

        List<object> objectsData = formatter.Deserialize(stream) as List<object>;

        return SetupFromObjectsData(objectsData, resetObjectIds, createdObjectSetup);
    }

    private class FieldsOnlyContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Uses every instance field, public and non-public, and no properties, forcing each
        /// readable and writable so private fields round-trip. Type.GetFields does not return
        /// private fields declared in base classes, so those are left out.
        /// </summary>
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            List<JsonProperty> result =
                type.GetFields(BindingFlags.Instance| BindingFlags.Public | BindingFlags.NonPublic)
                    .Select(f => CreateProperty(f, memberSerialization))
                    .ToList();
            result.ForEach(p =>
                           {
                               p.Writable = true;
                               p.Readable = true;
                           });
            return result;
        }
    }

    /// <summary>
    /// Pairs a world position with a lane id.
    /// </summary>
    private struct PositionWithLaneId
    {
        public Vector3 position;
        public Lane.LaneId laneId;

        public PositionWithLaneId(Vector3 position, Lane.LaneId laneId)
        {
            this.position = position;
            this.laneId = laneId;
        }
    }

    /// <summary>
    /// Serializable flags for debug drawing of roads, lanes, junctions and connection points.
    /// </summary>
    [Serializable]
    public class DebugDrawSettings
    {
        public bool drawRoads;
        public bool drawLanes = true;
        public bool drawJunctions;
        public bool drawJunctionLanes = true;
        public bool drawConnectionPoints;

        public bool drawExternalLanes;

        public bool drawIndependentLanes;
        [ConditionalField("drawIndependentLanes", true)]
        public bool onlyIndependentLanes;

        public bool drawOnlyUsedLanes;
        public bool drawOnlySimulatedLanes;
        public bool drawOnlyLanesWithLoad;

        /// <summary>
        /// The filters combine with OR: when any is on, a lane is drawn if it passes at least one
        /// enabled filter. For example, simulated-only plus load-only draws a lane with
        /// simulationId 4 and load 0. With none on, every lane is drawn.
        /// </summary>
        public bool ShouldDrawLane(Lane lane)
        {
            if (drawOnlySimulatedLanes || drawOnlyUsedLanes || drawOnlyLanesWithLoad)
            {
                return    (drawOnlySimulatedLanes && lane.simulationId != -1)
                       || (drawOnlyUsedLanes && lane.laneUsage != 0) 
                       || (drawOnlyLanesWithLoad && lane.laneLoad != 0);
            }

            return true;
        }
    }

    /// <summary>
    /// Equality for LaneId used by the lane lookup.
    /// </summary>
    private class LaneIdCompare : IEqualityComparer<Lane.LaneId>
    {
        public bool Equals(Lane.LaneId x, Lane.LaneId y)
        {
            // Equal only when all four fields match.
            return x.id == y.id && x.id_extra == y.id_extra && x.id2 == y.id2 && x.id2_extra == y.id2_extra;
        }

        public int GetHashCode(Lane.LaneId obj)
        {
            // Hashes only id and id2 cast to int; ids differing only in the extra fields share a
            // bucket, and Equals still tells them apart.
            return (int) obj.id ^ (int) (obj.id2);
        }
    }
}

} // namespace TrafficSystem
