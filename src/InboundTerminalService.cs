/*
 * Runs the arrival side of one flight's passengers as two linked state machines: a service state
 * (State) advanced through blockers, and a per-passenger step (PS) driven by a StateFlowGraph
 * whose nodes are identified by Guids. The main constructor builds entrance, gate and
 * baggage-claim sub-services and chains their states to this service's state blockers and to
 * counter and time blockers kept in Data. Handlers registered in InitHandlers run as the service
 * enters states: finding the gate and entrance, spawning passengers into the parked airliner,
 * arming the claim timer, creating the city bus and cleaning up. Each passenger strategy reports
 * back through OnPaxStateFinished, which advances that passenger in the graph and updates the
 * counters, while OnStateChanged moves whole groups of passengers when the service state changes.
 * Data is shared with the graph's blackboard and is saved together with the handler state and the
 * sub-services.
 */
using System.Collections.Generic;
using XNode;
using System;
using DrateLix.Game;
using DrateLix.Game.Staff;
using DrateLix.Requests;
using DrateLix.Utilities;
using DrateLix.Game.Buildings;
using DrateLix;
using ExtensionMethods;
using DrateLix.Time;
using System.Linq;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.Pool;
using System.Text;

public class InboundTerminalService : StatesWithBlockers<InboundTerminalService.State>
{
	/// <summary>
	/// State shared by this service and the flow graph, which receives it as the blackboard field
	/// "m_data". Fields marked NonSerialized are caches that Load or the lazy getters rebuild.
	/// </summary>
	[System.Serializable,BlackboardNode.ExposedAttribute]
	public class Data
	{
		public int left;
		public int spawned;

		/// <summary>
		/// Passengers requested by the job; the finish checks compare progress against all minus
		/// dead.
		/// </summary>
		public int all;

		[BlackboardNode.ExposedOutputAttribute]
		public InboundTerminalService.State state;

		/// <summary>
		/// MinValue means no state has been entered yet, so ChangeState records no duration on its
		/// first call.
		/// </summary>
		public System.DateTime previousStateStartDate = System.DateTime.MinValue;
		/// <summary>
		/// Minutes per state, stored under the state being entered, so each value is the time spent
		/// in the state before it; logged during cleanup.
		/// </summary>
		public Dictionary<InboundTerminalService.State, int> realTimeouts = new Dictionary<InboundTerminalService.State, int>();

		[BlackboardNode.ExposedOutputAttribute]
		public ulong flightId;

		public int spawnDuration;
		public int luggageDuration;
		public int gateDuration;
		public ulong rampId;

		/// <summary>
		/// Saved id from which rampFacility is looked up again after loading, because the facility
		/// reference itself is not serialized.
		/// </summary>
		private ulong m_rampFacilityId;
		[System.NonSerialized]
		FacilityWithSlots m_rampFacility;

		public DrateLix.Requests.CompositeBlocker luggageFinishCondition;
		public DrateLix.Requests.CounterBlocker luggageCounter;
		public DrateLix.Requests.TimeBlocker luggageTimeBlocker;

		public DrateLix.Requests.CompositeBlocker gateFinishCondition;
		public DrateLix.Requests.CounterBlocker gateCounter;
		public DrateLix.Requests.TimeBlocker gateTimeBlocker;
		/// <summary>
		/// Per-step counts: SwitchToState adds to finishedCounters for the step a passenger leaves,
		/// and both SwitchToState and OnStateChanged add to startedCounters for the step entered.
		/// </summary>
		public Dictionary<PS, int> finishedCounters = new Dictionary<PS, int>();
		public Dictionary<PS, int> startedCounters = new Dictionary<PS, int>();
		/// <summary>
		/// Passenger id to current graph node, with m_paxForStates as the reverse index; the two
		/// are updated together wherever a passenger moves.
		/// </summary>
		public Dictionary<ulong, Guid> m_paxStates = new Dictionary<ulong, Guid>();
		public Dictionary<Guid, List<ulong>> m_paxForStates = new Dictionary<Guid, List<ulong>>();

		public CheckPointsManager.GateEntranceRequest.Data gateEntranceData;

		[System.NonSerialized]
		CheckPointsManager m_cpManager;
		[System.NonSerialized]
		FacilitiesManager m_facilitiesManager;
		[System.NonSerialized]
		Entrance m_entrance;
		[System.NonSerialized]
		BaggageClaim m_baggageClaim;
		[System.NonSerialized]
		CheckPointGate m_gate;
		public ulong m_busId;
		/// <summary>
		/// Counts passengers that started the CityBus step, not ones that finished it.
		/// </summary>
		public int exited
		{
			get { return startedCounters.GetValueOrDefault(PS.CityBus); }
		}
		public int leftBus
		{
			get { return finishedCounters.GetValueOrDefault(PS.AirfieldBus); }
		}
		public int luggageTaken
		{
			get { return finishedCounters.GetValueOrDefault(PS.Luggage); }
		}
		/// <summary>
		/// Counts passengers that started the Die step, which Kill sends them into.
		/// </summary>
		public int dead
		{
			get { return startedCounters.GetValueOrDefault(PS.Die); }
		}
		[BlackboardNode.ExposedOutputAttribute]
		public bool needLuggage
		{
			get
			{
				// Read from the global toggle on every call, so it follows the current toggle
				// rather than a stored value.
				return Global.featureToggles.HasFlag(Global.FeatureToggle.Checkin);
			}
		}
		[BlackboardNode.ExposedOutputAttribute]
		public BaggageClaim baggageClaim
		{
			get
			{
				// Caches only a found checkpoint; while the id is invalid or unknown this returns
				// null and tries again on the next call.
				return m_baggageClaim ??(m_baggageClaim = GetCheckPoint<BaggageClaim>(gateEntranceData.middleCheckPoint));
			}
		}
		[BlackboardNode.ExposedOutputAttribute]
		public CheckPointGate gate
		{
			get
			{
				return m_gate ?? (m_gate = GetCheckPoint<CheckPointGate>(gateEntranceData.gate));
			}
		}
		[BlackboardNode.ExposedOutputAttribute]
		public FacilityWithSlots entranceFacility
		{
			get
			{
				// Null until FindCheckPoints has resolved an entrance.
				return entrance?.outboundFacility;
			}
		}
		[BlackboardNode.ExposedOutputAttribute]
		public Entrance entrance
		{
			get { return m_entrance ?? (m_entrance = GetCheckPoint<Entrance>(gateEntranceData.entrance)); }
		}

		[System.NonSerialized]
		AirfieldBus m_departuringBus;
		[BlackboardNode.ExposedOutputAttribute]
		public FacilityWithSlots rampFacility
		{
			get
			{
				// Depends on m_facilitiesManager, which only the flight constructor and Load
				// assign.
				return m_rampFacility ?? (m_rampFacility = m_facilitiesManager.FacilityWithId(m_rampFacilityId) as FacilityWithSlots);
			}
			set
			{
				// The value is dereferenced, so it must not be null.
				m_rampFacilityId = value.entityId;
				m_rampFacility = value;
			}
		}
		/// <summary>
		/// Returns null for an invalid or unknown id; the cast throws if the checkpoint with that
		/// id is of another type.
		/// </summary>
		T GetCheckPoint<T>(ulong id) where T : CheckPoint, new()
		{
			T ret = default(T);
			CheckPoint cp;
			if (GlobalEntity.IsValidId(id) && m_cpManager.TryGet(id, out cp))
			{
				ret = (T)cp;
			}
			return ret;
		}
		[BlackboardNode.ExposedOutputAttribute]
		public AirfieldBus departuringBus
		{
			get
			{
				// Looks the bus up by its saved id only while the cache is empty, as after
				// loading.
				if (m_departuringBus == null && GlobalEntity.IsValidId(m_busId))
				{
					ActorsManager.TryGet<AirfieldBus>(m_busId, out m_departuringBus);
				}
				return m_departuringBus;
			}
			set
			{
				m_departuringBus = value;
				m_busId = value != null ? m_busId = value.entityId : GlobalEntity.InvalidId;
			}
		}

		/// <summary>
		/// Set by handlers or by OnStateChanged; ChangeState checks it after each state change and
		/// cancels the whole service.
		/// </summary>
		public bool abortMission;
		public JobDescription jobDescription;
		public Data() { }
		/// <summary>
		/// Requests a baggage claim as the middle checkpoint only while the Checkin toggle is on,
		/// and no middle checkpoint type otherwise.
		/// </summary>
		public Data(ulong flightId, CheckPointsManager manager)
		{
			m_cpManager = manager;
			m_facilitiesManager = DependencyResolver.Get<FacilitiesManager>();
			this.flightId = flightId;
			var cps = needLuggage ? CheckPoint.Type.BaggageClaim : 0;
			gateEntranceData = new CheckPointsManager.GateEntranceRequest.Data(flightId, cps, FacilityRole.Unload);
		}
		/// <summary>
		/// Rebinds managers after deserialization and resolves any checkpoint ids already stored in
		/// gateEntranceData.
		/// </summary>
		public void Load(CheckPointsManager manager)
		{
			m_cpManager = manager;
			m_facilitiesManager = DependencyResolver.Get<FacilitiesManager>();
			if (GlobalEntity.IsValidId(gateEntranceData.middleCheckPoint))
			{
				manager.TryGet(gateEntranceData.middleCheckPoint, out m_baggageClaim);
			}
			if (GlobalEntity.IsValidId(gateEntranceData.entrance))
			{
				manager.TryGet(gateEntranceData.entrance, out m_entrance);
			}
			if (GlobalEntity.IsValidId(gateEntranceData.gate))
			{
				manager.TryGet(gateEntranceData.gate, out m_gate);
			}
		}
		public override string ToString()
		{
			return $"{state} left:{left}";
		}
	}

	public Data m_data;
	StateHandler<State> m_stateHandler;

	public StatesWithBlockers<CheckPointService.State> entranceService;
	public StatesWithBlockers<CheckPointService.State> gateService;
	public StatesWithBlockers<CheckPointService.State> baggageClaimService;

	CheckPointsManager m_checkPointsManager;
	PassengersManager m_passengerManager;


	/// <summary>
	/// Adapter over the flow graph that maps service states and finished strategies to the next
	/// passenger node.
	/// </summary>
	OutboundTerminalService.IFlow<State, PS, Passenger.IStrategy, Data> m_flow;

	private PooledObject<StateFlowGraph> m_pooledStateFlowGraph;

	public StateFlowGraph stateFlowGraph { get; private set; }

	/// <summary>
	/// Managers must exist before Data is built, since the Data constructor keeps
	/// m_checkPointsManager.
	/// </summary>
	public InboundTerminalService(
		ulong flightId, AirlinerParking parking, JobDescription jb,
		Settings.PaxTimingSettings timings, BlockersManager blockersManager
		) : base(blockersManager)
	{
		InitManagers();
		InitHandlers();

		var rampFacility = parking.GetFacility(CombinedServiceType.Paxes) as FacilityWithSlots;

		// Older saves get a luggage duration of 20 minutes before it is written into Data.
		if (Global.saveVersion.LessThan(0,7,2,222))
		{
			timings.luggageDuration = 20;
		}
		m_data = new Data(flightId, m_checkPointsManager)
		{
			jobDescription = jb,
			all = jb.requested,
			spawnDuration = timings.paxSpawnDuration,
			luggageDuration = timings.luggageDuration,
			gateDuration = timings.gateDuration,
			rampFacility = rampFacility,
			rampId = parking.id
		};

		// The id delegate returns 0 until the entrance is known; the entrance service finds
		// executors only after FindCheckPoints and cleans up only after this service's Done.
		entranceService = new CheckPointService(m_data.flightId, jb.requested, m_data.gateDuration,
			()=> m_data.entrance!=null? m_data.entrance.GetEntityId():0, m_blockersManager);
		entranceService.AddBlockerForState(CheckPointService.State.CleanUp, GetStateBlocker(State.Done));
		entranceService.AddBlockerForState(CheckPointService.State.FindExecutors, GetStateBlocker(State.FindCheckPoints));

		gateService = new CheckPointService(m_data.flightId, jb.requested, m_data.gateDuration,
			() => m_data.gate != null? m_data.gate.GetEntityId():0, m_blockersManager);
		// Without check-in, a NullService takes the baggage-claim slot, and the same blocker calls
		// below are made on either.
		if (Global.featureToggles.HasFlag(Global.FeatureToggle.Checkin))
		{
			baggageClaimService = new CheckPointService(m_data.flightId, jb.requested, m_data.luggageDuration,
				() => m_data.baggageClaim.GetEntityId(), m_blockersManager);
		}
		else
		{
			baggageClaimService = new NullService<CheckPointService.State>("Bagagge Claim", m_blockersManager);
		}
		gateService.AddBlockerForState(CheckPointService.State.FindExecutors, GetStateBlocker(State.FindCheckPoints));
		gateService.AddBlockerForState(CheckPointService.State.ExecutorsReady, GetStateBlocker(State.PrepareGate));

		// The gate finishes in a chain: the counter is sized to all passengers, a composite wraps
		// its result so a timer can be added, the gate's FinishWorking waits on the composite, and
		// this service's GateFinish waits on the gate's Done.
		m_data.gateCounter = new DrateLix.Requests.CounterBlocker();
		m_data.gateCounter.Count(m_data.all);
		m_data.gateFinishCondition = new CompositeBlocker(m_data.gateCounter.result);
		gateService.AddBlockerForState(CheckPointService.State.FinishWorking,m_data.gateFinishCondition.result);
		AddBlockerForState(State.GateFinish, gateService.GetStateBlocker(CheckPointService.State.Done));

		
		// Same chain for luggage; SwitchToState force-finishes the counter early and SetClaimTimer
		// adds the timer to the composite.
		m_data.luggageCounter = new DrateLix.Requests.CounterBlocker();
		m_data.luggageCounter.Count(m_data.all);

		m_data.luggageFinishCondition = new DrateLix.Requests.CompositeBlocker(m_data.luggageCounter.result);

		baggageClaimService.AddBlockerForState(CheckPointService.State.FindExecutors, GetStateBlocker(State.FindCheckPoints));
		// Baggage claim starts working only once this service reaches LuggageReady, the state
		// whose handler arms the claim timer.
		baggageClaimService.AddBlockerForState(CheckPointService.State.StartWorking, GetStateBlocker(State.LuggageReady));
		baggageClaimService.AddBlockerForState(CheckPointService.State.FinishWorking, m_data.luggageFinishCondition.result);
		AddBlockerForState(State.LuggageFinish, baggageClaimService.GetStateBlocker(CheckPointService.State.Done));

		// Runs last because the graph's blackboard is bound to the finished Data.
		InitFlow(m_data);
	}
	public InboundTerminalService(BlockersManager bm) : base(bm)
	{ }
	/// <summary>
	/// Handlers are built before Load because SavedEntity.Apply restores saved state into
	/// m_stateHandler.
	/// </summary>
	public InboundTerminalService(GlobalEntity entity, BlockersManager bm) : this(bm)
	{
		InitManagers();
		InitHandlers();
		Load(entity);
		InitFlow(m_data);
	}
	public void InitFlow(Data data)
	{
		StateFlowGraph stateFlowGraph;
		// Takes a pooled graph instance; m_pooledStateFlowGraph keeps the pool handle for it.
		m_pooledStateFlowGraph = StateFlowsManager.GetStateFlowGraph(Global.InboundPaxFlowGraph, out stateFlowGraph);
		this.stateFlowGraph = stateFlowGraph;
		m_flow = new StateFlowGraphFlow(stateFlowGraph as StateFlowGraphT<State, PS>, data);
	}
	void InitManagers()
	{
		m_checkPointsManager = DependencyResolver.Get<CheckPointsManager>();
		m_passengerManager = DependencyResolver.Get<PassengersManager>();
	}
	public void InitHandlers()
	{
		// Each Add ties a handler to the state whose entry runs it; TryNextState is the callback
		// the handler uses to move on.
		m_stateHandler = new StateHandler<State>(TryNextState, m_blockersManager, true);

		m_stateHandler.Add(State.FindCheckPoints, FindCheckPoints);
		m_stateHandler.Add(State.Spawn, SpawnPassengers);
		m_stateHandler.Add(State.LuggageReady, SetClaimTimer);
		m_stateHandler.Add(State.PrepareLeave, CreateBus);
		m_stateHandler.Add(State.Leave, AdjustJobDescription);
		m_stateHandler.Add(State.Done, StatsAndCleanUp);
	}
	/// <summary>
	/// Seats everyone not dead on one city bus, e.g. all = 120 and dead = 3 gives a job of 117. The
	/// state stays blocked until the bus begins loading at the entrance's outbound facility, and
	/// Done waits until the bus is full; with nobody alive the state completes at once.
	/// </summary>
	StateHandler<State>.Result CreateBus()
	{
		var flying = m_data.all - m_data.dead;
		if(flying > 0)
		{
			var bus = OutboundTerminalService.CreateCityBus(); 
			m_data.departuringBus = bus;
			var jb = new JobDescription(RegularJobs.TransferPassengers, flying, 1);
			jb.AddExecutor(bus, flying);

			var strategy = new PAXSupplyStrategy(bus);
			bus.strategy = strategy;
			var canStart = strategy.GetBlockerForState(TransferStrategy.State.LoadingAtFacility);
			var toFull = strategy.GetBlockerForState(TransferStrategy.State.Full);
			// Needs the entrance found by FindCheckPoints.
			strategy.PrepareToLoad(m_data.entrance.outboundFacility, jb, m_data.spawnDuration);
			bus.PrepareToLoad();

			AddBlockerForState(State.Done, toFull);
			return StateHandler<State>.Result.Blocked(canStart);
		}
		return StateHandler<State>.Result.Done();
	}

	/// <summary>
	/// Creates each passenger inactive and loads it into the parking's dummy actor; if rampId does
	/// not resolve to an AirlinerParking, the mission is aborted instead.
	/// </summary>
	StateHandler<State>.Result SpawnPassengers()
	{
		var manager = DependencyResolver.Get<PassengersManager>();
		var parking = ActorsManager.Get(m_data.rampId) as AirlinerParking;
		if (parking != null)
		{
			// The passenger count is read again on each pass of the loop.
			for (int i = 0; i < manager.GetPassengersCount(m_data.flightId); i++)
			{
				var pax = CreateNextPassengerForFlight(m_data.flightId, Vector3.zero);
				pax.gameObject.SetActive(false);
				parking.m_dummyPaxLoadActor.LoadActor(pax.gameObject);
			}
		}
		else
		{
			m_data.abortMission = true;
		}
		return StateHandler<State>.Result.Done();
	}
	StateHandler<State>.Result SetGateTimer()
	{
		m_data.gateTimeBlocker = new TimeBlocker(TimeManager.Now.AddMinutes(m_data.gateDuration));
		m_data.gateFinishCondition.Add(m_data.gateTimeBlocker.result);
		return StateHandler<State>.Result.Done();
	}
	/// <summary>
	/// Arms a timer luggageDuration game minutes from now and adds it to the composite condition
	/// that baggage claim's FinishWorking waits on.
	/// </summary>
	StateHandler<State>.Result SetClaimTimer()
	{
		m_data.luggageTimeBlocker = new TimeBlocker(TimeManager.Now.AddMinutes(m_data.luggageDuration));
		m_data.luggageFinishCondition.Add(m_data.luggageTimeBlocker.result);
		return StateHandler<State>.Result.Done();
	}
	/// <summary>
	/// Moves a passenger from its tracked node to the graph's Die node; the dictionary indexer
	/// throws if the passenger is not tracked.
	/// </summary>
	internal void Kill(Passenger passenger)
	{
		var currentState = m_data.m_paxStates[passenger.id];
		var died = m_flow.GetGuidForEnum(PS.Die);
		SwitchToState(passenger, currentState, died);
	}
	/// <summary>
	/// Trims the bus job to the passengers who took luggage, e.g. startItemIndex 10 and
	/// luggageTaken 115 give endItemIndex 125.
	/// </summary>
	private StateHandler<State>.Result AdjustJobDescription()
	{
		if (m_data.departuringBus == null)
			return StateHandler<State>.Result.Done();
		var jobPart = (m_data.departuringBus.strategy as PAXSupplyStrategy);
		if(jobPart!=null)
		{
			jobPart.jobPart.endItemIndex = jobPart.jobPart.startItemIndex + m_data.luggageTaken;
		}
		return StateHandler<State>.Result.Done();
	}

	/// <summary>
	/// Writes per-passenger statistics only when flight data exists, then releases the facilities,
	/// removes the flight's passengers, logs state durations and drops the bus.
	/// </summary>
	private StateHandler<State>.Result StatsAndCleanUp()
	{
		StatisticsManager sm = DependencyResolver.Get<StatisticsManager>();
		var today = TimeManager.DaysSinceBeginning();
		FlightData flight;
		if (DependencyResolver.Get<FlightsDataManager>().TryGet(m_data.flightId, out flight))
		{
			sm.PassengersServed(flight.type, m_data.exited);
			foreach (var item in m_passengerManager.GetPassengersForFlight(m_data.flightId))
			{
				var entity = item.entity;
				var stats = new OutboundPaxStatistics(item.id, today, item.settings.typeName, flight.flightName);
				stats.restTime = entity.timeSpentRested;
				stats.queuesTime = entity.queueDuration;
				stats.moneySpent = entity.moneySpent;
				stats.finalRating = entity.satisfied / entity.requested;
				sm.AddPassengerStats(stats);
			}
		}
		if (m_data.entrance != null)
		{
			m_data.entrance.outboundFacility.ReleasedBy(m_data.flightId);
		}
		if (m_data.gate != null)
		{
			m_data.gate.facility.ReleasedBy(m_data.flightId);
		}
		m_passengerManager.RemoveAllPassengersForFlight(m_data.flightId);
		foreach (State enumVal in System.Enum.GetValues(typeof(State)))
		{
			int v;
			if (m_data.realTimeouts.TryGetValue(enumVal, out v))
			{
				UnityEngine.Debug.Log($"{enumVal} : {v}");
			}
			else
			{
				UnityEngine.Debug.Log($"{enumVal} : no duration");
			}
		}
		m_data.departuringBus = null;
		return StateHandler<State>.Result.Done();
	}

	/// <summary>
	/// On success the manager fills gateEntranceData, so the lazy entrance and gate getters resolve
	/// and both facilities are marked used by the flight. On failure a warning is shown and
	/// abortMission makes ChangeState cancel; either way the handler returns Done.
	/// </summary>
	StateHandler<State>.Result FindCheckPoints()
	{
		Blocker requestBlocker;
		if(m_checkPointsManager.TryGetGateAndEntrance(
			m_data.gateEntranceData, out requestBlocker
			))
		{
			m_data.entrance.outboundFacility.UsedBy(m_data.flightId);
			m_data.gate.facility.UsedBy(m_data.flightId);
			return StateHandler<State>.Result.Done();
		}
		else
		{
			NotificationManager.ShowWarning(
				NotificationData.Type.Business,
				LocalizationManager.GetLocalized("OUTBOUND_PASSENGERS_CAPTION"),
				LocalizationManager.GetLocalized("GATE_OR_ENTRANCE_CANT_BE_FOUND_MESSAGE"),
				0, false
				);
			m_data.abortMission = true;
		}
		return StateHandler<State>.Result.Done();
	}
	/// <summary>
	/// Registers the passenger and attaches flight data, then places it at the node the graph gives
	/// for the current service state. Both indexes are written before the strategy runs so
	/// OnPaxStateFinished can find the passenger.
	/// </summary>
	Passenger CreateNextPassengerForFlight(ulong flightId, Vector3 position)
	{
		var pe = m_passengerManager.GetNextPassengerEntity(flightId);
		pe.localPosition = position;
		m_passengerManager.SpawnedPassenger(flightId, pe);

		var passenger = m_passengerManager.CreateAndRegister(pe) as Passenger;
		m_passengerManager.AddToFlightList(flightId, passenger);
		DependencyResolver.Get<FlightsDataManager>().TryGet(flightId, out FlightData flightData);
		passenger.flightData = flightData;


		var advancedGuid = m_flow.TryAdvanceToNextState(GetState(), m_flow.GetInitialPassengerState(), false);

		m_data.m_paxForStates.GetOrCreate(advancedGuid).Add(pe.id);
		m_data.m_paxStates[pe.id] = advancedGuid;
		var strategy = m_flow.GetNewStrategy(advancedGuid, m_data);
		strategy.finished += OnPaxStateFinished;
		Passenger.RunStrategy(pe, strategy);
		pe.view.flowHistory.AddFlowChange(advancedGuid, GetState(), false);

		return pe.view;
	}

	/// <summary>
	/// Writes inbound statistics under "inbound_passengers", with exitTime measured from the
	/// statistic's start day.
	/// </summary>
	StateHandler<State>.Result GatherStatistics()
	{
		StatisticsManager sm = DependencyResolver.Get<StatisticsManager>();
		var today = TimeManager.DaysSinceBeginning();
		// As the outbound service's, a debug flight (ps_in) without flight data gathers none.
		if (!DependencyResolver.Get<FlightsDataManager>().TryGet(m_data.flightId, out FlightData flight))
		{
			return StateHandler<State>.Result.Done();
		}
		sm.PassengersServed(flight.type, m_data.exited);
		foreach (var item in m_passengerManager.GetPassengersForFlight(m_data.flightId))
		{
			var entity = item.entity;
			var stats = new InboundPaxStatistics(item.id, today, item.settings.typeName, flight.flightName);
			stats.queuesTime = entity.queueDuration;
			stats.exitTime = TimeManager.TimePassedSince(stats.startDay);
			stats.finalRating = entity.satisfied / entity.requested;
			sm.AddStatistics("inbound_passengers", stats);
		}

		return StateHandler<State>.Result.Done();
	}
	/// <summary>
	/// Returns PS.None for a node the graph does not name; throws if the passenger is not tracked.
	/// </summary>
	public PS GetPassengerState(Passenger passenger)
	{
		return m_flow.GetPS(m_data.m_paxStates[passenger.id]);
	}
	/// <summary>
	/// Ignores reports after cancellation. If the graph offers no transition on completion, the
	/// passenger keeps its node and no new strategy starts.
	/// </summary>
	void OnPaxStateFinished(Passenger passenger, bool result)
	{
		if (cancelled)
		{
			return; 
		}
		var oldGuid = m_data.m_paxStates[passenger.id];
		var newGuid = m_flow.TryAdvanceToNextState(GetState(), oldGuid, true);
		if(newGuid == oldGuid)
		{
			Debug.LogError("strategy finished and yet the state remained the same");
			return;
		}
		SwitchToState(passenger, oldGuid, newGuid);
	}

	/// <summary>
	/// The previous step always counts as finished, even when no strategy exists for the new node.
	/// The reverse index is moved only for passengers already tracked, and m_paxStates is updated
	/// only when a strategy exists.
	/// </summary>
	private void SwitchToState(Passenger passenger, Guid previousPaxState, Guid newState)
	{
		var strategy = m_flow.GetNewStrategy(newState, m_data);
		passenger.flowHistory.AddFlowChange(newState, GetState(), true);

		PS finishedState = m_flow.GetPS(previousPaxState);
		m_data.finishedCounters.IncrementCount(finishedState);
		var id = passenger.id;
		if (strategy != null)
		{
			m_data.startedCounters.IncrementCount(m_flow.GetPS(newState));
			Guid guid;
			if (m_data.m_paxStates.TryGetValue(id, out guid))
			{
				List<ulong> paxs;
				if(m_data.m_paxForStates.TryGetValue(guid, out paxs))
				{
					paxs.Remove(id);
				}
				m_data.m_paxForStates.GetOrCreate(newState).Add(id);
			}
			m_data.m_paxStates[id] = newState;
			strategy.finished += OnPaxStateFinished;
			Passenger.RunStrategy(passenger.GetEntity<Passenger.PassengersEntity>(), strategy);
		}
		else
		{
			Debug.LogError("can't create null strategy");
		}
		// Checked once the passenger stands in its new state, so the state changes the counters
		// set off move it with the others.
		// The luggage counter finishes early once everyone still alive has finished the Luggage
		// step. For example, with all = 120 and dead = 3, it finishes when the 117th passenger
		// leaves Luggage.
		if (m_data.luggageCounter.result != null && m_data.luggageCounter.IsValid())
		{
			if (m_data.luggageTaken== m_data.all - m_data.dead)
			{
				m_data.luggageCounter.ForceFinishCounting();
			}
		}
		if (m_data.gateCounter.result != null && m_data.gateCounter.IsValid())
		{
			if (
				m_data.leftBus== m_data.all - m_data.dead
				)
			{
				m_data.gateCounter.ForceFinishCounting();
			}
		}
		// Once exits reach the living total, the bus counter is set to that total, e.g. 117 for
		// all = 120 and dead = 3.
		if (m_data.exited>=m_data.all - m_data.dead)
		{
			m_data.departuringBus.entity.counter.SetTotal(m_data.all - m_data.dead);
		}
	}

	/// <summary>
	/// Works on a copy because the reverse index is rebuilt while its groups are read. Each group
	/// sharing a node is advanced together with strategyCompletion false; moved passengers count as
	/// started in the new step but not as finished in the old one.
	/// </summary>
	public void OnStateChanged()
	{
		if (m_passengerManager.GetPassengersForFlight(m_data.flightId).Count>0)
		{
			var copy = new Dictionary<Guid, List<ulong>>(m_data.m_paxForStates);
			m_data.m_paxForStates.Clear();
			var state = GetState();
			foreach (var paxs_state in copy.Keys) //каждое состояние
			{
				List<ulong> paxs;
				if (copy.TryGetValue(paxs_state, out paxs))
				{
					var newGuid = m_flow.TryAdvanceToNextState(state, paxs_state, false);
					var newState = m_flow.GetPS(newGuid);
					Debug.Log($"news {newState}");
					if (newGuid != paxs_state)
					{
						var newStrategyState = m_flow.GetPS(newGuid);
						foreach (var pax_id in paxs)				//каждый пассажир
						{
							Passenger pax = m_passengerManager.objectsById[pax_id];
							var strategy = m_flow.GetNewStrategy(newGuid, m_data);
							pax.flowHistory.AddFlowChange(newGuid, state, false);
							m_data.m_paxStates[pax_id] = newGuid;
							if (strategy != null)
							{
								m_data.startedCounters.IncrementCount(newStrategyState);//start new state
								strategy.finished += OnPaxStateFinished;
								Passenger.RunStrategy(pax.GetEntity<Passenger.PassengersEntity>(), strategy);
							}
							else
							{
								Debug.LogError("can't create null strategy");
							}
						}
					}
					// Groups that did not move are re-added under their own node, and groups
					// landing on the same node merge.
					m_data.m_paxForStates.GetOrCreate(newGuid).AddRange(paxs);
				}
			}
			Debug.Log($"new states for {state} {GetStatesString(m_data.m_paxForStates, m_passengerManager)}");
		}
		// Aborts when every requested passenger has started the Die step.
		if (m_data.startedCounters.GetValueOrDefault(PS.Die) == m_data.all)
		{
			Debug.Log("there is no reason to continue");
			m_data.abortMission = true;
		}
	}

	/// <summary>
	/// Debug text listing each node with its passenger count and each passenger's current strategy.
	/// </summary>
	public static string GetStatesString(Dictionary<Guid, List<ulong>> paxForStates, PassengersManager passengerManager)
	{
		var sb = new StringBuilder();
		foreach (var pfs in paxForStates)
		{
			sb.AppendLine($"{pfs.Key}: {pfs.Value.Count} ");
			foreach (var item in pfs.Value)
			{
				Passenger pax;
				if (passengerManager.TryGet(item, out pax))
				{
					sb.AppendLine($"\t{pax.currentStrategy}");
				}
				else
				{
					sb.AppendLine($"deleted passenger");
				}
			}
		}
		return sb.ToString();
	}

	/// <summary>
	/// The service moves on only while the current state's handler is not blocked.
	/// </summary>
	protected override bool ShouldSwitchState()
	{
		return !m_stateHandler.IsBlocked(GetState());
	}

	/// <summary>
	/// Records the time spent in the previous state, runs the handler for the new state, publishes
	/// the state, moves passengers and only then applies the handler's result.
	/// </summary>
	protected override void ChangeState(State state)
	{
		var now = TimeManager.Now;
		if (m_data.previousStateStartDate != System.DateTime.MinValue)
		{
			m_data.realTimeouts[state] = Mathf.RoundToInt((float)(now - m_data.previousStateStartDate).TotalMinutes);
		}
		m_data.previousStateStartDate = now;
		var result = m_stateHandler.TryChangeState(state);
		m_data.state = state;
		OnStateChanged();
		m_stateHandler.ApplyResultOfChanging(result, state);
		if (m_data.abortMission)
		{
			// Passengers not unloaded count as aborted, e.g. requested 120 and unloaded 40 give
			// 80.
			m_data.jobDescription.aborted = m_data.jobDescription.requested - m_data.jobDescription.unloaded;
			PrepareToCancel();
			Cancel();
		}
	}
	/// <summary>
	/// Sub-services are prepared before this service's own blockers.
	/// </summary>
	public override void PrepareToCancel()
	{
		baggageClaimService.PrepareToCancel();
		gateService.PrepareToCancel();
		entranceService.PrepareToCancel();
		base.PrepareToCancel();
	}
	protected override void Cancelled()
	{
		// Taken before StatsAndCleanUp, which clears departuringBus.
		var bus = m_data.departuringBus;
		StatsAndCleanUp();
		m_stateHandler.Revoke();
		if (gateService != null)
		{
			gateService.Cancel();
		}
		if (baggageClaimService != null)
		{
			baggageClaimService.Cancel();
		}
		if (entranceService != null)
		{
			entranceService.Cancel();
		}
		if (m_data.entrance != null)
		{
			m_data.entrance.outboundFacility.ReleasedBy(m_data.flightId);
		}
		if (m_data.gate != null)
		{
			m_data.gate.facility.ReleasedBy(m_data.flightId);
		}
		if (bus != null)
		{
			(bus.strategy as PAXSupplyStrategy).Cancel();
		}
		OnStateChanged();
	}

	/// <summary>
	/// Services with a blocker on this service's states start first; see the comment below.
	/// </summary>
	public override void Start()
	{
		// The check points' services start first, so they hear this service's state blockers: with nothing to wait
		// for (ps_in), base.Start runs through FindCheckPoints at once, and a transfer then found the gate unassigned.
		if (baggageClaimService != null)
		{
			baggageClaimService.Start();
		}
		gateService.Start();
		entranceService.Start();
		base.Start();
	}
	#region Save/load
	public override string savableName
	{
		get { return GetType().ToString(); }
	}

	/// <summary>
	/// Bundles the base state, Data, handler state and the three sub-services.
	/// </summary>
	public override GlobalEntity Save()
	{
		return new SavedEntity(this, base.Save());
	}
	/// <summary>
	/// Managers are needed first because Apply calls Data.Load with m_checkPointsManager.
	/// </summary>
	public override void Load(GlobalEntity savedEntity)
	{
		InitManagers();
		var ent = savedEntity as SavedEntity;
		base.Load(ent.Apply(this));
	}
	/// <summary>
	/// Second load pass. When the save had no entrance service, one is built and started here, and
	/// the facilities are marked used again; this relies on entrance and gate having resolved.
	/// </summary>
	public override void Loaded(GlobalEntity savedEntity)
	{
		var we = savedEntity as SavedEntity;
		we.ApplyAgain(this);
		if (entranceService == null)
		{
			entranceService = new CheckPointService(m_data.flightId, m_data.jobDescription.requested, m_data.gateDuration,
				() => m_data.entrance != null? m_data.entrance.GetEntityId():0, m_blockersManager);
			entranceService.AddBlockerForState(CheckPointService.State.CleanUp, GetStateBlocker(State.Done));
			entranceService.Start();
			m_data.entrance.outboundFacility.UsedBy(m_data.flightId);
			m_data.gate.facility.UsedBy(m_data.flightId);
		}
	}

	/// <summary>
	/// Keeps Data by reference, so a save carries whatever Data holds when it is serialized.
	/// </summary>
	[System.Serializable]
	class SavedEntity : GlobalEntity
	{
		GlobalEntity m_state;
		Data m_data;

		GlobalEntity m_handlers;

		GlobalEntity m_gateService;
		GlobalEntity m_baggageClaimService;
		GlobalEntity m_entranceService;

		public SavedEntity(InboundTerminalService receiver, GlobalEntity state)
		{
			m_state = state;
			m_data = receiver.m_data;
			m_handlers = receiver.m_stateHandler.Save();
			m_baggageClaimService = receiver.baggageClaimService.Save();
			m_gateService = receiver.gateService.Save();
			m_entranceService = receiver.entranceService.Save();
		}

		/// <summary>
		/// The saved sub-service entity type decides between a real CheckPointService and a
		/// NullService placeholder; the entrance service is rebuilt only when one was saved.
		/// </summary>
		public GlobalEntity Apply(InboundTerminalService receiver)
		{
			receiver.m_data = m_data;
			receiver.m_data.Load(receiver.m_checkPointsManager);

			receiver.m_stateHandler.Load(m_handlers);
			if (m_baggageClaimService is CheckPointService.CheckPointServiveEntity)
			{
				receiver.baggageClaimService = new CheckPointService(m_baggageClaimService, () => receiver.m_data.baggageClaim.GetEntityId(), receiver.m_blockersManager);
			}
			else
			{
				receiver.baggageClaimService = new NullService<CheckPointService.State>("Baggage Claim", receiver.m_blockersManager);
			}
			if (m_gateService is CheckPointService.CheckPointServiveEntity)
			{
				receiver.gateService = new CheckPointService(m_gateService, () => receiver.m_data.gate.GetEntityId(), receiver.m_blockersManager);
			}
			else
			{
				receiver.gateService = new NullService<CheckPointService.State>("Gate", receiver.m_blockersManager);
			}
			if (m_entranceService!= null)
			{
				receiver.entranceService = new CheckPointService(m_entranceService, () => receiver.m_data.entrance.GetEntityId(), receiver.m_blockersManager);
			}
			return m_state;
		}

		/// <summary>
		/// Subscribes OnPaxStateFinished to each restored passenger strategy, then restores handler
		/// state.
		/// </summary>
		public void ApplyAgain(InboundTerminalService receiver)
		{
			foreach (var item in receiver.m_passengerManager.GetPassengersForFlight(m_data.flightId))
			{
				item.currentStrategy.finished += receiver.OnPaxStateFinished;
			}
			receiver.GetState();
			receiver.m_stateHandler.Loaded(m_handlers);
		}
	}
	#endregion
	public override string ToString()
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		sb.AppendLine("blockers");
		sb.AppendLine(base.ToString());
		if (baggageClaimService != null)
		{
			sb.AppendLine("baggage claim service");
			sb.Append(baggageClaimService.ToString());
		}
		if (gateService != null)
		{
			sb.AppendLine("gate service");
			sb.Append(gateService.ToString());
		}
		return sb.ToString();
	}
	public override string GetBlockerInfoForState(State state)
	{
		return $"Inbound {m_data.flightId} {state}";
	}

	/// <summary>
	/// Adapts a typed flow graph to the IFlow interface; node lookups scan guidNames linearly.
	/// </summary>
	public class StateFlowGraphFlow : OutboundTerminalService.IFlow<State, PS, Passenger.IStrategy, Data>
	{
		StateFlowGraphT<State, PS> m_stateFlowGraph;

		public System.Guid GetInitialPassengerState()
		{
			return m_stateFlowGraph.initialNode.guid;
		}

		public StateFlowGraphFlow(StateFlowGraphT<State, PS> stateFlowGraph, Data data)
		{
			this.m_stateFlowGraph = stateFlowGraph;
			// Binds this Data to graph nodes through the blackboard field "m_data".
			m_stateFlowGraph.blackboardNode.SetBlackboardField("m_data", data);
		}

		public Passenger.IStrategy GetNewStrategy(Guid newState, Data data)
		{
			return m_stateFlowGraph.GetStrategyForState(newState);
		}

		public Guid TryAdvanceToNextState(State state, Guid secondState, bool strategyCompletion)
		{
			return m_stateFlowGraph.GetNextState(secondState, state, strategyCompletion);
		}

		public PS GetPS(Guid g)
		{
			var pair = m_stateFlowGraph.guidNames.FirstOrDefault(x => x.strategyNode.guid == g);
			if (pair != null)
				return pair.state;
			return PS.None;
		}

		/// <summary>
		/// Returns Guid.Empty when no node carries the step.
		/// </summary>
		public Guid GetGuidForEnum(PS state)
		{
			var pair = m_stateFlowGraph.guidNames.FirstOrDefault(x => x.state == state);
			if (pair != null)
				return pair.strategyNode.guid;
			return Guid.Empty;
		}
	}

	/// <summary>
	/// Passenger steps as the graph names them; None stands for a node without a step.
	/// </summary>
	public enum PS
	{
		None,
		AirfieldBus,
		Gate,
		Luggage,
		Exit,
		CityBus,
		Die
	}

	/// <summary>
	/// Service states; handlers are attached to FindCheckPoints, Spawn, LuggageReady, PrepareLeave,
	/// Leave and Done.
	/// </summary>
	[StatesEnum]
	public enum State
	{
		NotReady,
		WaitingForThePlane,
		FindCheckPoints,
		Spawn,
		PrepareGate,
		GateReady,
		GateFinish,
		PrepareLuggage,
		LuggageReady,
		LuggageStart,
		LuggageFinish,
		PrepareLeave,
		Leave,
		Done
	}
}
