/*
 * Runs a gate checkpoint that lets passengers through in counted groups while driving one slotted
 * facility and, during a flight session, an officer request. AllowGroupToPass sets the group size,
 * and entering and exiting passengers advance two counters that gate CanProvideService and
 * IsReadyForServicing. StartSession records the start time and registers a RequestGateOfficer for
 * the session window. StopSession trims the linked bus transfer job to the passengers who started,
 * then completes and clears that request. Stopping stays at Closing until the facility has stopped
 * and CheckPointsManager holds no load for the gate. The facility is created or loaded with the
 * building's savables and registered through SetupFacilities, and CleanUpFacilities undoes that
 * registration.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using Pathfinding;
using Newtonsoft.Json;
using DrateLix.Requests;
using DrateLix.Utilities;
using DrateLix.Structures;
using Action = DrateLix.Game.Actions.Action;
using DrateLix.Core;
using static LoadActor;
using DrateLix.Game.Staff;
using Time = DrateLix.Time.TimeManager;

namespace DrateLix.Game.Buildings {
    public class CheckPointGate : CheckPointStaff, ISessionWorker, FacilityWindow.IContentLayoutProvider, IFlightDataCheckPoint {

		[System.Serializable]
		public class CheckPointGateEntity : CheckPointStaffEntity {
			[Obsolete] public ulong currentFlight;
			/// <summary>
			/// Group counters: requested is the size set by AllowGroupToPass, startedServicing
			/// counts passengers who entered, and serviced counts passengers who exited.
			/// </summary>
			public int requested;
			public int serviced;
			public int startedServicing;
			public bool isSlotOccupied;
			public DateTime start;
			public SessionData session;
			public RequestGateOfficer.RequestGateOfficerEntity requestOfficer;
			
			public CheckPointGateEntity(State state, string prefabName) : base(state, prefabName) { }
            public CheckPointGateEntity(string prefabName) : base(State.Free, prefabName) { }
		}

		[SerializeField] private GameObject m_fakeRoadFragment;
		private FlightsDataManager m_flightDataManager;
		private CheckPointsManager m_checkPointsManager;
		[SerializeField] private List<FacilityWindow.ContentLayoutInfo> m_facilityContentLayouts;
		[SerializeField] private FacilityWithSlots m_facility;
		public FacilityWithSlots facility { get { return m_facility; } }

		public CheckPointGateEntity entity => GetEntity<CheckPointGateEntity>();
        public ulong entityId => m_entity.id;

        public uint currentLoad => 0;

        protected override void Awake() {
			base.Awake();
			m_type = Type.Gate;

            // The facility is woken before its abort delegate is set and before the managers are
            // resolved.
            m_facility.Awake();

            // need to know as late as possible if gate has been aborted
            m_facility.abortDelegate = IsAborted;

			InitManagers();
		}

		/// <summary>
		/// A work item counts as aborted once CheckPointsManager no longer holds it as load for
		/// this gate, which is checked each time the facility asks.
		/// </summary>
		private bool IsAborted(ulong workId) {
			return !m_checkPointsManager.HasLoad(entityId, workId);
		}

		protected override void SetupFromSave() {
			base.SetupFromSave();
		}
		protected override void SetupAsNew() {
			base.SetupAsNew();
		}

		protected override bool CanProvideService() {
			// For example, with requested 5 and serviced 3 service continues; at serviced 5, or
			// after FinishGroup sets requested to 0, it stops.
			return base.CanProvideService() && entity.requested > entity.serviced;
		}

		protected override bool IsReadyForServicing() {
			// This uses entered passengers rather than exited ones: with 5 requested and 5 already
			// entered, no one else is admitted even while some are still inside.
			return base.IsReadyForServicing() && entity.startedServicing < entity.requested;
		}

		public override void StartedServicingPassenger() {
			Debug.LogWarning("pax entrered gate");
			entity.startedServicing++;
			base.StartedServicingPassenger();
		}

		public override void ActorPassedCheckPoint(IMover mover) {
			entity.serviced++;
			Debug.LogWarning("pax exited gate");
			base.ActorPassedCheckPoint(mover);
        }

        protected override void Init() {
			base.Init();
			
			// The placeholder road piece is hidden once the gate is initialised.
			if (m_fakeRoadFragment != null) {
				m_fakeRoadFragment.SetActive(false);
			}
		}

		private void InitManagers() {
			m_flightDataManager = DependencyResolver.Get<FlightsDataManager>(true);
			m_checkPointsManager = DependencyResolver.Get<CheckPointsManager>(true);
		}

		public void AllowGroupToPass(int x) {
			Debug.Log($"group to pass {x}");
			// The counters restart at zero for the new group, and UpdateRequests then works with
			// the new limits.
			entity.requested = x;
			entity.serviced = 0;
			entity.startedServicing = 0;
			UpdateRequests();
		}

		public void FinishGroup() {
			Debug.Log($"finish group");
			// With requested set to 0, both CanProvideService and IsReadyForServicing return false
			// until the next group.
			entity.requested = 0;
			entity.serviced = 0;
			entity.startedServicing = 0;
			UpdateRequests();
		}

		public override void StopWorking() {
			CheckPointStaff.State state = CheckPointStaff.State.Closing;
			bool hasLoad = DependencyResolver.Get<CheckPointsManager>(true).HasAnyLoad(entity.id);
			// The gate stays Closing while it is serving or still holds load; otherwise service is
			// switched off and Closed becomes the target.
			if (serviceState == ServiceState.ProvidingService | hasLoad) {
				state = State.Closing;
			} else {
				SetServiceState(ServiceState.CanNotProvideService);
				state = State.Closed;
			}
			// The queue length is reported as zero before the waiting queue is emptied.
			if (m_queue != null) {
				QueueLengthWasChanged(0);
				m_queue.Clear();
			}

			m_facility.StopWorking();
			// If the facility is still stopping, FacilityHasBeenStoppedEvent completes the close
			// later and then unsubscribes itself.
			if (m_facility.workingState == WorkingState.Stopping) {
				m_facility.hasBeenStoppedEvent += FacilityHasBeenStoppedEvent;
			}
			bool isFacilityClosed = m_facility.workingState == WorkingState.Stopped && state == State.Closed;
			// Closed is set only when the facility is already stopped and nothing is being served
			// or held; every other case leaves Closing.
			SetState(isFacilityClosed ? State.Closed : State.Closing);
		}

        protected override bool ReadyToStop() {
			return entity.serviceState == ServiceState.CanNotProvideService && m_facility.workingState == WorkingState.Stopped && !DependencyResolver.Get<CheckPointsManager>(true).HasAnyLoad(entity.id);
		}

        public override void StartWorking() {
			base.StartWorking();
			m_facility.StartWorking();
			trackingIconGroup.Remove(AirfieldBuilding.DisabledBuildingIconPrefab);
		}

		private void FacilityHasBeenStoppedEvent(IStoppableObject facility) {
			bool hasLoad = DependencyResolver.Get<CheckPointsManager>(true).HasAnyLoad(entity.id);
			// The gate closes only if it is not serving and holds no load; the handler is removed
			// in either case.
			if (serviceState != ServiceState.ProvidingService && !hasLoad) {
				SetState(State.Closed);
			}
            (facility as FacilityWithSlots).hasBeenStoppedEvent -= FacilityHasBeenStoppedEvent;
		}

        #region SessionWoker

        public void StartSession(SessionData session) {
			// The start time anchors GetInterval, and the counter reset makes the serviced
			// property count from zero for this session.
			entity.start = Time.TimeManager.Now;
			entity.counter = 0;
			entity.session = session;
			entity.serviced = 0;
			// The gate's officer is wanted for the session's window.
			entity.requestOfficer = new RequestGateOfficer.RequestGateOfficerEntity(entity, GetInterval());
			DependencyResolver.Get<RequestsManager>(true).Register(RequestGateOfficer.Create(entity.requestOfficer));
			UpdateInfo();
		}

		public void StopSession(ulong processId) {
            // This applies only when the facility unloads into an AirfieldBus.
            DrateLix.Game.Staff.AirfieldBus unloadTarget = facility.loadActor.unloadTarget as DrateLix.Game.Staff.AirfieldBus;
			if (unloadTarget != null) {
                DrateLix.Game.Staff.TransferStrategy strategy = unloadTarget.strategy as DrateLix.Game.Staff.TransferStrategy;
                JobPart jobPart = strategy.jobPart;
				// The count passed is the part's items minus the passengers who started; for
				// example, 10 items with 6 started passes 4, and the bus's total serviced is set
				// to 6.
				strategy.jobPart.job.AbortExceptOnePart(jobPart, jobPart.itemsCount - entity.startedServicing);
				unloadTarget.SetTotalServiced(entity.startedServicing);
			}
			// MinValue and a null session mark no active session, so GetFlightData returns null
			// and GetInterval returns the default interval.
			entity.start = DateTime.MinValue;
			entity.session = null;
			SetServiceState(ServiceState.CanNotProvideService);
			m_queue.Clear();
			RequestsManager requests = DependencyResolver.Get<RequestsManager>(true);
			// The officer is released from the gate as a request group finishes its sub-requests.
			Request request = requests.Get(entity.requestOfficer);
			request.Done();
			requests.Done(request);
			entity.requestOfficer = null;
			UpdateInfo();
		}

        #endregion

        public override bool Removable() {
			return true;
        }

        #region ICPWithFlightData

		public override string contentLayoutPrefab { get { return "FlightCheckPointInfoPanel"; } }

		public FlightData GetFlightData() {
			if (entity.session != null) {
				return m_flightDataManager.Get(entity.session.processId);
			}
			return null;
		}

		public Interval GetInterval() {
			if (entity.session != null) {
				// The window runs from the session start to the start plus the session timeout in
				// minutes; for example, a timeout of 45 gives a 45-minute interval.
				return new Interval(entity.start, entity.start.AddMinutes(entity.session.timeout));
			}
			return default(Interval);
		}

		public int serviced {
			// This returns the session counter reset in StartSession, not the group's
			// entity.serviced.
			get { return entity.counter; }
		}

		public int total {
			// This reads the session directly, so it needs an active session.
			get { return entity.session.requestedAmount; }
		}

		#endregion

		#region Save/Load

        protected override void CreateSavables() {
			base.CreateSavables();
			// The facility is created with the building's savables and then registered;
			// LoadSavables takes the same registration path after loading.
			m_facility.Create();
			SetupFacilities();
        }
        protected override void SaveSavables() {
            base.SaveSavables();
            SaveSavable(m_facility);
        }

        protected override void LoadSavables() {
            base.LoadSavables();
			LoadSavable(m_facility);
			SetupFacilities();

        }
        protected override void LoadedSavables() {
            base.LoadedSavables();
            LoadedSavable(m_facility);
            // The boost is applied again once the facility has finished loading.
            AirfieldFacilitiesBuilding<FacilityWithSlots>.SetBoostForFacility(m_facility, DependencyResolver.Get<LoadActor.Manager>(true));
        }

		public List<FacilityWindow.ContentLayoutInfo> GetContentLayoutPrefabs() {
			return m_facilityContentLayouts;
		}
		#endregion

		protected override void PrepareToDestroy() {
			base.PrepareToDestroy();
			CleanUpFacilities();
		}

		public void CleanUpFacilities()
		{
			FacilitiesManager facilitiesManager = DependencyResolver.Get<FacilitiesManager>(true);
			ParkingsManager parkingsManager = DependencyResolver.Get<ParkingsManager>(true);
			// This unhooks the HasBeenStopped handler added in SetupFacilities before the facility
			// is unregistered.
			facility.hasBeenStoppedEvent -= HasBeenStopped;
			facility.Unsubscribe();
			facilitiesManager.UnregisterFacility(facility);
			parkingsManager.Unregister(facility.parking);
		}

		public void SetupFacilities()
		{
			FacilitiesManager facilitiesManager = DependencyResolver.Get<FacilitiesManager>(true);
			LoadActor.Manager actorManager = DependencyResolver.Get<LoadActor.Manager>(true);
			LoadActor.LevelSettings conveyorLevelSettings = actorManager.GetLevelsFor("Facility", entity.settingsId);
			FacilityWithSlots conveyor = m_facility;
			// Index 0 addresses this gate's single facility in the level, boost and parking
			// settings.
			int index = 0;
			conveyor.Subscribe(entity.settingsId);
			facilitiesManager.RegisterFacility(conveyor, false);
			conveyor.hasBeenStoppedEvent += HasBeenStopped;
			// The plain settings are the first item of the level entry at the facility's current
			// level.
			conveyor.plainSettings = conveyorLevelSettings.GetLevel(index, conveyor.entity.level).Item1;
			conveyor.currentBoost = actorManager.GetActorBoostFor(entity.settingsId, index);
			AirfieldFacilitiesBuilding<FacilityWithSlots>.SetBoostForFacility(conveyor, actorManager);
			

			VirtualParking parking = conveyor.parking as VirtualParking;
			FacilitiesManager.ParkingSettings conveyorParkingSettings = facilitiesManager.GetParkingSettings(entity.settingsId, index);
			// The virtual parking is configured only when both the parking and its settings exist,
			// and it accepts only job types the facility supports.
			if (parking != null && conveyorParkingSettings != null) {
				parking.SetSettings(conveyor, conveyor.trackingIconGroup, conveyorParkingSettings,
					x => {
						return conveyor.IsSupportingJobType(x);
					});
			}
		}

		public void HasBeenStopped(IStoppableObject stoppableObject) {
			// The gate closes only when ReadyToStop holds: no service, the facility stopped, and
			// no load.
			if (!ReadyToStop()) return;
			SetState(State.Closed);
		}

        public override void WillBeRemoved() {
			base.WillBeRemoved();
			// Relations registered under the facility's id are dropped together with the gate.
			ObjectLinker.RemoveAllRelations(facility.id);
		}

        public override string ToString() {
			return base.ToString() + " " + entity.state + " service: " + entity.serviceState + " queue " + m_queue;
		}
    }
}
