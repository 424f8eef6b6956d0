/*
 * Runs an airliner ramp where one flight at a time parks, is served by ground staff and leaves.
 * Awake builds the ordered facility list and the service-to-facility lookup. Init registers those
 * facilities, the entry and exit connection points, the linker subscription and the virtual
 * parking settings, and PrepareToDestroy undoes those registrations. Occupy, Release, StopWorking
 * and StartWorking move the ramp through ParkingState via SetState, which raises the stop and
 * start events and refreshes the free-ramp badge. Link and connection changes go through
 * LinkUpdate, which rebuilds service availability and the not-connected icon; persisted data lives
 * in the nested entity.
 */
using Pathfinding;
using DrateLix.Airliners;
using DrateLix.Builders;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Roads;
using Settings;
using DrateLix.Structures;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using TrafficSystem;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Serialization;


namespace DrateLix.Game.Buildings {
    public class AirlinerParking : AirfieldBuilding, ILinkedObjectDataProvider, OperationalManager.IListener, IAnimatedArrowOwner, IDeletionPromptProvider {

        /// <summary>
        /// Number a new entity starts with; SetupAsNew calls AssignNumber only while the entity
        /// still holds this value.
        /// </summary>
        private const int WrongRampNumber = -1;
        public override string contentLayoutPrefab => "AirlinerParkingContentLayout";

        /// <summary>
        /// Saved state of the ramp. currentFlight of 0 means no flight holds the ramp, which is
        /// what IsOccupied tests. airlinerEntity is cleared when the airliner is released or can no
        /// longer be found.
        /// </summary>
        [Serializable]
        public class AirlinerParkingEntity : AirfieldBuildingEntity {

            public int number;
            public ulong currentFlight;
            public Airliner.AirlinerEntity airlinerEntity;
            public ParkingState parkingState = ParkingState.Unknown;
            public ScheduleMode mode;
            public AirlinerParkingSpots.AirlinerParkingSpotsEntity spotsEntity = null;

            /// <summary>
            /// Starting at WrongRampNumber is what makes SetupAsNew number and name the ramp.
            /// </summary>
            public AirlinerParkingEntity (string prefabName) : base(prefabName) {
                number = WrongRampNumber;
            }
        }

        /// <summary>
        /// Unknown lasts only until SetupAsNew moves a fresh ramp to ReadyToServeAirliner. Busy is
        /// set by Occupy. LastAirplane means a stop was requested while a flight or vehicles were
        /// still out. Stopped holds until StartWorking.
        /// </summary>
        public enum ParkingState {
            Unknown,
            ReadyToServeAirliner,
            Busy,
            LastAirplane,
            Stopped,
        }

        public enum ScheduleMode {
            OnDemand,
            Scheduled
        }

        public enum CoverageType {
            Grass,
            Tarmacdam,
            Concrete,
            Modern
        }

        /// <summary>
        /// Two-digit label built from entity.number with the format "{0,2:D2}", so 3 shows as "03"
        /// and 12 as "12".
        /// </summary>
        private string m_name;
        public string rampName => m_name;

        public int number => entity.number;

        public enum ConnectionType {
            walk,
            remote,
            jetBridge
        }
        
        public ConnectionType connectionType = ConnectionType.remote;

        [SerializeField]
        private CoverageType m_coverage = CoverageType.Modern;
        public CoverageType coverage => m_coverage;

        /// <summary>
        /// Largest AirplaneSize flag that overlaps any supported type, worked out once in Init.
        /// </summary>
        public Settings.AirplaneSettings.AirplaneSize sizeClass { get; private set; }

        private List<IRunway> m_connectedRWYs;

        /// <summary>
        /// The setter saves the mode in the entity, then notifies changedModeEvent subscribers,
        /// then re-evaluates the free-ramp badge and reports the change to statistics.
        /// </summary>
        public ScheduleMode mode {
            get => entity.mode;

            set {
                entity.mode = value;
                changedModeEvent?.Invoke(value, this);
                UpdateOnDemandBadgeRampIsFree();
                DrateLix.Utilities.DependencyResolver.Get<StatisticsManager>().RampModeChanged (m_entity.id);
            }
        }
        /// <summary>
        /// The free-ramp icon shows only in daytime, in OnDemand mode, when the ramp can take a new
        /// airliner. canAccept comes from CheckIfRampCanAccept with no flight and no service check,
        /// so it reflects IsAvailableForNewAirliner alone. Many paths call this method: SetState,
        /// the mode setter, LinkUpdate, ConnectionUpdated, Start, runway checks and operations
        /// changes.
        /// </summary>
        void UpdateOnDemandBadgeRampIsFree() {
            var canAccept = CheckIfRampCanAccept(m_emptyList, null, false).canAccept;
            if (DayNight.nightTime == false && mode == ScheduleMode.OnDemand && IsAvailableForNewAirliner() && canAccept) {
                ShowFreeRamp();
            }
            else {
                HideFreeRamp();
            }
        }

        public delegate void ModeHasChanged(ScheduleMode newMode, AirlinerParking ramp);

        public event ModeHasChanged changedModeEvent;

        #region facilities

        TransferableObjectsManager transferableObjectsManager;

        #endregion

        /// <summary>
        /// FormerlySerializedAs lets values saved under the field name m_nameText load into this
        /// list.
        /// </summary>
        [SerializeField]
        [FormerlySerializedAs("m_nameText")]
        private List<TMPro.TMP_Text> m_nameTexts;

        /// <summary>
        /// Both connection points get auxiliary lines in SetupConnectionPoint. ExitConnected and
        /// EntranceConnected cast them to AirlinerParkignConnectionPoint.
        /// </summary>
        [SerializeField]
        private LineConnectionPoint m_roadAirlinersConnectionPointEntry;

        [SerializeField]
        private LineConnectionPoint m_roadAirlinersConnectionPointExit;

        [SerializeField]
        private TrafficSystemRoad m_busSlotsRoad;
        public Road busSlotsRoad => m_busSlotsRoad.road;

        [SerializeField]
        private NavMeshSurface m_navMeshSurface;

        [SerializeField]
        public DummyLoadActor m_dummyPaxLoadActor;

        public AirlinerParkingSpots spots;
        public Transform airlinerParkingSpot;
        
        [SerializeField]
        private TrafficSystemRoad m_inBoundTaxiWay;
        public TrafficSystemRoad inBoundTaxiWay => m_inBoundTaxiWay;
        [SerializeField]
        private TrafficSystemRoad m_outBoundTaxiWay;
        public TrafficSystemRoad outBoundTaxiWay => m_outBoundTaxiWay;

        [SerializeField]
        private FacilityWithSlots m_cargoFacility;

        [SerializeField]
        private FacilityWithSlots m_paxFacility;

        [SerializeField]
        private FacilityWithSlots m_fuelingFacility;

        [SerializeField]
        private FacilityWithSlots m_cateringFacility;

        [SerializeField]
        private FacilityWithSlots m_flightCheckFacility;

        /// <summary>
        /// Each optional facility joins m_facilities and m_facilitiesByJobType only when its flag
        /// is set, so lookups for Water, Waste or Cleaning fail on ramps without the flag.
        /// </summary>
        [SerializeField]
        private bool m_hasWaterFacility = false;

        [SerializeField]
        [ConditionalField("m_hasWaterFacility", true)]
        private FacilityWithSlots m_waterFacility;

        [SerializeField]
        private bool m_hasWasteFacility = false;

        [SerializeField]
        [ConditionalField("m_hasWasteFacility", true)]
        private FacilityWithSlots m_wasteFacility;

        [SerializeField]
        private bool m_hasCleaningFacility = false;

        [SerializeField]
        [ConditionalField("m_hasCleaningFacility", true)]
        private FacilityWithSlots m_cleaningFacility;

        public LoadActor.LevelSettings m_loadActorSettings;

        /// <summary>
        /// Filled from a VirtualParking component on the same object in Awake. Init uses it without
        /// a null check.
        /// </summary>
        [HideInInspector]
        public VirtualParking virtualParking;        

        private Airliner m_airliner;
        /// <summary>
        /// Lazily resolves the airliner from the saved entity id through AirplanesManager. If the
        /// manager no longer knows that id, the entity reference is cleared, an error is logged and
        /// null is returned.
        /// </summary>
        public Airliner airliner {
            get {
                if (m_airliner == null && entity.airlinerEntity != null) {
                    if (DependencyResolver.Get<AirplanesManager>().TryGet(entity.airlinerEntity.id, out m_airliner) == false) {
                        entity.airlinerEntity = null;
                        Debug.LogError("Airliner entity was not released properly");

                    }
                }
                return m_airliner;
            }
        }

        /// <summary>
        /// With an airliner, stores its entity, applies per-facility boosts, wires facility slots,
        /// points the passenger facility's load actor at the airliner and shows the services panel.
        /// With null, clears the load actor and the saved entity and hides the panel.
        /// </summary>
        public void SetAirliner(Airliner newAirliner) {
            m_airliner = newAirliner;
            if (newAirliner != null) {
                entity.airlinerEntity = newAirliner.entity;
                var manager = DependencyResolver.Get<LoadActor.Manager>();

                // The facility index i is the key for GetActorBoostFor. The boost therefore
                // depends on the order built in InitializeFacilities: cargo, pax, fuel, catering,
                // flight check, then the optional ones.
                for (int i = 0; i < m_facilities.Count; i++)
                {
                    FacilityWithSlots f = m_facilities[i];
                    f.currentBoost = manager.GetActorBoostFor(entity.settingsId, i);
                    AirfieldFacilitiesBuilding<FacilityWithSlots>.SetBoostForFacility(f, manager);
                }

                // SetupAirlinerParkingSlots reads the airliner property, which returns the
                // m_airliner assigned above, so this call must follow that assignment.
                SetupAirlinerParkingSlots();
                m_paxFacility.loadActor = m_airliner;
                ShowServicesPanel(m_airliner);
            }
            else {
                m_paxFacility.loadActor = null;
                entity.airlinerEntity = null;
                HideServicesPanel();
            }
        }

        /// <summary>
        /// Both properties assume the serialized points are AirlinerParkignConnectionPoint.
        /// canBeScheduled and the rampIsConnnected acceptance flag need both to be true.
        /// </summary>
        public bool ExitConnected => (m_roadAirlinersConnectionPointExit as AirlinerParkignConnectionPoint).isConnected;
        public bool EntranceConnected => (m_roadAirlinersConnectionPointEntry as AirlinerParkignConnectionPoint).isConnected;

        public enum ConnectionPointType {
            entrance = 1,
            exit = 2
        }

        /// <summary>
        /// Shared empty service list for badge checks, where services are not examined.
        /// </summary>
        private static List<CombinedServiceType> m_emptyList = new List<CombinedServiceType>();
        public List<AirplaneSettings.AirplaneType> supportedTypes => airfieldBuildingsSettings.supportedTypes;

        private List<AuxiliaryLine> m_auxiliaryLineItems = new List<AuxiliaryLine>();

        /// <summary>
        /// These resource paths are the keys passed to trackingIconGroup Add and Remove for the two
        /// ramp icons.
        /// </summary>
        string m_noLinks = "Prefabs/UI/TrackingIcons/RampIsNotConnectedIcon";
        string m_freeRamp = "Prefabs/UI/TrackingIcons/FreeRamp";

        /// <summary>
        /// Luggage, Mail and Cargo all map to the same cargo facility, so a lookup for any of them
        /// returns one object.
        /// </summary>
        private Dictionary<CombinedServiceType, FacilityWithSlots> m_facilitiesByJobType =
           new Dictionary<CombinedServiceType, FacilityWithSlots>();

        /// <summary>
        /// Ordered list whose index equals each facility's localId. GetFacility(int),
        /// GetNextLevelPrice and the boost lookup in SetAirliner all use that index.
        /// </summary>
        private List<FacilityWithSlots> m_facilities = new List<FacilityWithSlots>();
        public List<FacilityWithSlots> facilities => m_facilities;

        [SerializeField]
        private List<RegularJobs> m_virtualParkingRegularJobs;

        public Type surfaceType;

        /// <summary>
        /// m_virtualParkingJobTypes comes from the serialized RegularJobs in Awake and filters
        /// virtual parking job types. m_jobTypes is built in Init from every RegularJobs value the
        /// virtual parking supports.
        /// </summary>
        private List<JobType> m_virtualParkingJobTypes = new List<JobType>();
        private List<JobType> m_jobTypes = new List<JobType>();

        private Settings.AirplaneAccommodationSettings m_airfieldBuildingsSettings;

        /// <summary>
        /// Looked up once by entity.settingsId. On a miss it logs an error and returns null;
        /// because the field stays null, the lookup is tried again on the next access.
        /// </summary>
        private Settings.AirplaneAccommodationSettings airfieldBuildingsSettings {
            get {
                if (m_airfieldBuildingsSettings == null) {
                    if (DependencyResolver.Get<AirfieldBuildingsManager>().buildingsSettings.TryGetValue(entity.settingsId, out m_airfieldBuildingsSettings) == false) {
                        Debug.LogError("no airfield settings for " + entity.settingsId);
                    }
                }

                return m_airfieldBuildingsSettings;
            }
        }

        private ILinkedObject m_linkedObject;

        private NewRoadBuilderManager m_roadBuilderManager;

        private AirlinerParkingServices m_parkingServices;

        public RampStateInfo statusInfo;

        #region Operations

        public event HasBeenStopped aboutToStopEvent;
        public event HasBeenStopped startedWorkingEvent;

        #endregion

        public AirlinerParkingEntity entity => this.GetEntity<AirlinerParkingEntity>();

        /// <summary>
        /// Busy ramps can still be scheduled. Only an unconnected entry or exit, or the
        /// LastAirplane and Stopped states, exclude a ramp.
        /// </summary>
        public bool canBeScheduled => ExitConnected && EntranceConnected && entity.parkingState != ParkingState.LastAirplane && entity.parkingState != ParkingState.Stopped;

        /// <summary>
        /// Uses the dictionary indexer, so a service without a facility (for example Water when
        /// m_hasWaterFacility is false) throws KeyNotFoundException. GetFacilityForType returns
        /// null instead.
        /// </summary>
        public FacilityWithSlots GetFacility(CombinedServiceType combinedServiceType) {
            return m_facilitiesByJobType[combinedServiceType];
        }

        /// <summary>
        /// The services panel is instantiated under the UIController rather than under the ramp, so
        /// it has to be destroyed here explicitly.
        /// </summary>
        protected override void OnDestroy() {
            base.OnDestroy();
            if (m_parkingServices != null) {
                Destroy(m_parkingServices.gameObject);
                m_parkingServices = null;
            }
        }

        /// <summary>
        /// Drops every ObjectLinker relation of this ramp's linked object before the base removal
        /// completes.
        /// </summary>
        public override void WillBeRemoved() {
            base.WillBeRemoved();
            ObjectLinker.RemoveAllRelations(m_linkedObject.id);
        }

        public Vector3 GetEntryPosition() {
            return m_roadAirlinersConnectionPointEntry.position;
        }

        public Vector3 GetExitPosition() {
            return m_roadAirlinersConnectionPointExit.position;
        }

        /// <summary>
        /// Without a flight id, or while no flight holds the ramp, the answer is whether the state
        /// is ReadyToServeAirliner. Otherwise only the current flight gets true, whatever the
        /// state. For example, with currentFlight 7, flight 7 gets true even while Busy and flight
        /// 8 gets false.
        /// </summary>
        public bool IsAvailableForNewAirliner(ulong flightId = 0) {
            if (flightId == 0 || entity.currentFlight == 0) {
                return entity.parkingState == ParkingState.ReadyToServeAirliner;
            }
            return entity.currentFlight == flightId;
        }

        /// <summary>
        /// Takes only the first relation registered under the hash of this service type. An id of 0
        /// counts as no relation, and the cast yields null if the facility is not a
        /// FacilityWithSlots.
        /// </summary>
        public FacilityWithSlots GetExternalFacilityForService(CombinedServiceType serviceType) {
            var fManager = DependencyResolver.Get<FacilitiesManager>();
            List<ulong> relations = ObjectLinker.GetRelations(m_linkedObject.id, LinkTool.GetHashCode(new List<int>() { (int)serviceType }));
            if (relations.Count != 0 && relations[0] != 0) {
                return fManager.FacilityWithId(relations[0]) as FacilityWithSlots;
            }
            return null;
        }

        /// <summary>
        /// Hosting services are answered from the virtual parking's staff: true if any staff's job
        /// types include the matching hosting job. Other services use the linker: the first
        /// Connected relation whose object still exists decides the result by whether both objects
        /// share a road network group, and later relations are not consulted.
        /// </summary>
        public bool IsServiceAvailable(CombinedServiceType serviceType) {
            if (serviceType == CombinedServiceType.LuggageHosting) {
                if (virtualParking != null) {
                    return virtualParking.GetAll(null).Any(x => x.staffSettings.jobTypes.Contains((JobType)RegularJobs.HostingLuggage));
                }
                return false;
            }

            if (serviceType == CombinedServiceType.PaxHosting) {
                if (virtualParking != null) {
                    return virtualParking.GetAll(null).Any(x => x.staffSettings.jobTypes.Contains((JobType)RegularJobs.HostingPassengers));
                }
                return false;
            }

            List<ulong> relations = ObjectLinker.GetRelations(m_linkedObject.id, LinkTool.GetHashCode(new List<int>() { (int)serviceType }));
            if (relations != null) {
                foreach (ulong id in relations) {
                    if ((RelationStatus)ObjectLinker.GetRelationStatus(m_linkedObject.id, id) == RelationStatus.Connected) {
                        ILinkedObject relationObject = ObjectLinker.Get(id);
                        if (relationObject != null) {
                            return RoadNetwork.CheckIfObjectsInTheSameGroup(m_linkedObject.roadNetworkAgent, relationObject.roadNetworkAgent);
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// fits is true when no flight is given, otherwise it checks the flight's airplane type.
        /// servicesAreFine and surfacingIsFine start true, and the working, connected and
        /// availability flags are read from the current state.
        /// </summary>
        public AcceptanceInfo CheckIfRampCanAccept(List<CombinedServiceType> allServices, Settings.FlightSettings flightSettings, bool checkServices = true) {
            var info = new AcceptanceInfo();
            if (flightSettings != null) {
                var airplaneType = DependencyResolver.Get<AirplanesManager>().airplanesSettings[flightSettings.airplaneModel].airplaneType;
                info.flags.Set(AcceptanceInfo.Flags.fits, IsSupportingAirplane(airplaneType));
            }
            else {
                info.flags.Set(AcceptanceInfo.Flags.fits, true);
            }

            info.flags.Set(AcceptanceInfo.Flags.servicesAreFine, true);
            info.flags.Set(AcceptanceInfo.Flags.surfacingIsFine, true);
            info.flags.Set(AcceptanceInfo.Flags.rampIsWorking, !IsStopped() && !IsStopping());
            info.flags.Set(AcceptanceInfo.Flags.rampIsConnnected, ExitConnected && EntranceConnected);
            info.flags.Set(AcceptanceInfo.Flags.canAccept, IsAvailableForNewAirliner());

            // A service counts as requested only if the flight asks for it. For unimplemented
            // services, or when there are no flight settings, requested equals available, so those
            // services can never clear servicesAreFine. Example: a flight wants Fuel and no fuel
            // facility is connected, so requested is true, available is false and servicesAreFine
            // is unset.
            if (checkServices) {
                for (int i = 0; i < allServices.Count; i++) {
                    CombinedServiceType service = allServices[i];
                    bool available = IsServiceAvailable(service);
                    bool requested = (!Global.IsImplemented(service) || flightSettings == null) ? available : flightSettings.desiredServices.Contains(service);
                    info.serviceStates.Add(new AcceptanceInfo.ServiceInfo() { available = available, requested = requested, service = service });
                    info.flags.UnsetIf(AcceptanceInfo.Flags.servicesAreFine, requested && !available);
                }
            }

            return info;
        }

        /// <summary>
        /// The guard makes repeat calls do nothing; a second run would otherwise hit Dictionary.Add
        /// with existing keys, which throws. The list order below fixes every facility's index.
        /// </summary>
        public void InitializeFacilities() {
            if (m_facilities.Count != 0) {
                return;
            }

            m_facilitiesByJobType.Add(CombinedServiceType.Luggage, m_cargoFacility);
            m_facilitiesByJobType.Add(CombinedServiceType.Mail, m_cargoFacility);
            m_facilitiesByJobType.Add(CombinedServiceType.Cargo, m_cargoFacility);

            m_facilitiesByJobType.Add(CombinedServiceType.Paxes, m_paxFacility);
            m_facilitiesByJobType.Add(CombinedServiceType.Fuel, m_fuelingFacility);
            m_facilitiesByJobType.Add(CombinedServiceType.Catering, m_cateringFacility);
            m_facilitiesByJobType.Add(CombinedServiceType.FlightCheck, m_flightCheckFacility);

            if (m_hasWaterFacility) {
                m_facilitiesByJobType.Add(CombinedServiceType.Water, m_waterFacility);
            }

            if (m_hasWasteFacility) {
                m_facilitiesByJobType.Add(CombinedServiceType.Waste, m_wasteFacility);
            }

            if (m_hasCleaningFacility) {
                m_facilitiesByJobType.Add(CombinedServiceType.Cleaning, m_cleaningFacility);
            }

            m_facilities.Add(m_cargoFacility);
            m_facilities.Add(m_paxFacility);
            m_facilities.Add(m_fuelingFacility);
            m_facilities.Add(m_cateringFacility);
            m_facilities.Add(m_flightCheckFacility);
            if (m_hasWaterFacility) {
                m_facilities.Add(m_waterFacility);
            }
            if (m_hasWasteFacility) {
                m_facilities.Add(m_wasteFacility);
            }
            if (m_hasCleaningFacility) {
                m_facilities.Add(m_cleaningFacility);
            }
        }

        /// <summary>
        /// Facilities must exist before Init, so they are built here. Each one is awakened and
        /// given a localId equal to its index in m_facilities.
        /// </summary>
        protected override void Awake() {
            base.Awake();
            virtualParking = GetComponent<VirtualParking>();

            foreach (RegularJobs regularJob in m_virtualParkingRegularJobs) {
                m_virtualParkingJobTypes.Add(JobType.CreateJobType(regularJob));
            }

            InitializeFacilities();

            int localId = 0;
            foreach (FacilityWithSlots facility in m_facilities) {
                facility.Awake();
                facility.localId = localId++;
            }
        }

        /// <summary>
        /// Init registers the ramp as an operations listener, derives sizeClass, builds the nav
        /// mesh and runs base.Init. It then subscribes to linker updates, sets up both connection
        /// points, registers the facilities and configures the virtual parking. It ends with
        /// LinkUpdate so icons and availability start correct.
        /// </summary>
        protected override void Init() {

            ObserversManager<OperationalManager.IListener>.Add(this);

            statusInfo = new RampStateInfo();
            statusInfo.acceptedPlanes = supportedTypes;

            // Picks the AirplaneSize value with the largest underlying value whose bits overlap
            // any supported type's bits, skipping MaskAll. Light is kept if nothing overlaps or
            // only Light does. For example, if the supported types overlap both the Light and
            // Medium bits, Medium wins provided its value is larger.
            var size = AirplaneSettings.AirplaneSize.Light;
            foreach (AirplaneSettings.AirplaneSize airplaneSize in Enum.GetValues(typeof(AirplaneSettings.AirplaneSize))) {
                if (airplaneSize == AirplaneSettings.AirplaneSize.MaskAll) {
                    continue;
                }
                bool overlapsSupportedType = false;
                foreach (var type in supportedTypes) {
                    if (((int)type & (int)airplaneSize) != 0) {
                        overlapsSupportedType = true;
                        break;
                    }
                }
                if (overlapsSupportedType == true) {

                    if (size < airplaneSize) {
                        size = airplaneSize;
                    }
                }
            }

            sizeClass = size;

            transferableObjectsManager = DependencyResolver.Get<TransferableObjectsManager>();

            // Spots ask the ramp for bus stop positions through this delegate, which uses
            // GetBusTargetPoint.
            spots.GetBusPosition = GetBusTargetPoint;

            m_navMeshSurface.BuildNavMesh();

            base.Init();

            // Clears the passenger load actor when no airliner was restored during base
            // initialisation.
            if (m_airliner == null) {
                m_paxFacility.loadActor = null;
            }

            m_linkedObject = GetComponent<ILinkedObject>();
            ObjectLinker.Subscribe(m_linkedObject.id, LinkUpdated);

            DependencyResolver.Get<StatisticsManager>().AddRamp(m_entity.id);

            m_roadBuilderManager = DependencyResolver.Get<NewRoadBuilderManager>();

            SetupConnectionPoint(m_roadAirlinersConnectionPointEntry, ConnectionPointType.entrance);
            SetupConnectionPoint(m_roadAirlinersConnectionPointExit, ConnectionPointType.exit);

            var fManager = DependencyResolver.Get<FacilitiesManager>();

            // Every facility is subscribed with the ramp's settings id and has its stop event
            // forwarded. Its plain and current settings are reset to defaults, and it is
            // registered with FacilitiesManager as hidden. PrepareToDestroy reverses each step.
            for (int i = 0; i < m_facilities.Count; i++) {
                FacilityWithSlots fci = m_facilities[i];
                fci.Subscribe(entity.settingsId);
                fci.hasBeenStoppedEvent += HasBeenStopped;
                fci.plainSettings = LoadActor.Settings.DefaultValue;
                fci.currentSettings = LoadActor.Settings.DefaultValue;
                fManager.RegisterFacility(fci, hidden: true);
            }



            foreach (RegularJobs regularJob in Enum.GetValues(typeof(RegularJobs))) {
                var jobType = JobType.CreateJobType(regularJob);
                if (virtualParking.IsSupportingJobType(jobType)) {
                    m_jobTypes.Add(jobType);
                }
            }

            // Uses parking settings at index 0 for this settings id. The predicate limits the
            // virtual parking to the job types listed in m_virtualParkingRegularJobs.
            virtualParking.SetSettings(null, trackingIconGroup: trackingIconGroup, fManager.GetParkingSettings(entity.settingsId, 0), (x) => (m_virtualParkingJobTypes.Contains(x)));

            // hasPossibleWorkers is true only if some staff settings for the supported job types
            // have a name listed in the parking's workersId.
            var tempList = DependencyResolver.Get<AirfieldStaffManager>().GetStaffSettingsByJobTypes(m_jobTypes).Where(ss => virtualParking.settings.workersId.Contains(ss.name)).ToList();
            virtualParking.hasPossibleWorkers = tempList.Count > 0;

            LinkUpdate();
        }

        /// <summary>
        /// Reads the auxiliary line settings from the first type id the point is combined with. It
        /// creates three lines at 90, -90 and 180 degrees from the point and registers every line
        /// collected so far with the road builder.
        /// </summary>
        private void SetupConnectionPoint(LineConnectionPoint connectionPoint, ConnectionPointType connectionType) {
            var typeId = connectionPoint.combinedWith[0];
            var auxiliaryLineSettings = m_roadBuilderManager.contentProvider.GetContentByTypeId(typeId).auxiliaryLine;

            m_auxiliaryLineItems.Add(auxiliaryLineSettings.Create(null, m_roadBuilderManager, typeId, connectionPoint.GetLine(auxiliaryLineSettings.length, 90)));
            m_auxiliaryLineItems.Add(auxiliaryLineSettings.Create(null, m_roadBuilderManager, typeId, connectionPoint.GetLine(auxiliaryLineSettings.length, -90)));
            m_auxiliaryLineItems.Add(auxiliaryLineSettings.Create(null, m_roadBuilderManager, typeId, connectionPoint.GetLine(auxiliaryLineSettings.length, 180)));


            foreach (var auxiliaryLineItem in m_auxiliaryLineItems) {
                m_roadBuilderManager.Register(auxiliaryLineItem);
            }

            // Only ramp connection points get a runway direction (entrance is Arrival, exit is
            // Departure) and a ConnectionUpdated subscription; other point types get the lines
            // alone.
            var apConnectionPoint = connectionPoint as AirlinerParkignConnectionPoint;
            if (apConnectionPoint != null) {
                if (connectionType == ConnectionPointType.entrance) {
                    apConnectionPoint.SetRunwayRelation(NewRunWay.Direction.Arrival);
                }
                else {
                    apConnectionPoint.SetRunwayRelation(NewRunWay.Direction.Departure);
                }

                apConnectionPoint.ConnectionUpdated += ConnectionUpdated;
            }
        }

        /// <summary>
        /// The flag argument is ignored; both connection states are read fresh and passed to
        /// statistics.
        /// </summary>
        private void ConnectionUpdated(bool connected) {
            DependencyResolver.Get<StatisticsManager>().SetRampConnectedStatus(entity.id, ExitConnected, EntranceConnected);
            UpdateOnDemandBadgeRampIsFree();
        }

        /// <summary>
        /// The prefab is switched on briefly so the clone is created active, then switched off
        /// again. SetAsFirstSibling puts the panel first among the UIController's children, so
        /// later siblings draw over it.
        /// </summary>
        private void ShowServicesPanel(Airliner airliner) {
            if (m_parkingServices == null) {
                var uiC = DependencyResolver.Get<UIController>();
                var parkingServicesPrefab = uiC.parkingServicesPrefab;
                parkingServicesPrefab.gameObject.SetActive(true);
                m_parkingServices = UnityEngine.Object.Instantiate(parkingServicesPrefab, uiC.transform);
                parkingServicesPrefab.gameObject.SetActive(false);
                m_parkingServices.transform.SetAsFirstSibling();
            }

            m_parkingServices.Setup(transform, airliner);
            m_parkingServices.gameObject.SetActive(true);
        }

        private void HideServicesPanel() {
            m_parkingServices.gameObject.SetActive(false);
        }

        /// <summary>
        /// Rebuilds service availability from scratch. Parking and LuggageHosting are always true,
        /// and PaxHosting depends on the BaseHosting research lock.
        /// </summary>
        void LinkUpdate() {
            var atLeastOneNotLink = true;

            statusInfo.serviceAvailability.Clear();

            statusInfo.serviceAvailability[CombinedServiceType.Parking] = true;
            statusInfo.serviceAvailability[CombinedServiceType.LuggageHosting] = true;
            statusInfo.serviceAvailability[CombinedServiceType.PaxHosting] = DependencyResolver.Get<LockManager>().IsItemAvailable("Research", "BaseHosting");

            List<ulong> connections = ObjectLinker.GetRelations(m_linkedObject.id);
            // One Connected relation is enough to hide the not-connected icon. If the linker
            // returns null, the icon is shown.
            if (connections != null) {
                foreach (ulong id in connections) {
                    if ((RelationStatus)ObjectLinker.GetRelationStatus(m_linkedObject.id, id) == RelationStatus.Connected) {
                        atLeastOneNotLink = false;
                        break;
                    }
                }
                // For each Connected relation, every linking group of the related object is mapped
                // to a service and marked available only if both objects share a road network
                // group. A later relation with the same service overwrites an earlier result.
                foreach (ulong id in connections) {
                    if ((RelationStatus)ObjectLinker.GetRelationStatus(m_linkedObject.id, id) == RelationStatus.Connected) {
                        ILinkedObject relationObject = ObjectLinker.Get(id);
                        if (relationObject != null) {
                            Dictionary<int, List<ulong>> groups = ObjectLinker.GetGroups(id);
                            if (groups != null) {
                                foreach (int group in groups.Keys) {
                                    CombinedServiceType service = ServicesManager.linkingGroupToService[group];
                                    bool inSameGroup = RoadNetwork.CheckIfObjectsInTheSameGroup(m_linkedObject.roadNetworkAgent, relationObject.roadNetworkAgent);
                                    statusInfo.serviceAvailability[service] = inSameGroup;
                                }
                            }
                        }
                    }
                }
            }

            if (atLeastOneNotLink) {
                ShowNoLinks();
            }
            else {
                HideNoLinks();
            }

            UpdateOnDemandBadgeRampIsFree();
            DependencyResolver.Get<StatisticsManager>().RampLinkChanged(m_entity.id);
        }

        void LinkUpdated(ulong subscribedobjectid, ulong newrelatedobjectid, ushort oldstatus, ushort newstatus, int group) {
            LinkUpdate();
        }

        /// <summary>
        /// Re-raises a facility's stop as the ramp's own hasBeenStoppedEvent.
        /// </summary>
        private void HasBeenStopped(IStoppableObject stoppableObject) {
            hasBeenStoppedEvent?.Invoke(stoppableObject);
        }

        /// <summary>
        /// Only active auxiliary lines are updated each frame.
        /// </summary>
        protected virtual void Update() {
            foreach (AuxiliaryLine line in m_auxiliaryLineItems) {
                if (line.active) {
                    line.Update();
                }
            }
        }

        /// <summary>
        /// Undoes Init in turn: observers, linker subscription, statistics, both icons, facility
        /// registrations, auxiliary lines and connection point handlers.
        /// </summary>
        protected override void PrepareToDestroy() {

            base.PrepareToDestroy();
            ObserversManager<OperationalManager.IListener>.Remove(this);
            ObjectLinker.Unsubscribe(m_linkedObject.id, LinkUpdated);
            DependencyResolver.Get<StatisticsManager>().RemoveRamp(m_entity.id);
            HideFreeRamp();
            HideNoLinks();

            var fManager = DependencyResolver.Get<FacilitiesManager>();
            for (int i = 0; i < m_facilities.Count; i++) {
                FacilityWithSlots fci = m_facilities[i];
                fci.hasBeenStoppedEvent -= HasBeenStopped;
                fManager.UnregisterFacility(fci);

                fci.Unsubscribe();
            }

            foreach (AuxiliaryLine line in m_auxiliaryLineItems) {
                m_roadBuilderManager.Unregister(line);

                line.Destroy();
            }
            m_auxiliaryLineItems.Clear();

            foreach (var connectionPoint in new LineConnectionPoint[] { m_roadAirlinersConnectionPointEntry, m_roadAirlinersConnectionPointExit }) {
                var apConnectionPoint = connectionPoint as AirlinerParkignConnectionPoint;
                if (apConnectionPoint != null) {
                    apConnectionPoint.ConnectionUpdated -= ConnectionUpdated;
                }
            }
        }

        /// <summary>
        /// A fresh spots entity is created before numbering. Numbering and naming happen only for a
        /// ramp still at WrongRampNumber. An Unknown state becomes ReadyToServeAirliner, which goes
        /// through SetState and so fires startedWorkingEvent.
        /// </summary>
        protected override void SetupAsNew() {
            base.SetupAsNew();

            entity.spotsEntity = new AirlinerParkingSpots.AirlinerParkingSpotsEntity();
            spots.SetupAsNew(entity.spotsEntity);

            // WrongRampNumber is the value a new entity starts with. Only such ramps are
            // numbered and named here.
            if (entity.number == WrongRampNumber) {
                AssignNumber();

                var formatedNumber = DependencyResolver.Get<ActorsCountManager>().GetFormatedNumberString(entity.number);
                entity.name = DependencyResolver.Get<AirfieldBuildingsManager>().GetAirfieldBuildingName(entity, formatedNumber);
            }

            DependencyResolver.Get<ContractsManager>().RampHasBeenBuild(entity.id);

            // Example: entity.number 3 gives "03" on every name text.
            m_name = string.Format("{0,2:D2}", entity.number);
            foreach (var nameText in m_nameTexts) {
                nameText.text = m_name;
            }

            if (entity.parkingState == ParkingState.Unknown) {
                SetState(ParkingState.ReadyToServeAirliner);
            }
        }

        /// <summary>
        /// Each text object is deactivated and reactivated after its text is set, which re-runs
        /// Unity's OnDisable and OnEnable on it.
        /// </summary>
        public void SetNumber(int number) {
            entity.number = number;
            m_name = string.Format("{0,2:D2}", entity.number);
            foreach (var nameText in m_nameTexts) {
                nameText.text = m_name;
                nameText.gameObject.SetActive(false);
                nameText.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Spots and the label are restored first. A saved airliner is then re-attached through
        /// SetAirliner, which also shows the services panel, before base.SetupFromSave runs.
        /// </summary>
        protected override void SetupFromSave() {
            spots.LoadFromSave(entity.spotsEntity);

            m_name = string.Format("{0,2:D2}", entity.number);
            foreach (var nameText in m_nameTexts) {
                nameText.text = m_name;
            }

            if (entity.airlinerEntity != null) {
                var airliner = DependencyResolver.Get<AirplanesManager>().Get(entity.airlinerEntity.id);
                SetAirliner(airliner);
            }

            base.SetupFromSave();
        }

        protected override void CreateSavables() {
            base.CreateSavables();

            // Values lists the cargo facility once for each of its three keys, as do the save and
            // load loops below.
            foreach (FacilityWithSlots facility in m_facilitiesByJobType.Values) {
                facility.Create();
            }
        }

        protected override void SaveSavables() {
            base.SaveSavables();

            foreach (FacilityWithSlots facility in m_facilitiesByJobType.Values) {
                SaveSavable(facility);
            }
        }

        protected override void LoadedSavables() {
            base.LoadedSavables();

            foreach (FacilityWithSlots facility in m_facilitiesByJobType.Values) {
                LoadedSavable(facility);
            }
        }


        protected override void LoadSavables() {
            base.LoadSavables();

            foreach (FacilityWithSlots facility in m_facilitiesByJobType.Values) {
                LoadSavable(facility);
            }
        }

        /// <summary>
        /// Works on the sorted numbers of all ramps; a lone ramp gets 1. When the list includes
        /// this ramp, its WrongRampNumber sorts first, so numbers[1] is the lowest number in use.
        /// If that is above 1, the ramp takes 1; otherwise the scan fills the first gap or appends
        /// after the maximum.
        /// </summary>
        private void AssignNumber() {
            var ramps = DependencyResolver.Get<AirfieldBuildingsManager>()
                .GetAirfieldBuildings(typeof(AirlinerParking));

            if (ramps.Count == 1) {
                entity.number = 1;
            }
            else {
                var numbers = ramps.ConvertAll(ab => (ab as AirlinerParking).entity.number);
                numbers.Sort();

                var minNumber = 1;
                var lastNumber = numbers[1];
                var maxNumber = numbers[numbers.Count - 1];
                //minNumber is 1, lastNumber is number 2 in existing ramps and maxNumber is last ramp 

                if (lastNumber > minNumber) {
                    entity.number = minNumber;
                }
                else {
                    //check for gaps in row and when found, return gap value
                    for (int i = 2; i < numbers.Count; i++) {
                        if (numbers[i] - lastNumber > 1) {
                            maxNumber = lastNumber;
                            break;
                        }
                        else {
                            lastNumber = numbers[i];
                        }
                    }

                    entity.number = maxNumber + 1;
                }
            }
        }

        /// <summary>
        /// Runs after Init, once the connection points and linker subscription exist, so the badge
        /// check sees real connection state.
        /// </summary>
        protected override void Start() {
            base.Start();
            CheckConnectionsWithRunways();
            TryToFindConnectedGate();
            UpdateIconVisibility();
            UpdateOnDemandBadgeRampIsFree();
        }

        /// <summary>
        /// Loading can change relations after Init, so availability and icons are rebuilt here.
        /// </summary>
        protected override void InitAfterLoading() {
            base.InitAfterLoading();
            LinkUpdate();
        }

        /// <summary>
        /// The equality check limits the refresh to updates about this ramp itself.
        /// </summary>
        private void LinkObjectUpdated(ILinkedObject linkedObject) {
            if (this.Equals(linkedObject)) {
                UpdateIconVisibility();
            }
        }

        private void LinkObjectActivated(ILinkedObject linkedObject) {
            UpdateIconVisibility();
        }

        private void LinkObjectDeactivated(ILinkedObject linkedObject) {
            UpdateIconVisibility();
        }

        private void UpdateIconVisibility() {
        }

        /// <summary>
        /// Icons are added and removed by path, so showing and hiding the same icon goes through
        /// the same key.
        /// </summary>
        void ShowNoLinks() {
            trackingIconGroup.Add(m_noLinks);
        }

        void HideNoLinks() {
            trackingIconGroup.Remove(m_noLinks);
        }

        void ShowFreeRamp() {
            trackingIconGroup.Add(m_freeRamp);
        }

        void HideFreeRamp() {
            trackingIconGroup.Remove(m_freeRamp);
        }

        private void TryToFindConnectedGate() {
        }

        /// <summary>
        /// Needs an exact match with one of the supported types; no size comparison is made.
        /// </summary>
        public bool IsSupportingAirplane(AirplaneSettings.AirplaneType airplaneType) {

            return supportedTypes.Any(x => x == airplaneType);
        }

        /// <summary>
        /// Resets the connected runway list to empty, queries the runway manager for both
        /// directions and refreshes the badge.
        /// </summary>
        public void CheckConnectionsWithRunways() {
            m_connectedRWYs = new List<IRunway>();
            var manager = DependencyResolver.Get<RunwaysManager>();

            var runwaysSettings = manager.Get(NewRunWay.Direction.Both);

            UpdateOnDemandBadgeRampIsFree();
        }

        #region Route Section

        /// <summary>
        /// Always ends in Busy. Occupying from any state other than ReadyToServeAirliner,
        /// LastAirplane and Stopped included, logs a warning but still proceeds.
        /// </summary>
        public void Occupy(ulong flightId) {
            entity.currentFlight = flightId;

            if (entity.parkingState == ParkingState.ReadyToServeAirliner) {
                SetState(ParkingState.Busy);
            }
            else {
                Debug.LogWarning("can't occupy in state : " + entity.parkingState);
                SetState(ParkingState.Busy);
            }
        }

        /// <summary>
        /// The flight id argument is not compared; any release clears the current flight and the
        /// bus stops. Busy returns to ReadyToServeAirliner, and states other than Busy and
        /// LastAirplane are forced there with a warning.
        /// </summary>
        public void Release(ulong flightId) {
            entity.currentFlight = 0;
            spots.ResetBusStops();

            if (entity.parkingState == ParkingState.Busy) {
                SetState(ParkingState.ReadyToServeAirliner);
            }
            else if (entity.parkingState == ParkingState.LastAirplane) {
                if (virtualParking == null || virtualParking.IsAllVehiclesAtParking() == false) {
                    //wait for all vehicles at place, in method VehicleParked
                }
                else {
                    SetState(ParkingState.Stopped);
                }
            }
            else {
                Debug.LogWarning("can't release : " + entity.parkingState);
                SetState(ParkingState.ReadyToServeAirliner);
            }
        }

        public bool IsOccupied() {
            return entity.currentFlight != 0;
        }

        public bool IsOccupiedBy(ulong flightId) {
            return entity.currentFlight == flightId;
        }

        #endregion

        #region Operational Section

        public override bool IsStopped() => entity.parkingState == ParkingState.Stopped;

        public override bool IsStopping() => entity.parkingState == ParkingState.LastAirplane;

        public override string stoppingStatusDescription {
            get {
                return "";
            }
        }

        /// <summary>
        /// Called for each vehicle that parks after StopWorking subscribed it. It unsubscribes
        /// itself and stops the ramp only once every vehicle is back.
        /// </summary>
        private void VehicleParked(AirfieldStaff vehicle) {

            if (virtualParking.IsAllVehiclesAtParking() == false) {
                return;
            }

            virtualParking.vehicleParked -= VehicleParked;
            SetState(ParkingState.Stopped);
        }

        /// <summary>
        /// If vehicles are still out, VehicleParked is subscribed to finish the stop later. A Busy
        /// ramp goes to LastAirplane because its airliner is still there. A ready ramp stops at
        /// once only when all workers are home. Both paths unschedule the ramp from contracts;
        /// other states only log a warning.
        /// </summary>
        public override void StopWorking() {
            var allWorkersOnPlace = true;
            if (virtualParking != null && virtualParking.IsAllVehiclesAtParking() == false) {
                virtualParking.vehicleParked += VehicleParked;
                allWorkersOnPlace = false;
            }
            switch (entity.parkingState) {
                case ParkingState.Busy:
                    SetState(ParkingState.LastAirplane);
                    RemoveFromSchedule();
                    break;
                case ParkingState.ReadyToServeAirliner:
                    if (allWorkersOnPlace) {
                        SetState(ParkingState.Stopped);
                    }
                    else {
                        SetState(ParkingState.LastAirplane);
                    }
                    RemoveFromSchedule();
                    break;
                case ParkingState.Unknown:
                case ParkingState.LastAirplane:
                case ParkingState.Stopped:
                default:
                    Debug.LogWarning($"Trying to stop in wrong state = {entity.parkingState}");
                    break;
            }

            LinkUpdate();
            UpdateOnDemandBadgeRampIsFree();
        }

        /// <summary>
        /// Drops any pending VehicleParked subscription first. LastAirplane returns to Busy and
        /// Stopped returns to ReadyToServeAirliner, and in both cases contracts are told the ramp
        /// exists again, undoing RemoveFromSchedule.
        /// </summary>
        public override void StartWorking() {
            virtualParking.vehicleParked -= VehicleParked;
            switch (entity.parkingState) {
                case ParkingState.LastAirplane:
                    SetState(ParkingState.Busy);
                    DependencyResolver.Get<ContractsManager>().RampHasBeenBuild(entity.id);
                    break;
                case ParkingState.Stopped:
                    SetState(ParkingState.ReadyToServeAirliner);
                    DependencyResolver.Get<ContractsManager>().RampHasBeenBuild(entity.id);
                    break;
                case ParkingState.Unknown:
                case ParkingState.ReadyToServeAirliner:
                case ParkingState.Busy:
                default:
                    Debug.LogWarning("already working or unknown state:" + entity.parkingState);
                    break;
            }

            base.StartWorking();
            LinkUpdate();
            UpdateOnDemandBadgeRampIsFree();
        }

        /// <summary>
        /// A ramp can always be removed, whatever its state.
        /// </summary>
        public override void NotFreshAnymore(out bool canRemove) {
            canRemove = true;
        }

        #endregion

        /// <summary>
        /// The new state is saved before the events fire, so handlers see it. The null checks are
        /// part of each condition, so a Stopped or LastAirplane state with no subscriber on the
        /// matching event falls through to startedWorkingEvent.
        /// </summary>
        private void SetState(ParkingState newState) {
            Debug.Log($"RAMP old state: {entity.parkingState} new state: {newState}");
            entity.parkingState = newState;
            if (entity.parkingState == ParkingState.Stopped && hasBeenStoppedEvent != null) {
                hasBeenStoppedEvent (this);
            }
            else if (entity.parkingState == ParkingState.LastAirplane && aboutToStopEvent != null) {
                aboutToStopEvent (this);
            }
            else {
                startedWorkingEvent?.Invoke(this);
            }
            UpdateOnDemandBadgeRampIsFree();
        }

        /// <summary>
        /// Unschedules the ramp and reports it to contracts as destroyed; StartWorking reverses
        /// this with RampHasBeenBuild.
        /// </summary>
        private void RemoveFromSchedule() {
            ContractsManager contractsManager = DependencyResolver.Get<ContractsManager>();
            contractsManager.UnscheduleForParking(entity.id);
            contractsManager.RampHasBeenDestroyed(entity.id);
        }

        public int PrepareUnitsForFlight(JobType jobType, ulong flightId) {
            return -42;
        }



        private int PrepareUld(ulong flightId, JobType jobType) {
            return -42;
        }

        /// <summary>
        /// Luggage and ULD jobs both go through AssignCargo and passenger jobs through
        /// AssignPassengers. Other jobs assign nothing. The return value and addedValue always
        /// match.
        /// </summary>
        public int Assign(JobType jobType, ILoadingVehicle loadUnit, int assigned, int max, ulong flightId, out int addedValue) {
            int retvalue = 0;
         
              if (jobType == RegularJobs.TransferLuggage) {
                   retvalue = AssignCargo(loadUnit, assigned, max, flightId, out addedValue);
               }
               else if(jobType == RegularJobs.TransferPassengers) {
                   retvalue = AssignPassengers(loadUnit, assigned, max, flightId, out addedValue);
               }
              else if (jobType == RegularJobs.TransferULD) {
                  retvalue = AssignCargo(loadUnit, assigned, max, flightId, out addedValue);
              }
              else {
                  addedValue = 0;
              }
            return retvalue;
        }

        /// <summary>
        /// Floors the tug's capacity and takes luggage from index m_assigned toward max while each
        /// item's OccupiedSpace fits in what remains, stopping at the first item that doesn't.
        /// Example: capacity 10.7 becomes 10, and items of size 4, 4, 3 yield 2, since 2 left is
        /// under 3. The vehicle must be an AirfieldBaggageTug, and luggage objects are read even
        /// for ULD jobs.
        /// </summary>
        private int AssignCargo(ILoadingVehicle loadUnit, int m_assigned, int max, ulong flightId, out int addedValue) {
            AirfieldBaggageTug u = loadUnit as AirfieldBaggageTug;
            var capacity = Mathf.FloorToInt(u.staffSettings.capacity);
            int assignable = 0;

            var tObjects = transferableObjectsManager.GetTransferableObjects(flightId, TransferableObjectType.Luggage);

            for (int i = m_assigned; i < max; i++) {
                var fsize = tObjects[i].OccupiedSpace;
                if (capacity < fsize) {
                    break;
                }
                capacity -= fsize;
                assignable++;
            }

            addedValue = assignable;

            return assignable;
        }

        /// <summary>
        /// Takes as many passengers as fit or remain: capacity 20 with start 90 and max 100 gives
        /// 10.
        /// </summary>
        private int AssignPassengers(ILoadingVehicle loadUnit, int start, int max, ulong flightId, out int addedValue) {
            int assignable = Mathf.Min(loadUnit.capacity, (max - start));
            addedValue = assignable;

            return assignable;
        }

        /// <summary>
        /// Only luggage jobs move physical objects; other job types load nothing here.
        /// </summary>
        public void Load(JobType jobType, ILoadingVehicle vehicle, int start, int end, ulong loadingId) {
            if (JobType.IsTheSame(RegularJobs.TransferLuggage, jobType)) {
               LoadCargo(vehicle, start, end, loadingId);
            }
        }

        /// <summary>
        /// Items from start up to end-1 are moved to the default layer and handed to the tug. The
        /// vehicle is cast to AirfieldBaggageTug without a check.
        /// </summary>
        private void LoadCargo(ILoadingVehicle cargo, int start, int end, ulong loadingId) {
            var tObjects = transferableObjectsManager.GetTransferableObjects(loadingId, TransferableObjectType.Luggage);

            var staff = cargo as AirfieldBaggageTug;

            for (int i = start; i < end; i++) {
                var item = tObjects[i];
                ObjectLayersManager.SetLayerRecursively(item.gameObject, ObjectLayersManager.DefaultLayer);
                staff.AddLuggage(item);
            }
        }

        public void UnloadUnit(JobType jobType, ILoadingVehicle vehicle) {
            vehicle.UnloadUnit();
        }

        #region ModA

        /// <summary>
        /// Passenger buses take the bus slot road's lane in its road direction; other jobs take the
        /// lane of their reserved spot. An invalid lane is logged but not rejected. Ramp service
        /// staff get a plain move to the spot, and all other jobs get a prepare-to-serve action
        /// with the spot's position.
        /// </summary>
        public DrateLix.Game.Actions.Action GetApproachAction(JobType jobType, AirfieldStaff staff, int reservedSpot) {
            var type = GetSpotTypeForJob(jobType);
            Lane.LaneId laneId;
            if (JobType.IsTheSame(RegularJobs.TransferPassengers, jobType)) {
                laneId = busSlotsRoad.LaneWithRoadDirection().GetLaneId();
            }
            else {
                laneId = spots.GetLaneId(GetSpotTypeForJob(jobType), reservedSpot);
            }
            if (laneId.IsValid() == false) {
                Debug.LogError("lane id is not valid");
            }

            if (JobType.IsTheSame(RegularJobs.RampService, jobType)) {
                return GoToWaitingSpot(staff, laneId, spots.GetPosition(type, reservedSpot));
            }else{
                var actionEntity = new ActionPrepareToServeAirliner.ActionPrepareToServeAirlinerEntity(spots.GetPosition(type, reservedSpot), laneId);
                return ActionPrepareToServeAirliner.Create(staff, airliner, actionEntity, null);
            }
        }

        /// <summary>
        /// Rebuilds the action saved for a job; the entity's concrete type must match what
        /// GetApproachAction created for that job type.
        /// </summary>
        public DrateLix.Game.Actions.Action LoadApproachAction(JobType jobType, AirfieldStaff staff, DrateLix.Game.Actions.Action.ActionEntity actionEntity) {
            if(jobType == (RegularJobs)RegularJobs.RampService) {
                return ActionMoveTS.Create(staff.trafficAgent, (ActionMoveTS.ActionMoveTSEntity)actionEntity);
            }else{
                return ActionPrepareToServeAirliner.Create(staff, (ActionPrepareToServeAirliner.ActionPrepareToServeAirlinerEntity)actionEntity);
            }
            
        }

        /// <summary>
        /// If the agent has no current lane, the nearest staff lanes are searched, and the first
        /// whose end point is not already at the snapped start point (squared distance at least
        /// 0.0001) is chosen. The waiting spot is projected onto the target lane so the route ends
        /// on the lane.
        /// </summary>
        protected ActionMoveTS GoToWaitingSpot(AirfieldStaff staff, Lane.LaneId laneId, Vector3 waitingSpot) {
            var ts = DependencyResolver.Get<TrafficSystemManagerSystem>();

            var startPoint = staff.trafficAgent.worldPosition;
            
            var startLane = staff.trafficAgent.currentMovementLane;
            if (startLane == null) {
                var lanes = new List<Lane>();
                ts.GetNearestLanes(staff.transform.position, out startPoint, ref lanes, Pathfinding.PathNode.Mask.RoadStaff);
                foreach (var lane in lanes) {
                    if ((lane.endPoint - startPoint).sqrMagnitude >= 0.0001f) {
                        startLane = lane;
                        break;
                    }
                }
            }

            var targetLane = ts.trafficSystem.GetLaneWithId(laneId);

            targetLane.NearestPointOnLane(waitingSpot, out Vector3 calculatedEndPoint);

            var trafficInfo = TrafficRoute.TrafficPathInfo.Create(startPoint, calculatedEndPoint, false, Pathfinding.PathNode.Mask.RoadStaff, startLane, targetLane);

            return ActionMoveTS.Create(staff.trafficAgent, trafficInfo, true);
        }

        public DrateLix.Game.Actions.Action LoadApproachAction(ILoadingVehicle staff, GlobalEntity entity) {
            return ActionPrepareToServeAirliner.Create(staff as AirfieldStaff, (ActionPrepareToServeAirliner.ActionPrepareToServeAirlinerEntity)entity);
        }

        /// <summary>
        /// Jobs that match none of the cases fall back to Trap. Some cases use JobType.IsTheSame
        /// and others the equality operator against RegularJobs values.
        /// </summary>
        public static AirlinerParkingSpot.Type GetSpotTypeForJob(JobType jobType) {
            AirlinerParkingSpot.Type type = AirlinerParkingSpot.Type.Trap;
            if (JobType.IsTheSame(RegularJobs.HostingPassengers, jobType)) {
                type = AirlinerParkingSpot.Type.Trap;
            }
            else if (jobType == (RegularJobs)RegularJobs.HostingLuggage || jobType == (RegularJobs)RegularJobs.HostingULD) {
                type = AirlinerParkingSpot.Type.BeltLoader;
            }
            else if (JobType.IsTheSame(RegularJobs.TransferCatering, jobType)) {
                type = AirlinerParkingSpot.Type.Catering;
            }
            else if (JobType.IsTheSame(RegularJobs.TransferFuel, jobType)) {
                type = AirlinerParkingSpot.Type.FuelTruck;
            }
            else if (jobType == (RegularJobs)RegularJobs.TransferLuggage || jobType == (RegularJobs)RegularJobs.TransferCargo || jobType == (RegularJobs)RegularJobs.TransferULD) {
                type = AirlinerParkingSpot.Type.Tug;
            }
            else if (JobType.IsTheSame(RegularJobs.TransferPassengers, jobType)) {
                type = AirlinerParkingSpot.Type.Bus;    
            }
            else if (JobType.IsTheSame(RegularJobs.RampService, jobType)) {
                type = AirlinerParkingSpot.Type.RampAgents;
            }
            return type;
        }

        public Road GetSpotRoad(JobType jobType, int index) {
            return spots.GetSpotRoad(GetSpotTypeForJob(jobType), index);
        }

        /// <summary>
        /// The returned index is what ReleaseSpot, GetPosition, GetSpotRoad and GetApproachAction
        /// expect for the same job type.
        /// </summary>
        public int ReserveSpot(JobType jobType) {
            return spots.Reserve2(GetSpotTypeForJob(jobType));
        }

        public void ReleaseSpot(JobType jobType, int index) {
            spots.Release2(GetSpotTypeForJob(jobType), index);
        }

        public Vector3 GetPosition(JobType jobType, int index) {
            return spots.GetPosition(GetSpotTypeForJob(jobType), index);
        }

        #endregion

        #region Proposal change position of passenger bus stop

        /// <summary>
        /// Bus stop i lies beside the ramp, half the road-bounds depth plus 5 units out, on the
        /// side given by the sign of the passenger section's local x. Along the ramp it sits at the
        /// section's local z when one door is required (0 otherwise) minus 15 per index; e.g. two
        /// doors and index 1 give -15. Height is flattened to 0, and an airliner with outbound
        /// flight data must be present.
        /// </summary>
        Vector3 GetBusTargetPoint(int index) {

            var stepSizeInside = 15f;
            var bounds = GetComponent<ObjectBoundsShape>().GetBounds(ShapeLayer.Road);
            var sizeOutsideRamp = bounds.size.z / 2 + 5f;

            var section = airliner.sectionsController.GetSectionByNumber(RegularJobs.TransferPassengers);
            var value = section.localPosition.x;
            var busStops = airliner.flightDispatcher.timeSlot.outboundFlightData.flightSettings.airplaneDoorsRequiredCount;

            var localPosition = airlinerParkingSpot;

            var tempRotation = Quaternion.Euler(0f, -90f, 0f);

            var turnedByLeftEye = localPosition.rotation * tempRotation;

            var tempDistance = (busStops == 1 ? section.localPosition.z : 0f) - index * stepSizeInside;

            var xPositionWithLeftRotation = turnedByLeftEye * Vector3.forward * tempDistance;

            var sideSign = (value > 0f) ? 1 : -1;

            var outsideRampOffset = localPosition.rotation * (Vector3.forward * sideSign) * sizeOutsideRamp;

            var busStopOffset = outsideRampOffset + xPositionWithLeftRotation;

            var loadingSpotCentered = localPosition.position + busStopOffset;

            loadingSpotCentered.y = 0;

            return loadingSpotCentered;
        }

        #endregion

        #region Facility

        /// <summary>
        /// Returns null when the ramp has no facility for the service, unlike GetFacility.
        /// </summary>
        public ILoadFacility_New GetFacilityForType(CombinedServiceType serviceType) {
            m_facilitiesByJobType.TryGetValue(serviceType, out FacilityWithSlots fci);
            return fci;
        }

        /// <summary>
        /// Every facility whose slot container is an AirlinerParkingSlotsContainer is bound to the
        /// current airliner. The flight check job gets the airliner's ramp agent spots, and
        /// cleaning is set up only when the airliner supplies cleaning spots.
        /// </summary>
        private void SetupAirlinerParkingSlots() {
            (m_cargoFacility.slotsContainer as AirlinerParkingSlotsContainer)?.SetupWithAirliner(airliner);
            (m_paxFacility.slotsContainer as AirlinerParkingSlotsContainer)?.SetupWithAirliner(airliner);
            (m_fuelingFacility.slotsContainer as AirlinerParkingSlotsContainer)?.SetupWithAirliner(airliner);
            (m_cateringFacility.slotsContainer as AirlinerParkingSlotsContainer)?.SetupWithAirliner(airliner);
            (m_flightCheckFacility.facilityJob as AirfieldRampService.RampServiceFacilityJob)?.SetupWithAgentSpots(airliner.rampAgentSpots);
            if (m_hasWaterFacility) {
                (m_waterFacility.slotsContainer as AirlinerParkingSlotsContainer)?.SetupWithAirliner(airliner);
            }
            if (m_hasWasteFacility) {
                (m_wasteFacility.slotsContainer as AirlinerParkingSlotsContainer)?.SetupWithAirliner(airliner);
            }
            if (m_hasCleaningFacility) {
                var spots = airliner.GetSpotsForCleaningService();
                if (spots != null) {
                    (m_cleaningFacility.slotsContainer as AirlinerParkingSlotsContainer)?.SetupWithAirliner(airliner);
                    (m_cleaningFacility.facilityJob as AgentsFacilityJob)?.SetupWithAgentSpots(spots);
                }
            }

        }

        #endregion

        #region Orange Arrow Animated On Ramp
        public Vector3 position => transform.position;

        public Vector3 linkedLineStartPosition => transform.position;
        public List<JobType> jobTypes => m_jobTypes;

        /// <summary>
        /// Index into m_facilities, which matches each facility's localId.
        /// </summary>
        public FacilityWithSlots GetFacility(int currentSelectedFacility){
            return m_facilities[currentSelectedFacility];
        }

        /// <summary>
        /// Looks up the price of the facility's next level in the load actor settings. Without
        /// settings the price is -1, and any negative price makes the method return false.
        /// </summary>
        public bool GetNextLevelPrice(int currentSelectedFacility, out int price) {
            if (m_loadActorSettings != null) {
                var tuple = m_loadActorSettings.GetLevel(currentSelectedFacility, m_facilities[currentSelectedFacility].entity.level + 1);
                price = tuple.Item2;
            } else {
                price = -1;
            }
            return price > -1;
        }

        /// <summary>
        /// Any operations change re-evaluates the free-ramp badge.
        /// </summary>
        public void OperationsChanged(OperationalManager.OpInfo newInfo) {
            UpdateOnDemandBadgeRampIsFree();
        }

        #region Animated Direction Arrow Owner Implementation

        public bool CanShowArrow(AnimatedDirectionArrow arrow) => true;
        #endregion

        #endregion

        #region Interface implementations

        /// <summary>
        /// Caption and message come from localization keys for the ramp deletion prompt.
        /// </summary>
        public string GetPromptCaption() => LocalizationManager.GetLocalized("RAMP_DELETION_PROMPT_CAPTION");

        public string GetPromptMessage() => LocalizationManager.GetLocalized("RAMP_DELETION_PROMPT_MESSAGE");

     #endregion

    }
}
