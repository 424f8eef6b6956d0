/*
 * Models a straight lane between two points, on which vehicle agents move by a scalar position
 * measured from the start point, with the lane length kept in destination. Lanes get ids from a
 * static counter. Their state can be turned into LaneId, LaneData and FullLaneData snapshots and
 * rebuilt from them. Endpoints can be edited, clipped against a polygon and reset to the stored
 * originals. While a lane holds agents it is registered with the traffic system manager. Each
 * Simulate call sorts the agents by position, moves them front to back with IntelligentDriver
 * car-following, and hands an agent to its next trip part once it reaches the lane end.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Geometry;
using DrateLix.Time;
using DrateLix.Structures;
using DrateLix.Utilities;
using ExtensionMethods;
using System.Linq;

namespace TrafficSystem {
  public class Lane : TrafficAgentsParent
  {
    #region Lane Id system

    /// <summary>
    /// A LaneId is used to uniquely/persistently identify a lane on the map.
    /// It is made up of 2 segments (id, id_extra) and (id2, id2_extra).
    /// </summary>
    [Serializable]
    public struct LaneId
    {
      /// <summary>
      /// First segment of the id; a LaneId with zero in both id and id2 counts as invalid.
      /// </summary>
      public ulong id;
      public ulong id_extra;
      public ulong id2;
      public ulong id2_extra;
      public LaneId(ulong id, ulong id_extra, ulong id2, ulong id2_extra)
      {
        this.id = id;
        this.id_extra = id_extra;
        this.id2 = id2;
        this.id2_extra = id2_extra;
      }
      public LaneId(ulong id, ulong id2) : this(id, 0, id2, 0) { }
      /// <summary>
      /// One value fills id only, and two values fill id and id2. Exactly three values throw. Four
      /// or more fill all fields in order and ignore any extra values.
      /// </summary>
      public LaneId(params ulong[] ids)
      {
        switch (ids.Length)
        {
          case 1:
            id = ids[0];
            id_extra = 0;
            id2 = 0;
            id2_extra = 0;
            break;
          case 2:
            id = ids[0];
            id_extra = 0;
            id2 = ids[1];
            id2_extra = 0;
            break;
          case 3:
            throw new Exception();
          default:
            id = ids[0];
            id_extra = ids[1];
            id2 = ids[2];
            id2_extra = ids[3];
            break;
        }
      }

      /// <summary>
      /// Checks if this lane is the same as the provided lane.
      /// </summary>
      public bool IsIdOfLane(Lane lane)
      {
        LaneId laneId = lane.GetLaneId();
        return id == laneId.id && id_extra == laneId.id_extra && id2 == laneId.id2 && id2_extra == laneId.id2_extra;
      }

      public override string ToString()
      {
        // Formats as nested pairs, e.g. id 7 and id2 3 with zero extras give "({7, 0}, {3, 0})".
        return $"({{{id}, {id_extra}}}, {{{id2}, {id2_extra}}})";
      }

      public static LaneId InvalidLane()
      {
        return new LaneId(0, 0);
      }

      public bool IsValid()
      {
        return id != 0 || id2 != 0;
      }

      //Sets the id based on the provided lane
      public void SetId(Lane lane)
      {
        LaneId laneId = lane.GetLaneId();
        id = laneId.id;
        id_extra = laneId.id2;
      }

      /// <summary>
      /// Returns the first segment as a two-part LaneId, so id_extra comes back in the id2
      /// position; this is the inverse of SetId's packing.
      /// </summary>
      public LaneId GetId()
      {
        return new LaneId(id, id_extra);
      }

      /// <summary>
      /// Packs the given lane's id and id2 into the second segment (id2, id2_extra). GetId2
      /// reverses this.
      /// </summary>
      public void SetId2(Lane lane)
      {
        LaneId laneId = lane.GetLaneId();
        id2 = laneId.id;
        id2_extra = laneId.id2;
      }

      public LaneId GetId2()
      {
        return new LaneId(id2, id2_extra);
      }

      public static bool operator ==(LaneId laneId1, LaneId laneId2) => laneId1.id == laneId2.id && laneId1.id_extra == laneId2.id_extra && laneId1.id2 == laneId2.id2 && laneId1.id2_extra == laneId2.id2_extra;
      
      public static bool operator !=(LaneId laneId1, LaneId laneId2) => !(laneId1 == laneId2);

      public string ToJson()
      {
        // Produces a four-element array in field order, e.g. [7, 0, 3, 0].
        return $"[{id}, {id_extra}, {id2}, {id2_extra}]";
      }
    }

    /* LaneData contains sync-able data about a lane */
    [Serializable]
    public struct LaneData
    {
      public LaneId laneId;
      public bool green;
      public bool isActive;
      /// <summary>
      /// A negative value here tells the laneData setter to store zero and turn on
      /// recalculateLaneLoad.
      /// </summary>
      public int laneLoad;
      public int laneUsage;
      public float laneOccupation;
      public LaneData(LaneId laneId, bool green, bool isActive, int laneLoad = 0, int laneUsage = 0, float laneOccupation = 0f)
      {
        this.laneId = laneId;
        this.green = green;
        this.isActive = isActive;
        this.laneLoad = laneLoad;
        this.laneUsage = laneUsage;
        this.laneOccupation = laneOccupation;
      }
    }

    /// <summary>
    /// Snapshot of the current endpoints plus LaneData. CreateLane rebuilds a lane from it through
    /// the private constructor, which does not draw a fresh id from the counter.
    /// </summary>
    [Serializable]
    struct FullLaneData : FullLaneDataProvider
    {
      public LaneData laneData;
      public SerializableVector3 startPoint;
      public SerializableVector3 endPoint;

      public FullLaneData(Vector3 startPoint, Vector3 endPoint, LaneData laneData)
      {
        this.startPoint = (SerializableVector3)startPoint;
        this.endPoint = (SerializableVector3)endPoint;
        this.laneData = laneData;
      }
      public Lane CreateLane()
      {
        return new Lane(this);
      }

      public LaneData GetLaneData()
      {
        return laneData;
      }
    }
    
    public interface FullLaneDataProvider
    {
      LaneData GetLaneData();
      Lane CreateLane();
    }
    #endregion

    /// <summary>
    /// A full identifier of the lane
    /// </summary>
    [SerializeField]
    protected LaneId m_fullLaneId = LaneId.InvalidLane();

    /// <summary>
    /// Returns the next lane id that will be assigned
    /// </summary>
    public static ulong GetCurrentLaneId()
    {
      return LANE_ID;
    }

    /// <summary>
    /// Lets a restored map continue numbering from a saved counter value. Setting laneId can still
    /// raise the counter later.
    /// </summary>
    public static void SetupCurrentLaneId(ulong laneId)
    {
      LANE_ID = laneId;
    }

    ulong m_laneId;
    public ulong laneId {
      get {
        return m_laneId;
      }
      // Keeps the static counter ahead of every id seen. E.g. with LANE_ID at 5, setting 9 moves
      // it to 10, while setting 3 leaves it at 5.
      protected set {
        m_laneId = value;
        LANE_ID = (m_laneId >= LANE_ID) ? m_laneId + 1 : LANE_ID;
      }
    }

    public LaneId fullLaneId {
      get {
        return m_fullLaneId;
      }
    }

    public virtual ulong typeMask {
      get {
        return road.typeMask;
      }
    }

    /// <summary>
    /// Falls back to a LaneId built from laneId when the full id was never set, and logs an error
    /// when it does so.
    /// </summary>
    public virtual LaneId GetLaneId()
    {
      if (!m_fullLaneId.IsValid())
      {
        Debug.LogError("m_fullLaneId is not inited");
        m_fullLaneId = new LaneId(laneId, 0);
      }
      return m_fullLaneId;
    }

    public virtual LaneData laneData
    {
      get
      {
        return new LaneData(GetLaneId(), this.green, this.isActive, laneLoad, laneUsage, laneOccupation);
      }
      // Restores the id, signal and load state; assigning laneId also pushes the static counter
      // past the restored id. A laneLoad of -1, for example, stores 0 and sets
      // recalculateLaneLoad, so AddTrafficAgent then counts each agent added.
      set
      {
        m_fullLaneId = value.laneId;
        laneId = value.laneId.id;
        green = value.green;
        isActive = value.isActive;
        this.laneLoad = Mathf.Max(0, value.laneLoad);
        recalculateLaneLoad = value.laneLoad < 0;
        laneUsage = value.laneUsage;
        laneOccupation = value.laneOccupation;
      }
    }

    public virtual FullLaneDataProvider fullLaneData
    {
      get
      {
        return new FullLaneData(this.startPoint, this.endPoint, this.laneData);
      }
    }

    protected List<VehicleAgent> m_agents;
    
    public List<VehicleAgent> agents {
      get {
        return m_agents;
      }
      private set {
        this.m_agents = value;
      }
    }

    /// <summary>
    /// Endpoints as last set by construction or editing. m_p0/m_p1 may differ from these after
    /// clipping, and Reset restores from them.
    /// </summary>
    Vector3 m_originalP0;
    public Vector3 originalStartPoint { get { return m_originalP0; } }
    
    Vector3 m_originalP1;
    public Vector3 originalEndPoint { get { return m_originalP1; } }

    public bool forcedRed { get; set; }
    bool m_green = true;
    public bool green
    {
      // forcedRed overrides the stored signal: setting green to true while forcedRed is set still
      // reads as false.
      get { 
        return m_green && !this.forcedRed;
      }
      set { 
        m_green = value;
      }
    }

    public virtual bool isActive { get; set; }
    public bool recalculateLaneLoad { get; set; }
    int m_laneLoad;
    public int laneLoad {
      get {
        return m_laneLoad; 
      }
      set {
        // Negative loads are stored as zero, so ReleaseAfterTrip's decrement never goes below 0.
        m_laneLoad = value < 0 ? 0 : value;
      }
    }

    public int laneUsage { get; set; }

    /// <summary>
    /// range from 0 to destination
    /// </summary>
    public float laneOccupation { get; set; }
    
    /// <summary>
    /// Returns an absolute value, from position 0 to position destination
    /// </summary>
    public float availableLaneOccupation {
      // Front edge of the front-most agent, or the whole lane length when empty. firstAgent is the
      // last list entry, so this relies on the ascending sort done in Simulate.
      get {
        VehicleAgent agent = this.firstAgent;
        if (agent == null) {
          return this.destination;
        } else {
          return agent.position + agent.lengthOfOccupation / 2f;
        }
      }
    }

    float m_destination;
    public float destination {
      get {
        return m_destination;
      }
      protected set {
        m_destination = value;
      }
    }

    IObstacle m_stopLine;

    /// <summary>
    /// Created once, at the lane length found on first access, and used as the red-light obstacle
    /// in Simulate. Later endpoint edits do not move it.
    /// </summary>
    IObstacle stopLine {
      get {
        if (this.m_stopLine == null) {
          this.m_stopLine = IntelligentDriver.CreateObstacle((this.m_p1 - this.m_p0).magnitude, 0, 0, 0, 0);
        }
        return this.m_stopLine;
      }
    }

    Vector3 m_p0;
    public Vector3 startPoint { get { return m_p0; } }
    
    Vector3 m_p1;
    public Vector3 endPoint { get { return m_p1; } }

    public bool clipped { get; private set; }

    public Color laneColor {
      get {
        // When Item1 of the override tuple is set, its colour replaces the stored lane colour for
        // drawing.
        if (this.m_overrideColor.Item1) {
          return this.m_overrideColor.Item2;
        }
        return this.m_laneColor;
      }
      set {
        this.m_laneColor = value;
      }
    }

    Color m_laneColor;
    
    /// <summary>
    /// Color to use when rendering lane gizmo
    /// Item1: if it's turned on
    /// Item2: color to use instead of Lane's color
    /// </summary>
    public (bool, Color) m_overrideColor;

    public virtual float arrowHeadLength { get { return 1; } }

    public int directionAngle {
      // Angle from start to end point, cached until an endpoint edit clears it. The rounded value
      // is reduced mod 360 again, so e.g. 359.6 rounds to 360 and is returned as 0.
      get {
        if (!m_directionAngle.HasValue) {
          m_directionAngle = MathHelper.GetAngle(m_p0, m_p1) % 360; 
        }
        return (int)Mathf.RoundToInt(m_directionAngle.Value) % 360;
      }
    }

    public Road road { get; set; }
    
    float? m_directionAngle;
    VehicleAgent m_exitingAgent;
    public VehicleAgent exitingAgent {
      get {
        return this.m_exitingAgent;
      }
      // Set when an agent leaves this lane for a further trip part. Until it changes, Simulate
      // treats that agent as an obstacle for the lane's front agent.
      set {
        this.m_exitingAgent = value;
      }
    }
    
    TrafficSystemManager m_trafficSystem;
    
    [SerializeField]
    int m_simulationId = -1;
    public int simulationId {
      get {
        return this.m_simulationId;
      }
      private set {
        m_simulationId = value;
      }
    }

    public bool allowSimpleSimulation;

    public bool isIndependent { get; protected set; }

    /// <summary>
    /// Static field storing the next lane id that will be assigned
    /// </summary>
    static ulong LANE_ID = 1;

    /// <summary>
    /// With i true, takes the next id from the counter and builds the full id from it. Constructors
    /// that restore laneData pass false so no id is consumed. The traffic system reference may be
    /// null if the dependency is not resolvable.
    /// </summary>
    Lane(bool i = true)
    {

      if (i)
      {
        laneId = LANE_ID++;
        m_fullLaneId = new LaneId(laneId, 0);
      }

      this.isActive = true;
      m_trafficSystem = DependencyResolver.Get<TrafficSystemManagerSystem>(true)?.trafficSystem;
    }

    protected Lane(Vector3 p0, Vector3 p1, bool i) : this(i)
    {
      Init(p0, p1, null);
    }

    public Lane(Vector3 p0, Vector3 p1) : this(true)
    {
      Init(p0, p1, null);
    }

    /// <summary>
    /// Copies a lane from its original (unclipped) endpoints under a new id; Clone reaches this
    /// constructor by reflection.
    /// </summary>
    public Lane(Lane lane, Road parentRoad) : this(true)
    {
      Init(lane.m_originalP0, lane.m_originalP1, parentRoad);
      this.laneColor = lane.laneColor;
    }

    public Lane(Vector3 p0, Vector3 p1, LaneData laneData) : this(p0, p1, false)
    {
      this.laneData = laneData;
    }

    private Lane(FullLaneData fullLaneData, Road parentRoad = null) : this(false)
    {
      Init((Vector3)fullLaneData.startPoint, (Vector3)fullLaneData.endPoint, parentRoad);
      this.laneData = fullLaneData.laneData;
    }

    /// <summary>
    /// Every constructor route passes through here. It sets both the original and the working
    /// endpoints, the agent list and the length; the colour starts as magenta.
    /// </summary>
    void Init(Vector3 p0, Vector3 p1, Road parentRoad)
    {
      this.m_originalP0 = p0;
      this.m_originalP1 = p1;
      this.m_p0 = p0;
      this.m_p1 = p1;
      this.road = parentRoad;
      this.laneColor = Color.magenta;
      this.m_agents = new List<VehicleAgent>(4);
      this.destination = (this.m_p1 - this.m_p0).magnitude;
    }

    #region Lane editing

    /// <summary>
    /// Moves the original end as well, so afterwards clipped can only reflect a start point that
    /// differs from its original. The cached direction and angle are cleared so they are
    /// recomputed.
    /// </summary>
    public void SetLaneEnd(Vector3 newEnd)
    {
      m_originalP1 = newEnd;
      this.m_p1 = newEnd;
      this.destination = (this.m_p1 - this.m_p0).magnitude;
      this.m_laneDirection = null;
      this.m_directionAngle = null;
      clipped = (m_p0 - m_originalP0).sqrMagnitude > 0.0001f
        || (m_p1 - m_originalP1).sqrMagnitude > 0.0001f;
    }

    /// <summary>
    /// Counterpart of SetLaneEnd: after this, clipped reflects only whether the end point still
    /// differs from its original.
    /// </summary>
    public void SetLaneStart(Vector3 newStart)
    {
      m_originalP0 = newStart;
      m_p0 = newStart;
      this.destination = (m_p1 - m_p0).magnitude;
      this.m_laneDirection = null;
      this.m_directionAngle = null;
      clipped = (m_p0 - m_originalP0).sqrMagnitude > 0.0001f 
        || (m_p1 - m_originalP1).sqrMagnitude > 0.0001f;
    }

    /// <summary>
    /// Replaces both originals and working endpoints. It leaves clipped unchanged.
    /// </summary>
    public void ModifyLane(Vector3 p0, Vector3 p1)
    {
      m_originalP0 = p0;
      m_originalP1 = p1;
      this.m_p0 = p0;
      this.m_p1 = p1;
      this.destination = (this.m_p1 - this.m_p0).magnitude;
      this.m_laneDirection = null;
      this.m_directionAngle = null;
    }

    public Vector3 direction
    {
      get
      {
        // Cached unit vector from start to end, cleared by the edit methods.
        if (!m_laneDirection.HasValue) { 
          m_laneDirection = (m_p1 - m_p0).normalized;
        }
        return m_laneDirection.Value;
      }
    }

    Vector3? m_laneDirection;

    #endregion

    public override void DrawDebugInfo(TrafficSystemManager.DebugDrawSettings drawSettings, float duration = 5, float yOffset = 0)
    {
      // A null drawSettings draws every lane. Otherwise the settings decide per lane.
      if (drawSettings != null && !drawSettings.ShouldDrawLane(this))
      {
        return;
      }

      Color barColor = (this.isActive ? laneColor : Color.black);
      Vector3 p0 = this.m_p0 + Vector3.up * yOffset;
      Vector3 p1 = this.m_p1 + Vector3.up * yOffset;
      
      // Head length is capped by the lane length but never below 1, e.g. a 0.5-long lane still
      // gets a head of 1. Inactive lanes are drawn black.
      DrawArrow.Solid(p0, p1 - p0, barColor, barColor, Mathf.Max(Mathf.Min(this.arrowHeadLength, this.destination), 1), 20);
    }

    /// <summary>
    /// Restores the chosen working endpoints from the originals and recomputes the length and the
    /// clipped flag. Calling it with neither flag does nothing.
    /// </summary>
    public void Reset(bool start, bool end = false)
    {
      if (!start && !end)
      {
        return;
      }
      if (start)
      {
        this.m_p0 = this.m_originalP0;
      }
      
      if (end)
      {
        this.m_p1 = this.m_originalP1;
      }
      
      destination = (m_p1 - m_p0).magnitude;
      
      clipped = (m_p0 - m_originalP0).sqrMagnitude > 0.0001f
        || (m_p1 - m_originalP1).sqrMagnitude > 0.0001f;
    }

    /// <summary>
    /// Intersects the original segment with the polygon in the XZ plane. Only when there is an
    /// intersection does it keep the endpoint farther from polygonBasePoint and move the other
    /// endpoint to the intersection nearest that far endpoint, keeping the moved point's Y.
    /// </summary>
    public void ClipWithPolygon(Vector3 polygonBasePoint, IList<Vector2> polygon)
    {
      Vector2 intersectionPoint = Vector2.zero;
      Vector2 v20 = Geometry.Utils.v2Fromv3(m_originalP0);
      Vector2 v21 = Geometry.Utils.v2Fromv3(m_originalP1);
      Vector2 zero = Geometry.Utils.v2Fromv3(polygonBasePoint);
      
      List<Vector2> intersections;
      if (Geometry.Utils.GetPolygonIntersectionWithLine(polygon, v20, v21, (v2) => v2, false, out intersections)) {        
        Vector2 nearestPoint;
        Vector2 d0 = v20 - zero;
        Vector2 d1 = v21 - zero;

        // The endpoint with the larger distance from the base point is chosen, despite the
        // variable name. On equal distances the end point is chosen.
        if (d0.sqrMagnitude > d1.sqrMagnitude) {
          nearestPoint = v20;
        } else {
          nearestPoint = v21;
        }
        
        bool p0IsClosest = nearestPoint == v20;

        float distance = float.MaxValue;
        for (int k = 0; k < intersections.Count; k++) {
          Vector2 diff = nearestPoint - intersections[k];
          // Uses >= so that among equally near intersections the later one in the list wins.
          if (distance >= diff.sqrMagnitude) {
            intersectionPoint = intersections[k];
            distance = diff.sqrMagnitude;
          }
        }
        
        if (p0IsClosest) {
          m_p1 = Geometry.Utils.v3Fromv2(intersectionPoint, m_p1.y);
        } else {
          m_p0 = Geometry.Utils.v3Fromv2(intersectionPoint, m_p0.y);
        }
        
        this.destination = (m_p1 - m_p0).magnitude;
        this.clipped = true;
      }
    }

    /// <summary>
    /// Sets the agent's parent before the position is derived. A negative positionOnLane projects
    /// the agent's world position onto the lane instead. The agent is appended unsorted; Simulate
    /// re-sorts by position.
    /// </summary>
    public virtual void AddTrafficAgent(TrafficAgent trafficAgent, float positionOnLane = -1, bool increaseOccupation = true)
    {
      trafficAgent.parent = this;

      if (this.recalculateLaneLoad) {
        this.laneLoad++;
      }

      // The cast assumes a VehicleAgent; any other TrafficAgent gives null here.
      VehicleAgent va = trafficAgent as VehicleAgent;
      va.position = positionOnLane >= 0 ? positionOnLane : GetDestinationForPoint(va.worldPosition);
      this.m_agents.Add(va);

      if (increaseOccupation) {
        laneOccupation += va.lengthOfOccupation;
      }

      // The first agent on an unregistered lane registers it, so Simulate gets called for it.
      if (this.simulationId == -1) {
        this.simulationId = this.m_trafficSystem.AddSimulatedLane(this);
      }
    }

    public virtual void RemoveTrafficAgent(VehicleAgent vehicleAgent)
    {
      // An empty list only clears the simulation id, without notifying the traffic system.
      if (this.m_agents.Count == 0) {
        this.simulationId = -1;
        return;
      }

      // Agents not on this lane are ignored, leaving occupation and registration untouched.
      if (!this.m_agents.Remove(vehicleAgent)) {
        return;
      }
      this.laneOccupation -= vehicleAgent.lengthOfOccupation;
      // Removing the last agent unregisters the lane, so an idle lane is not simulated.
      if (this.m_agents.Count == 0) {
        this.m_trafficSystem.RemoveSimulatedLane(this);
        this.simulationId = -1;
      }
    }

    /// <summary>
    /// Finds the lane and position lying partOffset behind the agent's position, stepping onto the
    /// previous or next lane when the point falls off this one. E.g. on a 10-long lane at position
    /// 2 with offset 5, the point is at -3; with a 20-long previous lane the result is (previous,
    /// 17). With no such lane the point is clamped to this lane's end.
    /// </summary>
    public (Lane, float) PositionAgentPart(VehicleAgent vehicleAgent, float partOffset)
    {
      if (partOffset == 0 || vehicleAgent.trip == null) {
        return (this, vehicleAgent.position);
      }
      float positionOnLane = vehicleAgent.position - partOffset;
      Lane atLane = this;

      if (positionOnLane < 0) {
        atLane = vehicleAgent.previousLane;

        if (atLane != null) {
          positionOnLane = atLane.destination + positionOnLane;
        } else {
          atLane = this;
          positionOnLane = 0;
        }
      } else if (positionOnLane > this.destination) {
        atLane = vehicleAgent.nextMovementLane;

        if (atLane != null) {
          positionOnLane -= this.destination;
        } else {
          atLane = this;
          positionOnLane = this.destination;
        }
      }
      return (atLane, positionOnLane);
    }

    /// <summary>
    /// Without a rotation offset or trip, the agent is placed directly from its position on this
    /// lane. Otherwise its position is mapped onto the previous or next lane when out of range, and
    /// the world point is shifted along the lane direction by rotationOffset, negated when moving
    /// backwards.
    /// </summary>
    public void PositionAgent(VehicleAgent vehicleAgent)
    {
      if (vehicleAgent.rotationOffset == 0 || vehicleAgent.trip == null) {
        vehicleAgent.direction = GetLaneDirection(vehicleAgent.position); 
        vehicleAgent.worldPosition = GetWorldPosition(vehicleAgent.position);
        return;
      }

      float positionOnLane = vehicleAgent.position;
      Lane atLane = this;

      if (positionOnLane < 0) {
        atLane = vehicleAgent.previousLane;

        if (atLane != null) {
          positionOnLane = vehicleAgent.GetDestinationForPrevLane() + positionOnLane;
        } else {
          atLane = this;
          positionOnLane = 0;
        }
      } else if (positionOnLane > this.destination) {
        atLane = vehicleAgent.nextMovementLane;

        if (atLane != null) {
          positionOnLane -= vehicleAgent.trip.currentLaneDestination;
        } else {
          atLane = this;
          positionOnLane = this.destination;
        }
      }

      float movingDirectionSign = vehicleAgent.movingDirection == VehicleAgent.MovingDirection.forward ? 1f : -1f;
      vehicleAgent.direction = atLane.GetLaneDirection(positionOnLane);
      vehicleAgent.worldPosition = atLane.GetWorldPosition(positionOnLane) + vehicleAgent.direction.normalized * (vehicleAgent.rotationOffset * movingDirectionSign);
    }

    /// <summary>
    /// Moves the agents on this lane forward by dt
    /// </summary>
    /// <param name="dt">time step</param>
    /// <param name="doLogic">if false and allowSimpleSimulation is set, agents are only moved by their velocity</param>
    public override void Simulate(float dt, bool doLogic)
    {
      int count = this.m_agents.Count;
      if (count == 0) {
        return;
      }
      // Ascending order puts the front-most agent last. Looping down from count-1 lets each agent
      // react to the already-updated agent ahead of it at i+1. It also keeps lower indices valid
      // when RemoveTrafficAgent drops the current agent.
      this.m_agents.Sort((x, y) => x.position.CompareTo(y.position));

      // Simple mode only integrates velocity and never lets positions go below 0; there are no
      // obstacles, signals or lane changes.
      if (!doLogic && this.allowSimpleSimulation)
      {
        for (int i = count - 1; i >= 0; i--)
        {
          VehicleAgent agent = this.m_agents[i];
          agent.position += (dt * agent.velocity);
          if (agent.position < 0)
          {
            agent.position = 0;
          }
        }
        return;
      }

      for (int i = count - 1; i >= 0; i--) {
        bool nextLaneOpen = true;

        VehicleAgent agent = this.m_agents[i];
        agent.nextObstacle = null;

        IObstacle closestObstacle = IntelligentDriver.FarAheadObstacle;
        float predictedPosition = 0;

        // A stopped agent gets no obstacle, which makes it brake at maxDeceleration further down.
        // Once its speed is effectively zero, hasStopped fires, and it does so on every step while
        // that holds.
        if (agent.stopped) {
          closestObstacle = null;
          if (Mathf.Abs(agent.velocity) <= float.Epsilon && agent.hasStopped != null) {
            agent.hasStopped.Invoke(agent);
          }
        } else if (i + 1 < this.m_agents.Count) {
          closestObstacle = this.m_agents[i + 1];
          agent.nextObstacle = this.m_agents[i + 1];
        } else {
          // Only the front-most agent reaches this branch and looks beyond the lane: at the
          // signal, at the exiting agent and at the next lane's state.
          Lane nextLane = agent.nextMovementLane;
          if (!this.green) {
            // On red, the lane is opened if the lane after the maneuver lane(s) has room. E.g.
            // with agent length 5 and a 30-long target lane, occupation 26 keeps it red because
            // 26+5 > 30, while occupation 20 passes if the rear of the target lane's last agent is
            // at least 5 in.
            if (nextLane is ManeuverLane) {
              Lane laneAfterManeuverLane = agent.trip.GetNextMovementLane(2);
              if (laneAfterManeuverLane is ManeuverLane) {
                laneAfterManeuverLane = agent.trip.GetNextMovementLane(3);
              }
              if (laneAfterManeuverLane != null) {
                float minSpacing = agent.lengthOfOccupation;
                this.green = minSpacing >= laneAfterManeuverLane.destination || !(laneAfterManeuverLane.laneOccupation + minSpacing > laneAfterManeuverLane.destination);
                if (this.green) {
                  VehicleAgent lastBlockingAgent = laneAfterManeuverLane.lastAgent;
                  if (lastBlockingAgent != null) {
                    this.green = agent.lengthOfOccupation <= lastBlockingAgent.position - lastBlockingAgent.length / 2f;
                  }
                }
              }
            } else if (nextLane == null && agent.trip.currentLaneIsLast) {
              this.green = true;
            }
          }

          if (this.exitingAgent != null && this.exitingAgent != agent) { 
            // The previous leaver is placed as an obstacle just past this lane's end, so the front
            // agent does not close on a vehicle still clearing the junction.
            closestObstacle = this.exitingAgent.AsObstacleWithOffset(this.destination - this.exitingAgent.length / 2f);
          } else {
            // An inactive next lane is taken by the agent when it is the trip's last lane, or by
            // capturing the next trip part when one exists. Otherwise the next lane is marked as
            // needing capture and, when the route leaves the current road, the signal goes red.
            if (nextLane != null && !nextLane.isActive) {
              Lane laneAfterManeuverLane = null;
              if (agent.trip.lastLane == nextLane) {
                nextLane.UseForTrip(agent);
              } else if (agent.trip.isNextRoutePartAvailable) {
                agent.CaptureNextTripPart();
              } else if (this.road != null) {
                laneAfterManeuverLane = agent.trip.GetNextMovementLane(2);
                if (laneAfterManeuverLane != null && laneAfterManeuverLane.road != agent.trip.currentMovementLane.road) {
                  this.green = false;
                  nextLaneOpen = true;
                }
                agent.requireTripPartCapture = true;
              }
              
              if (laneAfterManeuverLane == null) {
                 nextLaneOpen = nextLane.isActive;
              }
            } else {
              if (agent.requireTripPartCapture) {
                //Last captured lane but now we have another part of the trip, capture that part
                if (nextLane != null && nextLane.road == null && agent.trip.lastLane != nextLane && agent.trip.isNextRoutePartAvailable) {
                  //Fetch nextRoutePart
                  agent.CaptureNextTripPart();
                }
                
                // While a capture is pending, the agent may only proceed once the trip reports the
                // next lane as captured.
                nextLaneOpen = agent.trip.nextLaneCaptured;
              }
              
              if (nextLaneOpen) {
                float infrontOfVehicleWithPos;
                // The vehicle ahead on later lanes is projected into this lane's coordinates by
                // adding this lane's length to its reported position.
                VehicleAgent nextVehicleAgent = agent.GetNextVehicleAgent(out infrontOfVehicleWithPos);
                if (nextVehicleAgent != null && nextVehicleAgent != agent) {
                  closestObstacle = nextVehicleAgent.AsObstacleWithOffset(this.destination + infrontOfVehicleWithPos - nextVehicleAgent.length / 2f);
                  agent.nextObstacle = nextVehicleAgent;
                }
                agent.minBreakingDistance = IntelligentDriver.MinimumBreakingDistance(agent);
              }
            }
            
            // A lookahead point (position plus comfortable braking distance), used below to claim
            // the next lane early.
            predictedPosition = agent.position + IntelligentDriver.MinimumComfortBreakingDistance(agent);
          }
        }

        float currentLaneDestination = agent.trip.currentLaneDestination;
        
        float minimumReactionTime = 2f;
        float minimumSpacing = agent.minimumSpacing;

        // At the end of a trip that must stop, a virtual obstacle is put at the lane end with
        // reaction time and spacing zeroed, unless a real obstacle lies before it.
        if (agent.trip.currentLaneIsLast && agent.trip.stopAtTheEnd) {
          if (agent.nextObstacle == null || agent.nextObstacle.position > currentLaneDestination) {
            closestObstacle = IntelligentDriver.CreateObstacle(currentLaneDestination, 0f, 0f, 0f, -agent.length);
            minimumReactionTime = 0f;
            minimumSpacing = 0f;
          }
        }
        
        if (closestObstacle != null) {
          agent.acceleration = IntelligentDriver.Acceleration(agent, closestObstacle, minimumReactionTime, minimumSpacing);
        } else {
          agent.acceleration = -agent.maxDeceleration;
        }

        // On red, or when the next lane is not open, the agent's acceleration is capped by what it
        // takes to stop at the stop line with spacing 2.
        if (!this.green || !nextLaneOpen) {
          float value = IntelligentDriver.Acceleration(agent, this.stopLine, minimumReactionTime, 2f);
          agent.acceleration = Mathf.Min(agent.acceleration, value);
          if (!nextLaneOpen) {
            // block car so it isn't partially in this lane and the next lane.
            if (Mathf.Abs((agent.position + agent.length / 2f) - this.stopLine.position) <= 1f) {
              if (agent.length + agent.minimumSpacing >= this.destination) {
                agent.ReleasePrevLane(true);
              }
              if (agent.cantWaitForLane) {
                agent.laneWaitTime = 0;
                agent.nextMovementLane.isActive = true;
              } else {
                agent.laneWaitTime += TimeManager.deltaTime;
              }
            }
          }
        }
        
        if (closestObstacle != null) {
          // Keeps the agent behind the obstacle's rear edge: e.g. an obstacle at 30 of length 4
          // and an agent of length 4 cap the position at 26.
          agent.position = Mathf.Min(agent.position + dt * agent.velocity
            , closestObstacle.position - closestObstacle.length / 2f - agent.length / 2f);
        } else {
          agent.position = agent.position + dt * agent.velocity;
        }

        if (agent.position < 0) {
          agent.position = 0;
        }
        
        // Claims the next lane once the lookahead point plus half the agent length reaches the
        // lane end.
        if (this.green && nextLaneOpen && predictedPosition + agent.length / 2f >= this.destination) {
          // first capture the next lane and then release this lane if possible
          agent.WillEnterNextLane();
        }

        // has to be at the end to prevent issues with capturing requirements of last trip part
        agent.ReleasePrevLane(false);

        // Within 0.00001 of the trip's current lane end, the agent leaves: the signal is reset to
        // green, the agent is removed, it is kept as exitingAgent unless this was its last lane,
        // and the overshoot carries over, e.g. 50.3 on a 50 lane starts the next part at 0.3.
        if (currentLaneDestination - agent.position < 0.00001) {
          this.green = true;
          this.RemoveTrafficAgent(agent);
          if (!agent.trip.currentLaneIsLast) {
            this.exitingAgent = agent;
          }
          agent.StartNextTripPart(agent.position - currentLaneDestination);
        } else {
          // some safety method for calculating velocity vs. acceleration
          if (agent.acceleration > 0f) {
            //accelerate
            agent.velocity = Mathf.Clamp(agent.velocity + dt * agent.acceleration, 0f, agent.maxAllowedVelocity);
          } else {
            // Above the allowed speed, a mild brake request is replaced by comfortDeceleration but
            // not below the limit, e.g. speed 14, limit 10, comfort 2, dt 0.5 gives 13. Stronger
            // braking is applied as requested, down to 0.
            if (agent.velocity <= agent.maxAllowedVelocity) {
              agent.velocity = Mathf.Max(agent.velocity + dt * agent.acceleration, 0f);
            } else {
              if (agent.acceleration > -agent.comfortDeceleration) {
                agent.velocity = Mathf.Max(agent.velocity + dt * -agent.comfortDeceleration, agent.maxAllowedVelocity);
              } else {
                agent.velocity = Mathf.Max(agent.velocity + dt * agent.acceleration, 0f);
              }
            }
          }
          
          // A pending speed limit takes effect once the agent passes its slowdown point on this
          // lane.
          if (agent.velocityLimit.HasValue && !agent.useVelocityLimit) {
            VehicleAgent.DestinationOnLane slowdownDestination = agent.velocityLimit.Value.slowdownDestination;
            if (agent.position >= slowdownDestination.destination && slowdownDestination.laneId.IsIdOfLane(this)) {
              agent.useVelocityLimit = true;
            }
          }
        }
      }
    }

    /// <summary>
    /// Straight lanes have one direction at every position. Subclasses may vary it along the lane.
    /// </summary>
    public virtual Vector3 GetLaneDirection(float positionOnLane)
    {
      return direction;
    }

    public virtual Vector3 GetLerpPosition(float percentage)
    {
      return Vector3.Lerp(startPoint, endPoint, percentage);
    }

    /// <summary>
    /// Uses the clipped start point, so position 0 is the current start, not the original one.
    /// </summary>
    public virtual Vector3 GetWorldPosition(float positionOnLane)
    {
      return startPoint + direction * positionOnLane;
    }

    /// <summary>
    /// Measures from the original start point with the current direction.
    /// </summary>
    public virtual Vector3 GetUnclampedWorldPosition(float positionOnLane)
    {
      return originalStartPoint + direction * positionOnLane;
    }

    public virtual Vector3 GetWorldPosition(float positionOnLane, bool useClippedStartPoint)
    {
      if (useClippedStartPoint)
      {
        return startPoint + direction * positionOnLane;
      }
      else
      {
        return originalStartPoint + direction * positionOnLane;
      }
    }

    public bool ContainsDestination(float d)
    {
      return d >= 0 && d <= this.destination;
    }

    public virtual bool IsPointOnLane(Vector3 pointOnLane)
    {
      return Utils.IsPointOnLineSegment(this.startPoint.ToV2(), this.endPoint.ToV2(), pointOnLane.ToV2(), 0.001);
    }

    public float GetDestinationForPoint(Vector3 pointOnLane)
    {
      bool _;
      return GetDestinationForPoint(pointOnLane, out _);
    }

    public float GetDestinationForPoint(Vector3 pointOnLane, out bool positionIsOnLane)
    {
      return this.GetDestinationForPoint(pointOnLane, true, out positionIsOnLane);
    }

    /// <summary>
    /// A point on the lane gives its distance from the start. Otherwise it is projected onto the
    /// segment first. Only when the projection call returns false and clamp is off is the ratio
    /// scaled by the current length returned; the overloads above always clamp.
    /// </summary>
    public virtual float GetDestinationForPoint(Vector3 pointOnLane, bool clamp, out bool positionIsOnLane)
    {
      positionIsOnLane = IsPointOnLane(pointOnLane);

      float ratio;
      if (!positionIsOnLane && !Geometry.Utils.GetClosestPointOnLineSegment(this.startPoint, this.endPoint, pointOnLane, out pointOnLane, out ratio) && !clamp) {
        return ratio * this.destination;
      }
      return (pointOnLane - this.startPoint).magnitude;
    }

    public float GetUnclampedDestinationForPoint(Vector3 pointOnLane, out bool positionIsOnLane)
    {
      return this.GetUnclampedDestinationForPoint(pointOnLane, true, out positionIsOnLane);
    }

    /// <summary>
    /// Same as GetDestinationForPoint but tested against the original endpoints, while a returned
    /// ratio is still scaled by the current length.
    /// </summary>
    public virtual float GetUnclampedDestinationForPoint(Vector3 pointOnLane, bool clamp, out bool positionIsOnLane)
    {
      var p = (startPoint: this.originalStartPoint, endPoint: this.originalEndPoint);
      positionIsOnLane = Utils.IsPointOnLineSegment(p.startPoint.ToV2(), p.endPoint.ToV2(), pointOnLane.ToV2(), 0.001);

      float ratio;
      if (!positionIsOnLane && !Geometry.Utils.GetClosestPointOnLineSegment(p.startPoint, p.endPoint, pointOnLane, out pointOnLane, out ratio) && !clamp) {
        return ratio * this.destination;
      }
      return (pointOnLane - p.startPoint).magnitude;
    }

    /// <summary>
    /// Front-most agent: valid only while the list is in Simulate's ascending order.
    /// </summary>
    public VehicleAgent firstAgent {
      get {
        int count = this.m_agents.Count;
        return count <= 0 ? null : this.m_agents[count - 1];
      }
    }

    /// <summary>
    /// Rear-most agent, the first entry after Simulate's sort.
    /// </summary>
    public VehicleAgent lastAgent {
      get {
        int count = this.m_agents.Count;
        return count <= 0 ? null : this.m_agents[0];
      }
    }

    public virtual Vector3[] lanePath {
      get {
        return new Vector3[2]{this.m_p0, this.m_p1};
      }
    }

    /// <summary>
    /// A negative argument selects that endpoint of the lane instead of a computed position.
    /// </summary>
    public virtual Vector3[] GetLanePath(float startDestination, float endDestination)
    {
      Vector3[] path = new Vector3[2];
      if (startDestination >= 0f) {
        path[0] = GetWorldPosition(startDestination);
      } else {
        path[0] = this.m_p0;
      }
      if (endDestination >= 0f) {
        path[1] = GetWorldPosition(endDestination);
      } else {
        path[1] = this.m_p1;
      }
      return path;
    }

    public virtual bool NearestPointOnLane(Vector3 worldPoint, out Vector3 pointOnLane)
    {
      return Utils.GetClosestPointOnLineSegment(this.startPoint, this.endPoint, worldPoint, out pointOnLane);
    }

    /// <summary>
    /// Calls the runtime type's constructor taking a lane and a road, with a null road, so
    /// subclasses need such a constructor; the copy gets a fresh id.
    /// </summary>
    public Lane Clone()
    {
      return (Lane)Activator.CreateInstance(this.GetType(), this, null);
    }

    public Action<Lane, TrafficAgent> agentWillEnterLane;
    
    public void AgentWillEnterLane(TrafficAgent agent)
    {
      agentWillEnterLane?.Invoke(this, agent);
    }

    /// <summary>
    /// Independent lanes count their own load in UseForTrip and ReleaseAfterTrip instead of leaving
    /// it to the road.
    /// </summary>
    public void MarkAsIndependent()
    {
      this.isIndependent = true;
    }

    /// <summary>
    /// Restarts numbering at 1; an id of 0 in both id and id2 is what IsValid treats as invalid.
    /// </summary>
    public static void ResetLaneID()
    {
      LANE_ID = 1L;
    }

    public override object GetData()
    {
      return null;
    }

    /// <summary>
    /// Logs the current counters, then zeroes load and usage and deactivates the lane.
    /// </summary>
    public void ResetUsage()
    {
      Debug.Log($"laneLoad: {laneLoad} laneUsage: {laneUsage} isActive: {isActive}");
      laneLoad = 0;
      laneUsage = 0;
      isActive = false;
    }

    /// <summary>
    /// Lanes without a road, or marked independent, count the trip themselves; otherwise the road
    /// handles it.
    /// </summary>
    public virtual void UseForTrip(TrafficAgent ta)
    {
      if (road == null || isIndependent)
      {
        laneLoad++;
      }
      else
      {
        road.UseLaneForTrip(this);
      }
    }
    /// <summary>
    /// Mirrors UseForTrip. The laneLoad setter keeps the decremented load at 0 or above.
    /// </summary>
    public virtual void ReleaseAfterTrip(TrafficAgent ta)
    {
      if (road == null || isIndependent)
      {
        laneLoad--;
      } else
      {
        road?.ReleaseLaneAfterTrip(this);
      }
    }
  }
}
