/*
 * Drives one aircraft actor through its stay at the airport: holding for an arrival runway,
 * landing, taxiing to parking, being serviced, taxiing to a departure runway, waiting for it,
 * taking off and leaving. Persisted progress lives in AirlinerEntity, and every change made
 * through the private state property also raises AirlinerStateChangedEvent. Runways call back
 * through RunwayIsFree and the time queries, and finished actions land in ActionHasBeenDone, which
 * picks the next step from the current state and tells the flight dispatcher about milestones.
 * SetupFromSave re-applies each state's runway counters, listeners, lane hooks and rotor mode, and
 * LoadAction recreates the matching action. The class also feeds sound parameters every frame and
 * builds the paths passengers walk to leave the aircraft.
 */
namespace DrateLix.Airliners
{
    using System.Collections.Generic;
    using Classes.Game.Actors;
    using Classes.Game.Actors.Airliners;
    using ExtensionMethods;
    using Game.Actions;
    using Game.Buildings;
    using Game.Staff;
    using Settings;

    using Structures;

    using Time;

    using TMPro;

    using TrafficSystem;
    using static TrafficSystem.TrafficRoute;

    using UnityEngine;
    using UnityEngine.UI;

    using Utilities;

    using VehicleAgentExtensions = Settings.VehicleAgentExtensions;

    /// <summary>
    /// Serves as a runway listener (RunwayIsFree, GetTimeToApproachRWY, GetTimeOnRWY), as a
    /// pickable object for highlight, tooltip and info panel, and as an ILoadActor whose passengers
    /// enter and leave through door sections.
    /// </summary>
    public class Airliner : MovableActor, IRunwayListener, IClickableObject, ILoadActor
    {
        /// <summary>
        /// Update recomputes this every frame from rotor speed, so values set elsewhere last only
        /// until the next frame. It chooses whether Plane_Speed follows the traffic agent or stays
        /// at 2.
        /// </summary>
        public bool trafficMode = false; 
        /// <summary>
        /// Set once, on the first unpaused frame the height is exactly zero while Landing, so the
        /// landing sound plays a single time. Nothing in this class clears it.
        /// </summary>
        public bool hasLanded = false;
        /// <summary>
        /// Prefix of the engine sound events: with the default set in Awake, the ascent event
        /// becomes "Play_TwoProp_Ascent".
        /// </summary>
        public string engineType = null;
        /// <summary>
        /// Makes the ascent or descent sound play once per phase. Reaching parking clears it, so
        /// the departure-side sound can play later.
        /// </summary>
        public bool hasStartedEngine = false;

        public override Pathfinding.PathNode.Mask mask => Pathfinding.PathNode.Mask.Airliners;
        /// <summary>
        /// Reads m_settings, which Init fills, so this is only usable after Init.
        /// </summary>
        public override float speed => m_settings.movableUnitSettings.maxVelocity;

        /// <summary>
        /// The getter reads the base entity as AirlinerEntity; the setter writes the base field
        /// directly.
        /// </summary>
        public AirlinerEntity entity
        {
            get => GetEntity<AirlinerEntity>();
            set => m_entity = value;
        }

        /// <summary>
        /// Every assignment through this setter stores the value and raises
        /// AirlinerStateChangedEvent with the new state. Writing entity.state directly skips the
        /// event.
        /// </summary>
        private State state
        {
            get => entity.state;
            set
            {
                entity.state = value;
                this.AirlinerStateChangedEvent?.Invoke(this, state);
            }
        }

        public Settings.AirplaneSettings airplaneSettings
        {
            get => m_settings;
            set => m_settings = value;
        }
        public string flightName
        {
            get => entity.flightName;
        }
        #region - Inspector -

        [SerializeField] private TMP_Text[] m_registrationNumbers;
        [SerializeField] private Transform m_bodyRenderer;
        [SerializeField] private RotorsController m_rotorsController;
        [SerializeField] private AirlinerLiveries m_liveries;
        /// <summary>
        /// The sections controller manages the door and service sections: their save data, setup
        /// for service, wrap-up on leaving, and door lookups for passengers.
        /// </summary>
        [field: SerializeField] [field: LabelOverride("Sections Controller")]public AirlinerSectionsController sectionsController { get; private set; }
        [SerializeField] private TrackingIconGroup m_trackingIconGroup;
        /// <summary>
        /// An offset in local space. PerformTakeOff rotates it by the current rotation and adds the
        /// position to get the start of the take-off run.
        /// </summary>
        [SerializeField] [PositionHandle(false)]private Vector3 m_touchDownPoint;
        [SerializeField] private bool m_invertLandingPitch;
        [SerializeField] private Vector3 m_paxContainer = Vector3.zero;

        public ObjectPickingTool.SelectionPriority selectionPriority { get; } = ObjectPickingTool.SelectionPriority.Airliner;
        #endregion

        private ILightsController m_lightController;

        public Vector3 touchDownPoint => m_touchDownPoint;
        public bool invertLandingPitch => m_invertLandingPitch;

        /// <summary>
        /// Looked up by entity.model in Init from the airplanes manager's table.
        /// </summary>
        private Settings.AirplaneSettings m_settings;

        /// <summary>
        /// Handle of the scheduled game-time event that ends DelayBeforeDepaturing by calling
        /// GoToDeparturePointCallback.
        /// </summary>
        private TimeEvent m_departureTimeEvent;

        private AirplaneLandingTakeOffSettings m_landingSettings;
        private RunwaysManager m_runwaysManager;
        private AirlinesManager m_airlinesManager;
        private TrackingIcon m_delayedIcon;
        public RampAgentSpots rampAgentSpots;
        public Game.FlightDispatcher flightDispatcher;
        /// <summary>
        /// Caches the departure runway. The property resolves it from entity.departureRunwayId on
        /// first access while it is still null.
        /// </summary>
        private Game.Buildings.IRunway m_departureRunway;
        /// <summary>
        /// Caches the arrival runway. Arrival assigns it directly; otherwise the property resolves
        /// it from entity.arrivalRunwayId.
        /// </summary>
        private Game.Buildings.IRunway m_arrivalRunway;
        private const float m_departureRunwayCheckIntervalSec = 2f;
        /// <summary>
        /// Counts down in Update. It starts at zero, so the first frame already runs
        /// CheckDepartureRunway, and after that the check repeats every 2 seconds.
        /// </summary>
        private float m_timeLeftToNextDepartureRunwayCheck;
        /// <summary>
        /// Live reference matching entity.unloadTarget. The unloadTarget property keeps the two in
        /// step, and SetupFromSave rebuilds this field from the saved id.
        /// </summary>
        public ILoadActor m_unloadTarget;

        #region AirlinerEntity
        [System.Serializable]
        public class AirlinerEntity : MovableActorEntity
        {
            public State state;
            public bool arrivedToParking;
            public float currentFuelAmount;
            public ulong arrivalRunwayId;
            public ulong departureRunwayId;
            public float timeOnRunway;
            public System.DateTime startMoveTime;
            public string airline;
            public string registrationNumber;
            public string model;
            public string flightName;
            /// <summary>
            /// MaxValue stands for "not yet". Departure sets the first field, and reaching parking
            /// sets the second.
            /// </summary>
            public System.DateTime depaturedFromRampTime = System.DateTime.MaxValue;
            public System.DateTime arrivedOnRampTime = System.DateTime.MaxValue;

            /// <summary>
            /// Trip and path from the arrival runway to parking. They are stored by Arrival and
            /// reused after landing to build the taxi move, and RestoreLanesUsage and FreePath work
            /// from the trip data.
            /// </summary>
            public Trip.TripData tripData;
            public TrafficRoute.TrafficPathInfo pathInfo;
            /// <summary>
            /// The runway exit lane recorded by Arrival. DidChangedLanes frees the arrival runway
            /// when the agent enters it.
            /// </summary>
            public Lane.LaneId exitLaneId;
            /// <summary>
            /// The runway entry lane recorded by Departure. ShouldEnterNextLane holds the agent
            /// there, and EnterOnRunway then invalidates it.
            /// </summary>
            public Lane.LaneId enterLaneId;

            public VehicleAgent.VehicleAgentData vehicleAgentData;

            /// <summary>
            /// Used by GetAssessmentRating as delivered divided by requested.
            /// </summary>
            public float serviceRequested;
            public float serviceDelivered;

            public AirplaneStatistics airlinerStatistics;

            /// <summary>
            /// Saved id of the ILoadActor receiving unloads, or GlobalEntity.InvalidId when there
            /// is none.
            /// </summary>
            public ulong unloadTarget;

            public AirlinerEntity(string model, string airline, string registrationNumber, string flightName)
            {
                this.model = model;
                this.airline = airline;
                this.registrationNumber = registrationNumber;
                this.flightName = flightName;
            }

            /// <summary>
            /// Copies the traffic agent's data from the Airliner component on the same object into
            /// the record, so LateInit can restore the agent after loading.
            /// </summary>
            public override void PrepareToSave(Transform transform)
            {
                base.PrepareToSave(transform);
                vehicleAgentData = transform.gameObject.GetComponent<Airliner>().trafficAgent.vehicleAgentData;                
            }
        }
        #endregion
        #region Init
        /// <summary>
        /// Invoked at the start of OnDestroy, before base teardown.
        /// </summary>
        public System.Action OnDestroyEvent;
        /// <summary>
        /// Called by UnloadActor with the target facility and a door spawn position; whatever
        /// object it returns is handed back to the caller.
        /// </summary>
        public System.Func<FacilityWithSlots, Vector3, GameObject> PaxGenerateDelegate;
        /// <summary>
        /// Subscribers receive the airliner and the state just assigned; OnDestroy clears all of
        /// them.
        /// </summary>
        public delegate void AirlinerStateChanged(Airliner airliner, Airliner.State newState);
        public AirlinerStateChanged AirlinerStateChangedEvent;
       /// <summary>
       /// Saved in the entity. SetupFromSave, LoadAction, ActionHasBeenDone and Update all branch
       /// on these values.
       /// </summary>
       public enum State
        {
            Unknown,
            GoToDeparturePoint,
            GoToExitParkingPoint,
            GoToEntryParkingPoint,
            GoToParkingPoint,
            ReadyToAttach,
            Landing,
            TakingOff,
            GoToExitRunwayPoint,
            GoToEntryRunwayPoint,
            WaitForRunway,
            WaitForRunwayArrival,
            DelayBeforeDepaturing,
            WaitingForNextDepartureAttempt
        }
        /// <summary>
        /// Fills component references only when the inspector left them empty, then resolves the
        /// managers and creates the traffic agent. The agent's length is the x size of the mesh
        /// bounds.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            if (m_lightController == null)
            {
                m_lightController = GetComponent<ILightsController>();
            }
            if (sectionsController == null)
            {
                sectionsController = GetComponent<AirlinerSectionsController>();
            }

            if (m_liveries == null)
            {
                m_liveries = GetComponent<AirlinerLiveries>();
            }

            m_airlinesManager = DependencyResolver.Get<AirlinesManager>(true);
            m_landingSettings = DependencyResolver.Get<AirplaneLandingTakeOffSettings>(true);
            m_runwaysManager = DependencyResolver.Get<RunwaysManager>(true);

            trafficAgent = new VehicleAgent(2)
            {
                maxAllowedVelocity = 2.7f,
                length = MaxMeshBounds.Get(gameObject).size.x,
                priorityRank = 1 // we need 1 priority, because 0 is default and we want low or average jobs(priority 0) to wait occupied runWays instead using airspace
            };
            // Falls back to the TwoProp sound set when nothing assigned an engine type.
            if(engineType == null)
            {
                engineType = "TwoProp";
            }
        }
        
        /// <summary>
        /// Last values sent to the sound engine. They start at -100 so the first Update differs by
        /// more than 0.01 and sends all three: a height of 0 gives a difference of 100.
        /// </summary>
        private float m_height = -100f;
        private float m_velocity = -100f;
        private float m_rotorSpeed = -100f;

        /// <summary>
        /// Runs each frame: the departure-runway icon check, the traffic-mode switch, sound
        /// parameters sent only when they change by more than 0.01, and one-shot landing and engine
        /// sounds chosen by state.
        /// </summary>
        public void Update()
        {
            AirlinerEntity airliner = this.entity;

            m_timeLeftToNextDepartureRunwayCheck -= Time.deltaTime;
            if (m_timeLeftToNextDepartureRunwayCheck <= 0f)
            {
                CheckDepartureRunway();
                m_timeLeftToNextDepartureRunwayCheck = m_departureRunwayCheckIntervalSec;
            }

            // A rotor speed above 500 counts as flight mode, where Plane_Speed is pinned to 2
            // instead of following the agent velocity.
            if(m_rotorsController.speed1>500)
            {
                trafficMode = false;
            }
            else
            {
                trafficMode = true;
            }

            float new_height = gameObject.transform.position.y;
            if (Mathf.Abs(m_height - new_height) > 0.01)
            {
                m_height = new_height;
                AkSoundEngine.SetRTPCValue("Plane_Height", new_height, gameObject);                
            }

            if(trafficMode)
            {
                if (Mathf.Abs(m_velocity - trafficAgent.velocity) > 0.01)
                {
                    m_velocity = trafficAgent.velocity;
                    AkSoundEngine.SetRTPCValue("Plane_Speed", trafficAgent.velocity, gameObject);
                }                
            }
            else
            {
                if (Mathf.Abs(m_velocity - 2) > 0.01)
                {
                    m_velocity = 2;
                    AkSoundEngine.SetRTPCValue("Plane_Speed", 2, gameObject);
                }                
            }

            
            // Needs height exactly 0, Landing state and an unpaused clock. hasLanded keeps later
            // frames from posting again.
            if (new_height == 0 && !hasLanded && !TimeManager.isPaused && airliner.state == State.Landing)
            {
                hasLanded = true;
                AkSoundEngine.PostEvent("Play_Plane_Land", gameObject);                
            }

            // States on the arrival side post the Ascent event, and those on the departure side
            // post the Descent event. Either way hasStartedEngine lets only one of them play until
            // parking clears it.
            if (airliner.state == State.WaitForRunwayArrival ||
                airliner.state == State.TakingOff ||
                airliner.state == State.GoToEntryParkingPoint ||
                airliner.state == State.Landing ||
                airliner.state == State.WaitForRunwayArrival ||
                airliner.state == State.GoToEntryRunwayPoint)
            {
                if (!hasStartedEngine && !TimeManager.isPaused)
                {
                    AkSoundEngine.PostEvent("Play_"+engineType+"_Ascent", gameObject);
                    hasStartedEngine = true;
                }
            }
            else if (airliner.state == State.DelayBeforeDepaturing ||
                airliner.state == State.TakingOff ||
                airliner.state == State.GoToExitRunwayPoint ||
                airliner.state == State.GoToDeparturePoint ||
                airliner.state == State.GoToExitParkingPoint||
                airliner.state == State.WaitingForNextDepartureAttempt)
            {
                if(!hasStartedEngine && !TimeManager.isPaused)
                {
                    AkSoundEngine.PostEvent("Play_" + engineType + "_Descent", gameObject);
                    hasStartedEngine = true;
                }
            }


            if (Mathf.Abs(m_rotorSpeed - m_rotorsController.speed1) > 0.01)
            {
                m_rotorSpeed = m_rotorsController.speed1;
                AkSoundEngine.SetRTPCValue("Plane_Engine", m_rotorsController.speed1, gameObject);
            }

        }
        /// <summary>
        /// Hooked after landing and on reloads in GoToExitRunwayPoint. Once the agent enters the
        /// recorded exit lane, it frees the arrival runway, lowers its inbound count and switches
        /// to GoToParkingPoint. It then unhooks, so the release happens once and the running move
        /// later completes in the parking branch.
        /// </summary>
        private void DidChangedLanes(Lane from, Lane to)
        {
            if (entity.exitLaneId.IsIdOfLane(to))
            {
                IRunway runway = arrivalRunway;
                runway.Free(entity.id);
                runway.currentInbound--;
                state = State.GoToParkingPoint;
                trafficAgent.didChangedLanes -= DidChangedLanes;
            }
        }

        /// <summary>
        /// Loads the settings for the model, gives the animator to the sections, configures the
        /// agent from those settings, and tags the agent with the object name and entity id. It
        /// then registers a tracking-icon group placed 10 units above the aircraft and refreshed
        /// every second.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            AirplanesManager planesManager = DependencyResolver.Get<AirplanesManager>(true);
            m_settings = planesManager.airplanesSettings[entity.model];
            sectionsController.SetAnimator(m_animator);
            VehicleAgentExtensions.Setup(trafficAgent, m_settings.movableUnitSettings);
            trafficAgent.agentName = gameObject.name;
            trafficAgent.actorId = entity.id;
            if (m_trackingIconGroup == null)
                m_trackingIconGroup = gameObject.AddComponent<TrackingIconGroup>();
            m_trackingIconGroup.interval = 1f;
            m_trackingIconGroup.offset.y = 10f;
            m_trackingIconGroup.trackingObject = transform;
            DependencyResolver.Get<TrackingIconManager>(true).Add(m_trackingIconGroup);
        }
        /// <summary>
        /// Forwards the count straight to the flight dispatcher, so flightDispatcher must be set
        /// before passengers board.
        /// </summary>
        public void LoadedPassengers(int paxNumber)
        {
            flightDispatcher.LoadedPassengers(paxNumber);
        }

        #endregion

        #region Events
        #endregion

        #region Getters/Setters
        /// <summary>
        /// Lazily resolved and cached. When the manager finds nothing, the cache stays null and the
        /// lookup repeats on the next access.
        /// </summary>
        private Game.Buildings.IRunway departureRunway
        {
            get
            {
                if (m_departureRunway == null)
                {
                    m_departureRunway = m_runwaysManager.Get(entity.departureRunwayId);
                }
                return m_departureRunway;
            }
        }

        /// <summary>
        /// Resolved the same way from arrivalRunwayId. Arrival bypasses this by setting the cache
        /// directly.
        /// </summary>
        public Game.Buildings.IRunway arrivalRunway
        {
            get
            {
                if (m_arrivalRunway == null)
                {
                    m_arrivalRunway = m_runwaysManager.Get(entity.arrivalRunwayId);
                }
                return m_arrivalRunway;
            }
        }

        #endregion

        #region MonoBehaviour
        /// <summary>
        /// Sends the starting sound parameters before base start, then passes the animator to the
        /// rotor controller when both exist.
        /// </summary>
        protected override void Start()
        {            
            AkSoundEngine.SetRTPCValue("Plane_Speed", trafficAgent.velocity, gameObject);
            AkSoundEngine.SetRTPCValue("Plane_Speed", 2, gameObject);
            AkSoundEngine.SetRTPCValue("Plane_Engine", m_rotorsController.speed1, gameObject);
            base.Start();
            if (m_rotorsController != null && m_animator != null)
            {
                m_rotorsController.SetAnimator(m_animator);
            }
        }

        /// <summary>
        /// Raises OnDestroyEvent before base teardown, then drops all state-change subscribers.
        /// </summary>
        protected override void OnDestroy()
        {
            this.OnDestroyEvent?.Invoke();
            base.OnDestroy();
            AirlinerStateChangedEvent = null;
        }
        #endregion

        #region Actor
        /// <summary>
        /// Lets the sections write their own save data before the base save runs.
        /// </summary>
        public override void PrepareToSave()
        {
            this.sectionsController.PrepareToSave();
            base.PrepareToSave();
        }

        /// <summary>
        /// Fetches the level settings for the "Airplane" category and this airplane type's name,
        /// and uses them to set up fresh sections.
        /// </summary>
        protected override void SetupAsNew()
        {
            base.SetupAsNew();
            LoadActor.Manager levelSettings = DependencyResolver.Get<LoadActor.Manager>(true);
            var settings = levelSettings.GetLevelsFor("Airplane", this.airplaneSettings.airplaneType.ToString());
            this.sectionsController.SetupAsNew(settings);
        }

        /// <summary>
        /// Rebuilds runtime links after loading: the unload target from its saved id, a missing
        /// departure runway id, and then the side effects each state had when first entered, namely
        /// runway counters, listeners, lane callbacks and rotor mode.
        /// </summary>
        protected override void SetupFromSave()
        {
            base.SetupFromSave();
            if (GlobalEntity.IsValidId(this.entity.unloadTarget))
            {
                Actor actor = ActorsManager.Get(this.entity.unloadTarget);
                m_unloadTarget = actor as ILoadActor;
            }

            // An id of 0 counts as missing. For the four states heading to or waiting at a
            // departure runway, the id is recovered by matching the running move's destination to
            // a runway's departure point.
            if(entity.departureRunwayId==0)
            {
                if (state == State.GoToEntryRunwayPoint ||
                    state == State.GoToDeparturePoint ||
                    state == State.DelayBeforeDepaturing ||
                    state == State.WaitForRunway)
                {
                    ActionMoveTS moveAction = m_action as Game.Actions.ActionMoveTS;

                    if (moveAction != null)
                    {
                        SerializableVector3 toPoint = moveAction.entity.pathInfo.toPosition;
                        List<IRunway> runWays = DependencyResolver.Get<RunwaysManager>(true).GetRunWays(true);
                        foreach (IRunway runway in runWays)
                        {
                            Vector3 runwayDeparturePoint = runway.GetDeparturePoint(this);
                            // A sqrMagnitude below 0.01 means the two points are within 0.1 units;
                            // the first runway that matches wins.
                            if ((runwayDeparturePoint - toPoint).sqrMagnitude < 0.01f)
                            {
                                entity.departureRunwayId = runway.entityId;
                                break;
                            }
                            
                        }
                    }
                }
            }

            try
            {
                switch (this.entity.state)
                {                    
                    case State.DelayBeforeDepaturing:
                        // Reschedules the remaining delay in game minutes. With startMoveTime at
                        // 10:05 and Now at 10:02 the event fires after 3 minutes.
                        m_departureTimeEvent = TimeManager.AddTimeEvent((float)(entity.startMoveTime - TimeManager.Now).TotalMinutes,
                            GoToDeparturePointCallback);
                        m_rotorsController?.Taxing();
                        departureRunway.currentOutbound++;
                        break;

                    case State.WaitForRunwayArrival:
                    {
                        // Re-registers as the runway's listener so RunwayIsFree can still start
                        // the landing. It also counts the inbound again and re-adds lane load and
                        // usage for the captured trip.
                        arrivalRunway.AddListener(entity.id, this);
                        m_rotorsController?.Flight();
                        arrivalRunway.currentInbound++;
                        RestoreLanesUsage();
                        break;
                    }

                    case State.WaitForRunway:
                        departureRunway.AddListener(entity.id, this);
                        m_rotorsController?.Taxing();
                        departureRunway.currentOutbound++;
                        break;

                    case State.GoToExitRunwayPoint:
                        // Re-hooks DidChangedLanes so the arrival runway is still freed when the
                        // exit lane is reached.
                        trafficAgent.didChangedLanes += DidChangedLanes;
                        m_rotorsController?.Taxing();
                        arrivalRunway.currentInbound++;
                        break;

                    case State.GoToEntryRunwayPoint:
                        // Re-hooks ShouldEnterNextLane so the agent still stops at the runway
                        // entry. When the runway cannot be resolved, only a breadcrumb is
                        // recorded.
                        trafficAgent.shouldEnterNextLane += ShouldEnterNextLane;
                        m_rotorsController?.Taxing();
                        if(departureRunway!=null)
                            departureRunway.currentOutbound++;
                        else
                        {
                            SentrySdk.AddBreadcrumb("airliner has lost his runway");
                        }
                        break;

                    case State.Landing:
                        arrivalRunway.currentInbound++;                        
                        m_rotorsController?.Flight();
                        RestoreLanesUsage();
                        break;

                    case State.GoToDeparturePoint:
                        m_rotorsController?.Taxing();
                        departureRunway.currentOutbound++;
                        break;

                    case State.GoToExitParkingPoint:
                        m_rotorsController?.Taxing();
                        break;

                    case State.GoToEntryParkingPoint:
                        m_rotorsController?.Taxing();
                        break;

                    case State.GoToParkingPoint:
                        m_rotorsController?.Taxing();
                        break;

                    case State.ReadyToAttach:
                        m_rotorsController?.Stop();
                        break;

                    case State.TakingOff:
                        if (departureRunway != null)
                        {
                            departureRunway.currentOutbound++;
                        }
                        m_rotorsController?.Flight();
                        break;

                    case State.WaitingForNextDepartureAttempt:
                        m_rotorsController?.Taxing();
                        break;

                    case State.Unknown:
                        break;
                }

                // Sections are rebuilt after the state-specific steps. Any exception is logged
                // with the state instead of propagating out of loading.
                this.sectionsController.SetupSections();
            }
            catch (System.Exception e)
            {
                Debug.LogError($"Exception during loading airliner in entity.state {this.entity.state} exception {e}",this.gameObject);
            }
        }

        /// <summary>
        /// Removes the delayed icon, unregisters the tracking group and lowers the departure
        /// runway's outbound count when it resolves. Failures are logged with the runway id.
        /// </summary>
        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();
            try
            {
                HideDelayedIcon();

                DependencyResolver.Get<TrackingIconManager>(true).Remove(m_trackingIconGroup);
                if (departureRunway != null)
                {
                    departureRunway.currentOutbound--;
                }
            }
            catch(System.Exception e)
            {
                Debug.LogError($"Failed during Airplane destroying. departureRunway is null = {departureRunway == null}, departureRunwayId {this.entity.departureRunwayId}, exception {e}");
            }
        }

        /// <summary>
        /// Rebuilds the saved action with the type each state runs. All ground movement and waiting
        /// at the runway use ActionMoveTS, holding states use ActionWait, and the saved action
        /// entity must match that type for the cast to succeed. Only Unknown yields null.
        /// </summary>
        protected override Action LoadAction(Action.ActionEntity actionEntity)
        {
            switch (entity.state)
            {
                case State.Landing:
                    return ActionLanding.Create(transform, (ActionLanding.ActionLandingEntity)actionEntity);
                case State.GoToDeparturePoint:
                case State.GoToExitParkingPoint:
                case State.GoToEntryParkingPoint:
                case State.GoToParkingPoint:
                case State.ReadyToAttach:                
                case State.GoToExitRunwayPoint:
                case State.GoToEntryRunwayPoint:
                case State.WaitForRunway:
                case State.DelayBeforeDepaturing:
                    return ActionMoveTS.Create(trafficAgent, (ActionMoveTS.ActionMoveTSEntity)actionEntity);
                case State.TakingOff:
                    return ActionTakeOff.Create(transform, (ActionTakeOff.ActionTakeOffEntity)actionEntity);
                case State.WaitForRunwayArrival:
                case State.WaitingForNextDepartureAttempt:
                    return ActionWait.Create((ActionWait.ActionWaitEntity)actionEntity);
                default:return null;
            }
        }

        /// <summary>
        /// Restores the traffic agent from the data PrepareToSave captured.
        /// </summary>
        protected override void LateInit()
        {
            base.LateInit();
            trafficAgent.SetupWithData(entity.vehicleAgentData);
        }
        #endregion
        #region ILoadActor
        /// <summary>
        /// Picks which side of a door passengers appear on, at 3 units either way. Section 0 gives
        /// -3, and the last TransferPassengers section gives +3: with 3 sections, number 2 matches
        /// because 2 + 1 == 3. Any middle section gets a random side. When there is only one
        /// section, section 0 takes the first branch.
        /// </summary>
        public float GetSpawnPosition(AirlinerDoor airlinerDoor)
        {
            int sectionNumber = sectionsController.GetSectionNumber(airlinerDoor);
            float extent = 3f;
            float result = 0f;
            if (sectionNumber == 0)
            {
                result = -extent;
            }
            else if (sectionNumber + 1 == sectionsController.GetSectionsCountForJobType(JobType.CreateJobType(RegularJobs.TransferPassengers)))
            {
                result = extent;
            }
            else
            {
                result = UnityEngine.Random.value > 0.5f ? -extent : extent;
            }
            return result;
        }
        #endregion
        /// <summary>
        /// Writes the same text to every registration field, in black when inverseColor is true and
        /// white otherwise.
        /// </summary>
        public void SetRegistrationNumber(string registrationNumber, bool inverseColor = false)
        {
            foreach (var textField in this.m_registrationNumbers)
            {
                textField.text = registrationNumber;
                textField.color = inverseColor ? Color.black: Color.white;
            }
        }

        /// <summary>
        /// Builds or fetches a livery material from the cache and assigns it to every renderer
        /// under the body. When no material comes back, a warning is logged and the renderers keep
        /// their current material.
        /// </summary>
        public void SetLiveryTexture(string liveryName)
        {
            AirlinerLiveriesCache cache = DependencyResolver.Get<AirlinerLiveriesCache>(true);

            Material material = cache.GetAirlinerLivery(m_liveries.liveryMaterial, m_liveries.GetLiveryTexture(liveryName));
            if(material != null)
            {
                foreach (Renderer renderer in m_bodyRenderer.GetComponentsInChildren<Renderer>())
                {
                    renderer.material = material;
                }

                return;
            }
            Debug.LogWarning("Can not find " + liveryName + " livery for " + name + ". Check configs and prefabs. Probably Airliners does not have current livery");            
            return;
        }

        /// <summary>
        /// Records the take-off time relative to the arrival day, wraps up the sections and tells
        /// the dispatcher, if one is set, that the aircraft has left. This is used both after a
        /// real take-off and when no departure runway is available.
        /// </summary>
        public void KickFromAirport()
        {
            this.entity.airlinerStatistics.takeoff = TimeManager.TimePassedSince(entity.airlinerStatistics.dayOfArrival);
            this.sectionsController.WrapUpSections();
            flightDispatcher?.AirlinerTookOff();
            
        }
        #region Air action handling
        /// <summary>
        /// Runs the base handling, then decides the next step from the state that was active when
        /// the action finished.
        /// </summary>
        public override void ActionHasBeenDone(Action action)
        {
            base.ActionHasBeenDone(action);
            switch (entity.state)
            {
                // The taxi to the departure point is done: take off from the runway, or leave
                // immediately when none resolves.
                case State.GoToDeparturePoint:
                    {
                        IRunway runway = departureRunway;
                        if (runway != null)
                        {
                            state = State.TakingOff;
                            Debug.Log("PLANE START TAKEOFF");
                            PerformTakeOff(runway);
                        }
                        else
                        {
                            KickFromAirport();
                        }
                    }
                    break;

                case State.GoToEntryParkingPoint:
                    // A single ActionMoveTS covers both parking-entry steps, so finishing in this
                    // state is only logged as an error.
                    Debug.LogError($"we should never be here because switching occured during one single action");
                    break;

                case State.GoToExitParkingPoint:
                    Debug.LogError($"everything is handled now in a single ActionMoveTS");
                    break;

                // Arrived at parking: stops rotors and engine sound, re-arms the engine sound,
                // holds the lights, and switches to ReadyToAttach. It then notifies the
                // dispatcher, stamps ATA and ramp time, and prepares the sections for service.
                case State.GoToParkingPoint:
                    m_rotorsController?.Stop();
                    AkSoundEngine.PostEvent("Play_"+ engineType + "_Stop", gameObject);
                    hasStartedEngine = false;
                    if(m_lightController != null)
                    {
                        m_lightController.manuallyBlockLights = true;
                    }
                    state = State.ReadyToAttach;
                    flightDispatcher.ArrivedToParking();
                    entity.airlinerStatistics.ata = TimeManager.TimePassedSince(entity.airlinerStatistics.dayOfArrival);
                    entity.arrivedToParking = true;
                    entity.arrivedOnRampTime = TimeManager.Now;
                    sectionsController.SetupSections();
                    break;

                // Landing finished: the agent takes over at the landing's end speed and runs one
                // move along the saved runway-to-parking trip. DidChangedLanes later turns that
                // same move into GoToParkingPoint, so its completion reaches the parking branch.
                // The cast to ActionLanding relies on Landing only ever running that action.
                case State.Landing:
                    Debug.Log("PLANE LANDED");
                    trafficMode = true;

                    trafficAgent.didChangedLanes += DidChangedLanes;
                    m_rotorsController?.Taxing();
                    trafficAgent.velocity = (action as ActionLanding).landingEndSpeed;
                    RunAction(
                        ActionMoveTS.Create(trafficAgent,
                            new ActionMoveTS.ActionMoveTSEntity(entity.pathInfo, entity.tripData, true)));
                    entity.airlinerStatistics.landing = TimeManager.TimePassedSince(entity.airlinerStatistics.dayOfArrival);
                    state = State.GoToExitRunwayPoint;
                    
                    flightDispatcher.StartedTaxing();
                    break;


                case State.GoToExitRunwayPoint:
                    Debug.LogError($"everything is handled now in a single actionMove");
                    break;

                case State.TakingOff:
                    // Frees the departure runway, if it resolves, before leaving.
                    departureRunway?.Free(entity.id);
                    KickFromAirport();
                    break;

                // The arrival hold reached its deadline before the runway became free, so the
                // dispatcher decides what happens next.
                case State.WaitForRunwayArrival:
                    flightDispatcher.WaitDeadlineCame();
                    break;
                case State.WaitingForNextDepartureAttempt:
                    // The wait set up by WaitForDeparture has ended, so the dispatcher retries the
                    // departure.
                    flightDispatcher.DepartureAirliner();
                    break;
                case State.ReadyToAttach:
                case State.GoToEntryRunwayPoint:
                case State.WaitForRunway:
                case State.DelayBeforeDepaturing:
                case State.Unknown:
                
                default:
                    break;
            }
        }
        #endregion

        #region - Airliner States -

        /// <summary>
        /// Schedules the callback after the given game minutes and stores the start time, so
        /// SetupFromSave can reschedule the remainder.
        /// </summary>
        private void DelayBeforeDeparute(float delayInMinutes)
        {
            this.state = State.DelayBeforeDepaturing;
            m_departureTimeEvent = TimeManager.AddTimeEvent(delayInMinutes, this.GoToDeparturePointCallback);
            entity.startMoveTime = TimeManager.Now.AddMinutes(delayInMinutes);
        }

        private void GoToDeparturePointCallback(TimeEvent timeEvent)
        {
            GoToDeparturePoint();
        }

        /// <summary>
        /// Lets the traffic agent move on by marking its current lane green and clearing stopped.
        /// When the running move completes, ActionHasBeenDone sees GoToDeparturePoint and starts
        /// the take-off.
        /// </summary>
        private void GoToDeparturePoint()
        {
            var runWay = this.departureRunway;
            this.state = State.GoToDeparturePoint;
            trafficAgent.currentMovementLane.green = true;
            trafficAgent.stopped = false;
        }

        /// <summary>
        /// The take-off run starts at the rotated touch-down offset in world space and points
        /// toward the runway's take-off point; the entity stores that direction, end minus start.
        /// </summary>
        private void PerformTakeOff(IRunway runway)
        {
            this.m_rotorsController?.Flight();
            Vector3 start = transform.position + transform.rotation * m_touchDownPoint;
            Vector3 end = runway.takeOffPoint;
            Action newAction = ActionTakeOff.Create(transform,
                new ActionTakeOff.ActionTakeOffEntity(start, end - start));
            RunAction(newAction);
        }

        /// <summary>
        /// Sets up an arrival hold. It stores the runway and the trip to parking and records the
        /// exit lane. It then computes where taxiing begins on the first lane and how long the
        /// runway will be in use, starts a wait with a deadline, reserves the path, and registers,
        /// occupies and counts itself on the runway.
        /// </summary>
        public void Arrival(float maxWaitingTime, IRunway runWay, TrafficSystem.TripInfo tripInfoToParking)
        {
            this.state = State.WaitForRunwayArrival;
            this.entity.arrivalRunwayId = runWay.entityId;
            m_arrivalRunway = runWay;
            this.entity.tripData = tripInfoToParking.trip.tripData;
            this.entity.pathInfo = tripInfoToParking.pathInfo;

            Lane runwayExitLane = null;
            tripInfoToParking.trip.FindLaneInRoute(lane =>
            {
                if (lane.name == Roads.RunwayExit.RunwayExitLaneName)
                {
                    this.entity.exitLaneId = lane.GetLaneId();
                    runwayExitLane = lane;
                    return true;
                }
                return false;
            });
            // Taxi starts a settings-defined distance past touchdown along the runway. With
            // touchdown at (0,0,0), the runway pointing along +x and a distance of 300, the point
            // is (300,0,0).
            Vector3 whereDoesTaxiStart =  arrivalRunway.touchDownPoint + (arrivalRunway.roadConnectionAtEnd - arrivalRunway.roadConnectionAtStart).normalized * m_landingSettings.ReadyForTaxiDistance(this.airplaneSettings.airplaneType);
           
            // Converts that point into progress along the first route lane, so the post-landing
            // move begins there instead of at the lane start.
            float lastLaneDestination = tripInfoToParking.trip.route[0].GetDestinationForPoint(whereDoesTaxiStart);
            this.entity.tripData.laneProgress = lastLaneDestination;
            this.entity.pathInfo = tripInfoToParking.pathInfo;
            this.entity.timeOnRunway = GetTimeOnRunwayForLanding(whereDoesTaxiStart, tripInfoToParking.trip);
            ActionWait newAction = ActionWait.Create(
                TimeManager.Now.AddMinutes(maxWaitingTime));
            
            RunAction(newAction);
            // Lifts the aircraft far out of the scene before the path is captured, as the existing
            // hint explains.
            transform.position =
                new Vector3(0f, 10000f, 0f); // Giving a hint for FlightDispatcherUtils.CapturePath to work correctly
            FlightDispatcherUtils.CapturePathForArrivingAirliner(tripInfoToParking.trip, runwayExitLane, entity.id, trafficAgent);
            runWay.AddListener(entity.id, this);
            runWay.Occupy(entity.id, RunwayListenerType.Arrival);
            runWay.currentInbound++;
        }

        /// <summary>
        /// Starts the approach: touchdown is flattened to y = 0, and the approach direction runs
        /// from touchdown toward the landing start point at 1000. The dispatcher is notified,
        /// flight rotors start, and the state becomes Landing after the action starts running.
        /// </summary>
        public void StartArriving(float approachTime)
        {
            var touchDownPoint = new Vector3(m_arrivalRunway.touchDownPoint.x, 0f, m_arrivalRunway.touchDownPoint.z);
            Vector3 direction = m_arrivalRunway.GetLandingStartPoint(1000) - m_arrivalRunway.touchDownPoint;
            Action newAction =
                        ActionLanding.Create(transform,
                            new ActionLanding.ActionLandingEntity(touchDownPoint, direction, approachTime));
            flightDispatcher.AirlinerStartedDescending();
            m_rotorsController?.Flight();
            RunAction(newAction);
            this.state = State.Landing;
        }


        /// <summary>
        /// Replaces the current trip with a move along the given trip, and sets GoToParkingPoint so
        /// the move's completion is handled by the parking branch.
        /// </summary>
        public void GotoParkingPoint(TrafficSystem.Trip trip)
        {
            flightDispatcher.AirlinerStartedDescending();
            var tripData = trip.tripData;
            trafficAgent.StopCurrentTrip();
            var pathInfo = TrafficPathInfo.CreateFromTrip(trip);
            Action newAction = ActionMoveTS.Create(trafficAgent, new ActionMoveTS.ActionMoveTSEntity(pathInfo, tripData, true));
            RunAction(newAction);
            this.state = State.GoToParkingPoint;
        }

        /// <summary>
        /// Releases the lane reservation for the saved trip. It does nothing when no trip data is
        /// stored.
        /// </summary>
        public void FreePath()
        {
            if (entity.tripData != null)
            {
                FlightDispatcherUtils.UnblockPath(new TrafficSystem.Trip(entity.tripData, null),
                    entity.id, trafficAgent);
            }
        }

        /// <summary>
        /// Undoes what Arrival registered on the runway: the inbound count, the listener and the
        /// occupation.
        /// </summary>
        public void LeaveUnarrived()
        {
            arrivalRunway.currentInbound--;
            arrivalRunway.RemoveListener(entity.id);
            arrivalRunway.Free(entity.id);
        }

        /// <summary>
        /// Holds for the given game minutes. When the wait ends, ActionHasBeenDone asks the
        /// dispatcher to try the departure again.
        /// </summary>
        public void WaitForDeparture(float minutes)
        {
            this.state = State.WaitingForNextDepartureAttempt;
            Action newAction = ActionWait.Create(TimeManager.Now.AddMinutes(minutes));
            RunAction(newAction);
        }

        /// <summary>
        /// True when at least one working departure runway accepts this airplane type.
        /// </summary>
        private bool HasRunwayForDepartFrom()
        {
            return m_runwaysManager.GetWorkingForPlaneType(NewRunWay.Direction.Departure, this.airplaneSettings.airplaneType).Count > 0;
        }

        /// <summary>
        /// Starts taxiing out. When still in Landing, it first releases the arrival runway. It
        /// records the ramp departure time, unblocks lights, stores the runway id and counts the
        /// outbound. It finds the entry lane, hooks ShouldEnterNextLane to stop there, and runs the
        /// move along the trip to the runway.
        /// </summary>
        public void Departure(IRunway runWay, TrafficSystem.TripInfo tripInfoToRunWay)
        {
            if (state == State.Landing)
            {
                m_arrivalRunway.Free(id);
                m_arrivalRunway.currentInbound--;
            }
            HideNoDepartureRunwayIcon();
            entity.depaturedFromRampTime = TimeManager.Now;
            m_rotorsController?.Taxing();
            if (m_lightController != null)
            {
                m_lightController.manuallyBlockLights = false;
            }
            trafficMode = true;
            entity.departureRunwayId = runWay.entityId;
            this.departureRunway.currentOutbound++;
            tripInfoToRunWay.trip.FindLaneInRoute(lane =>
            {
                if (lane.name == Roads.RunwayExit.RunwayEntryLaneName)
                {
                    this.entity.enterLaneId = lane.GetLaneId();
                    return true;
                }
                return false;
            });

            this.trafficAgent.shouldEnterNextLane += ShouldEnterNextLane;
            this.state = State.GoToEntryRunwayPoint;
            ActionMoveTS moveAction = ActionMoveTS.Create(trafficAgent, tripInfoToRunWay);
            RunAction(moveAction);
        }
        #endregion
        /// <summary>
        /// Returns delivered over requested, for example 3 / 4 = 0.75. With nothing requested it
        /// returns 0.5 and logs a warning, and the ratio is not clamped.
        /// </summary>
        public float GetAssessmentRating()
        {
            float rating = 0.5f;
            if (entity.serviceRequested > 0)
            {
                rating = entity.serviceDelivered / entity.serviceRequested;
            }
            else
            {
                Debug.LogWarning("Airliner: No services was requested or all weights was zero");
            }


            return rating;
        }

        /// <summary>
        /// Asked by the traffic agent before each next lane; true lets it continue. On the entry
        /// lane it unhooks itself and either leaves, when no runway resolves, or registers on the
        /// runway. It returns false so the agent holds at the entry.
        /// </summary>
        private bool ShouldEnterNextLane(Lane nextLane)
        {
            if (entity.enterLaneId.IsIdOfLane(trafficAgent.currentMovementLane))
            {
                trafficAgent.shouldEnterNextLane -= ShouldEnterNextLane;
                if (departureRunway == null)
                {
                    ActionMoveTS moveAction = currentAction as ActionMoveTS;
                    this.state = State.WaitForRunway;//it mean wait for runway if it possible
                    moveAction.ForceDone();
                    KickFromAirport();
                }
                else
                {
                    EnterOnRunway();
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps the flag to rotor modes: fast gives Taxing, otherwise Flight.
        /// </summary>
        public void StartRotors(bool fast = true)
        {
            if (fast)
            {
                m_rotorsController?.Taxing();
            }
            else
            {
                m_rotorsController?.Flight();
            }
        }

        /// <summary>
        /// Switches to WaitForRunway, computes runway occupancy time from the current trip, clears
        /// the entry lane, and registers and occupies the runway for departure. The runway later
        /// answers with RunwayIsFree. Failures are logged.
        /// </summary>
        private void EnterOnRunway()
        {
            try
            {
                var runWay = this.departureRunway;
                this.state = State.WaitForRunway;
                entity.timeOnRunway = GetTimeOnRunwayForTakingOff(trafficAgent.trip);
                entity.enterLaneId = Lane.LaneId.InvalidLane();
                runWay.AddListener(entity.id, this);
                runWay.Occupy(entity.id, RunwayListenerType.Departure);
            }
            catch(System.Exception e)
            {
                Debug.LogError($"something went wrong in EnterOnRunway. airliner.id {entity.id} traffic agent is null {trafficAgent==null}. exception {e}");
            }

        }
        /// <summary>
        /// Reports the flag set when the parking move finishes.
        /// </summary>
        public bool IsArrivedToParking()
        {
            Debug.Log("PLANE IS IDLE");
            return this.entity.arrivedToParking;
        }

        /// <summary>
        /// The state decides the meaning. In WaitForRunway the value becomes the pre-departure
        /// delay in minutes; otherwise it is the landing approach time. The matching runway
        /// listener is removed either way.
        /// </summary>
        public void RunwayIsFree(float approachTime)
        {
            if (entity.state == State.WaitForRunway)
            {
                this.departureRunway.RemoveListener(entity.id);
                DelayBeforeDeparute(approachTime);
            }
            else
            {
                this.arrivalRunway.RemoveListener(entity.id);
                StartArriving(approachTime);
            }
        }
        
        /// <summary>
        /// A departing aircraft is already at the runway, so its approach time is 0; an arriving
        /// one needs the touchdown time for its type.
        /// </summary>
        public float GetTimeToApproachRWY()
        {
            if (entity.state == State.WaitForRunway)
            {
                return 0f;
            }
            else
            {
                return m_landingSettings.TimeForTouchDown(this.airplaneSettings.airplaneType);
            }
        }

        /// <summary>
        /// Runway occupancy is the stored time on the runway plus lift-off time when departing, or
        /// plus ready-for-taxi time when arriving.
        /// </summary>
        public float GetTimeOnRWY()
        {
            if (entity.state == State.WaitForRunway)
            {
                return entity.timeOnRunway + m_landingSettings.TimeForLiftOff(this.airplaneSettings.airplaneType);
            }
            else
            {
                return m_landingSettings.TimeForReadyForTaxi(this.airplaneSettings.airplaneType) + entity.timeOnRunway;
            }
        }

        /// <summary>
        /// Time from the agent's current position to the trip's final destination, measured from
        /// the entry lane to the last lane.
        /// </summary>
        private float GetTimeOnRunwayForTakingOff(Trip trip)
        {
            
            Lane lastLane = trip.lastLane;
            
            return TrafficSystemManagerSystem.GetTimeForTripPart(trafficAgent, trafficAgent.worldPosition, lastLane.GetWorldPosition(trip.lastLaneDestination),trip, 0, entity.enterLaneId,lastLane.GetLaneId());
        }
        
       
        /// <summary>
        /// Time from the taxi start point to the start of the exit lane, measured from the first
        /// route lane to the exit lane.
        /// </summary>
        private float GetTimeOnRunwayForLanding(Vector3 start, Trip trip)
        {
            Lane lastLane = trip.FindLane(entity.exitLaneId);
            return TrafficSystemManagerSystem.GetTimeForTripPart(trafficAgent, start,
                lastLane.GetWorldPosition(0), trip, 2,trip.route[0].GetLaneId(),entity.exitLaneId);
        }
        
        #region - Highlighting and picking -

        /// <summary>
        /// Filled on the first highlight request with every child mesh filter whose object has no
        /// Light, and refilled only while it is empty.
        /// </summary>
        List<MeshFilter> m_cachedMeshFilters = new List<MeshFilter>();
        /// <summary>
        /// Builds a new list on each call with current world matrices, so the highlight follows the
        /// moving aircraft.
        /// </summary>
        public List<HighlightData> highlightDatas
        {
            get
            {
                if (m_cachedMeshFilters.Count==0)
                {
                    MeshFilter[] temp = gameObject.GetComponentsInChildren<MeshFilter>();
                    foreach (var meshFilter in temp)
                    {
                        Light light = meshFilter.GetComponent<Light>();
                        if (!light)
                        {
                            m_cachedMeshFilters.Add(meshFilter);
                        }
                    }
                }
                List<HighlightData> result = new List<HighlightData>();
                foreach (var meshFilter in m_cachedMeshFilters)
                {
                    result.Add(new HighlightData(meshFilter.mesh, meshFilter.transform.localToWorldMatrix));
                }

                return result;
            }
        }

        public void Highlight(bool highlight)
        {
        }

        /// <summary>
        /// Returns an empty string without a dispatcher. Otherwise the text is the flight name from
        /// the inbound flight data, prefixed with the airline name and " -- " when the airline is
        /// known, with the aircraft title on a second line.
        /// </summary>
        public string GetToolTipMessage(out bool isSettingsId)
        {
            isSettingsId = false;
            Game.FlightDispatcher fd = flightDispatcher;
            if (fd == null)
            {
                return string.Empty;
            }
            string flightName = fd.timeSlot.inboundFlightData.flightSettings.flightName;
            Settings.AirlineSettings airline;
            if (this.m_airlinesManager.airlinesSettings.TryGetValue(entity.airline, out airline))
            {
                return airline.name + " -- " + flightName + "\n" + this.m_settings.title;    
            }
            return flightName + "\n" + this.m_settings.title;
        }

        public ObjectInfoPanelData GetObjectInfoData()
        {
            // Hands this airliner to the shared creator that builds the info panel contents.
            return ObjectInfoPanelDataCreator.CreateForAirliner(this);
        }

        public void DidEndEditing()
        {
            
        }

        public string GetWindowName()
        {
            return "AirlinerWindow";
        }
        #endregion

        #region Airliner Delayed Icon

        /// <summary>
        /// The prefab paths also serve as keys for adding and removing these icons in the tracking
        /// group.
        /// </summary>
        private string m_delayedIconPrefabPath = "Prefabs/UI/TrackingIcons/AirplaneDelayedIcon";
        private string m_noDepartureRunwayIconPrefabPath = "Prefabs/UI/TrackingIcons/AirplaneNoDepartureRunwayIcon";
        public void ShowDelayedIcon()
        {
            m_trackingIconGroup.Add(m_delayedIconPrefabPath);
        }

        public void HideDelayedIcon()
        {
            m_trackingIconGroup.Remove(m_delayedIconPrefabPath);
        }

        public void ShowNoDepartureRunwayIcon()
        {
            m_trackingIconGroup.Add(m_noDepartureRunwayIconPrefabPath);
        }

        public void HideNoDepartureRunwayIcon()
        {
            m_trackingIconGroup.Remove(m_noDepartureRunwayIconPrefabPath);
        }

        /// <summary>
        /// Runs every 2 seconds from Update and shows the no-runway icon while no working departure
        /// runway fits this type.
        /// </summary>
        private void CheckDepartureRunway()
        {
            if (HasRunwayForDepartFrom())
            {
                this.HideNoDepartureRunwayIcon();
            }
            else
            {
                this.ShowNoDepartureRunwayIcon();
            }
        }
        #endregion
        #region ILoadActor
        /// <summary>
        /// Delegates the pick of a door that is ready to unload to the sections controller.
        /// </summary>
        public AirlinerDoor GetRandomReadyToUnloadSection()
        {
            return this.sectionsController.GetRandomReadyToUnloadDoor();
        }
        #endregion
        #region ILaunchActor
        public Component actor
        {
            get { return this; }
        }

        /// <summary>
        /// The setter stores the target Actor's entity id for saving, or InvalidId for null, before
        /// keeping the live reference.
        /// </summary>
        public ILoadActor unloadTarget
        {
            get
            {
                return m_unloadTarget;
            }
            set
            {
               
                if(value == null)
                {
                    entity.unloadTarget = GlobalEntity.InvalidId;
                }
                else
                {
                    entity.unloadTarget = value.actor.GetComponent<Actor>().entity.id;
                }
                m_unloadTarget = value;

            }
        }

        /// <summary>
        /// Spawns a passenger through PaxGenerateDelegate at a random door's spawn position. It
        /// returns null when no door is ready or no delegate is set.
        /// </summary>
        public GameObject UnloadActor(FacilityWithSlots toFacility)
        {
            AirlinerDoor section = this.GetRandomReadyToUnloadSection();
            if (section == null)
            {
                Debug.LogError("no section to unload to for airliner " + this.m_settings.model);
                return null;
            }
            Vector3 positionToUnload = section.paxSpawnPosition;
            return PaxGenerateDelegate?.Invoke(toFacility, positionToUnload);
        }

        public void LoadActor(GameObject gameObject)
        {
        }

        public Action GetLoadActorAction(GameObject actorGameObject)
        {
            // Passengers board with a move-inside action bound to this aircraft.
            return ActionMoveInsideAirplane.Create(actorGameObject.GetComponent<Passenger>(), this);
        }

        /// <summary>
        /// Builds a walking path out for a passenger. The closest attached door routes through its
        /// attached trap, and when there is none a random opened door gives a direct path.
        /// </summary>
        public Action GetUnloadActorAction(GameObject actorGameObject)
        {
            AirlinerDoor airlinerDoor = this.sectionsController.GetClosestAttachedSection<AirlinerDoor>(actorGameObject.transform.position);
            Passenger passenger = actorGameObject.GetComponent<Passenger>();
            List<Pathfinding.NodeInfo> path = new List<Pathfinding.NodeInfo>();
            if(airlinerDoor != null)
            {
                AirfieldTrap airfieldTrap = airlinerDoor.attachingUnit as AirfieldTrap;
                path.AddRange(Airliner.TrapPath(passenger, this, airlinerDoor, airfieldTrap));
            }
            else
            {
                var door = this.sectionsController.GetRandomOpenedDoor();
                path.AddRange(Airliner.DirectPath(passenger, this, door));
            }
            return ActionMove.Create(passenger,path);
        }
        /// <summary>
        /// After loading, re-adds the counters the saved trip held on its lanes: load when
        /// captured, usage when the route is in use. It returns early when neither applies or there
        /// is no trip.
        /// </summary>
        private void RestoreLanesUsage()
        {
            Trip.TripData tripData = entity.tripData;
            if (tripData == null)
            {
                return;
            }
            TrafficSystemManagerSystem trafficManager = DependencyResolver.Get<TrafficSystemManagerSystem>(true);
            if (!tripData.routeIsUsed && !tripData.captured)
                return;
            for (int i = 0; i < tripData.lanes.Length; i++)
            {
                LaneSpan laneSpan = tripData.lanes[i];

                // Only spans whose id2 is nonzero are counted.
                if (laneSpan.laneId.id2 != 0)
                {
                    // Resolves lanes missing from the loaded span by id and writes the span back
                    // into the array. Lanes that cannot be resolved or are independent are
                    // skipped.
                    if (laneSpan.lane == null)
                    {
                        laneSpan.lane = trafficManager.trafficSystem.GetLaneWithId(laneSpan.laneId);
                        tripData.lanes[i] = laneSpan;
                        if (laneSpan.lane == null || laneSpan.lane.isIndependent)
                        {
                            continue;
                        }
                    }

                    if (tripData.captured)
                    {
                        laneSpan.lane.laneLoad++;
                    }

                    if (tripData.routeIsUsed)
                    {
                        laneSpan.lane.laneUsage++;
                    }
                }
            }
        }

        /// <summary>
        /// Uses the first CleaningService section as a door and returns the spot provider on its
        /// default route, or null with a warning when there is none.
        /// </summary>
        public IAgentSpotsProvider GetSpotsForCleaningService()
        {
            AirlinerDoor section = this.sectionsController.GetSectionByNumber(RegularJobs.CleaningService, 0) as AirlinerDoor;
            if(section == null)
            {
                Debug.LogWarning("CleaningDoor door not found in " + name);
                return null;
            }
            return section.defaultRoute.gameObject.GetComponent<IAgentSpotsProvider>();
        }
        #endregion
        #region ILoadActor

        /// <summary>
        /// Starts where a line through the passenger along the aircraft's forward axis meets the
        /// door's line, at the trap's top height. When the lines do not intersect, it offsets from
        /// the passenger along forward instead. It continues along the passenger path from the
        /// trap's top node to its bottom node and ends 0.3 units ahead of the bottom node.
        /// </summary>
        static public List<Pathfinding.NodeInfo> TrapPath(Passenger passenger, Airliner airliner, AirlinerDoor airlinerDoor, AirfieldTrap trap)
        {
            List<Pathfinding.NodeInfo> path = new List<Pathfinding.NodeInfo>();
            Vector2 intersection;
            //Intersect pax with door and wing
            var (relation, _, _) = Geometry.Utils.GetLineIntersection(
                passenger.transform.position.ToV2(),
                passenger.transform.position.ToV2() + airliner.transform.forward.ToV2(),
                airlinerDoor.position.ToV2(),
                airlinerDoor.position.ToV2() + airlinerDoor.direction.ToV2(),
                out intersection);

            Vector3 intersection3d;
            if (relation == Geometry.LineRelation.Intersects)
            {
                intersection3d = Geometry.Utils.v3Fromv2(intersection, trap.topNode.pathNode.position.y);
            }
            else
            {
                float paxOffset = airliner.GetSpawnPosition(airlinerDoor);
                intersection3d = passenger.transform.position + airliner.transform.forward * -paxOffset;
            }
            Pathfinding.NodeInfo paxPositionNodeInfo = Pathfinding.NodeInfo.Create(intersection3d, Pathfinding.PathNode.Type.Regular);
            path.Add(paxPositionNodeInfo);
            var topNode = trap.topNode;
            var bottomNode = trap.bottomNode;
            List<Pathfinding.NodeInfo> additionalNodesBetween = Pathfinding.Seeker.GetPath(topNode.pathNode, bottomNode.pathNode, Pathfinding.PathNode.Mask.Passenger);
            path.AddRange(additionalNodesBetween);
            Vector3 position = bottomNode.transform.position + 0.3f * bottomNode.transform.forward;
            Pathfinding.NodeInfo finalNodeInfo = Pathfinding.NodeInfo.Create(position, Pathfinding.PathNode.Type.Regular);
            path.Add(finalNodeInfo);            
            return path;
        }

        /// <summary>
        /// Doors with a stair use the stair's exit path. Otherwise the path takes one offset point
        /// along the aircraft, then the door's own exit path.
        /// </summary>
        static public List<Pathfinding.NodeInfo> DirectPath(Passenger passenger, Airliner airliner, AirlinerDoor airlinerDoor)
        {
            List<Pathfinding.NodeInfo> path = new List<Pathfinding.NodeInfo>();
            if (airlinerDoor.HasStair())
            {
                path.AddRange(airlinerDoor.GetOutPathForStair());
            }
            else
            {
                float offset = airliner.GetSpawnPosition(airlinerDoor);
                //offset extend path to fix motion feeling on passenger decline
                Vector3 position = passenger.transform.position + airliner.transform.forward * -offset;
                Pathfinding.NodeInfo node = Pathfinding.NodeInfo.Create(position, Pathfinding.PathNode.Type.Regular);
                path.Add(node);
                path.AddRange(airlinerDoor.GetOutPath());
            }
            
            return path;
        }
        #endregion
    }
}    
