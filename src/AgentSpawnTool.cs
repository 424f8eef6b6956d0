/*
 * Lets the user pick a start and an end on the traffic network with the mouse, builds a routed
 * trip between them, and then either sends an already selected agent along it or spawns a new
 * agent through a command. Each frame, UpdateCursor and Update raycast the pointer into a
 * TargetInfo: either a lane on an actor's TrafficController, or the nearest road or junction lane.
 * That target is highlighted and the trip preview is rebuilt from it. Start freezes the hovered
 * target as the trip start, and a later left release freezes the end. The instance fields
 * m_lastTargetInfo, m_startTargetInfo, m_endTargetInfo, m_nearestLane and m_currentTrip carry
 * state between these calls.
 */
using Newtonsoft.Json.Linq;
using DrateLix;
using DrateLix.Commands;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Structures;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using TrafficSystem;
using UnityEngine;
using UnityEngine.UI;
using Pathfinding;
using Settings;

public class AgentSpawnTool : Tool
{
    /// <summary>
    /// Start sets this to true and CheckInput clears it on the next left press. Update finishes a
    /// trip only when it is false, so the release of the press that began the trip is ignored and a
    /// second click is needed to set the end.
    /// </summary>
    private bool m_firstClick = true;
    private GameObject m_pathMarker;
    private GameObject m_tripStartMarker;
    private GameObject m_tripEndMarker;
    /// <summary>
    /// The cursor uses the full size, path markers use half of it (7 / 2 = 3.5), and the info label
    /// sits half a size above the cursor.
    /// </summary>
    private float m_markerSize = 7f;
    /// <summary>
    /// Reused hit buffer for RaycastNonAlloc; any hits past the 32 slots are dropped.
    /// </summary>
    private RaycastHit[] m_raycastResults = new RaycastHit[32];
    private GameObject m_toolCursor;
    private TrafficSystem.TrafficSystemManagerSystem m_trafficSystem;
    private PathNode.Mask m_roadMask = PathNode.Mask.RoadStaff;
    /// <summary>
    /// Set to 0 by PageDown and to 1 by PageUp, and passed to both lane searches to choose between
    /// neighbouring lanes.
    /// </summary>
    private int m_selectedLaneIndex;
    /// <summary>
    /// Filled by reference inside GetNearestLane and read right after to pick the lane at
    /// m_selectedLaneIndex.
    /// </summary>
    private List<Lane> m_availableLanes;

    /// <summary>
    /// Names an actor in a way that can be stored; the actor reference itself is not serialized and
    /// is looked up again through ResolveActor on first access.
    /// </summary>
    [Serializable]
    public abstract class BaseActorQuery
    {
        [NonSerialized] Actor m_actor;

        public Actor actor
        { 
            get
            {
                if (m_actor == null)
                    m_actor = ResolveActor();
                return m_actor;
            }
        }

        public BaseActorQuery(Actor actor)
        {
            m_actor = actor;
        }

        /// <summary>
        /// Receives a mapping from old to new entity ids; implementations that key on something
        /// else can ignore it.
        /// </summary>
        public abstract void Update(Func<ulong, ulong> updateFunction);

        protected abstract Actor ResolveActor();
    }

    [Serializable]
    public class ActorQuery : BaseActorQuery
    {
        ulong m_actorEntityId;

        public ActorQuery() : base(null) { }
        public ActorQuery(Actor actor) : base(actor)
        {
            m_actorEntityId = actor.entity.id;
        }

        protected override Actor ResolveActor()
        {
            // Looks the actor up by the stored entity id on each resolve that the cached reference
            // does not satisfy.
            return ActorsManager.Get(m_actorEntityId);
        }
        public override void Update(Func<ulong, ulong> updateFunction)
        {
            m_actorEntityId = updateFunction(m_actorEntityId);
        }
    }

    [Serializable]
    public class RampActorQuery : BaseActorQuery
    {
        /// <summary>
        /// Ramps are identified by their parking number rather than an entity id, so the query
        /// survives anything that changes entity ids.
        /// </summary>
        public int rampNumber { get; }

        public RampActorQuery() : base(null) { }
        public RampActorQuery(AirlinerParking parking) : base(parking)
        {
            rampNumber = parking.number;
        }
        public RampActorQuery(int rampNumber) : base(null)
        {
            this.rampNumber = rampNumber;
        }

        protected override Actor ResolveActor()
        {
            // Linear scan over all airliner parkings; the first one whose number matches is
            // returned, and null is returned if none match.
            var parkings = DependencyResolver.Get<AirfieldBuildingsManager>().Get<AirlinerParking>();
            foreach (var parking in parkings)
            {
                if (parking.number == rampNumber)
                    return parking;
            }
            return null;
        }

        /// <summary>
        /// Left empty on purpose in effect, because ramp queries hold no entity id to remap.
        /// </summary>
        public override void Update(Func<ulong, ulong> updateFunction)
        {
            
        }
    }

    /// <summary>
    /// A trip endpoint in one of two forms: attached to an actor, through an actor query and a path
    /// to one of its lanes, with the position kept in the actor's local space; or a free lane,
    /// through a lane id and a world position. The fields marked NonSerialized are caches that are
    /// rebuilt lazily.
    /// </summary>
    [Serializable]
    public struct TargetInfo
    {
        TrafficController.PathToLane m_pathToLane;
        Lane.LaneId m_laneId;
        public BaseActorQuery m_actorQuery;

        [NonSerialized] Actor m_actor;
        [NonSerialized] Lane m_targetLane;
        SerializableVector3 m_position;
        [NonSerialized] Vector3? m_worldPosition;


        Actor actor
        {
            get
            {
                // Resolved through the query once and kept for later reads.
                if (m_actor == null)
                {
                    m_actor = m_actorQuery.actor;
                }
                return m_actor;
            }
        }

        public Lane targetLane
        {
            get
            {
                if (isValid)
                {
                    // The lane is resolved once per instance and then cached; an invalid target
                    // always yields null without resolving.
                    return m_targetLane ?? (m_targetLane = ResolveTargetLane());
                }
                return null;
            }
        }

        private Lane ResolveTargetLane()
        {
            // For an actor target, the lane comes from the actor's TrafficController by path;
            // otherwise it is looked up globally by lane id.
            if (m_actorQuery != null)
            {
                var tc = actor.gameObject.GetComponent<TrafficController>();
                return tc.GetLane(m_pathToLane);
            }
            else
            {
                var manager = DependencyResolver.Get<TrafficSystemManagerSystem>();
                return manager.trafficSystem.GetLaneWithId(m_laneId);
            }
        }

        /// <summary>
        /// Valid when it has a valid lane id, or when it has both an actor query and a valid path
        /// to a lane; TargetInfo.Invalid meets neither condition.
        /// </summary>
        public bool isValid => m_laneId.IsValid() || (m_actorQuery != null && m_pathToLane.isValid);

        public SerializableVector3 worldPosition
        {
            get
            {
                if (!m_worldPosition.HasValue)
                {
                    if (m_actorQuery != null)
                    {
                        // On the first read, the stored local offset is converted to world space
                        // through the actor's current transform; later reads return that cached
                        // value.
                        m_worldPosition = m_actorQuery.actor.transform.TransformPoint(m_position);
                    }
                    else
                    {
                        m_worldPosition = m_position;
                    }
                }
                return m_worldPosition.Value;
            }

            set
            {
                if (m_actorQuery != null)
                {
                    // Stores the point relative to the actor so it can be placed again against the
                    // actor's transform, and caches the world value as given.
                    m_position = m_actorQuery.actor.transform.InverseTransformPoint(value);
                    m_worldPosition = value;
                }
                else
                {
                    m_position = value;
                    m_worldPosition = m_position;
                }
            }
        }

        /// <summary>
        /// Expects a non-null actorQuery, because the actor is read from it at once.
        /// </summary>
        public TargetInfo(
            BaseActorQuery actorQuery,
            TrafficController.PathToLane pathToLane, 
            Vector3 positionOnLane)
        {
            m_actor = actorQuery.actor;
            m_actorQuery = actorQuery;
            m_pathToLane = pathToLane;

            m_laneId = Lane.LaneId.InvalidLane();
            m_targetLane = null;

            m_worldPosition = null;
            // A struct constructor must assign every field before a property setter can run, so
            // m_position is zeroed before worldPosition is assigned.
            m_position = Vector3.zero;
            // Runs after m_actorQuery is set, because the setter branches on it to decide whether
            // to store a local or a world position.
            worldPosition = positionOnLane;
        }

        public TargetInfo(Lane lane, Vector3 positionOnLane)
        {
            m_targetLane = lane;
            m_actorQuery = null;
            m_pathToLane = TrafficController.PathToLane.Invalid;
            m_actor = null;
            // A null lane gives an invalid lane id, which is how the Invalid instance below ends
            // up failing isValid.
            m_laneId = lane != null ? lane.GetLaneId() : Lane.LaneId.InvalidLane();
            m_worldPosition = null;
            m_position = Vector3.zero;

            worldPosition = positionOnLane;
        }

        public static TargetInfo Invalid = new TargetInfo(null, Vector3.zero);
    }

    BaseActorQuery m_lastActorQuery;
    TargetInfo m_lastTargetInfo, m_startTargetInfo, m_endTargetInfo;
    Text m_textLabel;

    /// <summary>
    /// Exposes the mask by its enum name; on set, only the exact string "airliners" selects the
    /// airliner mask, and any other value falls back to RoadStaff.
    /// </summary>
    public string roadMask {
        get
        {
            return m_roadMask.ToString();
        }
        set
        {
            if (value == "airliners")
                m_roadMask = PathNode.Mask.Airliners;
            else m_roadMask = PathNode.Mask.RoadStaff;
        }
    }

    /// <summary>
    /// Creates the cursor hidden and keeps the marker prefab so that start (green) and end (blue)
    /// markers can be instantiated from it. The info label is created, hidden, only when a
    /// UIController can be resolved; otherwise m_textLabel stays null and the label code is
    /// skipped.
    /// </summary>
    public AgentSpawnTool(
        TrafficSystem.TrafficSystemManagerSystem trafficSystem, GameObject cursorPrefab, GameObject pathMarkerPrefab)
    {
        m_trafficSystem = trafficSystem;
        m_toolCursor = GameObject.Instantiate(cursorPrefab);
        m_toolCursor.SetActive(false);
        m_pathMarker = pathMarkerPrefab;
        m_tripStartMarker = CreatePathMarker(false);
        m_tripStartMarker.GetComponentInChildren<Renderer>().material.SetColor("_Color", Color.green);
        m_tripEndMarker = CreatePathMarker(false);
        m_tripEndMarker.GetComponentInChildren<Renderer>().material.SetColor("_Color", Color.blue);

        var uiController = DependencyResolver.Get<UIController>(true);

        if (uiController != null)
        {
            CreateText(
                            uiController.transform,
                            "AST(Info)",
                            0.0f,
                            0.0f,
                            "",
                            26,
                            Color.white,
                            out m_textLabel
                            )
                .SetActive(false);
        }
    }

    /// <summary>
    /// Builds a UI Text object under the given parent with a 200×180 rect and the built-in Arial
    /// font. raycastTarget is turned off so the label never captures the pointer.
    /// </summary>
    static GameObject CreateText(
            Transform canvas_transform, 
            string textName,
            float x,
            float y,
            string textString,
            int font_size,
            Color text_color,
            out Text textComponent
            )
    {
        GameObject UItextGO = new GameObject(textName);
        UItextGO.transform.SetParent(canvas_transform);
        var textTransform = UItextGO.AddComponent<RectTransform>();
        textTransform.anchoredPosition = new Vector2(x, y);
        textTransform.sizeDelta = new Vector2(200, 180);

        textComponent = UItextGO.AddComponent<Text>();
        textComponent.text = textString;
        textComponent.font = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;

        textComponent.alignment = TextAnchor.UpperCenter;

        textComponent.fontSize = font_size;
        textComponent.color = text_color;
        textComponent.raycastTarget = false;

        return UItextGO;
    }

    GameObject CreatePathMarker(bool active)
    {
        var marker = GameObject.Instantiate(m_pathMarker);
        marker.transform.localScale = new Vector3(m_markerSize, m_markerSize, m_markerSize) / 2f;
        marker.SetActive(active);
        return marker;
    }

    /// <summary>
    /// U spawns an agent at any time. CanStart is reported for a left press while a lane is
    /// hovered, no trip is in progress and no trip is held. ShouldCancel is reported for a right
    /// release after the tool has started.
    /// </summary>
    public override InputPhase CheckInput()
    {
        bool startRoadDepositionPhase = Input.GetMouseButtonDown(0);
        bool finishRoadDepositionPhase = Input.GetMouseButtonUp(0);
        bool cancelRoadDepositionPhase = Input.GetMouseButtonUp(1);

        if (Input.GetKeyDown(KeyCode.PageDown))
        {
            m_selectedLaneIndex = 0;
        }
        else if (Input.GetKeyDown(KeyCode.PageUp))
        {
            m_selectedLaneIndex = 1;
        }

        if (Input.GetKeyDown(KeyCode.U))
        {
            SpawnAgent();
        }

        // A finished trip stays in m_currentTrip until Cancel clears it, which blocks any new
        // start in the meantime.
        if (startRoadDepositionPhase && m_nearestLane != null && !started && m_currentTrip == null)
        {
            return InputPhase.CanStart;
        }
        else if (started && cancelRoadDepositionPhase)
        {
            return InputPhase.ShouldCancel;
        }
        else if (m_firstClick && startRoadDepositionPhase)
        {
            m_firstClick = false;
        }

        return InputPhase.NoInput;
    }

    public override bool useGridSnapping => false;

    void InitCursor()
    {
        m_toolCursor.SetActive(true);

        m_toolCursor.transform.localScale = new Vector3(m_markerSize, m_markerSize, m_markerSize);
        var position = m_toolCursor.transform.position;
        // Lifts the cursor to a fixed height of 3.5 above the ground plane.
        position.y = 3.5f;
        m_toolCursor.transform.position = position;
    }

    void HideCursor()
    {
        m_toolCursor.SetActive(false);
        if (m_textLabel != null)
            m_textLabel.gameObject.SetActive(false);
    }
    TrafficSystem.TripInfo m_currentTripInfo;
    TrafficSystem.Trip m_currentTrip;
    string m_agentType;
    string m_agentPrefab;
    string m_agentSettingsId;
    string m_agentName;
    int m_agentIndex;
    TrafficSystem.Lane m_nearestLane;
    Vector3 m_startPoint = new Vector3(0, 0, 0),
        m_endPoint = new Vector3(0, 0, 0);

    /// <summary>
    /// Freezes the current cursor position and the last hovered target as the trip start. It clears
    /// the lane highlight and shows the start marker. It resets the cached actor query so the next
    /// hover builds a fresh one, and tints the cursor green.
    /// </summary>
    public override void Start(IInputManager manager)
    {
        base.Start(manager);
        m_firstClick = true;

        m_startPoint = m_toolCursor.transform.position;
        m_startTargetInfo = m_lastTargetInfo;

        m_trafficSystem.highlightedLane = null;

        m_tripStartMarker.transform.position = m_startPoint;
        m_tripStartMarker.SetActive(true);
        m_lastActorQuery = null;

        var renderer = m_toolCursor.GetComponentInChildren<Renderer>();
        if (renderer != null)
        {
            renderer.material.SetColor("_Color", Color.green);
        }

    }

    public override void Update(bool isOverUI)
    {
        base.Update(isOverUI);
        // Once an end marker is shown the trip is fixed: the cursor stays hidden and hover no
        // longer changes anything until Cancel.
        if (m_tripEndMarker.activeSelf)
        {
            m_toolCursor.SetActive(false);
            return;
        }

        Vector3 hitPoint;
        m_lastTargetInfo = GetTargetUnderPoint(worldInput, out hitPoint);
        var lane = m_lastTargetInfo.targetLane;
        m_nearestLane = lane;
        m_trafficSystem.highlightedLane = null;

        m_toolCursor.transform.position = hitPoint;
        m_endPoint = m_toolCursor.transform.position;
        m_toolCursor.SetActive(true);

        var startLane = m_startTargetInfo.targetLane;
        if (startLane != null && m_nearestLane != null)
        {
            // A full path search runs only when there is no trip yet, when the hovered lane
            // differs from the trip's last lane, or when start and end share a lane. While the
            // pointer moves along the same end lane, only the destination on that lane is moved,
            // and the highlight is told to refresh.
            if ((m_currentTrip == null
                || m_currentTrip.lastLane != m_nearestLane
                || startLane == m_nearestLane))
            {
                var pathInfo = TrafficSystem.TrafficRoute.TrafficPathInfo.Create(
                    m_startPoint,
                    m_endPoint,
                    false,
                    m_roadMask,
                    startLane,
                    m_nearestLane);
                // A seeker is created for each build and released right after it.
                Pathfinding.Seeker seeker = Pathfinding.Seeker.Create();
                m_currentTripInfo = m_trafficSystem.BuildTrip(seeker, pathInfo);
                seeker.Release();
                m_currentTrip = m_currentTripInfo.trip;

                m_trafficSystem.highlightedTrip = m_currentTrip;
            }
            else
            {
                m_currentTrip.lastLaneDestination = m_nearestLane.GetDestinationForPoint(m_endPoint);
                m_trafficSystem.HighlightedTripUpdated();
            }
        }

        // Finishing rebuilds the trip through CanFinish. With an agent selected, staff that carry
        // a strategy receive the whole trip info through it, and other agents are started on the
        // trip directly; the tool then resets. Without an agent, the end marker is shown and the
        // end target is kept for SpawnAgent.
        if (!m_firstClick && (m_inputManager.GetMouseButtonUp(0)) && CanFinish())
        {
            if (m_selectedAgent != null && m_currentTrip != null)
            {
                var strategistStaff = m_selectedAgent.GetComponent<AirfieldStrategyStaff>();
                if (strategistStaff == null)
                    m_trafficSystem.trafficSystem.StartTripForAgent(m_selectedAgent.trafficAgent, m_currentTrip);
                else
                {
                    var strategy = strategistStaff.strategy as DefaultStrategy;
                    strategy.StartTrip(m_currentTripInfo);
                }
                Cancel();
            }
            else
            {
                m_tripEndMarker.transform.position = m_endPoint;
                m_tripEndMarker.SetActive(true);
                m_trafficSystem.highlightedLane = null;
                m_endTargetInfo = m_lastTargetInfo;
            }
        }
    }

    /// <summary>
    /// Rebuilds the trip from the frozen start to the current cursor position, overwriting
    /// m_endPoint, the trip fields and the highlighted trip. It reports whether a route could be
    /// built.
    /// </summary>
    private bool CanFinish()
    {
        m_endPoint = m_toolCursor.transform.position;
        var startLane = m_startTargetInfo.targetLane;
        var pathInfo = TrafficSystem.TrafficRoute.TrafficPathInfo.Create(
            m_startPoint,
            m_endPoint,
            false,
            m_roadMask,
            startLane,
            m_nearestLane);
        Pathfinding.Seeker seeker = Pathfinding.Seeker.Create();
        m_currentTripInfo = m_trafficSystem.BuildTrip(seeker, pathInfo);
        seeker.Release();
        m_currentTrip = m_currentTripInfo.trip;

        m_trafficSystem.highlightedTrip = m_currentTrip;

        return m_currentTrip != null;
    }

    /// <summary>
    /// Clears the trip, the selected agent, the highlight and both markers; the start target is
    /// kept until the next Start overwrites it.
    /// </summary>
    public override void Cancel()
    {
        base.Cancel();
        m_currentTrip = null;
        m_selectedAgent = null;
        m_trafficSystem.highlightedTrip = null;
        m_tripStartMarker.SetActive(false);
        m_tripEndMarker.SetActive(false);
    }

    /// <summary>
    /// Returns the TrafficController under the ray, or null when the pointer is over UI. Hits
    /// without an IClickableObject are ignored, and clickables without a controller are skipped.
    /// Higher selectionPriority wins, and ties go to the closer hit: priority 2 at distance 50
    /// beats priority 1 at distance 10, and of two priority-1 hits at 30 and 20, the one at 20
    /// wins.
    /// </summary>
    TrafficController Raycast(Ray ray)
    {
        int hits;
        TrafficController target = null;
        IClickableObject selected = null;
        if (InputManager.IsOverUI())
        {
            return null;
        }

        if ((hits = Physics.RaycastNonAlloc(ray, m_raycastResults, float.PositiveInfinity)) > 0)
        {
            float minDistance = 0;
            for (int i = 0; i < hits; i++)
            {
                var go = m_raycastResults[i].transform;

                var newSelected = go.GetComponent<IClickableObject>();
                if (newSelected != null)
                {
                    var newTarget = go.GetComponent<TrafficController>();
                    if (newTarget == null)
                        continue;
                    
                    // The first accepted hit always lands here because selected is null, so the
                    // initial minDistance of 0 never blocks it.
                    if (selected == null ||
                        newSelected.selectionPriority > selected.selectionPriority)
                    {
                        target = newTarget;
                        selected = newSelected;
                        minDistance = m_raycastResults[i].distance;
                    }
                    else
                    if (newSelected.selectionPriority == selected.selectionPriority &&
                        minDistance > m_raycastResults[i].distance)
                    {
                        target = newTarget;
                        selected = newSelected;
                        minDistance = m_raycastResults[i].distance;
                    }
                }
            }
        }

        return target;
    }

    /// <summary>
    /// Parkings are tracked by ramp number; every other actor is tracked by its entity id.
    /// </summary>
    BaseActorQuery GetQueryForActor(Actor actor)
    {
        if (actor is AirlinerParking parking)
            return new RampActorQuery(parking);

        return new ActorQuery(actor);
    }

    /// <summary>
    /// Tries the controller under the ray first, searching its lanes with the road mask and the
    /// selected lane index, and returns an actor-relative target. If there is no controller or it
    /// yields no lane, it falls back to the nearest junction or road lane, which also overwrites
    /// positionOnTarget. If both fail, it returns Invalid with the position left at the input
    /// point.
    /// </summary>
    TargetInfo GetTargetUnderPoint(
        InputManager.WorldInput worldInput,
        out Vector3 positionOnTarget)
    {
        TrafficController target = Raycast(worldInput.inputRay);
        positionOnTarget = worldInput.position;

        Lane targetLane;
        if (target != null)
        {
            Vector3 hitPoint;
            var laneInfo = target.GetNearestLane(
                worldInput.position,
                out hitPoint,
                m_roadMask,
                m_selectedLaneIndex);

            targetLane = laneInfo.lane;
            var pathToLane = laneInfo.pathToLane;
            positionOnTarget = hitPoint;

            var actor = target.GetComponent<Actor>();

            // The query is reused while the same actor stays under the pointer, so a new query
            // object is not made every frame.
            if (m_lastActorQuery == null || actor != m_lastActorQuery.actor)
            {
                m_lastActorQuery = GetQueryForActor(actor);
            }

            if (targetLane != null)
            {
                return new TargetInfo(m_lastActorQuery, pathToLane, hitPoint);
            }
        }

        targetLane = GetNearestLane(worldInput.position, out positionOnTarget);

        if (targetLane == null)
        {
            return TargetInfo.Invalid;
        }

        return new TargetInfo(
            targetLane,
            positionOnTarget
        );
    }

    /// <summary>
    /// Runs the same hover resolution and moves the cursor. For an invalid target it returns early,
    /// leaving the previous highlight and label as they were. Otherwise it highlights the lane and,
    /// when a label exists, writes lane statistics into it.
    /// </summary>
    public override void UpdateCursor(bool isOverUI)
    {
        base.UpdateCursor(isOverUI);

        Vector3 position;
        m_lastTargetInfo = GetTargetUnderPoint(worldInput, out position);

        m_toolCursor.transform.position = position;

        if (!m_lastTargetInfo.isValid)
        {
            return;
        }

        m_nearestLane = m_lastTargetInfo.targetLane;
        m_trafficSystem.highlightedLane = m_nearestLane;

        if (m_textLabel == null)
        {
            m_toolCursor.SetActive(true);
            return;
        }

        // The label is placed in screen space at the point half a marker size above the cursor.
        Vector3 textScreenPos = SHCamera.active.WorldToScreenPoint(position + Vector3.up * m_markerSize / 2f);
        m_textLabel.transform.position = textScreenPos;

        m_toolCursor.SetActive(true);
        
        if (m_nearestLane != null)
        {
            var destination = m_lastTargetInfo.targetLane.GetDestinationForPoint(m_lastTargetInfo.worldPosition);
            // m_nearestJunction holds whatever the most recent GetNearestLane call left, so it
            // describes the last fallback search, not necessarily an actor lane.
            if (m_nearestJunction == null)
            {
                m_textLabel.text = $"Road: {m_nearestLane.road?.name}  LaneId: {m_nearestLane.laneId} Dest: {destination} lu: {m_nearestLane.laneUsage} ll: {m_nearestLane.laneLoad} lo: {m_nearestLane.laneOccupation}";
            }
            else
            {
                m_textLabel.text = $"JunctionId: {m_nearestJunction.junctionId} LaneId: {m_nearestLane.laneId} Dest: {destination} lu: {m_nearestLane.laneUsage} ll: {m_nearestLane.laneLoad}lo: {m_nearestLane.laneOccupation}";
            }
            m_textLabel.gameObject.SetActive(true);
        }
        else
        {
            m_textLabel.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Needs a prefab chosen through SetAgentType and a built trip; without either, U does nothing.
    /// The trip takes the stored endpoints, and a command carrying both frozen targets and the mask
    /// is executed.
    /// </summary>
    private void SpawnAgent()
    {
        if (m_agentPrefab == null)
            return;

        if(m_currentTrip == null)
            return;

        m_currentTrip.startPoint = m_startPoint;
        m_currentTrip.endPoint = m_endPoint;

        var spawnCommand = new DrateLix.Commands.AgentSpawnCommand(
            m_agentPrefab, 
            m_agentSettingsId,
            m_startTargetInfo,
            m_endTargetInfo, 
            m_roadMask);

        // The name is the set agent name, or else the prefab's file name, followed by a running
        // index that Activate resets to 1. For example, prefab "Prefabs/Airfield/Staff/Truck"
        // gives "Truck1", then "Truck2".
        var baseName = m_agentName ?? Path.GetFileName(m_agentPrefab);

        spawnCommand.agentName = $"{baseName}{m_agentIndex++}";

        var commandManager = DependencyResolver.Get<DrateLix.Commands.CommandManager>();

        commandManager.ExecuteCommand(spawnCommand);
    }

    Junction m_nearestJunction;
    /// <summary>
    /// Prefers a junction containing the point and searches its lanes; otherwise it takes the
    /// nearest road matching the mask and searches its lanes. The result is the lane at
    /// m_selectedLaneIndex, or the first lane if the index is out of range: PageUp (index 1) on a
    /// one-lane list picks index 0.
    /// </summary>
    private Lane GetNearestLane(Vector3 worldPoint, out Vector3 pointOnNearestLane)
    {
        m_nearestJunction = m_trafficSystem.GetJunctionForPoint(worldPoint);
        Lane nearestLane = null;
        Road road = null;
        pointOnNearestLane = worldPoint;

        if (m_nearestJunction != null)
        {
            m_trafficSystem.GetNearestLanesOnTrafficAgentParent(m_nearestJunction, worldPoint, out pointOnNearestLane, ref m_availableLanes, false);
        }
        else
        {
            road = m_trafficSystem.GetNearestRoad(worldPoint, out pointOnNearestLane, m_roadMask);
            if (road != null)
            {
                m_trafficSystem.GetNearestLanesOnTrafficAgentParent(road, worldPoint, out pointOnNearestLane, ref m_availableLanes, false);
            }
        }

        if (road != null || m_nearestJunction != null)
        {

            if (m_availableLanes != null)
            {
                int index = m_selectedLaneIndex < m_availableLanes.Count ? m_selectedLaneIndex : 0;

                if (m_availableLanes.Count > 0)
                    nearestLane = m_availableLanes[index];
            }
        }

        // With no lane found, the output point falls back to the input point so callers always get
        // a usable position.
        if (nearestLane == null)
            pointOnNearestLane = worldPoint;

        return nearestLane;
    }

    /// <summary>
    /// Overwrites the mask even when the type is unknown, which resets it to RoadStaff. It returns
    /// true only when both a prefab and a settings id were found.
    /// </summary>
    public bool SetAgentType(string agentType)
    {
        var (prefab, settingsId, roadMask) = GetPrefabAndSettingsForAgentType(agentType);
        
        m_agentPrefab = prefab;
        m_agentSettingsId = settingsId;
        m_roadMask = roadMask;
        return m_agentPrefab != null && m_agentSettingsId != null;
    }

    /// <summary>
    /// Staff settings are checked first and airplane settings second, so a key present in both
    /// resolves as an airliner with the airliner mask. Staff use the first entry of their prefab
    /// list.
    /// </summary>
    public static (string, string, PathNode.Mask) GetPrefabAndSettingsForAgentType(string agentType)
    {
        string prefab = null, settingsId = null;
        PathNode.Mask roadMask = PathNode.Mask.RoadStaff;

        if (DependencyResolver.Get<AirfieldStaffManager>().staffSettings.TryGetValue(agentType, out var settings))
        {
            prefab = $"Prefabs/Airfield/Staff/{settings.prefabs[0]}";
            settingsId = settings.keyValue;
        }

        if (DependencyResolver.Get<AirplanesManager>().airplanesSettings.TryGetValue(agentType, out var airplaneSettings))
        {
            prefab = $"Prefabs/Airliners/{airplaneSettings.prefab}";
            settingsId = airplaneSettings.model;
            roadMask = PathNode.Mask.Airliners;
        }

        return (prefab, settingsId, roadMask);
    }

    public void SetAgentName(string agentName)
    {
        m_agentName = agentName;
    }

    /// <summary>
    /// Selects an existing agent by its VehicleAgentProxy component; a null object or a missing
    /// component gives false.
    /// </summary>
    public bool SetAgent(GameObject agentObject)
    {
        if (agentObject == null)
            return false;

        return SetAgent(agentObject.GetComponent<VehicleAgentProxy>());
    }

    public bool SetAgent(VehicleAgentProxy agentProxy)
    {
        if (agentProxy == null)
            return false;
        
        m_selectedAgent = agentProxy;
        // The start is the agent's position on its current movement lane. If the agent has no such
        // lane, the lane nearest the cursor is used and the agent's world position is kept.
        var pos = m_selectedAgent.trafficAgent.worldPosition;
        m_nearestLane = m_selectedAgent.trafficAgent.currentMovementLane;
        if(m_nearestLane == null)
        {
            m_nearestLane = GetNearestLane(m_toolCursor.transform.position, out m_startPoint);
        }
        else
        {
            pos = m_nearestLane.GetWorldPosition(m_selectedAgent.trafficAgent.position);
        }

        m_toolCursor.transform.position = pos;
        m_lastTargetInfo = new TargetInfo(m_nearestLane, pos);
        // Start reads the cursor position and m_lastTargetInfo set just above, so the trip begins
        // at the agent.
        Start(m_inputManager);

        return true;
    }

    /// <summary>
    /// Builds a trip between two given points without the mouse, probing each point with an upward
    /// ray, then shows both markers and highlights the result.
    /// </summary>
    public void SetCurrentTrip(Vector3 startPoint, Vector3 endPoint)
    {
        var startInput = new InputManager.WorldInput(startPoint, new Ray(startPoint, Vector3.up * 10), false);
        var endInput = new InputManager.WorldInput(endPoint, new Ray(endPoint, Vector3.up * 10), false);

        Vector3 startPos, endPos;
        m_startTargetInfo = GetTargetUnderPoint(startInput, out startPos);
        var startLane = m_startTargetInfo.targetLane;

        m_startPoint = startPos;
        m_tripStartMarker.transform.position = startPos;
        m_tripStartMarker.SetActive(true);

        TargetInfo target = GetTargetUnderPoint(endInput, out endPos);

        m_nearestLane = target.targetLane;

        m_endPoint = endPos;
        m_tripEndMarker.transform.position = endPos;
        m_tripEndMarker.SetActive(true);

        var pathInfo = TrafficSystem.TrafficRoute.TrafficPathInfo.Create(
            m_startPoint,
            m_endPoint,
            false,
            m_roadMask,
            startLane,
            m_nearestLane);
        Pathfinding.Seeker seeker = Pathfinding.Seeker.Create();
        m_currentTripInfo = m_trafficSystem.BuildTrip(seeker, pathInfo);
        seeker.Release();
        m_currentTrip = m_currentTripInfo.trip;

        m_trafficSystem.highlightedTrip = m_currentTrip;
    }

    VehicleAgentProxy m_selectedAgent;
    /// <summary>
    /// Restarts spawn naming at 1 and shows the cursor.
    /// </summary>
    public override void Activate(IInputManager manager)
    {
        base.Activate(manager);
        m_agentIndex = 1;
        InitCursor();
    }

    /// <summary>
    /// Clears the lane highlight and hides both the cursor and the info label.
    /// </summary>
    public override void Deactivate()
    {
        m_trafficSystem.highlightedLane = null;
        HideCursor();
    }
}


/// <summary>
/// Proxy for airliners: it supplies its own traffic agent and reports isVehicle as false.
/// </summary>
public class AirplaneAgentProxy : VehicleAgentProxy
{
    protected override TrafficSystem.VehicleAgent CreateTrafficAgent()
    {
        return new TrafficSystem.VehicleAgent(2, true);
    }

    protected override bool isVehicle => false;
}
