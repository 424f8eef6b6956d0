/*
 * Models a road junction for a traffic simulation: it keeps the roads that meet at one point,
 * clips their lanes against a junction polygon, and builds a ManeuverLane for each allowed
 * lane-to-lane movement, stored as LaneConnections. Adding a road appends it and, unless the
 * manager disables junction updates, clips it through Update and builds connections only for pairs
 * involving that road. A road with no compatible partner, or the only road of a dead end, gets
 * U-turn lanes between its opposite-direction lanes instead. External connections tie a connection
 * point on another road into a junction exit road; their lane connections carry an index into the
 * external list, and that index must be shifted whenever an entry is removed. Dropped connections
 * hand their in-use lanes to the traffic system manager as independent lanes, crossing connections
 * are recorded on each other, and ResolvePriorities can hold back non-priority vehicles where
 * roads of different type masks meet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClipperLib;
using ExtensionMethods;
using Geometry;
using Newtonsoft.Json;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;
using Utils = Geometry.Utils;

namespace TrafficSystem
{
    /// <summary>
    /// As a TrafficAgentsParent it exposes its connection lanes as its lanes, simulates and draws
    /// them, and serializes itself through JunctionData.
    /// </summary>
    public class Junction : TrafficAgentsParent
    {
        /// <summary>
        /// Shared counter for ids of junctions built with the public constructor; each one takes
        /// the current value and increments it, and ResetJunctionID puts it back to 1. Deserialized
        /// junctions keep their stored id and leave the counter alone.
        /// </summary>
        static ulong JUNCTION_ID = 1;
        public ulong junctionId;

        // We cache all roads, that belongs to this junction
        List<ConnectedRoad> m_connectedRoads;

        /// <summary>
        /// Order matters here: LaneConnections.externalConnectionIndex points into this list, so
        /// removing an entry means decrementing the index of every connection that points past it.
        /// </summary>
        List<ExternalConnectedRoad> m_externalConnections;

        // And generate all possible lane connections
        List<LaneConnections> m_laneConnections;

        /// <summary>
        /// Set when the polygon is replaced; Update then re-clips every connected road and
        /// refreshes the existing lane connections before clearing it.
        /// </summary>
        private bool m_junctionPolygonChanged;
        IList<Vector2> m_junctionPolygon;
        /// <summary>
        /// Raised at the end of SetupWithPolygon, and when a road removal leaves a dead end, after
        /// lanes and connections have been refreshed.
        /// </summary>
        public Action<Junction> polygonHasBeenChanged;

        public List<ExternalConnectedRoad> externalConnections => m_externalConnections;

        /// <summary>
        /// Polygon used once the junction becomes a dead end: RemoveLaneConnectionForRoad copies
        /// this reference into the junction polygon at that point.
        /// </summary>
        IList<Vector2> m_deadEndJunctionPolygon = null;

        /// <summary>
        /// When set, SetupWithPolygon returns without changing anything; there is no unlock, and
        /// the flag is kept through JunctionData.
        /// </summary>
        private bool m_lockPolygon = false;
        /// <summary>
        /// When set, AddLaneConnection keeps existing turnaround connections instead of replacing
        /// them with the newly added connection.
        /// </summary>
        private bool m_lockTurnAround = false;
        /// <summary>
        /// When present and overridden, replaces the road size as the loop width of turnarounds
        /// whose two end points coincide.
        /// </summary>
        public TrafficSystemManagerSystem.OverridedFloat turnAroundWidth = null;

        /// <summary>
        /// Yields the road of each entry, so for an entry with a separate exit road this is the
        /// road carrying the lanes, not the exit road.
        /// </summary>
        public IEnumerable<Road> connectedRoads
        {
            get
            {
                foreach (var cr in m_connectedRoads)
                {
                    yield return cr.road;
                }
            }
        }
        public int connectedRoadsCount => m_connectedRoads.Count;
        public List<LaneConnections> laneConnections => m_laneConnections;
        public IList<Vector2> junctionPolygon => m_junctionPolygon;
        public IList<Vector2> deadEndJunctionPolygon { get{ return m_deadEndJunctionPolygon; } set{ m_deadEndJunctionPolygon = value; } }
        /// <summary>
        /// Point where roads meet; a road whose baseline starts within 0.01 units of it is treated
        /// as leaving the junction.
        /// </summary>
        public Vector3 junctionPosition { get; private set; }
        /// <summary>
        /// True when at least two connected roads have different type masks; recomputed by
        /// ConnectedRoadsListChanged and checked first by ResolvePriorities.
        /// </summary>
        public bool hasRoadsWithDifferentMasks { get; private set; }
        /// <summary>
        /// Builds and updates connection lanes that bend through an intersection point; it is null
        /// for a junction deserialized without a manager.
        /// </summary>
        IConnectionLaneBuilder connectionLaneBuilder { get; }

        public ExtendedTurnAroundSetup extendedTurnAroundSetup
        {
            get; set;
        }

        [System.Serializable]
        public class ExtendedTurnAroundSetup
        {
            public Vector2 offset = new Vector2();
            public float inboundRoadScalar = 1f;
            public float inboundRoadMidPointScalar = 0.5f;
            public float outboundRoadScalar = 1f;
            public float outboundRoadMidPointScalar = 0.5f;
        }

        /// <summary>
        /// Linear search by reference; the returned position uses the same order as getLanes and
        /// GetLane, and -1 means the lane is no connection lane here.
        /// </summary>
        public int GetIndexOfLane(Lane lane)
        {
            for (int i = 0; i < m_laneConnections.Count; i++)
            {
                if (m_laneConnections[i].connectionLane == lane)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Yields lazily by index, so connections added or removed while the sequence is being
        /// enumerated change what later steps see.
        /// </summary>
        public override IEnumerable<Lane> getLanes()
        {
            for (int i = 0; i < m_laneConnections.Count; i++)
            {
                yield return m_laneConnections[i].connectionLane;
            }
        }

        public Lane GetLane(int index)
        {
            return m_laneConnections[index].connectionLane;
        }

        /// <summary>
        /// Exactly one connected road; a junction with zero roads does not count as a dead end.
        /// </summary>
        public bool isDeadEnd => m_connectedRoads.Count == 1;
        /// <summary>
        /// Compared against a squared distance, so a baseline end counts as at the junction when it
        /// lies within 0.01 units of it.
        /// </summary>
        float JunctionPositionEpsilon = 0.0001f;
        /// <summary>
        /// Reused buffer holding the last agent on each incoming lane; ResolvePriorities clears and
        /// refills it on every call.
        /// </summary>
        List<VehicleAgent> m_incommingAgents = new List<VehicleAgent>();
        /// <summary>
        /// Polygon bounds for frustum culling in DrawDebugInfo; the flag records whether the bounds
        /// have been computed, which happens on the first draw.
        /// </summary>
        private (bool, Bounds) m_polygonBounds = (false, default);

        /// <summary>
        /// Serializable snapshot holding name, id, position, both lock flags and both polygons;
        /// connected roads and lane connections are not stored in it.
        /// </summary>
        [System.Serializable]
        class JunctionData : IObjectCreator
        {
            /// <summary>
            /// Parameterless constructor that Json.NET uses to fill the fields during
            /// deserialization.
            /// </summary>
            [JsonConstructor]
            private JunctionData() {}

            public string name;

            public ulong id;

            public SerializableVector3 position;

            public bool lockPolygon;
            public bool lockTurnAround;

            public SerializableVector2[] polygon;
            public SerializableVector2[] deadEndPolygon;

            /// <summary>
            /// Copies the polygons point by point; a null polygon leaves the matching array null.
            /// </summary>
            public JunctionData(Junction junction)
            {
                name = junction.name;
                id = junction.junctionId;
                position = junction.junctionPosition;
                lockPolygon = junction.m_lockPolygon;
                lockTurnAround = junction.m_lockTurnAround;

                if (junction.junctionPolygon != null)
                {
                    this.polygon = new SerializableVector2[junction.junctionPolygon.Count];
                    for (int i = 0; i < this.polygon.Length; i++)
                    {
                        this.polygon[i] = junction.junctionPolygon[i];
                    }
                }

                if (junction.deadEndJunctionPolygon != null)
                {
                    this.deadEndPolygon = new SerializableVector2[junction.deadEndJunctionPolygon.Count];
                    for (int i = 0; i < this.deadEndPolygon.Length; i++)
                    {
                        this.deadEndPolygon[i] = junction.deadEndJunctionPolygon[i];
                    }
                }
            }

            /// <summary>
            /// Zeroes the stored id so that the recreated junction gets id 0 instead of the saved
            /// one.
            /// </summary>
            public void ResetObjectId()
            {
                id = 0;
            }

            /// <summary>
            /// Rebuilds the junction through the private constructor, which takes the id from this
            /// data, and registers it with the manager; the new junction has no connected roads.
            /// </summary>
            public TrafficAgentsParent CreateObject(TrafficSystemManager tsm)
            {
                var result = new Junction(this, tsm);
                tsm.AddJunction(result, null);
                return result;
            }
        }

        /// <summary>
        /// Takes the next value of the static id counter and starts with no roads, externals, lane
        /// connections or polygon.
        /// </summary>
        public Junction(Vector3 junctionPosition, IConnectionLaneBuilder connectionLaneBuilder)
        {
            junctionId = JUNCTION_ID++;
            m_connectedRoads = new List<ConnectedRoad>(4);
            m_externalConnections = new List<ExternalConnectedRoad>();
            m_laneConnections = new List<LaneConnections>();

            this.connectionLaneBuilder = connectionLaneBuilder;
            this.junctionPosition = junctionPosition;
        }

        /// <summary>
        /// Restores state from serialized data without touching the id counter. Missing or empty
        /// polygons leave the fields null, and the lane builder comes from the manager, so it is
        /// null when tsm is null.
        /// </summary>
        Junction(JunctionData junctionData, TrafficSystemManager tsm)
        {
            m_connectedRoads = new List<ConnectedRoad>(4);
            m_externalConnections = new List<ExternalConnectedRoad>();
            m_laneConnections = new List<LaneConnections>();

            junctionId = junctionData.id;
            name = junctionData.name;
            junctionPosition = junctionData.position;
            m_lockPolygon = junctionData.lockPolygon;
            m_lockTurnAround = junctionData.lockTurnAround;
            if ( junctionData.polygon != null && junctionData.polygon.Length != 0 ) {
                m_junctionPolygon = new List<Vector2>( junctionData.polygon.Length );
                for( int i = 0, size = junctionData.polygon.Length; i < size; i++ ) {
                    m_junctionPolygon.Add( junctionData.polygon[i] );
                }
            }
            if ( junctionData.deadEndPolygon != null && junctionData.deadEndPolygon.Length != 0 ) {
                m_deadEndJunctionPolygon = new List<Vector2>( junctionData.deadEndPolygon.Length );
                for( int i = 0, size = junctionData.deadEndPolygon.Length; i < size; i++ ) {
                    m_deadEndJunctionPolygon.Add( junctionData.deadEndPolygon[i] );
                }
            }

            connectionLaneBuilder = tsm?.connectionLaneBuilder;
        }

        /// <summary>
        /// Recomputes hasRoadsWithDifferentMasks by comparing every road's type mask with the first
        /// road's; with fewer than two roads it stays false. When the masks differ, the
        /// incoming-agent buffer is sized to the connection count, and Math.Max keeps the capacity
        /// from dropping below the element count, which List rejects.
        /// </summary>
        void ConnectedRoadsListChanged()
        {
            hasRoadsWithDifferentMasks = false;

            if (m_connectedRoads.Count <= 1)
                return;

            ulong mask = m_connectedRoads[0].road.typeMask;

            for (int i = 1; i < m_connectedRoads.Count; i++)
            {
                if (mask != m_connectedRoads[i].road.typeMask)
                {
                    hasRoadsWithDifferentMasks = true;
                    break;
                }
            }

            if(hasRoadsWithDifferentMasks)
            {
                m_incommingAgents.Capacity = Math.Max(m_laneConnections.Count, m_incommingAgents.Count);
            }
        }

        /// <summary>
        /// Returns the index of the first entry whose road is this road, or -1.
        /// </summary>
        int FindRoad(Road road)
        {
            for (int i = 0; i < m_connectedRoads.Count; i++)
            {
                if (m_connectedRoads[i].road == road)
                    return i;
            }

            return -1;
        }

        #region External Connections

        /// <summary>
        /// List.Contains uses the struct's default equality, which compares every field, so
        /// junctionExitRoad matches only an entry added with that road as both road and exit road
        /// and no connection point. The new entry pairs the connection point's road with the exit
        /// road and is appended only if BuildExternalConnections added a lane connection; those
        /// were built with an index equal to the current list count, which is exactly the position
        /// this append takes.
        /// </summary>
        public bool AddExternalConnection(ConnectionPoint connectionPoint, Road junctionExitRoad)
        {
            if (!m_connectedRoads.Contains(junctionExitRoad))
            {
                return false;
            }

            ConnectedRoad connectedRoad = (connectionPoint.connectedRoad, junctionExitRoad);
            connectedRoad.connectionPoint = connectionPoint;
            connectedRoad.radius = connectionPoint.radius;

            if (BuildExternalConnections(connectedRoad, out var useJunctionLanes))
            {
                m_externalConnections.Add(new ExternalConnectedRoad(connectedRoad, connectionPoint, useJunctionLanes));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the entry by connection point reference and does nothing if none matches. Its lane
        /// connections are removed walking backwards so RemoveAt skips nothing, with in-use
        /// connection and from-span lanes handed to the manager. Removing the entry moves later
        /// externals down by one, so their connections' indices are decremented too: with three
        /// externals, removing index 1 turns index 2 into 1. The remaining externals are then
        /// refreshed.
        /// </summary>
        public void RemoveExternalConnection(ConnectionPoint connectionPoint)
        {
            int extIndex = -1;
            for (int i = 0; i < m_externalConnections.Count; i++)
            {
                if (m_externalConnections[i].connectionPoint == connectionPoint)
                {
                    extIndex = i;
                    break;
                }
            }

            if (extIndex == -1)
                return;

            TrafficSystemManager tsm = DependencyResolver.Get<TrafficSystemManagerSystem>(true).trafficSystem;
            for (int i = m_laneConnections.Count - 1; i >= 0; i--)
            {
                var laneConnection = m_laneConnections[i];
                if (laneConnection.external &&
                    laneConnection.externalConnectionIndex == extIndex)
                {
                    m_laneConnections.RemoveAt(i);
                    if (laneConnection.connectionLane.laneUsage != 0)
                    {
                        tsm.AddIndependentLane(laneConnection.connectionLane);
                    }

                    if (laneConnection.fromLaneSpan.lane.laneUsage != 0)
                    {
                        tsm.AddIndependentLane(laneConnection.fromLaneSpan.lane);
                    }
                }
            }
            
            m_externalConnections.RemoveAt(extIndex);

            foreach (var laneConnection in m_laneConnections)
            {
                if (laneConnection.external &&
                    laneConnection.externalConnectionIndex > extIndex)
                {
                    laneConnection.externalConnectionIndex--;
                }
            }

            UpdateExternalConnections();
        }

        /// <summary>
        /// Refreshes every external lane connection after lane geometry changed. Walking backwards,
        /// a connection is kept when its external does not use junction lanes and
        /// UpdateConnectionLane reports no clamping; otherwise its external is recorded for rebuild
        /// and the connection removed. Each recorded external is then rebuilt with its existing
        /// index, and because AddLaneConnection skips a lane pair whose id is already present, kept
        /// connections are not duplicated.
        /// </summary>
        public void UpdateExternalConnections()
        {
            TrafficSystemManager tsm = DependencyResolver.Get<TrafficSystemManagerSystem>(true).trafficSystem;
            List<int> fixedExts = new List<int>();
            for (int i = m_laneConnections.Count - 1; i >= 0; i--)
            {
                var lc = m_laneConnections[i];
                if (lc.external)
                {
                    var ext = m_externalConnections[lc.externalConnectionIndex];
                    // Once an external is recorded, every connection of it that is visited later
                    // is dropped regardless of its own state.
                    if (fixedExts.Contains(lc.externalConnectionIndex))
                    {
                        m_laneConnections.RemoveAt(i);
                        if (lc.connectionLane.laneUsage != 0)
                        {
                            tsm.AddIndependentLane(lc.connectionLane);
                        }

                        if (lc.fromLaneSpan.lane.laneUsage != 0)
                        {
                            tsm.AddIndependentLane(lc.fromLaneSpan.lane);
                        }
                        continue;
                    }

                    // Externals routed over junction connection lanes are never updated in place;
                    // they always fall through to a full rebuild.
                    if (!ext.useJunctionLanes &&
                        lc.UpdateConnectionLane())
                    {
                        continue;
                    }

                    if (!fixedExts.Contains(lc.externalConnectionIndex))
                    {
                        fixedExts.Add(lc.externalConnectionIndex);
                    }

                    m_laneConnections.RemoveAt(i);
                    if (lc.connectionLane.laneUsage != 0)
                    {
                        tsm.AddIndependentLane(lc.connectionLane);
                    }

                    if (lc.fromLaneSpan.lane.laneUsage != 0)
                    {
                        tsm.AddIndependentLane(lc.fromLaneSpan.lane);
                    }
                }
            }

            if (fixedExts.Count > 0)
            {
                foreach (var changedExtIndex in fixedExts)
                {
                    var ext = m_externalConnections[changedExtIndex];
                    // Passing the old index makes the rebuilt connections point at the same entry;
                    // the return value is not used, so an external that yields no connections
                    // keeps its entry.
                    BuildExternalConnections(ext.connectedRoad, out var useJunctionLanes, changedExtIndex);
                    ext.useJunctionLanes = useJunctionLanes;
                    // ExternalConnectedRoad is a struct, so the modified copy has to be stored
                    // back into the list.
                    m_externalConnections[changedExtIndex] = ext;
                }
            }
        }
        
        /// <summary>
        /// Same refresh as the parameterless overload, limited to the external whose connection
        /// point is this reference; in the final removal only the connection lane, not the
        /// from-span lane, is handed to the manager.
        /// </summary>
        public void UpdateExternalConnections(ConnectionPoint connectionPoint)
        {
            TrafficSystemManager tsm = DependencyResolver.Get<TrafficSystemManagerSystem>(true).trafficSystem;
            List<int> fixedExts = new List<int>();
            for (int i = m_laneConnections.Count - 1; i >= 0; i--)
            {
                var lc = m_laneConnections[i];
                if (lc.external)
                {
                    var ext = m_externalConnections[lc.externalConnectionIndex];
                    if (ext.connectionPoint != connectionPoint)
                    {
                        continue;
                    }

                    if (fixedExts.Contains(lc.externalConnectionIndex))
                    {
                        m_laneConnections.RemoveAt(i);
                        if (lc.connectionLane.laneUsage != 0)
                        {
                            tsm.AddIndependentLane(lc.connectionLane);
                        }

                        if (lc.fromLaneSpan.lane.laneUsage != 0)
                        {
                            tsm.AddIndependentLane(lc.fromLaneSpan.lane);
                        }
                        continue;
                    }

                    if (!ext.useJunctionLanes &&
                        lc.UpdateConnectionLane())
                    {
                        continue;
                    }

                    if (!fixedExts.Contains(lc.externalConnectionIndex))
                    {
                        fixedExts.Add(lc.externalConnectionIndex);
                    }

                    m_laneConnections.RemoveAt(i);
                    if (lc.connectionLane.laneUsage != 0)
                    {
                        tsm.AddIndependentLane(lc.connectionLane);
                    }
                }
            }

            if (fixedExts.Count > 0)
            {
                foreach (var changedExtIndex in fixedExts)
                {
                    var ext = m_externalConnections[changedExtIndex];
                    BuildExternalConnections(ext.connectedRoad, out var useJunctionLanes, changedExtIndex);
                    ext.useJunctionLanes = useJunctionLanes;
                    m_externalConnections[changedExtIndex] = ext;
                }
            }
        }
        
        /// <summary>
        /// Called with a road whose geometry changed; returns at once unless the road is found
        /// under the same field-wise equality as in AddExternalConnection. Externals exiting onto
        /// this road whose connection point no longer lies on it lose all their connections and are
        /// recorded. Recorded entries are removed highest index first so lower ones stay valid,
        /// shifting higher connection indices each time: for removed {1, 3}, index 4 becomes 3 and
        /// then 2. The surviving externals are then refreshed.
        /// </summary>
        public void UpdateExternalConnections(Road changedRoad)
        {
            if (!m_connectedRoads.Contains(changedRoad))
            {
                return;
            }

            TrafficSystemManager tsm = DependencyResolver.Get<TrafficSystemManagerSystem>(true).trafficSystem;
            List<int> removedExtsIndices = new List<int>();
            for (int i = m_laneConnections.Count - 1; i >= 0; i--)
            {
                var lc = m_laneConnections[i];
                if (lc.external)
                {
                    var ext = m_externalConnections[lc.externalConnectionIndex];
                    if (ext.connectedRoad.junctionExitRoad != changedRoad)
                    {
                        continue;
                    }

                    // Checking the recorded list before LaysOnRoad means that once an external is
                    // recorded, its other connections are removed without testing the point again.
                    var contains = removedExtsIndices.Contains(lc.externalConnectionIndex);
                    if (contains || !ext.connectionPoint.LaysOnRoad(changedRoad))
                    {
                        if (!contains)
                        {
                            removedExtsIndices.Add(lc.externalConnectionIndex);
                        }
                        m_laneConnections.RemoveAt(i);
                        if (lc.connectionLane.laneUsage != 0)
                        {
                            tsm.AddIndependentLane(lc.connectionLane);
                        }

                        if (lc.fromLaneSpan.lane.laneUsage != 0)
                        {
                            tsm.AddIndependentLane(lc.fromLaneSpan.lane);
                        }
                    }
                }
            }

            if (removedExtsIndices.Count > 0)
            {
                removedExtsIndices.Sort();

                for (int i = removedExtsIndices.Count - 1; i >= 0; i--)
                {
                    int removedExtIndex = removedExtsIndices[i];
                    m_externalConnections.RemoveAt(removedExtIndex);
                    foreach (var lc in m_laneConnections)
                    {
                        if (lc.external &&
                            lc.externalConnectionIndex > removedExtIndex)
                        {
                            lc.externalConnectionIndex--;
                        }
                    }
                }
            }

            UpdateExternalConnections();
        }

        /// <summary>
        /// Returns the first external with this connection point, or the default struct, whose
        /// isValid is false.
        /// </summary>
        public ExternalConnectedRoad GetExternalConnection(ConnectionPoint connectionPoint)
        {
            foreach (var extConn in m_externalConnections)
            {
                if (extConn.connectionPoint == connectionPoint)
                {
                    return extConn;
                }
            }

            return ExternalConnectedRoad.Invalid();
        }

        #endregion

        #region Building lane connections

        /// <summary>
        /// A pair that is already present under field-wise equality is rejected. The road is
        /// appended, so when Update passes it on to BuildLaneConnections it is always the later
        /// road of every pair. With tsm.disableJunctionUpdates set, the road is only listed: no
        /// clipping, no lane connections, and the mask flag is not recomputed.
        /// </summary>
        public bool AddConnectedRoad(TrafficSystemManager tsm, Road road, Road junctionExitRoad)
        {
            if (m_connectedRoads.Contains((road, junctionExitRoad)))
                return false;

            // The condition matches the dead-end state; when externals exist the list also holds
            // their connections, so it is left alone.
            if (m_connectedRoads.Count == 1 && m_externalConnections.Count == 0)
            {
                // Move lanes from turn around to independent
                foreach (var laneConnection in m_laneConnections)
                {
                    if (laneConnection.connectionLane.laneUsage != 0)
                    {
                        tsm.AddIndependentLane(laneConnection.connectionLane);
                    }
                }

                m_laneConnections.Clear();
            }

            m_connectedRoads.Add(new ConnectedRoad(road, junctionExitRoad));

            if (!tsm.disableJunctionUpdates)
            {
                Update(road);

                ConnectedRoadsListChanged();
            }

            return true;
        }

        /// <summary>
        /// Overload for a road that is its own exit road.
        /// </summary>
        public bool AddConnectedRoad(TrafficSystemManager tsm, Road road)
        {
            return AddConnectedRoad(tsm, road, road);
        }

        /// <summary>
        /// List.Remove converts the road to an entry with itself as exit road and default
        /// connection data, and nothing happens if no entry equals that. Lane connections touching
        /// the road go first, then the mask flag is recomputed, then externals exiting onto the
        /// road are removed walking backwards, since each removal shifts the list.
        /// </summary>
        public void RemoveConnectedRoad(TrafficSystemManager tsm, Road road)
        {
            if (!m_connectedRoads.Remove(road))
                return;

            RemoveLaneConnectionForRoad(tsm, road);

            ConnectedRoadsListChanged();

            for (int i = m_externalConnections.Count - 1; i >= 0; i--)
            {
                var extConn = m_externalConnections[i];
                if (extConn.connectedRoad.junctionExitRoad == road)
                {
                    RemoveExternalConnection(extConn.connectionPoint);
                }
            }
        }

        /// <summary>
        /// Hands in-use connection lanes to the manager and calls ClipLanesWithPolygon on every
        /// road with a null polygon before clearing the road list.
        /// </summary>
        public void RemoveAllConnectedRoads()
        {
            TrafficSystemManager tsm = DependencyResolver.Get<TrafficSystemManagerSystem>(true).trafficSystem;

            for (int i = 0; i < m_laneConnections.Count; i++)
            {
                var laneConnection = m_laneConnections[i];

                if (laneConnection.connectionLane.laneUsage > 0)
                {
                    tsm.AddIndependentLane(laneConnection.connectionLane);
                }
            }

            for (int i = 0; i < m_connectedRoads.Count; i++)
            {
                m_connectedRoads[i].road.ClipLanesWithPolygon(junctionPosition, null);
            }

            m_connectedRoads.Clear();

            ConnectedRoadsListChanged();
        }

        /// <summary>
        /// Adds a connection unless one with the combined id of the two lanes exists, and returns
        /// whether it added one. For a non-external add with turnarounds unlocked, turnarounds
        /// whose lane1 road is either lane's road are candidates: the first is replaced in place
        /// and the last later one removed. The first index is always the lower, so the removal
        /// cannot move it. laneConnectionCreator runs at most once, inside this call.
        /// </summary>
        bool AddLaneConnection(Lane lane1, Lane lane2, Func<Lane, Lane, LaneConnections> laneConnectionCreator, bool external = false)
        {
            Lane.LaneId laneId = new Lane.LaneId(lane1.laneId, lane2.laneId);

            bool addNewLane = true;
            int turnAroundLaneIndex = -1;
            int turnAroundLaneIndex2 = -1;
            for (int i = 0; i < m_laneConnections.Count; i++)
            {
                if (laneId.IsIdOfLane(m_laneConnections[i].connectionLane))
                {
                    addNewLane = false;
                }

                if (!external && !m_lockTurnAround && m_laneConnections[i].isTurnAround &&
                    (m_laneConnections[i].lane1.road == lane1.road || m_laneConnections[i].lane1.road == lane2.road))
                {
                    if (turnAroundLaneIndex == -1)
                    {
                        turnAroundLaneIndex = i;
                    }
                    else
                    {
                        turnAroundLaneIndex2 = i;
                    }
                }
            }

            if (addNewLane)
            {
                if (turnAroundLaneIndex != -1)
                {
                    var tsm = DependencyResolver.Get<TrafficSystemManagerSystem>(true).trafficSystem;
                    if (m_laneConnections[turnAroundLaneIndex].connectionLane.laneUsage > 0)
                    {
                        tsm.AddIndependentLane(m_laneConnections[turnAroundLaneIndex].connectionLane);
                    }
                    m_laneConnections[turnAroundLaneIndex] = laneConnectionCreator(lane1, lane2);

                    if (turnAroundLaneIndex2 != -1)
                    {
                        if (m_laneConnections[turnAroundLaneIndex2].connectionLane.laneUsage > 0)
                        {
                            tsm.AddIndependentLane(m_laneConnections[turnAroundLaneIndex2].connectionLane);
                        }
                        m_laneConnections.RemoveAt(turnAroundLaneIndex2);
                    }
                }
                else
                {
                    m_laneConnections.Add(laneConnectionCreator(lane1, lane2));
                }
            }

            return addNewLane;
        }

        /// <summary>
        /// A dead end gets only the turnarounds of its one road and no crossing setup. Otherwise
        /// each unordered pair of roads is tried once; pairs sharing no type-mask bit are skipped
        /// and leave their roads unmarked, and every unmarked road then gets turnarounds. With
        /// newRoad given, every compatible pair still marks its roads, but lanes are built only for
        /// pairs whose second road is newRoad.
        /// </summary>
        public void BuildLaneConnections(Road newRoad = null)
        {
            if (isDeadEnd)
            {
                GenerateTurnAround(m_connectedRoads[0]);

                return;
            }

            // 1. Go through all permutations of building connection lanes (except permutations of same road)
            bool[] isValidRoad = new bool[m_connectedRoads.Count];
            for (int i = 0; i < m_connectedRoads.Count; i++)
            {
                var first = m_connectedRoads[i];
                // True when the exit road's baseline starts at the junction; lanes running along
                // the road direction then start at the junction.
                bool firstDirection = (first.junctionExitRoad.roadBaseLine.p0 - junctionPosition).sqrMagnitude < JunctionPositionEpsilon;
                for (int j = i + 1; j < m_connectedRoads.Count; j++)
                {
                    var second = m_connectedRoads[j];
                    // When either road of the pair has a separate exit road, the pair is kept only
                    // if that exit road is the other entry's road.
                    if (second.hasExitRoad && second.junctionExitRoad != first ||
                        first.hasExitRoad && first.junctionExitRoad != second)
                    {
                        continue;
                    }

                    bool secondDirection = (second.junctionExitRoad.roadBaseLine.p0 - junctionPosition).sqrMagnitude < JunctionPositionEpsilon;
                    // When the second entry exits onto the first road, the flag measured on its
                    // exit road is inverted before it is applied to its own lanes.
                    secondDirection = first.road == second.junctionExitRoad ? !secondDirection : secondDirection;

                    if ((second.road.typeMask & first.road.typeMask) == 0) // hasMask
                    {
                        continue;
                    }

                    isValidRoad[i] = true;
                    isValidRoad[j] = true;

                    if (newRoad != null &&
                        newRoad != second)
                    {
                        continue;
                    }

                    for (int k = 0; k < first.road.lanes.Count; k++)
                    {
                        var fLane = first.road.lanes[k];
                        // fDirection true means the lane leaves the junction, so its junction end
                        // is the start point; a lane running against the road direction takes the
                        // opposite flag.
                        bool fDirection = Vector3.Dot(first.road.direction, fLane.direction) > 0 ? firstDirection : !firstDirection;

                        Vector3 p0;
                        if (fDirection)
                        {
                            p0 = fLane.startPoint;
                        }
                        else
                        {
                            p0 = fLane.endPoint;
                        }

                        for (int l = 0; l < second.road.lanes.Count; l++)
                        {
                            var sLane = second.road.lanes[l];
                            bool sDirection = Vector3.Dot(second.road.direction, sLane.direction) > 0 ? secondDirection : !secondDirection;

                            // Only an incoming lane can pair with an outgoing one; two lanes of
                            // the same sense are skipped.
                            if (fDirection == sDirection)
                            {
                                continue;
                            }

                            Vector3 p1;
                            if (sDirection)
                            {
                                p1 = sLane.startPoint;
                            }
                            else
                            {
                                p1 = sLane.endPoint;
                            }
                            // Connections run from the incoming lane to the outgoing one: the
                            // first point is the incoming lane's end and the second the outgoing
                            // lane's start.
                            if (!fDirection)
                            {
                                AddLaneConnection(fLane, sLane,
                                                  (lane1, lane2) => new LaneConnections(lane1, lane2, p0, p1, this));
                            }
                            else
                            {
                                AddLaneConnection(sLane, fLane,
                                                  (lane1, lane2) => new LaneConnections(lane1, lane2, p1, p0, this));
                            }
                        }
                    }
                }
            }

            // 2. If road has no connection - just add Turn Around for it
            for (int i = 0; i < m_connectedRoads.Count; i++)
            {
                if (isValidRoad[i])
                    continue;

                GenerateTurnAround(m_connectedRoads[i]);
            }

            // 4. Setup junction lanes intersection
            BuildManeuverLaneIntersections();
        }

        /// <summary>
        /// Links lanes of the connection point's road to same-sense lanes of the junction exit
        /// road. When sDirection is true traffic goes from the exit-road lane to the other road,
        /// otherwise the reverse, with the points swapped to match. The target on the exit lane is
        /// the connection point's distance along it shifted by the radius, negated when sDirection
        /// is true. Returns true when any connection was added; a negative index argument means the
        /// next list position.
        /// </summary>
        public bool BuildExternalConnections(ConnectedRoad newRoad, out bool useJunctionLanes, int externalConnectionIndex = -1)
        {
            useJunctionLanes = false;
            
            if (!newRoad.hasExitRoad)
            {
                return false;
            }

            Road junctionExitRoad = newRoad.junctionExitRoad;
            bool junctionExitRoadDirection = (junctionExitRoad.roadBaseLine.p0 - junctionPosition).sqrMagnitude < JunctionPositionEpsilon;
            
            Road road = newRoad.road;
            // The other road's sense comes from the connection point rather than from a baseline
            // end.
            bool roadDirection = newRoad.connectionPoint.IsRoadOutbound;

            if ((road.typeMask & junctionExitRoad.typeMask) == 0) // hasMask
            {
                // Don't build invalid connections
                return false;
            }

            bool valid = false;
            for (int i = 0; i < junctionExitRoad.lanes.Count; i++)
            {
                var fLane = junctionExitRoad.lanes[i];
                // Lane sense is decided by exact equality of direction angles after % 360.
                bool fDirection = (fLane.directionAngle % 360) == (junctionExitRoad.directionAngle % 360) ?
                                  junctionExitRoadDirection : !junctionExitRoadDirection;

                var p0 = fDirection ? fLane.startPoint : fLane.endPoint;

                for (int j = 0; j < road.lanes.Count; j++)
                {
                    var sLane = road.lanes[j];
                    bool sDirection = (sLane.directionAngle % 360) == (road.directionAngle % 360) ? roadDirection : !roadDirection;

                    if (sDirection != fDirection)
                    {
                        continue;
                    }

                    var p1 = sDirection ? sLane.startPoint : sLane.endPoint;
                    float radius = sDirection ? -newRoad.radius : newRoad.radius;
                    Lane fromLane, toLane;
                    

                    if (sDirection)
                    {
                        fromLane = fLane;
                        toLane = sLane;
                    }
                    else
                    {
                        fromLane = sLane;
                        toLane = fLane;
                        p0 = p0.Swap(ref p1);
                    }

                    // Both calls project the connection point onto the exit-road lane; the clamped
                    // one decides whether the target lies on the lane, the unclamped one feeds the
                    // span.
                    var destination = fLane.GetDestinationForPoint(newRoad.connectionPoint.position, false, out var isClamped) + radius;
                    var unclampedDestination = fLane.GetUnclampedDestinationForPoint(newRoad.connectionPoint.position, false, out isClamped) + radius;

                    // if destination from connection point stays out of lane - try to build uturn instead
                    if (destination < 0 || destination > fLane.destination)
                    {
                        // Only an overshoot past the lane's junction end is handled: before the
                        // start of an outgoing lane or past the end of an incoming one. An
                        // overshoot at the far end adds nothing.
                        if (destination < 0 && fDirection ||
                            destination > fLane.destination && !fDirection)
                        {
                            var connectionsCount = m_laneConnections.Count;
                            // Every non-external connection that starts or ends on this lane is a
                            // candidate; the count is taken up front so that connections appended
                            // inside the loop are not visited.
                            for (int l = 0; l < connectionsCount; l++)
                            {
                                var connection = m_laneConnections[l];
                                if (connection.external)
                                {
                                    continue;
                                }

                                if (connection.lane2 != fLane && connection.lane1 != fLane)
                                {
                                    continue;
                                }

                                // By default the route runs from the junction connection lane into
                                // sLane; when fLane is that connection's source it runs from sLane
                                // into the connection lane, and both points move to end points.
                                fromLane = connection.connectionLane;
                                toLane = sLane;
                                var _p0 = fromLane.startPoint;

                                if (connection.lane1 == fLane)
                                {
                                    fromLane = sLane;
                                    toLane = connection.connectionLane;
                                    _p0 = fromLane.endPoint;
                                    p1 = toLane.endPoint;
                                }

                                connection.connectionLane.NearestPointOnLane(newRoad.connectionPoint.position,
                                                                             out var nearestPointOnLane);
                                var offset = connection.connectionLane.GetDestinationForPoint(nearestPointOnLane);
                                // radius now holds the overshoot beyond the lane: the negative
                                // destination itself, or the amount past the lane length.
                                if (destination < 0)
                                {
                                    radius = destination;
                                }
                                else
                                {
                                    radius = destination - fLane.destination;
                                }

                                // Example: connection lane length 20, nearest point at 15 and
                                // overshoot 8 give 23, past the end, so the offset becomes the
                                // midpoint of 15 and 20, 17.5; nearest 2 with overshoot -3 gives
                                // -1, clamped to 0; otherwise the sum is used.
                                var connectionDestination = offset + radius;
                                if (connectionDestination > connection.connectionLane.destination)
                                {
                                    offset = Mathf.Lerp(offset,connection.connectionLane.destination, 0.5f);
                                }
                                else if(connectionDestination < 0)
                                {
                                    offset = 0;
                                }
                                else
                                {
                                    offset = connectionDestination;
                                }

                                // Marks the external as routed over junction lanes, which
                                // UpdateExternalConnections always rebuilds rather than updates in
                                // place.
                                useJunctionLanes = true;
                                valid |= AddLaneConnection(fromLane, toLane,
                                    (from, to) =>
                                    {
                                        // The span covers the connection lane from its start to
                                        // the offset when the route leaves that lane, or from the
                                        // offset to its end when it enters it; the span
                                        // constructor moves the maneuver start or end to that
                                        // point.
                                        if (from == connection.connectionLane)
                                        {
                                            return new LaneConnections(from, to, _p0, p1, this,
                                                                       new LaneSpan(
                                                                           connection.connectionLane,
                                                                           0f, offset))
                                                   {
                                                       externalConnectionIndex = externalConnectionIndex < 0 ? 
                                                                                 m_externalConnections.Count :
                                                                                 externalConnectionIndex
                                                   };
                                        }
                                        else
                                        {
                                            return new LaneConnections(from, to, _p0, p1, this,
                                                                       new LaneSpan(
                                                                           connection.connectionLane,
                                                                           offset,
                                                                           to.destination))
                                                   {
                                                       externalConnectionIndex = externalConnectionIndex < 0 ? 
                                                                                 m_externalConnections.Count :
                                                                                 externalConnectionIndex
                                                   };
                                        }
                                    }, true);
                            
                            }
                        }
                    }
                    else
                    {
                        // The lane end's destination caps the target from above. The span runs
                        // from the lane start to the target when traffic leaves toward the other
                        // road, or from the target to the lane end otherwise.
                        var _unclampedDestination = fLane.GetUnclampedDestinationForPoint(fLane.endPoint, out isClamped);

                        unclampedDestination = unclampedDestination > _unclampedDestination ?
                                               _unclampedDestination :
                                               unclampedDestination;
                        
                        LaneSpan fromLaneSpan = sDirection ?
                                              new LaneSpan(fLane, 0f, unclampedDestination) :
                                              new LaneSpan(fLane, unclampedDestination, _unclampedDestination);
                        valid |= AddLaneConnection(fromLane, toLane,
                                                   (l1, l2) => new LaneConnections(l1, l2, p0, p1, this, fromLaneSpan)
                                                               {
                                                                   externalConnectionIndex = externalConnectionIndex < 0 ? 
                                                                                             m_externalConnections.Count :
                                                                                             externalConnectionIndex
                                                               }, true);
                    }
                }
            }

            
            
            return valid;
        }

        /// <summary>
        /// Clears every connection's crossing list, then calls SetupIntersection for each ordered
        /// pair of distinct non-external connections, so a crossing pair is recorded on both lanes.
        /// External connections take no part, and the work grows with the square of the connection
        /// count.
        /// </summary>
        void BuildManeuverLaneIntersections()
        {
            for (int i = 0; i < m_laneConnections.Count; i++)
            {
                m_laneConnections[i].ClearIntersectedLanes();
            }

            for (int i = 0; i < m_laneConnections.Count; i++)
            {
                var f = m_laneConnections[i];
                if (f.external)
                {
                    continue;
                }

                for (int j = 0; j < m_laneConnections.Count; j++)
                {
                    var s = m_laneConnections[j];
                    if (i == j || s.external)
                    {
                        continue;
                    }

                    f.SetupIntersection(s);
                }
            }
        }

        /// <summary>
        /// Builds a new list without connections that use a lane of the road and without externals
        /// exiting onto it; dropped in-use connection lanes go to the manager, and survivors have
        /// their crossing lists cleared. The caller removes the road first, so isDeadEnd reflects
        /// the remaining roads: a dead end takes the stored dead-end polygon, is refreshed through
        /// Update with no new road and raises polygonHasBeenChanged; otherwise crossings are
        /// rebuilt.
        /// </summary>
        void RemoveLaneConnectionForRoad(TrafficSystemManager tsm, Road road)
        {
            List<LaneConnections> newLaneConnections = new List<LaneConnections>(m_laneConnections.Count);
            for (int i = 0; i < m_laneConnections.Count; i++)
            {
                var laneConnecton = m_laneConnections[i];
                if (laneConnecton.lane1.road == road ||
                    laneConnecton.lane2.road == road )
                {
                    if (laneConnecton.connectionLane.laneUsage > 0)
                    {
                        tsm.AddIndependentLane(laneConnecton.connectionLane);
                    }
                    continue;
                }

                if (laneConnecton.external)
                {
                    // The index is still valid here because the external list is not changed until
                    // after this pass.
                    var externalConnection = m_externalConnections[laneConnecton.externalConnectionIndex];
                    if (externalConnection.connectedRoad.junctionExitRoad == road)
                    {
                        if (laneConnecton.connectionLane.laneUsage > 0)
                        {
                            tsm.AddIndependentLane(laneConnecton.connectionLane);
                        }
                        
                        continue;
                    }
                }
                
                laneConnecton.ClearIntersectedLanes();
                newLaneConnections.Add(laneConnecton);
            }
            m_laneConnections = newLaneConnections;

            if (isDeadEnd)
            {
                m_junctionPolygon = deadEndJunctionPolygon;
                m_junctionPolygonChanged = true;
                Update(null);

                polygonHasBeenChanged?.Invoke(this);
                return;
            }

            BuildManeuverLaneIntersections();
        }

        /// <summary>
        /// Builds a U-turn for each pair of opposite-sense lanes on one road, from the incoming
        /// lane into the outgoing one. When the two junction end points differ, both control points
        /// are pushed along the incoming lane's direction by their distance over 1.5, so 6 units
        /// apart gives 4. When they coincide, the width sets a forward push of width / 1.5 and a
        /// sideways offset of the full width, forming a loop: width 9 gives 6 forward and 9 to each
        /// side.
        /// </summary>
        void GenerateTurnAround(Road road)
        {
            bool roadDirection = (road.roadBaseLine.p0 - junctionPosition).sqrMagnitude < JunctionPositionEpsilon;
            for (int i = 0; i < road.lanes.Count; i++)
            {
                var first = road.lanes[i];
                bool firstDirection = (first.directionAngle % 360) == (road.directionAngle % 360) ? roadDirection : !roadDirection;
                Vector3 p0;
                if (firstDirection)
                {
                    p0 = first.startPoint;
                }
                else
                {
                    p0 = first.endPoint;
                }
                // Starting at i and skipping i == j visits each unordered pair of lanes once.
                for (int j = i; j < road.lanes.Count; j++)
                {
                    if (i == j)
                        continue;

                    var second = road.lanes[j];
                    bool secondDirection = (second.directionAngle % 360) == (road.directionAngle % 360) ? roadDirection : !roadDirection;

                    if (firstDirection == secondDirection)
                        continue;

                    Vector3 p1;
                    if (secondDirection)
                    {
                        p1 = second.startPoint;
                    }
                    else
                    {
                        p1 = second.endPoint;
                    }
                    // Swapping makes first the incoming lane and p0 its end; the swap is undone
                    // after adding because first and p0 are reused for the rest of the inner loop.
                    if (firstDirection)
                    {
                        first = first.Swap(ref second);
                        p0 = p0.Swap(ref p1);
                    }
                    var offset = Vector3.zero;
                    if ( p0 != p1)
                    {
                        var normal = first.direction * (p0 - p1).magnitude / 1.5f;
                        AddLaneConnection(first, second,
                                          (lane1, lane2) => new LaneConnections(lane1, lane2, p0, p1, p0 + normal, p1 + normal, this));
                    }
                    else
                    {
                        var width = turnAroundWidth!=null && turnAroundWidth.IsOverrided ? turnAroundWidth.overridedValue : road.roadSize;
                        var normal = first.direction * width / 1.5f;
                        offset = Utils.v3Fromv2(Utils.NormalForVector( Utils.v2Fromv3( first.direction ), true ), 0) * width;

                        AddLaneConnection(first, second,
                                          (lane1, lane2) => new LaneConnections(lane1, lane2, p0, p1, p0 + normal - offset, p1 + normal + offset, this));
                    }
                    if (firstDirection)
                    {
                        first = first.Swap(ref second);
                        p0 = p0.Swap(ref p1);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Null or more than three points are used as given; smaller inputs are grown by 2 units
        /// with Clipper, a two-point input as an open butt-ended line and others as a closed shape,
        /// after the coordinates are turned into integer points. With no result the input is kept
        /// and a warning logged unless it is a single point; otherwise the first result polygon is
        /// used. Roads and connections are then refreshed and listeners notified.
        /// </summary>
        public void SetupWithPolygon(List<Vector2> polygon)
        {
            if( m_lockPolygon )
                return;

            m_junctionPolygonChanged = true;

            if (polygon == null || polygon.Count > 3)
            {
                m_junctionPolygon = polygon;
            }
            else
            {
                ClipperOffset clipperOffset = new ClipperOffset( 2.0, .25 );

                var intPolygon = polygon.ConvertPoints(v2 => new IntPoint(v2.x, v2.y));
                clipperOffset.AddPath( 
                                       intPolygon,
                                        JoinType.jtMiter, polygon.Count == 2 ? EndType.etOpenButt : EndType.etClosedPolygon);
                
                List<List<IntPoint>> solution = new List<List<IntPoint>>();
                // Execute's 2.0 is the grow distance; the constructor's 2.0 and 0.25 are Clipper's
                // miter limit and arc tolerance.
                clipperOffset.Execute(ref solution, 2.0);

                if (solution.Count < 1)
                {
                    if (polygon.Count != 1)
                    {
                        Debug.LogWarning("No polygons after offsetting");
                    }

                    m_junctionPolygon = polygon;
                }
                else
                {
                    m_junctionPolygon = solution[0].ConvertPoints(ip => new Vector2(ip.X, ip.Y));
                    
                }
                m_junctionPolygon.DrawPoly(4,Color.cyan,5f,true);
            }
            Update(null);

            polygonHasBeenChanged?.Invoke(this);
        }

        /// <summary>
        /// If the polygon changed, every road is re-clipped and the existing connections refreshed
        /// first; a new road is then clipped and paired with the others, and the change flag is
        /// cleared at the end.
        /// </summary>
        void Update(Road newRoad)
        {
            if (m_junctionPolygonChanged)
            {
                for (int i = 0; i < m_connectedRoads.Count; i++)
                {
                    m_connectedRoads[i].road.ClipLanesWithPolygon(junctionPosition, m_junctionPolygon);
                }
                UpdateLaneConnections();
            }
            
            if (newRoad != null)
            {
                newRoad.ClipLanesWithPolygon(junctionPosition, m_junctionPolygon);

                BuildLaneConnections(newRoad);
            }

            m_junctionPolygonChanged = false;
        }

        /// <summary>
        /// A dead end with no connections gets fresh turnarounds; otherwise each non-external
        /// connection is re-fitted to the re-clipped lanes and crossings rebuilt. External
        /// connections are left to UpdateExternalConnections.
        /// </summary>
        void UpdateLaneConnections()
        {
            if (m_laneConnections.Count == 0 && isDeadEnd)
            {
                GenerateTurnAround(m_connectedRoads[0]);
                return;
            }

            for (int i = m_laneConnections.Count - 1; i >= 0; i--)
            {
                var lc = m_laneConnections[i];
                if (!lc.external)
                {
                    lc.UpdateConnectionLane();
                }
            }
            
            BuildManeuverLaneIntersections();
        }

        /// <summary>
        /// Runs only where roads of different type masks meet. It takes the last agent on each
        /// connection's incoming lane and, among those with a positive priority rank, finds the one
        /// with the shortest time to the end of its current lane, distance over velocity, 0 when
        /// stopped. If one exists and its next lane, if any, is active, each rank-0 agent with a
        /// next lane gets its lane set red when its time to the lane end plus its time across the
        /// next lane exceeds that minimum, else green.
        /// </summary>
        public virtual void ResolvePriorities()
        {
            if (!hasRoadsWithDifferentMasks)
                return;

            m_incommingAgents.Clear();

            float minDelay = float.MaxValue;
            VehicleAgent maxPriorityAgent = null;

            // Several connections can share an incoming lane, so the same agent can be added to
            // the buffer more than once.
            for (int i = 0; i < m_laneConnections.Count; i++)
            {
                var l = m_laneConnections[i].lane1;
                if (l.agents.Count == 0)
                {
                    continue;
                }

                var agent = l.agents[l.agents.Count - 1];
                if (agent.priorityRank > 0)
                {
                    float dist = agent.currentMovementLane.destination - agent.position;
                    float delay = agent.velocity == 0 ? 0 : dist / agent.velocity;

                    if (delay < minDelay)
                    {
                        minDelay = delay;
                        maxPriorityAgent = agent;
                    }
                }

                m_incommingAgents.Add(agent);
            }

            if( maxPriorityAgent == null ||
                m_incommingAgents.Count == 0 )
                return;

            if (maxPriorityAgent.nextMovementLane != null && !maxPriorityAgent.nextMovementLane.isActive)
            {
                return;
            }
            
            // Example: a priority agent 30 units out at 10 units/s sets the minimum to 3 s; a
            // rank-0 agent 12 units out at 6 units/s with an 18-unit next lane needs 2 + 3 = 5 s,
            // so its lane turns red.
            for (int i = 0; i < m_incommingAgents.Count; i++)
            {
                var agent = m_incommingAgents[i];
                if (agent.priorityRank == 0)
                {
                    float dist = agent.currentMovementLane.destination - agent.position;
                    float delay = dist / agent.velocity;

                    if (agent.nextMovementLane != null)
                    {
                        if (agent.nextMovementLane.destination / agent.velocity + delay > minDelay)
                        {
                            agent.currentMovementLane.green = false;
                        }
                        else
                        {
                            agent.currentMovementLane.green = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Advances every connection lane, external ones included.
        /// </summary>
        public override void Simulate(float dt, bool doLogic)
        {
            for (int i = 0; i < m_laneConnections.Count; i++)
            {
                m_laneConnections[i].connectionLane.Simulate(dt, doLogic);
            }
        }

        /// <summary>
        /// Calls the delegate for each road that is a T, stopping at the first call that returns
        /// true.
        /// </summary>
        public void GetConnectedRoads<T>(TrafficSystemManager.TrafficAgentsParentByTypeDelegate<T> lambda) where T : Road
        {
            for (int i = 0; i < m_connectedRoads.Count; i++)
            {
                var road = m_connectedRoads[i].road as T;

                if (road == null)
                    continue;

                var isValid = lambda(road);

                if (isValid)
                    break;
            }
        }

        public void LockPolygon()
        {
            m_lockPolygon = true;
        }

        public void LockTurnAround()
        {
            m_lockTurnAround = true;
        }

        /// <summary>
        /// Null settings draw everything. The polygon bounds come from the points lifted with
        /// ToV3(2f) on the first draw and are then reused; when they lie outside the camera frustum
        /// the method returns before drawing the lanes too.
        /// </summary>
        public override void DrawDebugInfo(TrafficSystemManager.DebugDrawSettings drawSettings, float duration = 5f, float yOffset = 0f)
        {
            if (m_junctionPolygon != null &&
                (drawSettings == null || drawSettings.drawJunctions))
            {
                if (!m_polygonBounds.Item1)
                {
                    m_polygonBounds.Item2 = GeometryUtility.CalculateBounds(m_junctionPolygon.ConvertPoints(v2 => v2.ToV3(2f)).ToArray(),
                                                                            Matrix4x4.identity);
                    m_polygonBounds.Item1 = true;
                }

                if (!InGameHandles.cameraFrustum.IntersectsBox(ref m_polygonBounds.Item2, 0f))
                    return;

                InGameHandles.DrawPolygon(m_junctionPolygon, 2f, Color.cyan, true);
            }

            if (drawSettings == null || drawSettings.drawLanes && drawSettings.drawJunctionLanes)
            {
                for (int i = 0; i < m_laneConnections.Count; i++)
                {
                    m_laneConnections[i].connectionLane.DrawDebugInfo(drawSettings, duration, yOffset);
                }
            }
        }

        /// <summary>
        /// Finds the closest polygon point in 2D and keeps the query point's y; without a polygon
        /// it reports the junction position and true.
        /// </summary>
        public override bool GetNearestPoint(Vector3 worldPoint, out Vector3 nearestPoint)
        {
            if (m_junctionPolygon != null)
            {
                var found = Utils.GetClosestPointOnPolygon(m_junctionPolygon, Utils.v2Fromv3(worldPoint), out var closestPoint);
                nearestPoint = Utils.v3Fromv2(closestPoint, worldPoint.y);
                return found;
            }

            nearestPoint = junctionPosition;
            return true;
        }

        /// <summary>
        /// Affects only junctions made afterwards with the public constructor; existing ids are
        /// unchanged.
        /// </summary>
        public static void ResetJunctionID()
        {
            JUNCTION_ID = 1;
        }

        public override object GetData()
        {
            return new JunctionData(this);
        }

        /// <summary>
        /// One movement through the junction from lane1 to lane2, owning the ManeuverLane that
        /// vehicles drive. The points' destinations along the lanes are stored so
        /// UpdateConnectionLane can place the points again after the lanes are re-clipped.
        /// externalConnectionIndex is -1 for ordinary connections.
        /// </summary>
        public class LaneConnections
        {
            public Vector3 p0 { get; private set; }
            public Vector3 p1 { get; private set; }
            public Geometry.LineRelation lanesRelation { get; }
            public Lane lane1 { get; }
            public Lane lane2 { get; }

            public bool isTurnAround => lane1.road == lane2.road;
            public Junction junction { get; }
            public ManeuverLane connectionLane => m_connectionLane;
            public int externalConnectionIndex = -1;
            public bool external => externalConnectionIndex != -1;
            /// <summary>
            /// The span exactly as given at construction, before UpdateLaneSpans re-projected it
            /// onto the lane.
            /// </summary>
            public LaneSpan unclampedFromLaneSpan => m_fromLaneSpan;
            public Vector3 maneuverStart {
                get;
                private set;
            }
            public Vector3 maneuverEnd {
                get;
                private set;
            }
            /// <summary>
            /// The span re-projected by UpdateLaneSpans; Invalid when the connection was built
            /// without a span.
            /// </summary>
            public LaneSpan fromLaneSpan = LaneSpan.Invalid;


            /// <summary>
            /// Crossing point of the two lanes, passed back to the lane builder by
            /// UpdateConnectionLane; left at its default when no usable crossing was found.
            /// </summary>
            Vector3 m_intersectionPoint3d;

            private ManeuverLane m_connectionLane;

            float m_startPointDestination;
            float m_endPointDestination;
            float m_maneuverStartDestination;
            float m_maneuverEndDestination;
            LaneSpan m_fromLaneSpan = LaneSpan.Invalid;

            /// <summary>
            /// Intersects lane1's line with lane2's line taken end to start; if lane1's end equals
            /// lane2's start, that point is used. The builder gets the crossing only when direction
            /// angles differ and the point lies within sqrt(2) times the chord from p0: chord 10
            /// allows about 14.1. Otherwise differing lanes get control points half the chord along
            /// each lane's direction, 5 for chord 10, and equal-angle lanes a straight lane. Colour
            /// is blue when either intersection parameter is negative, else red.
            /// </summary>
            public LaneConnections(Lane from, Lane to, Vector3 p0, Vector3 p1, Junction junction)
            {
                this.junction = junction;
                this.lane1 = from;
                this.lane2 = to;
                this.p0 = p0;
                this.p1 = p1;
                m_startPointDestination = from.GetUnclampedDestinationForPoint(p0, out _);
                m_endPointDestination = to.GetUnclampedDestinationForPoint(p1, out _);
                maneuverStart = p0;
                maneuverEnd = p1;
                m_maneuverStartDestination = from.GetUnclampedDestinationForPoint(maneuverStart, out _);
                m_maneuverEndDestination = to.GetUnclampedDestinationForPoint(maneuverEnd, out _);
                
                var (relation, s1, s2) = Utils.GetLineIntersection(lane1.startPoint.ToV2(),
                                                                   lane1.endPoint.ToV2(),
                                                                   lane2.endPoint.ToV2(),
                                                                   lane2.startPoint.ToV2(),
                                                                  out var point);
                lanesRelation = relation;

                if (lane1.endPoint.ToV2() == lane2.startPoint.ToV2())
                {
                    point = lane2.startPoint.ToV2();
                }
                var sameDirection = lane1.directionAngle == lane2.directionAngle;
                if (lanesRelation == Geometry.LineRelation.Intersects &&
                    !sameDirection)
                {
                    

                    m_intersectionPoint3d = Utils.v3Fromv2(point, Mathf.Lerp(p0.y, p1.y, 0.5f));
                    var sqrDist = (p0.ToV2( ) - point).sqrMagnitude;
                    // Squared lengths are never negative, so this only snaps values below 1e-6 to
                    // zero.
                    sqrDist = Mathf.Abs( sqrDist ) < 0.000001f ? 0f : sqrDist;
                    if (sqrDist <= (p0-p1).sqrMagnitude * 2 )
                    {
                        m_connectionLane = junction.connectionLaneBuilder.BuildConnectionLane(lane1, lane2, p0, p1, m_intersectionPoint3d, junction);
                        m_connectionLane.laneColor = s1 < 0 || s2 < 0 ? Color.blue : Color.red;
                        return;
                    }
                    else
                    {
                        lanesRelation = LineRelation.DoNotIntersects;
                    }
                }

                if (!sameDirection)
                {
                    var half = (p0 - p1).magnitude / 2;
                    var v1 = p0 + lane1.direction * half;
                    var v2 = p1 - lane2.direction * half;

                    m_connectionLane = new ManeuverLane(lane1, lane2, p0, p1, junction, v1, v2);
                }
                else
                {
                    m_connectionLane = new ManeuverLane(lane1, lane2, p0, p1, junction);
                }

                m_connectionLane.laneColor = s1 < 0 || s2 < 0 ? Color.blue : Color.red;
            }

            /// <summary>
            /// Stores and re-projects the span, then moves the maneuver start to the span end when
            /// the span lies on from, or the maneuver end to the span start otherwise. Rays from
            /// those points, forward along from and backward along to, are intersected, and p0, p1
            /// and their destinations take the maneuver values. With both parameters non-negative
            /// the builder is used if the rays cross and directions differ, else a half-chord curve
            /// or straight lane; otherwise control points are pushed by half the chord projected on
            /// the start direction, so chord 10 at 60 degrees gives 2.5.
            /// </summary>
            public LaneConnections(Lane from, Lane to, Vector3 p0, Vector3 p1, Junction junction, LaneSpan fromLaneSpan)
            {
                this.junction = junction;
                this.lane1 = from;
                this.lane2 = to;
                this.p0 = p0;
                this.p1 = p1;
                var distance = 10f;

                var drawDebugLines = false;

                m_fromLaneSpan = fromLaneSpan;
                UpdateLaneSpans();
                m_startPointDestination = from.GetUnclampedDestinationForPoint(p0, out _);
                m_endPointDestination = to.GetUnclampedDestinationForPoint(p1, out _);
                
                maneuverStart = p0;
                maneuverEnd = p1;
                if (fromLaneSpan.IsValid())
                {
                    if (fromLaneSpan.laneId.IsIdOfLane(from))
                    {
                        maneuverStart = from.GetUnclampedWorldPosition(fromLaneSpan.end);
                        if (drawDebugLines)
                        {
                            MeshClipper.DrawCross(maneuverStart, 1, Color.green, distance);
                        }
                    }
                    else
                    {
                        maneuverEnd = to.GetUnclampedWorldPosition(fromLaneSpan.start);
                        if (drawDebugLines)
                        {
                            MeshClipper.DrawCross(maneuverEnd, 1, Color.green, distance);
                        }
                    }
                }
                m_maneuverStartDestination = from.GetUnclampedDestinationForPoint(maneuverStart, out _);
                m_maneuverEndDestination = to.GetUnclampedDestinationForPoint(maneuverEnd, out _);

                var firstPoint = from.GetLaneDirection(m_maneuverStartDestination);
                var secondPoint = to.GetLaneDirection(m_maneuverEndDestination);
                if (drawDebugLines)
                {
                    Debug.DrawRay(maneuverStart, firstPoint * 4, Color.blue, distance);
                    Debug.DrawLine(maneuverStart, maneuverEnd, Color.magenta, distance);
                }

                var (relation, s1, s2) = Utils.GetLineIntersection(maneuverStart.ToV2(),
                        maneuverStart.ToV2() + firstPoint.ToV2(),
                        maneuverEnd.ToV2(),
                        maneuverEnd.ToV2() - secondPoint.ToV2(),
                        out var point);
                lanesRelation = relation;

                this.p0 = maneuverStart;
                this.p1 = maneuverEnd;
                m_startPointDestination = m_maneuverStartDestination;
                m_endPointDestination = m_maneuverEndDestination;
                if (drawDebugLines)
                {
                    Debug.DrawRay(maneuverEnd, secondPoint * 5, Color.green, distance);
                    MeshClipper.DrawCross(point, 1f, 2f, Color.red, distance);
                }
                if (lanesRelation == Geometry.LineRelation.Intersects)
                {
                    m_intersectionPoint3d = Utils.v3Fromv2(point, Mathf.Lerp(maneuverStart.y, maneuverEnd.y, 0.5f));
                }
                if (s1 >= 0 && s2 >= 0 ||
                    s1 >= 0 && s2 == 0 ||
                    s2 >= 0 && s1 == 0)
                {
                    if (lane1.endPoint.ToV2()
                        == lane2.startPoint.ToV2())
                    {
                        point = lane2.startPoint.ToV2();
                    }

                    var sameDirection = lane1.directionAngle == lane2.directionAngle;
                    if (lanesRelation == Geometry.LineRelation.Intersects &&
                        !sameDirection)
                    {
                        m_intersectionPoint3d = Utils.v3Fromv2(point, Mathf.Lerp(maneuverStart.y, maneuverEnd.y, 0.5f));
                        m_connectionLane = junction.connectionLaneBuilder.BuildConnectionLane(lane1, lane2, maneuverStart,
                                                            maneuverEnd, m_intersectionPoint3d,
                                                            junction);
                        m_connectionLane.laneColor = s1 < 0 || s2 < 0 ? Color.blue : Color.red;
                        return;
                    }

                    if (!sameDirection)
                    {
                        var half = (maneuverStart - maneuverEnd).magnitude / 2;
                        var v1 = maneuverStart + lane1.direction * half;
                        var v2 = maneuverEnd - lane2.direction * half;
                    m_connectionLane = new ManeuverLane(lane1, lane2, maneuverStart, maneuverEnd, junction, v1, v2);
                    }
                    else
                    {
                        m_connectionLane = new ManeuverLane(lane1, lane2, maneuverStart, maneuverEnd, junction);
                    }
                }
                else
                {
                    var maneuverDistance = maneuverEnd - maneuverStart;
                    var dropPositionOffset = maneuverDistance.magnitude *
                                             Mathf.Cos(Vector2.Angle(firstPoint.ToV2(), maneuverDistance.ToV2()) *
                                                       Mathf.Deg2Rad) / 2f;
                    var controlPoint1 = maneuverStart + firstPoint * dropPositionOffset;
                    var controlPoint2 = maneuverEnd - lane2.direction * dropPositionOffset;
                    m_connectionLane = new ManeuverLane(lane1, lane2, maneuverStart, maneuverEnd, junction, controlPoint1,
                                                        controlPoint2);
                }

                // Span-built lanes are coloured yellow rather than blue when a parameter is
                // negative.
                m_connectionLane.laneColor = s1 < 0 || s2 < 0 ? Color.yellow : Color.red;
            }

            /// <summary>
            /// Builds the lane with a single control point p2; unlike the other constructors it
            /// leaves the destinations and maneuver points at their defaults.
            /// </summary>
            public LaneConnections(Lane from, Lane to, Vector3 p0, Vector3 p1, Vector3 p2, Junction junction)
            {
                this.junction = junction;
                this.lane1 = from;
                this.lane2 = to;
                this.p0 = p0;
                this.p1 = p1;
                m_connectionLane = new ManeuverLane(lane1,lane2, p0, p1, junction, p2);
            }

            /// <summary>
            /// Used by turnarounds with explicit control points p2 and p3; when all four points
            /// coincide a plain lane without control points is built.
            /// </summary>
            public LaneConnections(Lane from, Lane to, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Junction junction)
            {
                this.junction = junction;
                this.lane1 = from;
                this.lane2 = to;
                this.p0 = p0;
                this.p1 = p1;
                
                m_startPointDestination = from.GetUnclampedDestinationForPoint(p0, out _);
                m_endPointDestination = to.GetUnclampedDestinationForPoint(p1, out _);
                maneuverStart = p0;
                maneuverEnd = p1;
                m_maneuverStartDestination = from.GetUnclampedDestinationForPoint(maneuverStart, out _);
                m_maneuverEndDestination = to.GetUnclampedDestinationForPoint(maneuverEnd, out _);

                if( p0 == p1 &&
                    p0 == p2 &&
                    p2 == p3 )
                {
                    m_connectionLane = new ManeuverLane(lane1, lane2, p0, p1, junction);
                    return;
                }

                m_connectionLane = new ManeuverLane(lane1, lane2, p0, p1, junction, p2, p3);
            }

            /// <summary>
            /// Turns the stored unclamped span ends into world points and back through
            /// GetDestinationForPoint, so fromLaneSpan follows the lane's current extent; nothing
            /// happens without a valid span.
            /// </summary>
            public void UpdateLaneSpans()
            {
                if (m_fromLaneSpan.IsValid())
                {
                    fromLaneSpan = new LaneSpan(m_fromLaneSpan.lane,
                                                m_fromLaneSpan.lane.GetDestinationForPoint(m_fromLaneSpan.lane.GetUnclampedWorldPosition(m_fromLaneSpan.start)),
                                                m_fromLaneSpan.lane.GetDestinationForPoint(m_fromLaneSpan.lane.GetUnclampedWorldPosition(m_fromLaneSpan.end)));
                }
            }

            /// <summary>
            /// Connections from the same incoming lane are never marked as crossing. The test uses
            /// the straight segment from p0 to p1 of each connection, not the curve, and any
            /// relation other than DoNotIntersects records the other lane.
            /// </summary>
            public void SetupIntersection(LaneConnections laneConnections)
            {
                if (laneConnections.lane1 == lane1)
                    return;

                var segmentsIntersection = Utils.GetSegmentsIntersection(Utils.v2Fromv3(p0), Utils.v2Fromv3(p1),
                                                       Utils.v2Fromv3(laneConnections.p0), Utils.v2Fromv3(laneConnections.p1));

                var drawLines = false;
                var isValid = false;
                switch (segmentsIntersection.relation)
                {
                    case SegmentsRelation.DoNotIntersects:
                        return;
                    case SegmentsRelation.Overlaps:
                        isValid = true;
                        break;
                    case SegmentsRelation.ContainsPoint:
                        break;
                }

                if (drawLines)
                {
                    var offset = Vector3.up * 10;
                    Debug.DrawLine(p0 + offset, p1 + offset, Color.black, 5f, false);
                    offset *= 2;
                    Debug.DrawLine(laneConnections.p0 + offset, laneConnections.p1 + offset, isValid ? Color.red : Color.cyan, 5f, false);
                }

                connectionLane.AddIntersectedLane(laneConnections.connectionLane);
            }

            public void ClearIntersectedLanes()
            {
                connectionLane.ClearIntersectedLanes();
            }

            /// <summary>
            /// Ordinary connections snap to lane1's end and lane2's start, which move when lanes
            /// are re-clipped, and return true. External connections put each point at its stored
            /// destination, clamped to the lane's current ends. It returns false when a maneuver
            /// point had to move to a different value, making UpdateExternalConnections rebuild the
            /// external: lane1 spanning 0 to 40 with a stored start of 45 moves the start to the
            /// end point and fails. Clamping p0 and p1 does not affect the result.
            /// </summary>
            public bool UpdateConnectionLane()
            {
                if (!external)
                {
                    p0 = lane1.endPoint;
                    p1 = lane2.startPoint;
                    maneuverStart = p0;
                    maneuverEnd = p1;
                    junction.connectionLaneBuilder.UpdateConnectionLane(this, m_intersectionPoint3d);

                    return true;
                }

                // Lane1's start and end destinations are measured now, after clipping, to bound
                // the stored values.
                var lane1StartPointDestination = lane1.GetUnclampedDestinationForPoint(lane1.startPoint, out _);
                var lane1EndPointDestination = lane1.GetUnclampedDestinationForPoint(lane1.endPoint, out _);
                var clamped = false;
                if (m_startPointDestination <= lane1StartPointDestination)
                {
                    p0 = lane1.startPoint;
                }
                else if (m_startPointDestination >= lane1EndPointDestination)
                {
                    p0 = lane1.endPoint;
                }
                else
                {
                    p0 = lane1.GetUnclampedWorldPosition(m_startPointDestination);
                }

                if (m_maneuverStartDestination <= lane1StartPointDestination)
                {
                    maneuverStart = lane1.startPoint;
                    clamped |= !(m_maneuverStartDestination == lane1StartPointDestination);
                }
                else if (m_maneuverStartDestination >= lane1EndPointDestination)
                {
                    maneuverStart = lane1.endPoint;
                    clamped |= !(m_maneuverStartDestination == lane1EndPointDestination);
                }
                else
                {
                    maneuverStart = lane1.GetUnclampedWorldPosition(m_maneuverStartDestination);
                }

                var lane2StartPointDestination = lane2.GetUnclampedDestinationForPoint(lane2.startPoint, out _);
                var lane2EndPointDestination = lane2.GetUnclampedDestinationForPoint(lane2.endPoint, out _);
                if (m_endPointDestination <= lane2StartPointDestination)
                {
                    p1 = lane2.startPoint;
                }
                else if (m_endPointDestination >= lane2EndPointDestination)
                {
                    p1 = lane2.endPoint;
                }
                else
                {
                    p1 = lane2.GetUnclampedWorldPosition(m_endPointDestination);
                }

                if (m_maneuverEndDestination <= lane2StartPointDestination)
                {
                    maneuverEnd = lane2.startPoint;
                    clamped |= !(m_maneuverEndDestination == lane2StartPointDestination);
                }
                else if (m_maneuverEndDestination >= lane2EndPointDestination)
                {
                    maneuverEnd = lane2.endPoint;
                    clamped |= !(m_maneuverEndDestination == lane2EndPointDestination);
                }
                else
                {
                    maneuverEnd = lane2.GetUnclampedWorldPosition(m_maneuverEndDestination);
                }

                junction.connectionLaneBuilder.UpdateConnectionLane(this, m_intersectionPoint3d);

                return !clamped;
            }
        }

        /// <summary>
        /// Entry in the road list: road supplies the lanes, and junctionExitRoad is the road
        /// actually at the junction, the same road unless an external connection is involved.
        /// connectionPoint and radius are set only by AddExternalConnection. The == and !=
        /// operators compare the road alone, while List lookups use the default field-wise Equals.
        /// </summary>
        public struct ConnectedRoad
        {
            private readonly Road m_road;
            private readonly Road m_junctionExitRoad;
            
            public ConnectionPoint connectionPoint;
            public float radius;

            public readonly Road road => this.m_road;
            public readonly Road junctionExitRoad => this.m_junctionExitRoad;

            /// <summary>
            /// True when the lanes come from a road other than the one at the junction.
            /// </summary>
            public bool hasExitRoad => road != junctionExitRoad;
                

            public ConnectedRoad(Road road)
            {
                this.m_road = road;
                this.m_junctionExitRoad = road;
                this.connectionPoint = default;
                this.radius = default;
            }
            
            public ConnectedRoad(Road road, Road junctionExitRoad)
            {
                this.m_road = road;
                this.m_junctionExitRoad = junctionExitRoad;
                this.connectionPoint = default;
                this.radius = default;
            }

            /// <summary>
            /// Implicit conversions let a Road or a (road, exitRoad) tuple stand where an entry is
            /// expected, with default connection data.
            /// </summary>
            public static implicit operator Road(ConnectedRoad rValue) => rValue.road;

            public static implicit operator ConnectedRoad(Road rValue) => new ConnectedRoad(rValue);

            public static implicit operator ConnectedRoad((Road road, Road junctionExitRoad) rValue) =>
                    new ConnectedRoad(rValue.road, rValue.junctionExitRoad);

            public static bool operator ==(ConnectedRoad lValue, Road rValue) => lValue.road == rValue;

            public static bool operator !=(ConnectedRoad lValue, Road rValue) => lValue.road != rValue;
        }
        
        /// <summary>
        /// Контейнер для использования параметров подключения нового дороги со станции
        /// </summary>
        public struct ExternalConnectedRoad
        {
            /// <summary>
            /// The default struct leaves m_isValid false, which callers test through isValid.
            /// </summary>
            public static ExternalConnectedRoad Invalid()
            {
                return default;
            }

            private readonly bool m_isValid;

            public readonly bool isValid => m_isValid;
            public ConnectedRoad connectedRoad;
            public ConnectionPoint connectionPoint;
            public bool useJunctionLanes;

            public ExternalConnectedRoad(ConnectedRoad connectedRoad, ConnectionPoint connectionPoint,
                                         bool useJunctionLanes)
            {
                this.connectedRoad = connectedRoad;
                this.connectionPoint = connectionPoint;
                this.useJunctionLanes = useJunctionLanes;
                m_isValid = true;
            }
        }
    }
}
