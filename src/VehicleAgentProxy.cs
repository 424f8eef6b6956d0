/*
 * Links a Unity GameObject to a traffic-system vehicle agent. Awake takes the agent from a
 * MovableActor on the same object or creates one, then subscribes to its trip and simulation
 * events. While a trip runs, Update copies the agent's world position and heading onto the
 * transform, and registered parts are simulated and synced after the body. Engine sounds are
 * posted to the sound engine when a trip starts, resumes or finishes. Static helpers build an arc,
 * straight, arc route to a target pose from tangents between turning circles, and Save/Load store
 * agent and part data in one entity.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;
using TrafficSystem;
using static TrafficSystem.VehicleAgent;
using System.Collections.Generic;
using DrateLix.Attributes;
using Geometry;
using DrateLix.Utilities;
using ExtensionMethods;
using DrateLix.Time;
using DrateLix.Game.Staff;
using DrateLix.Game.Actions;

/// <summary>
/// Other components hand their parts to this proxy through RegisterPart, and the agent it holds is
/// exposed through trafficAgent.
/// </summary>
public class VehicleAgentProxy : MonoBehaviour, ISavable {

    public bool changeLaneTrafficLights = false;
    public bool changeNextLaneActiveState = false;
    public bool forceMovementToNextLane = false;

    public bool stopVehicle = false;

    public string engineType;

    /// <summary>
    /// Subclasses can return false to skip all engine sound events and the speed parameter update
    /// in EngineStarts, EngineStops and EngineVolumeUpdate.
    /// </summary>
    protected virtual bool isVehicle { get; } = true;

    public bool changeVehicleSpeed = false;

    /// <summary>
    /// Set whether this actor should trigger the new trips when the trip finished
    /// </summary>
    bool m_cycleTripBehaviour = false;
    bool createdVehicle = false;


    /// <summary>
    /// Unity maps serialized data stored under the name vehicleLength onto this field.
    /// SetupTrafficAgent and the vehicleLength setter copy it to the agent's length.
    /// </summary>
    [FormerlySerializedAs("vehicleLength")]
    [SerializeField]
    float m_vehicleLength = 6.8f;

    [SerializeField]
    float m_rotationOffset = 0;

    /// <summary>
    /// Turning radius used by the instance CreateTripToPoint and GetAllAgentWays overloads.
    /// FindSimplePathToPoint uses its own fixed radius of 5 instead.
    /// </summary>
    [SerializeField]
    float m_minTurnRadius = 5f;

    [SerializeField]
    float acceleration;

    /// <summary>
    /// Sent to the sound engine as the Plane_Speed parameter in EngineVolumeUpdate, but only while
    /// the agent has a trip.
    /// </summary>
    [SerializeField]
    float velocity;

    [SerializeField]
    float maxVelocity;

    [SerializeField, ShowOnly]
    double tripTime;

    /// <summary>
    /// Whether the vehicle has an agent trip
    /// </summary>
    [SerializeField]
    private bool hasTrip;

    /// <summary>
    /// Trip path
    /// </summary>
    [SerializeField, ConditionalField("hasTrip", true)]
    private TripPathValue currentTrip;

    /// <summary>
    /// For staff actors, pairs the start and stop sounds at parking so that each plays once per
    /// stay. Set by a start or resume and cleared by a finish at parking.
    /// </summary>
    private bool hasPlayedStartEngine = false;

    /// <summary>
    /// Filled only through RegisterPart. The order matters because the entity setter assigns saved
    /// part data by list index.
    /// </summary>
    List<IVehicleAgentPart> m_agentParts = new List<IVehicleAgentPart>();


    [ShowOnly]
    public float currentLanePosition;
    [ShowOnly]
    public float currentLaneDestination;
    [ShowOnly]
    public string currentLaneId = "-";
    [ShowOnly]
    public string currentTripProgress = "-/-";
    [ShowOnly]
    public string nextAgentName = "";

    [ShowOnly]
    public string prevLane;

    [ShowOnly]
    public bool requireTripPartCapture;

    /// <summary>
    /// Cached save snapshot. It is created on the first read of entity and refreshed on each later
    /// read.
    /// </summary>
    VehicleAgentProxyEntity m_entity;

    // Utility fields
    [SerializeField, InspectorButton("SetupParts")]
    private bool m_setupParts;

    [SerializeField, InspectorButton("ResetAgentParts")]
    private bool m_reset;

    [SerializeField, InspectorButton("CalculatePathToPoint")]
    private bool m_calcPath;

    [SerializeField, InspectorButton("ResetTripPartCapture")]
    private bool m_resetTripPartCapture;

    [SerializeField, InspectorButton("DisplayTripDestination")]
    private bool m_displayTripDestination;

    /// <summary>
    /// Holds the point list from the latest CalculatePathToPoint call.
    /// </summary>
    Vector3[] m_pathToPoint;

    /// <summary>
    /// Target point shared by the path helpers. m_pathDestinationDirection holds the target heading
    /// as Euler angles.
    /// </summary>
    [SerializeField, PositionHandle(true)]
    Vector3 m_pathDestination;
    [SerializeField]
    Vector3 m_pathDestinationDirection;

    /// <summary>
    /// When true, NewTripStarted keeps the five most recent trips in m_trips, newest first.
    /// </summary>
    [SerializeField]
    bool m_collectTrips;

    /// <summary>
    /// Inspector view of one lane span, storing the lane's key points so they can be shown next to
    /// it.
    /// </summary>
    [Serializable]
    struct TripLane
    {
        public LaneSpan span;

        public TripLane(LaneSpan laneSpan) {
            this.span = laneSpan;
            this.m_highlightLane = false;

            // Maneuver lanes give start, end and controlPoint1, plus controlPoint2 when it is set
            // (3 or 4 points). Arc lanes give start, end and circle center. Plain lanes give start
            // and end. Any other lane leaves points null.
            switch (laneSpan.lane) {
                case ManeuverLane maneuverLane:
                    points = maneuverLane.controlPoint2 != null ? new[] { maneuverLane.startPoint, maneuverLane.endPoint, maneuverLane.controlPoint1, (Vector3)maneuverLane.controlPoint2 } : new[] { maneuverLane.startPoint, maneuverLane.endPoint, maneuverLane.controlPoint1 };
                    break;
                case ArcLane arcLane:
                    points = new[] { arcLane.startPoint, arcLane.endPoint,  arcLane.circle.center.ToV3() };
                    break;
                case Lane lane:
                    points = new[] { lane.startPoint, lane.endPoint };
                    break;
                default:
                    points = null;
                    break;
            }

        }

        private Vector3[] points;

        [SerializeField, InspectorButton("HighlightLane", ButtonWidth = 150)]
        private bool m_highlightLane;

        /// <summary>
        /// Hands the lane to the traffic manager, which holds it as the highlighted lane.
        /// </summary>
        public void HighlightLane() {
            DependencyResolver.Get<TrafficSystemManagerSystem>().highlightedLane = this.span.lane;
        }
    }

    /// <summary>
    /// Inspector snapshot of one trip: one TripLane per lane span, plus the info strings passed
    /// with the trip.
    /// </summary>
    [Serializable]
    struct TripPath
    {
        public TripLane[] m_tripLanes;

        /// <summary>
        /// Called when inspector button is pressed.
        /// </summary>
        [SerializeField, InspectorButton("ShowPath", ButtonWidth = 150)]
        private bool m_highlightTrip;
        
        public string[] m_source;

        TrafficSystem.Trip m_trip;

        /// <summary>
        /// Builds one TripLane for each entry of trip.tripData.lanes. source can be null, and
        /// Update passes null.
        /// </summary>
        public TripPath(TrafficSystem.Trip trip, string[] source) {
            this.m_trip = trip;
            this.m_highlightTrip = false;
            this.m_source = source;

            m_tripLanes = new TripLane[trip.tripData.lanes.Length];
            var index = 0;
            foreach (var tripData in trip.tripData.lanes) {
                m_tripLanes[index++] = new TripLane(tripData);
            }
        }

        /// <summary>
        /// Sets the trip as the manager's highlighted trip and asks the manager to draw its mesh.
        /// </summary>
        public void ShowPath() {
            Debug.Log("ShowPath");


            var trafficSystemManager = DependencyResolver.Get<TrafficSystemManagerSystem>();

            trafficSystemManager.highlightedTrip = this.m_trip;
            trafficSystemManager.DrawHighlightedTripMesh();
        }
    }

	/// <summary>
	/// Reference wrapper that lets Update see whether the inspector trip snapshot has been filled,
	/// through hasValue.
	/// </summary>
	[Serializable]
	class  TripPathValue
	{
		[HideInInspector]
		public bool hasValue;
		public TripPath tripPath;
	}

    [SerializeField]
    List<TripPath> m_trips;

    [SerializeField]
    bool m_drawFrontAndBackPoints;

    /// <summary>
    /// True until Start runs or Load is called. Load clears it first so that Start does not run
    /// part Setup on a restored agent.
    /// </summary>
    bool m_newAgent = true;

    public TrafficSystem.VehicleAgent trafficAgent { get; private set; }

    /// <summary>
    /// The setter also repositions the agent on its current lane, so a new offset shows at once
    /// instead of on the next movement step.
    /// </summary>
    public float rotationOffset {
        get => m_rotationOffset;
        set {
            m_rotationOffset = value;
            if (trafficAgent == null) return;

            trafficAgent.rotationOffset = m_rotationOffset;
            trafficAgent.currentMovementLane?.PositionAgent(trafficAgent);
        }
    }

    public float minTurnRadius {
        get => m_minTurnRadius;
    }

    public float vehicleLength
    {
        get { return m_vehicleLength; }
        set
        {
            m_vehicleLength = value;
            if (trafficAgent != null)
            {
                trafficAgent.length = m_vehicleLength;
            }
        }
    }

    /// <summary>
    /// The getter builds the snapshot or refreshes the cached one. The setter applies loaded data
    /// to the agent, then to the parts by index, so the saved part list must have at least as many
    /// entries as there are registered parts.
    /// </summary>
    VehicleAgentProxyEntity entity {
        get {
            if (m_entity != null)
                return m_entity.Update(this);
            else
                return m_entity = new VehicleAgentProxyEntity(this);
        }
        set {
            m_entity = value;

            trafficAgent.SetupWithData(m_entity.vehicleAgentData);

            var index = 0;
            foreach(var part in m_agentParts) {
                part.partData = m_entity.agentPartsData[index++];
            }
        }
    }

    public Vector3 pathDestination { get => m_pathDestination; set => m_pathDestination = value; }
    public Vector3 pathDestinationDirection { get => m_pathDestinationDirection; set => m_pathDestinationDirection = value; }

    /// <summary>
    /// Takes or creates the agent before Start, so trafficAgent is set when parts register and set
    /// up.
    /// </summary>
    protected virtual void Awake() {
        // Proxy is the only interface to a traffic agent so it creates either a new one or gets one from Mover
        MovableActor agent = GetComponent<MovableActor>();
        // A new agent is created when there is no MovableActor or it has no agent yet.
        if (agent == null || agent.trafficAgent == null)
            trafficAgent = CreateTrafficAgent();
        else
            trafficAgent = agent.trafficAgent;

        SetupTrafficAgent(trafficAgent);

        // These four handlers are removed again in OnDestroy.
        trafficAgent.newTripStarted += NewTripStarted;
        trafficAgent.tripFinishedEvent += tripFinished;
		trafficAgent.simulationUpdateDelegate += SimulationUpdateDelegate;
        trafficAgent.tripResumed += tripResumed;

        // Falls back to a default engine name so the sound event names built from engineType are
        // never left blank.
        if (engineType == null || engineType == "") {
            engineType = "Early_Truck";
        }
    }


    /// <summary>
    /// Detaches from the agent's events and posts the engine's Stop event. Awake already replaced
    /// null or empty names, so the check here only catches an empty string assigned later.
    /// </summary>
    private void OnDestroy() {


        trafficAgent.newTripStarted -= NewTripStarted;
        trafficAgent.tripResumed -= tripResumed;
        trafficAgent.tripFinishedEvent -= tripFinished;
        trafficAgent.simulationUpdateDelegate -= SimulationUpdateDelegate;

        if (engineType == "") {
            Debug.Log("_Stop It is null!");
            engineType = "Early_Truck";
        }
        AkSoundEngine.PostEvent($"Play_{engineType}_Stop", gameObject);
    }

    /// <summary>
    /// Agents registered with AirfieldStaffManager get the start sound only at parking and only
    /// when it has not played yet. Every other agent gets it on every new trip.
    /// </summary>
    void NewTripStarted(TrafficSystem.Trip trip, string[] infos) {

        if (DependencyResolver.Has<AirfieldStaffManager>() && DependencyResolver.Get<AirfieldStaffManager>().TryGet(trafficAgent.actorId, out var actor)) {
            if (actor.isAtParking && hasPlayedStartEngine == false) {
                EngineStarts();
                hasPlayedStartEngine = true;
            }
        }
        else {
            EngineStarts();
        }
        
        // Newest trip goes first. Once a sixth is added, the oldest at the end is dropped.
        if (m_collectTrips == false) return;
        m_trips.Insert(0, new TripPath(trip, infos));
        if (m_trips.Count > 5) m_trips.RemoveAt(m_trips.Count - 1);
    }

    /// <summary>
    /// A resumed trip always plays the start sound and marks it as played, whatever the parking
    /// state.
    /// </summary>
    private void tripResumed(Trip resumedTrip) {
        EngineStarts();
        hasPlayedStartEngine = true;
    }

    /// <summary>
    /// Mirrors NewTripStarted for the stop sound. The final pose is then synced, because Update
    /// stops syncing once the trip is gone.
    /// </summary>
    protected virtual void tripFinished(Trip finishedTrip) {
        

        if (DependencyResolver.Has<AirfieldStaffManager>() && DependencyResolver.Get<AirfieldStaffManager>().TryGet(trafficAgent.actorId, out var actor)) {
            if (actor.isAtParking && hasPlayedStartEngine) {
                EngineStops();
                hasPlayedStartEngine = false;
            }
        }
        else {
            EngineStops();
        }
        SyncTransform();

        // When cycling is enabled, the manager is asked to create the next trip right away.
        if (m_cycleTripBehaviour)
            DependencyResolver.Get<TrafficSystemManagerSystem>()
                              .CreateTripToStartForAgent(trafficAgent);
    }

    /// <summary>
    /// Runs on each simulation tick of the agent. Parts are simulated only while a trip exists.
    /// </summary>
    private void SimulationUpdateDelegate()
    {
        if (trafficAgent.trip != null)
        {
            foreach (var part in m_agentParts)
            {
                part.Simulate();
            }
        }
    }

    /// <summary>
    /// Parts registered before Start get Setup once here. Restored agents skip it because Load
    /// cleared m_newAgent.
    /// </summary>
    void Start() {
        if (m_newAgent) {
            foreach (var part in m_agentParts) {
                part.Setup(trafficAgent);
            }
        }
        m_newAgent = false;
    }

    /// <summary>
    /// Inspector helper that runs Setup on every part again and draws its debug points.
    /// </summary>
    void SetupParts() {
        foreach (var part in m_agentParts) {
            part.Setup(trafficAgent);
            part.DrawPoints();
        }
    }

    /// <summary>
    /// Subclasses can override this to supply another agent.
    /// </summary>
    protected virtual TrafficSystem.VehicleAgent CreateTrafficAgent() {
        return new TrafficSystem.VehicleAgent(4ul, false);
    }

    protected virtual void SetupTrafficAgent(TrafficSystem.VehicleAgent vehicleAgent) {
        vehicleAgent.length = vehicleLength;
        vehicleAgent.rotationOffset = rotationOffset;
    }

    /// <summary>
    /// If the game is paused, a pause event follows the start event so the new engine sound does
    /// not play during the pause.
    /// </summary>
    void EngineStarts() {
        if (isVehicle) {
            AkSoundEngine.PostEvent($"Play_{engineType}_Start", gameObject);
            if (TimeManager.isPaused) {
                AkSoundEngine.PostEvent("Set_Pause_NoSound", gameObject);
            }
        }
    }

    void EngineStops() {
        if (isVehicle) {
            AkSoundEngine.PostEvent($"Play_{engineType}_Stop", gameObject);
        }
    }

    /// <summary>
    /// Does nothing for non-vehicles or agents without a trip.
    /// </summary>
    void EngineVolumeUpdate() {
        if (!isVehicle) {
            return;
        }
        if (trafficAgent.trip != null) {
            AkSoundEngine.SetRTPCValue("Plane_Speed", velocity, gameObject);
        }
    }

    /// <summary>
    /// hasTrip mirrors the agent state for the inspector. Without a trip, the transform is left
    /// where it is.
    /// </summary>
    void Update() {
        EngineVolumeUpdate();

        hasTrip = trafficAgent.trip != null;
        if (hasTrip == false) return;


        // Fills the inspector snapshot when a trip is present and hasValue is still false.
        if (currentTrip != null && currentTrip.hasValue == false) {
            currentTrip.tripPath = new TripPath(trafficAgent.trip, null);
            currentTrip.hasValue = true;
        }


        SyncTransform();
    }
    
    /// <summary>
    /// Faces along the agent's direction when moving forward and against it otherwise.
    /// SyncWithMoverTransform applies the same rule in reverse, so the two round-trip. Parts sync
    /// after the body.
    /// </summary>
    public virtual void SyncTransform() {
        transform.position = trafficAgent.worldPosition;
        transform.rotation = Quaternion.LookRotation((trafficAgent.movingDirection == MovingDirection.forward) ? trafficAgent.direction : -trafficAgent.direction);
        foreach (var part in m_agentParts)
        {
            part.SyncTransform();
        }
    }

    void DrawTripDebug(Trip trip) {

    }

    void OnDrawGizmosSelected() {

    }


    /// <summary>
    /// Passes the current agent to the part right away. Setup happens later in Start or SetupParts.
    /// </summary>
    public void RegisterPart(IVehicleAgentPart agentPart) {
        this.m_agentParts.Add(agentPart);
        agentPart.SetVehicleAgent(trafficAgent);
    }

    /// <summary>
    /// Inspector helper that resets each part and moves it back into place.
    /// </summary>
    public void ResetAgentParts() {
        foreach (var part in m_agentParts) {
            part.Reset();
            part.SyncTransform();
        }
    }

    /// <summary>
    /// Reverse of SyncTransform: the transform drives the agent. All parts are simulated first,
    /// then all are synced, so no part syncs against a neighbour that has not been simulated yet.
    /// </summary>
    public void SyncWithMoverTransform() {
        if (trafficAgent == null) return;

        trafficAgent.worldPosition = transform.position;
        trafficAgent.direction = (trafficAgent.movingDirection == MovingDirection.forward) ? transform.forward : -transform.forward;
        foreach (var part in m_agentParts)
            part.Simulate();
        foreach(var part in m_agentParts)
            part.SyncTransform();
    }

    public void CalculatePathToPoint() {
        m_pathToPoint = FindSimplePathToPoint();
    }

    /// <summary>
    /// Clears the agent's flag that asks for a trip part to be captured.
    /// </summary>
    public void ResetTripPartCapture() {
        trafficAgent.requireTripPartCapture = false;
    }

    /// <summary>
    /// Needs an ActorWithAction component on this object. A cross is drawn only when its current
    /// action is an ActionMoveTS.
    /// </summary>
    public void DisplayTripDestination() {
        if(gameObject.GetComponent<ActorWithAction>().currentAction is ActionMoveTS moveAction) {
            MeshClipper.DrawCross((Vector3)moveAction.entity.pathInfo.toPosition, 20, Color.cyan, 10f);
        }
    }

    /// <summary>
    /// Uses the agent's position when an agent exists, otherwise the transform's position.
    /// </summary>
    Vector3[] FindSimplePathToPoint(Vector3 startDirection, bool drawTurnCircles = false) {
        return FindSimplePathToPoint(trafficAgent?.worldPosition ?? transform.position, startDirection, drawTurnCircles);
    }

    /// <summary>
    /// Places one turning circle on each side of the start and of the destination. With R = 5 the
    /// two start centers lie 10 apart along the perpendicular to the heading. For each of the four
    /// circle pairs, a tangent gives a route cost of arc plus line plus arc.
    /// </summary>
    Vector3[] FindSimplePathToPoint(Vector3 agentPosition, Vector3 startDirection, bool drawTurnCircles = false) {
        var R = 5f;
        
        var pathDestinationForward = Vector2.Perpendicular((Quaternion.Euler(m_pathDestinationDirection) * Vector3.forward).ToV2()).ToV3();
        var destinationCircleCenter = m_pathDestination + pathDestinationForward * R;
        var destinationCircleCenter2 = m_pathDestination
                                     - pathDestinationForward * R;

        Circle destinationCircleCCW = new Circle(destinationCircleCenter.ToV2(), Circle.Direction.CCW, R);
        Circle destinationCircleCW = new Circle(destinationCircleCenter2.ToV2(), Circle.Direction.CW, R);

        var startForward = Vector2.Perpendicular(startDirection.ToV2()).ToV3();
        var startingCircleCenter = agentPosition + startForward * R;
        var startingCircleCenter2 = agentPosition - startForward * R;
        Circle startingCircleCCW = new Circle(startingCircleCenter.ToV2(), Circle.Direction.CCW, R);
        Circle startingCircleCW = new Circle(startingCircleCenter2.ToV2(), Circle.Direction.CW, R);

        // Pairs turning the same way use the outer tangent and pairs turning opposite ways use the
        // inner tangent. The colors are not read in this method.
        List<(Circle start, Circle end, bool innerTangent, Color color)> tangentTypes = new List<(Circle, Circle, bool, Color)>(4)
        {
            (startingCircleCCW, destinationCircleCCW, false, Color.red),
            (startingCircleCCW, destinationCircleCW, true, Color.green),
            (startingCircleCW, destinationCircleCW, false, Color.blue),
            (startingCircleCW, destinationCircleCCW, true, Color.black)
        };

        LineSegment segment = new LineSegment();

        float minDist = float.MaxValue;

        List<Vector3> path = new List<Vector3>();

        for (int i = 0; i < tangentTypes.Count; i++) {
            var types = tangentTypes[i];
            if ((types.innerTangent ? types.start.inner_tangent_to(types.end, ref segment) : types.start.outer_tangent_to(types.end, ref segment))) {
                var res = types.start.ArcLength(agentPosition.ToV2(), segment.start) +
                          types.end.ArcLength(segment.end, m_pathDestination.ToV2()) +
                          segment.length;

                // Because of >=, a later pair wins ties. If no pair yields a tangent, the returned
                // array is empty.
                if (minDist >= res) {
                    path.Clear();

                    path.AddRange(types.start.GenerateArc(agentPosition.ToV2(), segment.start));
                    path.Add(segment.start.ToV3(0));
                    path.Add(segment.end.ToV3(0));
                    path.AddRange(types.end.GenerateArc(segment.end, m_pathDestination.ToV2()));
                    minDist = res;
                }
            }
        }
        return path.ToArray();
    }

    /// <summary>
    /// Uses the agent's direction when an agent exists, otherwise transform.forward.
    /// </summary>
    Vector3[] FindSimplePathToPoint(bool drawTurnCircles = false) { 
        return FindSimplePathToPoint(trafficAgent?.direction ?? transform.forward, drawTurnCircles);
    }

    /// <summary>
    /// Reads both directions as Euler angles, not as direction vectors.
    /// </summary>
    public static List<AgentWay> GetAllWaysToPoint(Vector3 agentPosition, Vector3 startDirection, Vector3 destinationPoint, Vector3 destinationDirection, float minimumTurnRadius) {
        return GetAllWaysToPoint(agentPosition, Quaternion.Euler(startDirection), destinationPoint, Quaternion.Euler(destinationDirection), minimumTurnRadius);
    }

    public static List<AgentWay> GetAllWaysToPoint(Vector3 agentPosition, Quaternion startDirection, Vector3 destinationPoint, Quaternion destinationDirection, float minimumTurnRadius) {
        var ways = new List<AgentWay>(4);
        return GetAllWaysToPoint(agentPosition, startDirection, destinationPoint, destinationDirection, minimumTurnRadius, ref ways);
    }

    /// <summary>
    /// Appends up to four ways to the caller's list without clearing it, then returns that same
    /// list. Reusing a list across calls therefore collects the ways of every call.
    /// </summary>
    public static List<AgentWay> GetAllWaysToPoint(Vector3 agentPosition, Quaternion startDirection, Vector3 destinationPoint, Quaternion destinationDirection, float minimumTurnRadius, ref List<AgentWay> ways) {
        var R = minimumTurnRadius;

        // The radius comes from the caller here, unlike the fixed 5 in FindSimplePathToPoint.
        var pathDestinationForward = Vector2.Perpendicular((destinationDirection * Vector3.forward).ToV2()).ToV3();
        var destinationCircleCenter = destinationPoint + pathDestinationForward * R;
        var destinationCircleCenter2 = destinationPoint
                                     - pathDestinationForward * R;

        Circle destinationCircleCCW = new Circle(destinationCircleCenter.ToV2(), Circle.Direction.CCW, R);
        Circle destinationCircleCW = new Circle(destinationCircleCenter2.ToV2(), Circle.Direction.CW, R);

        var startForward = Vector2.Perpendicular((startDirection * Vector3.forward).ToV2()).ToV3();
        var startingCircleCenter = agentPosition + startForward * R;
        var startingCircleCenter2 = agentPosition - startForward * R;
        Circle startingCircleCCW = new Circle(startingCircleCenter.ToV2(), Circle.Direction.CCW, R);
        Circle startingCircleCW = new Circle(startingCircleCenter2.ToV2(), Circle.Direction.CW, R);

        List<(Circle start, Circle end, bool innerTangent, Color color)> tangentTypes = new List<(Circle, Circle, bool, Color)>(4)
        {
            (startingCircleCCW, destinationCircleCCW, false, Color.red),
            (startingCircleCCW, destinationCircleCW, true, Color.green),
            (startingCircleCW, destinationCircleCW, false, Color.blue),
            (startingCircleCW, destinationCircleCCW, true, Color.black)
        };

        LineSegment segment = new LineSegment();

        for (int i = 0; i < tangentTypes.Count; i++) {
            var types = tangentTypes[i];
            if ((types.innerTangent ? types.start.inner_tangent_to(types.end, ref segment) : types.start.outer_tangent_to(types.end, ref segment))) {

                var way = new AgentWay(agentPosition, destinationPoint, types.innerTangent, types.start, types.end, segment.start.ToV3(), segment.end.ToV3());
                ways.Add(way);
            }
        }

        return ways;
    }

    /// <summary>
    /// One candidate route: an arc on startCircle, a straight tangent from lineStart to lineEnd,
    /// then an arc on endCircle.
    /// </summary>
    public class AgentWay
    {
		public Vector3 startPoint;
		public Vector3 endPoint;
		public Vector3 lineStart;
		public Vector3 lineEnd;

		public Circle.Data startCircle;
		public Circle.Data endCircle;

		public bool innerTangent;

        public float length { get; }

        /// <summary>
        /// Builds a new list of three lanes on each access, in driving order.
        /// </summary>
        public List<Lane> lanes => new List<Lane>()
        {
            new ArcLane(startPoint, lineStart, ((Vector2)startCircle.center).ToV3(), startCircle.direction, startCircle.radius),
            new Lane(lineStart, lineEnd),
            new ArcLane(lineEnd, endPoint, ((Vector2)endCircle.center).ToV3(), endCircle.direction, endCircle.radius)
        };

        public AgentWay(Vector3 startPoint, Vector3 endPoint, bool innerTangent, Circle startCircle, Circle endCircle, Vector3 lineStart, Vector3 lineEnd) {
            this.startPoint = startPoint;
            this.endPoint = endPoint;
            this.innerTangent = innerTangent;
            this.startCircle = startCircle.data;
            this.endCircle = endCircle.data;
            this.lineStart = lineStart;
            this.lineEnd = lineEnd;

            // Total route length: straight tangent length plus both arc lengths. GetShortestWay
            // compares these values.
            length = (lineEnd - lineStart).magnitude
                   + startCircle.ArcLength(startPoint.ToV2(), lineStart.ToV2())
                   + endCircle.ArcLength(lineEnd.ToV2(), endPoint.ToV2());
        }

        /// <summary>
        /// Checks the start arc, the straight part, then the end arc, and returns on the first hit.
        /// A hit on the straight part also draws a debug cross at the intersection.
        /// </summary>
        public bool IntersectLineSegment(Vector2 p1, Vector2 p2) {

            if (Utils.ArcIntersectsLineSegment(this.startPoint.ToV2(), this.lineStart.ToV2(), this.startCircle, p1, p2)) {
                return true;
            }

            if (Utils.GetLineSegmentsIntersection(this.lineStart.ToV2(), this.lineEnd.ToV2(), p1, p2, out var a)) {

                MeshClipper.DrawCross(a, 0f, 2f, Color.red, 2f);
                return true;
            }

            return Utils.ArcIntersectsLineSegment(this.lineEnd.ToV2(), this.endPoint.ToV2(), this.endCircle, p1, p2);
        }

        /// <summary>
        /// For a closed polygon the first edge runs from the last vertex to the first. For a
        /// triangle that gives edges (2,0), (0,1), (1,2), while open gives only (0,1) and (1,2). An
        /// empty list checks nothing and returns false.
        /// </summary>
        public bool IntersectPolygon(IList<Vector3> polygon, bool closed) {
            int a = 0, b = 1;
            if (closed) {
                a = polygon.Count - 1;
                b = 0;
            }

            while (b < polygon.Count) {
				if (this.IntersectLineSegment(polygon[a].ToV2(), polygon[b].ToV2())) return true;

				a = b;
				b = b + 1;
			}

            return false;
        }
    }

    /// <summary>
    /// Skips ways whose length is at or below the limit, so a limit of 0 drops zero-length ways.
    /// Among the rest, the shortest wins and a later way wins ties. Returns null when none qualify.
    /// </summary>
    public static AgentWay GetShortestWay(List<AgentWay> ways, float shortestWayLimit) {
        AgentWay way = null;

        float minLength = float.MaxValue;
        for (int i = 0; i < ways.Count; i++) {


            if (ways[i].length <= shortestWayLimit) {
                continue;
            }

            if (minLength >= ways[i].length) {
                way = ways[i];
                minLength = way.length;
            }
        }

        return way;
    }

    public static AgentWay GetShortestWay(List<AgentWay> ways) { return GetShortestWay(ways, 0); }

    /// <summary>
    /// Returns null when there are no tangent ways or none passes the length filter. Otherwise
    /// returns the three lanes of the shortest way.
    /// </summary>
    public static List<Lane> CreateTripToPoint(Vector3 agentPosition, Quaternion startDirection, Vector3 destinationPoint, Quaternion destinationDirection, float minimumTurnRadius) {
        var ways = GetAllWaysToPoint(agentPosition, startDirection, destinationPoint, destinationDirection, minimumTurnRadius);

        if (ways.Count == 0) return null;
        return GetShortestWay(ways)?.lanes;
    }

    /// <summary>
    /// Both directions are read as Euler angles.
    /// </summary>
    public static List<Lane> CreateTripToPoint(Vector3 agentPosition, Vector3 startDirection, Vector3 destinationPoint, Vector3 destinationDirection, float minimumTurnRadius) {
        return CreateTripToPoint(agentPosition, Quaternion.Euler(startDirection), destinationPoint, Quaternion.Euler(destinationDirection), minimumTurnRadius);
    }

    public List<Lane> CreateTripToPoint(Vector3 agentPosition, Vector3 startDirection) {
        return CreateTripToPoint(agentPosition, startDirection, m_pathDestination, m_pathDestinationDirection, minTurnRadius);
    }

    /// <summary>
    /// startDirection is read as Euler angles, while the parameterless overload below builds its
    /// rotation from a direction vector.
    /// </summary>
    public List<Lane> CreateTripToPoint(Vector3 startDirection) {
        return CreateTripToPoint(trafficAgent?.worldPosition ?? transform.position, startDirection);
    }
    
    /// <summary>
    /// Builds the start rotation from the agent's direction, falling back to the transform when
    /// there is no agent.
    /// </summary>
    public List<Lane> CreateTripToPoint() {
        return CreateTripToPoint(trafficAgent?.worldPosition ?? transform.position, Quaternion.LookRotation(trafficAgent?.direction ?? transform.forward), m_pathDestination, Quaternion.Euler(m_pathDestinationDirection), minTurnRadius);
    }

    /// <summary>
    /// Same inputs as CreateTripToPoint(), but returns every candidate way instead of the shortest
    /// one's lanes.
    /// </summary>
    public List<AgentWay> GetAllAgentWays() {
        return GetAllWaysToPoint(trafficAgent?.worldPosition ?? transform.position, Quaternion.LookRotation(trafficAgent?.direction ?? transform.forward), m_pathDestination, Quaternion.Euler(m_pathDestinationDirection), minTurnRadius);
    }

    ////////////////////////////////////////////////////
    // Saving

    public string savableName => GetType().FullName;

    public void Create() { }

    /// <summary>
    /// Reading entity refreshes the snapshot from the current agent and parts before it is
    /// returned.
    /// </summary>
    public GlobalEntity Save() {
        return entity;
    }

    public void Loaded(GlobalEntity savedEntity) { }

    public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;

    /// <summary>
    /// Clears m_newAgent before applying data, so Start later leaves the restored parts as they
    /// are.
    /// </summary>
    public void Load(GlobalEntity savedEntity) {
        m_newAgent = false;
        entity = (VehicleAgentProxyEntity)savedEntity;
    }

    /// <summary>
    /// Save record holding the agent's data and each registered part's data, in registration order.
    /// </summary>
    [Serializable]
    class VehicleAgentProxyEntity : GlobalEntity
    {
        public TrafficSystem.VehicleAgent.VehicleAgentData vehicleAgentData;
        public List<TrafficSystem.VehicleAgentPartData> agentPartsData;
        public VehicleAgentProxyEntity(VehicleAgentProxy agentProxy) {
            this.vehicleAgentData = agentProxy.trafficAgent.vehicleAgentData;
            this.agentPartsData = new List<VehicleAgentPartData>();
            foreach(var part in agentProxy.m_agentParts) {
                this.agentPartsData.Add(part.partData);
            }
        }

        /// <summary>
        /// Refills the same instance in place, clearing the old part list first so entries are not
        /// duplicated.
        /// </summary>
        public VehicleAgentProxy.VehicleAgentProxyEntity Update(VehicleAgentProxy agentProxy) {

            this.vehicleAgentData = agentProxy.trafficAgent.vehicleAgentData;

            this.agentPartsData.Clear();
            foreach (var part in agentProxy.m_agentParts) {
                this.agentPartsData.Add(part.partData);
            }

            return this;
        }
    }
}
