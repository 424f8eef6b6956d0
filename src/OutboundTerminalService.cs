/*
 * Runs one outbound flight's passengers through the terminal. A flight-level state machine, driven
 * by time blockers and by the handlers registered in InitHandlers, moves through stages such as
 * spawn, check-in, gate and deadline. On each stage change, every non-empty passenger group is
 * moved to its next per-passenger state through a pluggable flow. Check-in, gate and entrance
 * check-point services are wired to that machine by state blockers running in both directions.
 * Passengers either walk in on scheduled time events or are unloaded from a city bus, and two maps
 * track them by passenger id and by state guid. Construction must run InitHandlers, then Init or
 * Load, then InitFlow, because Load feeds the state handler and the flow needs m_data.
 */
using ExtensionMethods;
using Newtonsoft.Json;
using DrateLix;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Requests;
using DrateLix.Time;
using DrateLix.Utilities;
using SuppliesManagement;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Pool;
using Random = DrateLix.Core.Random;

/// <summary>
/// Flight-level state machine whose states are TerminalServiceData.State values, advanced by the
/// blockers the base class manages.
/// </summary>
public class OutboundTerminalService : StatesWithBlockers<TerminalServiceData.State>
{
    /// <summary>
    /// Pool handle returned by StateFlowsManager alongside the graph; the graph itself is exposed
    /// through stateFlowGraph and wrapped by the StateFlowGraphFlow built in InitFlow.
    /// </summary>
    private PooledObject<StateFlowGraph> m_pooledStateFlowGraph;
    //queries
    public StateFlowGraph stateFlowGraph { get; private set; }


    /// <summary>
    /// Per-flight stage data: counters, timeouts, check points and the arriving bus. It is handed
    /// to every new passenger strategy, set as the graph's blackboard field, and saved as the
    /// entity's stage.
    /// </summary>
    public TerminalServiceData m_data;
    /// <summary>
    /// Moment the spawn handler ran; timed walk-in spawns are offsets from it. Loaded rebuilds it
    /// from the recorded stage durations.
    /// </summary>
    private DateTime m_spawnTime;

    /// <summary>
    /// One random minute offset per passenger, sorted ascending by GenerateSpawnIntervals and
    /// consumed from the end by RunIntervalActions.
    /// </summary>
    private List<int> m_spawnIntervals;
    public JobDescription m_jobDescription;

    /// <summary>
    /// Requested passenger count. The check-in and gate counters complete once passed passengers
    /// reach this minus the late count.
    /// </summary>
    public int totalPassengers;

    private ulong m_flightId;

    /// <summary>
    /// Runs the per-state methods registered in InitHandlers; a handler can return Blocked to hold
    /// the service in its state.
    /// </summary>
    private StateHandler<TerminalServiceData.State> m_stateHandler;

    private PassengersManager m_passengerManager;
    private CheckPointsManager m_checkPointsManager;
    private Random m_random;
    private FacilitiesManager m_facilitiesManager;

    public override string GetBlockerInfoForState(TerminalServiceData.State state)
    {
        return $"Outbound {m_data.flightId} {state}";
    }

    /// <summary>
    /// The machine may move on only while the state handler does not block the current state, for
    /// example while Spawn waits for the bus to empty.
    /// </summary>
    protected override bool ShouldSwitchState()
    {
        return !m_stateHandler.IsBlocked(GetState());
    }

    /// <summary>
    /// Entrance, check-in and gate sub-services. Init and ApplyLoaded create them and link their
    /// states to this service's states through blockers.
    /// </summary>
    public StatesWithBlockers<CheckPointService.State> entranceService;
    public StatesWithBlockers<CheckPointService.State> checkinService;
    public StatesWithBlockers<CheckPointService.State> gateService;

    /// <summary>
    /// The first change only stamps the start time, because previousStateStartDate is still
    /// MinValue. Later changes store the rounded minutes spent in the previous state under the new
    /// state's key. Example: previous state began 10:00 and now is 10:37:40, so 38 is stored for
    /// the new state.
    /// </summary>
    protected override void ChangeState(TerminalServiceData.State state)
    {
        DateTime now = TimeManager.Now;
        if (m_data.previousStateStartDate != DateTime.MinValue)
        {
            m_data.realTimeouts[state] = Mathf.RoundToInt((float)(now - m_data.previousStateStartDate).TotalMinutes);
        }

        m_data.previousStateStartDate = now;

        // The state is assigned and passengers are moved before the handler result is applied. If
        // abortMission is set, for instance by FindCheckPoints failing, the result is dropped and
        // the service cancels instead.
        StateHandler<TerminalServiceData.State>.Result result = m_stateHandler.TryChangeState(state);
        m_data.state = state;
        OnStateChanged();

        if (m_data.abortMission)
        {
            PrepareToCancel();
            Cancel();
            // OnStateChanged runs a second time so passenger groups follow the state that
            // Cancelled forced.
            OnStateChanged();
        }
        else
        {
            m_stateHandler.ApplyResultOfChanging(result, state);
        }
    }

    /// <summary>
    /// Sub-services get their prepare phase before the base class prepares this service.
    /// </summary>
    public override void PrepareToCancel()
    {
        CancelSubServices(true);
        base.PrepareToCancel();
    }

    /// <summary>
    /// Covers check-in and gate only. A sub-service that already finished or was cancelled is left
    /// alone, so calling this repeatedly is harmless.
    /// </summary>
    private void CancelSubServices(bool prepare)
    {
        if (!checkinService.finished && !checkinService.cancelled)
        {
            if (prepare)
            {
                checkinService.PrepareToCancel();
            }
            else
            {
                checkinService.Cancel();
            }
        }

        if (!gateService.finished && !gateService.cancelled)
        {
            if (prepare)
            {
                gateService.PrepareToCancel();
            }
            else
            {
                gateService.Cancel();
            }
        }
    }

    /// <summary>
    /// The handler is revoked first so no further stage handler fires. StatsAndCleanUp then records
    /// statistics and removes the flight's passengers before the sub-services, the bus and the
    /// facilities are released.
    /// </summary>
    protected override void Cancelled()
    {
        m_stateHandler.Revoke();
        StatsAndCleanUp();

        // Both sub-services are prepared before either is cancelled, the same two-phase order
        // Deadline uses.
        CancelSubServices(true);
        CancelSubServices(false);

        // Finishing the bus's supply strategy lets the bus leave with nothing further to unload.
        if (m_data.arrivingBus != null)
        {
            (m_data.arrivingBus.strategy as PAXSupplyStrategy).Done();
        }

        // Entrance and gate facilities were marked used by FindCheckPoints or by the Loaded
        // fallback, and are released here under the flight id.
        if (m_data.entrance != null)
        {
            m_data.entrance.outboundFacility.ReleasedBy(m_data.flightId);
        }

        if (m_data.gate != null)
        {
            m_data.gate.facility.ReleasedBy(m_data.flightId);
        }

        //set State to Deadline without events to disable interactions 
        m_data.state = TerminalServiceData.State.Deadline;
        // Any passengers still tracked are moved by the flow's Deadline row; in the hard-coded
        // table that row sends every state to Die.
        OnStateChanged();
    }

    /// <summary>
    /// Two indexes kept in step: passenger id to current state guid, and state guid to the ids in
    /// it. OnStateChanged rebuilds the second on every stage change.
    /// </summary>
    private Dictionary<ulong, Guid> m_paxStates = new Dictionary<ulong, Guid>();
    private Dictionary<Guid, List<ulong>> m_paxForStates = new Dictionary<Guid, List<ulong>>();

    /// <summary>
    /// Shared constructor that only resolves the managers. The public constructors then build
    /// handlers, data and flow in a fixed order.
    /// </summary>
    private OutboundTerminalService(BlockersManager blockersManager) : base(blockersManager)
    {
        m_passengerManager = DependencyResolver.Get<PassengersManager>(true);
        m_checkPointsManager = DependencyResolver.Get<CheckPointsManager>(true);
        m_facilitiesManager = DependencyResolver.Get<FacilitiesManager>(true);
        m_random = DependencyResolver.Get<Random>(true);
    }

    /// <summary>
    /// Chooses between the graph-driven flow and the hard-coded transition table in InitFlow.
    /// </summary>
    static bool UseStateFlow = true;

    /// <summary>
    /// New flight: the time blockers and sub-services come from the timing settings, anchored on
    /// timeAnchor.
    /// </summary>
    public OutboundTerminalService(ulong flightId, JobDescription jobDescription, DateTime timeAnchor,
        Settings.PaxTimingSettings paxTimings, BlockersManager bm) : this(bm)
    {
        InitHandlers();
        Init(flightId, jobDescription, timeAnchor, paxTimings);
        InitFlow();
    }


    /// <summary>
    /// Restored flight: Load needs m_stateHandler, which InitHandlers creates, and InitFlow needs
    /// m_data, which Load sets.
    /// </summary>
    public OutboundTerminalService(GlobalEntity e, BlockersManager bm) : this(bm)
    {
        InitHandlers();
        Load(e);
        InitFlow();
    }

    /// <summary>
    /// Rents a graph from the pool and hands it m_data as its blackboard. Otherwise it builds the
    /// fixed table flow.
    /// </summary>
    public void InitFlow()
    {
        if (UseStateFlow)
        {
            StateFlowGraph graph;
            m_pooledStateFlowGraph = StateFlowsManager.GetStateFlowGraph(Global.OutboundPaxFlowGraph, out graph);
            stateFlowGraph = graph;
            m_flow = new StateFlowGraphFlow(
                stateFlowGraph as StateFlowGraphT<TerminalServiceData.State, PS>, m_data);
        }
        else
        {
            m_flow = new HardCodedFlow();
        }
    }

    /// <summary>
    /// Lays out the stage timeline. Example: anchor 12:00 with startShift 120, startToCheckinShift
    /// 30, checkinToGateCallShift 60 and checkinDuration 75 gives Spawn 10:00, CheckinTimer 10:30,
    /// ProximityTimer 11:30 and GateTimer 11:45.
    /// </summary>
    public void Init(ulong flightId, JobDescription jb, DateTime timeAnchor,
        Settings.PaxTimingSettings paxTimings)
    {
        bool timeCheck = false;

        m_flightId = flightId;
        totalPassengers = jb.requested;
        m_jobDescription = jb;
        m_data = new TerminalServiceData(m_flightId, m_checkPointsManager);

        m_spawnIntervals = GenerateSpawnIntervals(totalPassengers, paxTimings.paxSpawnDuration);

        m_data.spawnDuration = paxTimings.startToCheckinShift;
        DateTime spawnTime = timeAnchor.AddMinutes(-paxTimings.startShift);
        AddTimeBlockerInternal(TerminalServiceData.State.Spawn, spawnTime);

        DateTime checkinTime = spawnTime.AddMinutes(paxTimings.startToCheckinShift);
        AddTimeBlockerInternal(TerminalServiceData.State.CheckinTimer, checkinTime);
        AddTimeBlockerInternal(TerminalServiceData.State.ProximityTimer, checkinTime.AddMinutes(paxTimings.checkinToGateCallShift));

        DateTime gateTime = checkinTime.AddMinutes(paxTimings.checkinDuration);
        Blocker gateTimer = AddTimeBlockerInternal(TerminalServiceData.State.GateTimer, gateTime);

        // The check-in counter completes once enough passengers have passed. Combined with the
        // gate timer, it forms the condition that feeds the check-in service's FinishWorking
        // state.
        m_data.checkinCounter = m_blockersManager.CreateBlocker($"{m_flightId} checkin counter");
        m_data.checkinFinishCondition = new CompositeBlocker(gateTimer, m_data.checkinCounter);

        m_data.gateCounter = m_blockersManager.CreateBlocker($"{m_flightId} gate counter");
        if (timeCheck)
        {
            Blocker dieTimer = AddTimeBlocker(TerminalServiceData.State.Deadline, spawnTime.AddMinutes(paxTimings.gateDuration));
            m_data.gateFinishCondition = new CompositeBlocker(dieTimer, m_data.gateCounter);

            gateService = new CheckPointService(m_flightId, jb.requested, paxTimings.gateDuration, () =>
            {
                return m_data.gateEntranceData.gate;
            }, m_blockersManager);
            AddBlockerForStateInternal(TerminalServiceData.State.Done, gateService.GetStateBlocker(CheckPointService.State.Done));
        }
        else
        {
            // Here the gate finish condition uses only the gate counter, and reaching Deadline
            // additionally waits on the gate service's Done state blocker.
            m_data.gateFinishCondition = new CompositeBlocker(m_data.gateCounter);
            gateService = new CheckPointService(m_flightId, jb.requested, paxTimings.gateDuration, () =>
            {
                return m_data.gateEntranceData.gate;
            }, m_blockersManager);
            AddBlockerForStateInternal(TerminalServiceData.State.Deadline, gateService.GetStateBlocker(CheckPointService.State.Done));
        }

        // Without check-in, a NullService fills the slot so the blocker wiring below is the same
        // for both cases.
        if (m_data.needCheckin)
        {
            checkinService = new CheckPointService(m_flightId, jb.requested, paxTimings.checkinToGateCallShift, () =>
            {
                return m_data.gateEntranceData.middleCheckPoint;
            }, m_blockersManager);
        }
        else
        {
            checkinService = new NullService<CheckPointService.State>("check-in", m_blockersManager);
        }

        // The entrance service has zero duration and reports entity id 0 while no entrance has
        // been found.
        entranceService = new CheckPointService(m_data.flightId, jb.requested, 0, () =>
        {
            return m_data.entrance != null ? m_data.entrance.GetEntityId() : 0;
        }, m_blockersManager);
        // The entrance service's CleanUp waits on this service reaching CheckinStart, the same
        // stage at which the CheckinStart handler releases the entrance facility.
        entranceService.AddBlockerForState(CheckPointService.State.CleanUp,
            GetStateBlocker(TerminalServiceData.State.CheckinStart));

        // Sub-services cannot look for executors before this service's FindCheckPoints state
        // blocker. Check-in executors are then tied to CheckinTimer and gate executors to
        // GateReady.
        checkinService.AddBlockerForState(CheckPointService.State.FindExecutors,
            GetStateBlocker(TerminalServiceData.State.FindCheckPoints));
        gateService.AddBlockerForState(CheckPointService.State.FindExecutors, GetStateBlocker(TerminalServiceData.State.FindCheckPoints));

        checkinService.AddBlockerForState(CheckPointService.State.ExecutorsReady, GetStateBlocker(TerminalServiceData.State.CheckinTimer));
        gateService.AddBlockerForState(CheckPointService.State.ExecutorsReady, GetStateBlocker(TerminalServiceData.State.GateReady));

        // Reverse direction: this service's CheckinStart and GateStart wait on the matching
        // sub-service reaching Working.
        AddBlockerForStateInternal(TerminalServiceData.State.CheckinStart, checkinService.GetStateBlocker(CheckPointService.State.Working));
        AddBlockerForStateInternal(TerminalServiceData.State.GateStart, gateService.GetStateBlocker(CheckPointService.State.Working));

        // The sub-services' FinishWorking waits on the composite finish conditions built above.
        checkinService.AddBlockerForState(CheckPointService.State.FinishWorking, m_data.checkinFinishCondition.result);
        gateService.AddBlockerForState(CheckPointService.State.FinishWorking, m_data.gateFinishCondition.result);
    }

    /// <summary>
    /// The base state machine starts first, then check-in and gate.
    /// </summary>
    public override void Start()
    {
        base.Start();
        checkinService.Start();
        gateService.Start();
    }

    /// <summary>
    /// Only six states get handlers; the other stages just pass through. StateHandlerTryNextState
    /// is the callback the handler uses to advance.
    /// </summary>
    public void InitHandlers()
    {
        m_stateHandler = new StateHandler<TerminalServiceData.State>(StateHandlerTryNextState, m_blockersManager);
        m_stateHandler.Add(TerminalServiceData.State.FindCheckPoints, FindCheckPoints);
        m_stateHandler.Add(TerminalServiceData.State.Spawn, SpawnPassengersHandler);
        m_stateHandler.Add(TerminalServiceData.State.GateTimer, AdjustJobDescription);
        m_stateHandler.Add(TerminalServiceData.State.Deadline, Deadline);
        m_stateHandler.Add(TerminalServiceData.State.Done, StatsAndCleanUp);
        m_stateHandler.Add(TerminalServiceData.State.CheckinStart, CheckinStart);
    }

    /// <summary>
    /// The entrance is no longer needed once check-in starts, so its facility claim made in
    /// FindCheckPoints is dropped here.
    /// </summary>
    private StateHandler<TerminalServiceData.State>.Result CheckinStart()
    {
        if (m_data.entrance != null)
        {
            m_data.entrance.outboundFacility.ReleasedBy(m_data.flightId);
        }

        return StateHandler<TerminalServiceData.State>.Result.Done();
    }

    /// <summary>
    /// Advances the machine on the handler's behalf. Leaving Spawn also drops the bus reference so
    /// passenger strategies stop using it.
    /// </summary>
    private void StateHandlerTryNextState()
    {
        if (GetState() == TerminalServiceData.State.Spawn)
        {
            //let bus leave
            m_data.arrivingBus = null;
        }

        TryNextState();
    }

    /// <summary>
    /// Runs at GateTimer. Passengers who have not passed check-in count as aborted; for example,
    /// 100 requested and 90 checked in gives 10 aborted.
    /// </summary>
    private StateHandler<TerminalServiceData.State>.Result AdjustJobDescription()
    {
        if (m_data.needCheckin)
        {
            m_jobDescription.aborted = (totalPassengers - m_data.checkinPassed);
        }

        return StateHandler<TerminalServiceData.State>.Result.Done();
    }

    /// <summary>
    /// Reports gatePassed as passengers served, and adds per-passenger statistics only when flight
    /// data exists. Passenger removal, the per-state duration log and the gate release happen
    /// either way.
    /// </summary>
    private StateHandler<TerminalServiceData.State>.Result StatsAndCleanUp()
    {
        StatisticsManager stats = DependencyResolver.Get<StatisticsManager>(true);
        int currentDay = TimeManager.DaysSinceBeginning();

        if (DependencyResolver.Get<FlightsDataManager>(true).TryGet(m_data.flightId, out var flightData))
        {
            stats.PassengersServed(flightData.type, m_data.gatePassed);

            foreach (var passenger in m_passengerManager.GetPassengersForFlight(m_data.flightId))
            {
                var entity = passenger.entity as Passenger.PassengersEntity;
                var s = new OutboundPaxStatistics(passenger.id, currentDay, passenger.settings.typeName, flightData.flightName);
                s.restTime = entity.timeSpentRested;
                s.queuesTime = entity.queueDuration;
                s.moneySpent = entity.moneySpent;
                s.finalRating = entity.satisfied / entity.requested;
                stats.AddPassengerStats(s);
            }
        }

        m_passengerManager.RemoveAllPassengersForFlight(m_flightId);

        foreach (TerminalServiceData.State state in Enum.GetValues(typeof(TerminalServiceData.State)))
        {
            if (m_data.realTimeouts.TryGetValue(state, out int duration))
            {
                Debug.Log($"{state} : {duration}");
            }
            else
            {
                Debug.Log($"{state} : no duration");
            }
        }

        if (m_data.gate != null)
        {
            m_data.gate.facility.ReleasedBy(m_data.flightId);
        }

        return StateHandler<TerminalServiceData.State>.Result.Done();
    }

    /// <summary>
    /// Forces a tracked passenger into the flow's Die state. The dictionary indexer throws for an
    /// id this service does not track.
    /// </summary>
    internal void Kill(Passenger passenger)
    {
        Guid currentState = m_paxStates[passenger.id];
        Guid next = m_flow.GetGuidForEnum(PS.Die);
        SwitchToState(passenger, currentState, next);
    }

    /// <summary>
    /// Maps the passenger's stored guid back to its enum value through the active flow.
    /// </summary>
    internal PS GetPassengerState(Passenger passenger)
    {
        return m_flow.GetPS(m_paxStates[passenger.id]);
    }

    /// <summary>
    /// On success, the entrance and gate found for m_data.gateEntranceData are claimed under the
    /// flight id. On failure the result is still Done, but abortMission makes ChangeState cancel
    /// the whole service.
    /// </summary>
    private StateHandler<TerminalServiceData.State>.Result FindCheckPoints()
    {
        if (m_checkPointsManager.TryGetGateAndEntrance(m_data.gateEntranceData, out Blocker _))
        {
            m_data.entrance.outboundFacility.UsedBy(m_data.flightId);
            m_data.gate.facility.UsedBy(m_data.flightId);
            return StateHandler<TerminalServiceData.State>.Result.Done();
        }

        NotificationManager.ShowWarning(NotificationData.Type.Business,
            LocalizationManager.GetLocalized("OUTBOUND_PASSENGERS_CAPTION"),
            LocalizationManager.GetLocalized("GATE_OR_ENTRANCE_CANT_BE_FOUND_MESSAGE"), 0, false);
        m_data.abortMission = true;
        return StateHandler<TerminalServiceData.State>.Result.Done();
    }

    /// <summary>
    /// Any sub-service not yet Done is prepared and then cancelled in two passes. Passengers who
    /// did not reach the airfield bus count as aborted; for example, 100 requested and 93 on the
    /// bus gives 7.
    /// </summary>
    private StateHandler<TerminalServiceData.State>.Result Deadline()
    {
        bool cancelCheckin = checkinService.GetState() != CheckPointService.State.Done;
        bool cancelGate = gateService.GetState() != CheckPointService.State.Done;

        if (cancelCheckin)
        {
            checkinService.PrepareToCancel();
        }

        if (cancelGate)
        {
            gateService.PrepareToCancel();
        }

        if (cancelCheckin)
        {
            checkinService.Cancel();
        }

        if (cancelGate)
        {
            gateService.Cancel();
        }

        m_jobDescription.aborted = m_jobDescription.requested - m_data.airfieldBus;
        return StateHandler<TerminalServiceData.State>.Result.Done();
    }

    /// <summary>
    /// Walk-in mode schedules the remaining spawns and finishes at once. Delivery mode brings a bus
    /// and holds the Spawn state until it is empty.
    /// </summary>
    private StateHandler<TerminalServiceData.State>.Result SpawnPassengersHandler()
    {
        m_spawnTime = TimeManager.Now;
        if (!Global.featureToggles.HasFlag(Global.FeatureToggle.UsePassengersDelivery))
        {
            // Only passengers not yet spawned are scheduled, which matters when this runs again
            // after a load.
            RunIntervalActions(m_spawnTime, m_spawnIntervals, totalPassengers - m_data.spawned, CreatePassenger);
            return StateHandler<TerminalServiceData.State>.Result.Done();
        }

        // The bus gets a one-executor transfer job for every passenger. It is marked fully
        // progressed and loaded so it arrives full and unloads at the entrance over spawnDuration.
        m_data.arrivingBus = CreateCityBus();
        JobDescription job = new JobDescription((JobType)RegularJobs.TransferPassengers, totalPassengers, 1);
        JobPart jobPart = job.AddExecutor(m_data.arrivingBus, totalPassengers);
        jobPart.Progress(jobPart.remainingItemsCount);
        jobPart.Loaded();

        PAXSupplyStrategy supplyStrategy = new PAXSupplyStrategy(m_data.arrivingBus);
        m_data.arrivingBus.strategy = supplyStrategy;
        Blocker emptyBlocker = supplyStrategy.GetBlockerForState(TransferStrategy.State.Empty);
        supplyStrategy.PrepareToUnload(m_data.entrance.outboundFacility, job, m_data.spawnDuration);
        m_data.arrivingBus.PrepareToLoad();

        PassengersManager passengersManager = DependencyResolver.Get<PassengersManager>(true);
        // Passengers are created at the origin; their Arriving strategy takes the bus from the
        // flow data.
        for (int i = 0; i < passengersManager.GetPassengersCount(m_data.flightId); i++)
        {
            CreateNextPassengerForFlight(m_data.flightId, Vector3.zero);
        }

        // Blocking on the bus's Empty state keeps ShouldSwitchState false until everyone is off.
        return StateHandler<TerminalServiceData.State>.Result.Blocked(emptyBlocker);
    }

    /// <summary>
    /// Active passenger flow, chosen in InitFlow.
    /// </summary>
    IFlow<TerminalServiceData.State, PS, Passenger.IStrategy, TerminalServiceData> m_flow;

    /// <summary>
    /// Abstracts per-passenger transitions: T1 is the flight stage, T2 the passenger enum, S the
    /// strategy type and D the shared data. States travel as guids so graph nodes and enum values
    /// share one representation.
    /// </summary>
    public interface IFlow<T1,T2,S,D>
    {
        S GetNewStrategy(Guid newState, D data);
        Guid TryAdvanceToNextState(T1 state, Guid secondState, bool strategyCompletion);
        Guid GetInitialPassengerState();

        T2 GetPS(Guid g);
        Guid GetGuidForEnum(T2 state);
    }


    /// <summary>
    /// Table-driven flow. One table moves passengers when the flight stage changes; the other moves
    /// them when their own strategy finishes. Any pair missing from a table leads to Die.
    /// </summary>
    public class HardCodedFlow : IFlow<TerminalServiceData.State, PS, Passenger.IStrategy, TerminalServiceData>
    {
        public Guid GetInitialPassengerState() => GetGuidForEnum(PS.None);

        Dictionary<PS, Guid> m_guids = new Dictionary<PS, Guid>();
        Dictionary<Guid, PS> m_paxStates = new Dictionary<Guid, PS>();
        Dictionary<TerminalServiceData.State, Dictionary< PS, PS >> m_transitionTable = new Dictionary<TerminalServiceData.State, Dictionary<PS, PS>>();
        Dictionary<TerminalServiceData.State, Dictionary< PS, PS >> m_finishTransitionTable = new Dictionary<TerminalServiceData.State, Dictionary<PS, PS>>();

        public HardCodedFlow()
        {
            InitTransitionTable();

            foreach (PS state in Enum.GetValues(typeof(PS)))
            {
                GetGuidForEnum(state);
            }
        }



        /// <summary>
        /// Guids are made lazily from the enum's integer value and cached both ways. The
        /// constructor touches every value so GetPS works for all of them.
        /// </summary>
        public Guid GetGuidForEnum(PS paxState)
        {
            if (m_guids.TryGetValue(paxState, out Guid id))
            {
                return id;
            }
            else
            {
                id = new UnityGuid((int)paxState, 0, 0, 0).guid;
                m_guids[paxState] = id;
                m_paxStates[id] = paxState;
                return id;
            }
        }

        public PS GetPS(Guid g)
        {
            return m_paxStates[g];
        }


        /// <summary>
        /// Each passenger state maps to a fresh strategy built from the current data. None and
        /// unknown values yield null.
        /// </summary>
        public Passenger.IStrategy GetNewStrategy(Guid newStateString, TerminalServiceData data)
        {
            PS newState = m_paxStates[newStateString];
            switch (newState)
            {
                case PS.None:
                    return null;
                case PS.Arriving:
                    return Passenger.PaxTransferStrategy.Create(null, data.arrivingBus, data.flightId);
                case PS.Terminal:
                    return new Passenger.NoStrategy("Waiting Checkin");
                case PS.CheckIn:
                    return new Passenger.SingleCheckPointStrategy(data.checkin);
                case PS.Waiting:
                    return new Passenger.NoStrategy("Waiting Gate");
                case PS.Gate:
                    return new Passenger.SingleCheckPointStrategy(data.gate);
                case PS.Die:
                    return new Passenger.DieStrategy();

                default:
                    break;
            }

            return null;
        }

        /// <summary>
        /// Picks the finish or stage table by strategyFinished. A missing stage or passenger state
        /// yields Die.
        /// </summary>
        public Guid TryAdvanceToNextState(TerminalServiceData.State state, Guid paxStateString, bool strategyFinished)
        {
            PS paxState = m_paxStates[paxStateString];

            if ((strategyFinished ? m_finishTransitionTable: m_transitionTable).TryGetValue(state, out var dict))
            {
                if (dict.TryGetValue(paxState, out var newState))
                {
                    return GetGuidForEnum(newState);
                }
            }

            return GetGuidForEnum(PS.Die);
        }

        /// <summary>
        /// Arguments are positional: the i-th argument is the target for the PS with value i. PS
        /// values after the last argument are filled with Die, so a row of seven arguments still
        /// maps Die to Die.
        /// </summary>
        private void Add(TerminalServiceData.State state, params PS[] passengerStates)
        {
            Dictionary<PS, PS> t = new Dictionary<PS, PS>();
            int i = 0;
            for (; i < passengerStates.Length; i++)
            {
                t.Add(((PS)i), passengerStates[i]);
            }

            for (; i < Enum.GetNames(typeof(PS)).Length; i++)
            {
                t[((PS)i)] = PS.Die; //states that are not specified explicitly will lead to Die
            }

            m_transitionTable.Add(state, t);
        }

        /// <summary>
        /// Finish transitions are added one pair at a time; a duplicate pair for the same stage
        /// would make Dictionary.Add throw.
        /// </summary>
        private void AddFinished(TerminalServiceData.State state, PS from, PS to)
        {
            m_finishTransitionTable.GetOrCreate(state).Add(from, to);
        }

        /// <summary>
        /// Example row: in Spawn with delivery on, None goes to Arriving, Arriving stays Arriving,
        /// Terminal stays Terminal, and everything later goes to Die.
        /// </summary>
        private void InitTransitionTable()
        {
            //transitions when started by timer
            Add(TerminalServiceData.State.NotReady, PS.None, PS.Die,  PS.Die, PS.Die, PS.Die, PS.Die, PS.Die);
            Add(TerminalServiceData.State.FindCheckPoints, PS.None, PS.Die,  PS.Die, PS.Die, PS.Die, PS.Die, PS.Die);
            if (Global.featureToggles.HasFlag(Global.FeatureToggle.UsePassengersDelivery))
            {
                Add(TerminalServiceData.State.Spawn, PS.Arriving, PS.Arriving,  PS.Terminal,  PS.Die, PS.Die, PS.Die, PS.Die);
            }
            else
            {
                Add(TerminalServiceData.State.Spawn, PS.Terminal, PS.Terminal,  PS.Terminal,  PS.Die, PS.Die, PS.Die, PS.Die);
            }
            Add(TerminalServiceData.State.CheckinTimer, PS.Terminal, PS.Terminal, PS.Terminal, PS.Die, PS.Die, PS.Die, PS.Die);
            Add(TerminalServiceData.State.CheckinWaiting, PS.CheckIn, PS.CheckIn, PS.CheckIn,  PS.CheckIn,  PS.Die, PS.Die, PS.Die);
            Add(TerminalServiceData.State.CheckinStart, PS.CheckIn, PS.CheckIn, PS.CheckIn, PS.CheckIn, PS.Waiting,  PS.Die, PS.Die);
            Add(TerminalServiceData.State.WaitingProximity, PS.Die, PS.Die, PS.Die, PS.CheckIn,  PS.Waiting,  PS.Die, PS.Die);
            Add(TerminalServiceData.State.ProximityTimer, PS.Die,  PS.Die, PS.Die, PS.CheckIn,  PS.Waiting,  PS.Die, PS.Die);
            
            Add(TerminalServiceData.State.GateWaiting, PS.Die, PS.Die, PS.Die, PS.Die,  PS.Waiting,  PS.Die, PS.Die);
            Add(TerminalServiceData.State.GateTimer, PS.Die, PS.Die, PS.Die, PS.Die,  PS.Waiting,  PS.Die, PS.Die);
            
            Add(TerminalServiceData.State.GateReady, PS.Die,PS.Die, PS.Die, PS.Die, PS.Gate, PS.Gate, PS.Die);
            Add(TerminalServiceData.State.GateStart, PS.Die, PS.Die, PS.Die, PS.Die, PS.Gate, PS.Gate, PS.Die);
            Add(TerminalServiceData.State.Deadline, PS.Die, PS.Die, PS.Die, PS.Die, PS.Die, PS.Die, PS.Die);
            Add(TerminalServiceData.State.Done, PS.Die, PS.Die, PS.Die, PS.Die, PS.Die, PS.Die, PS.Die);

            //transition when started by finished strategy 
            AddFinished(TerminalServiceData.State.Spawn, PS.Arriving, PS.Terminal);
            AddFinished(TerminalServiceData.State.CheckinTimer, PS.Arriving, PS.Terminal);
            AddFinished(TerminalServiceData.State.CheckinWaiting, PS.Arriving, PS.Terminal);
            AddFinished(TerminalServiceData.State.CheckinStart, PS.Arriving, PS.CheckIn);
            AddFinished(TerminalServiceData.State.WaitingProximity, PS.Arriving, PS.CheckIn);
            AddFinished(TerminalServiceData.State.CheckinStart, PS.CheckIn,PS.Waiting);
            AddFinished(TerminalServiceData.State.WaitingProximity, PS.CheckIn,PS.Waiting);
            AddFinished(TerminalServiceData.State.ProximityTimer, PS.CheckIn,PS.Waiting);
            AddFinished(TerminalServiceData.State.GateWaiting, PS.CheckIn,PS.Die);
            AddFinished(TerminalServiceData.State.GateStart,PS.Gate,PS.ToThePlane);
        }
    }

    /// <summary>
    /// Graph-backed flow. Transitions and strategies come from the pooled graph, whose guidNames
    /// entries pair a strategy node with a PS value.
    /// </summary>
    public class StateFlowGraphFlow : IFlow<TerminalServiceData.State, PS, Passenger.IStrategy, TerminalServiceData>
    {
        public Guid GetInitialPassengerState() => m_stateFlowGraph.initialNode.guid;

        StateFlowGraphT<TerminalServiceData.State, PS> m_stateFlowGraph;

        public StateFlowGraphFlow(StateFlowGraphT<TerminalServiceData.State, PS> stateFlowGraph, TerminalServiceData data)
        {
            m_stateFlowGraph = stateFlowGraph;
            m_stateFlowGraph.blackboardNode.SetBlackboardField("m_data", data);
        }
        public Passenger.IStrategy GetNewStrategy(Guid newState, TerminalServiceData data)
        {
            return m_stateFlowGraph.GetStrategyForState(newState);
        }

        public Guid TryAdvanceToNextState(TerminalServiceData.State state, Guid secondState, bool strategyCompletion)
        {
            return m_stateFlowGraph.GetNextState(secondState, state, strategyCompletion);
        }

        /// <summary>
        /// Linear search; an unmatched guid reads as None.
        /// </summary>
        public PS GetPS(Guid g)
        {
            var guidName = m_stateFlowGraph.guidNames.FirstOrDefault(x => x.strategyNode.guid == g);
            return guidName != null ? guidName.state : PS.None;
        }

        /// <summary>
        /// An enum with no node yields Guid.Empty.
        /// </summary>
        public Guid GetGuidForEnum(PS state)
        {
            var guidName = m_stateFlowGraph.guidNames.FirstOrDefault(x => x.state == state);
            return guidName != null ? guidName.strategyNode.guid : Guid.Empty;
        }
    }

    /// <summary>
    /// Declaration order matters: HardCodedFlow.Add maps positions to these values by casting the
    /// index.
    /// </summary>
    public enum PS
    {
        None = 0,
        Arriving,
        Terminal,
        CheckIn,
        Waiting,
        Gate,
        ToThePlane,
        Die
    }


    /// <summary>
    /// Serializable snapshot of the service. It is restored in two steps: Apply during Load and
    /// ApplyLoaded during Loaded.
    /// </summary>
    [Serializable]
    public class OutboundTerminalServiceEntity : GlobalEntity
    {
        private TerminalServiceData m_stage;
        private List<int> m_spawnIntervals;
        private int m_totalPassengers;
        private ulong m_flightId;
        private JobDescription m_jobDescription;
        private string m_checkinServiceName;
        private GlobalEntity m_checkInServiceData;
        private string m_gateServiceName;
        private GlobalEntity m_gateServiceData;
        private GlobalEntity m_entranceServiceData;
        private GlobalEntity m_handlers;
        public GlobalEntity m_states;

        private Dictionary<ulong, Guid> m_paxStates = new Dictionary<ulong, Guid>();
        private Dictionary<Guid, List<ulong>> m_paxForStates = new Dictionary<Guid, List<ulong>>();

        /// <summary>
        /// Sub-services are saved with their savable names so ApplyLoaded can choose the class to
        /// rebuild; the base state machine is saved under m_states.
        /// </summary>
        public OutboundTerminalServiceEntity(OutboundTerminalService target, GlobalEntity baseEntity)
        {
            m_jobDescription = target.m_jobDescription;
            m_paxStates = target.m_paxStates;
            m_paxForStates = target.m_paxForStates;
            m_stage = target.m_data;
            m_spawnIntervals = target.m_spawnIntervals;
            m_totalPassengers = target.totalPassengers;
            m_flightId = target.m_flightId;
            m_checkinServiceName = target.checkinService.savableName;
            m_checkInServiceData = target.checkinService.Save();

            m_gateServiceName = target.gateService.savableName;
            m_gateServiceData = target.gateService.Save();
            m_entranceServiceData = target.entranceService.Save();
            m_states = baseEntity;
            m_handlers = target.m_stateHandler.Save();
        }

        /// <summary>
        /// Restores plain fields and the handler state. It needs m_stateHandler to exist already,
        /// which is why InitHandlers runs before Load.
        /// </summary>
        public void Apply(OutboundTerminalService target)
        {
            target.m_jobDescription = m_jobDescription;
            target.m_data = m_stage;
            target.m_spawnIntervals = m_spawnIntervals;
            target.totalPassengers = m_totalPassengers;
            target.m_flightId = m_flightId;
            target.m_paxStates = m_paxStates;
            target.m_paxForStates = m_paxForStates;
            target.m_stateHandler.Load(m_handlers);
        }

        /// <summary>
        /// Stage data is reconnected to the check-points manager first, because the rebuilt
        /// services' id getters read check points from it. An unknown service name only logs an
        /// error and leaves that slot unset.
        /// </summary>
        public void ApplyLoaded(OutboundTerminalService target)
        {
            target.m_data.Load(target.m_checkPointsManager);

            switch (m_checkinServiceName)
            {
                case nameof(CheckPointService):
                    target.checkinService = new CheckPointService(m_checkInServiceData, () =>
                    {
                        return m_stage.checkin.entity.id;
                    }, target.m_blockersManager);
                    target.checkinService.Loaded(m_checkInServiceData);
                    break;
                case nameof(NullService<CheckPointService.State>):
                    target.checkinService =
                        new NullService<CheckPointService.State>(m_checkInServiceData,
                            target.m_blockersManager);
                    target.checkinService.Loaded(m_checkInServiceData);
                    break;
                default:
                    Debug.LogError($"can't deserialize {m_checkinServiceName}");
                    break;
            }

            switch (m_gateServiceName)
            {
                case nameof(CheckPointService):
                    target.gateService = new CheckPointService(m_gateServiceData, () =>
                    {
                        return m_stage.gateEntranceData.gate;
                    }, target.m_blockersManager);
                    target.gateService.Loaded(m_gateServiceData);
                    break;
                case nameof(NullService<CheckPointService.State>):
                    target.gateService = new NullService<CheckPointService.State>(m_gateServiceData, target.m_blockersManager); ;
                    target.gateService.Loaded(m_gateServiceData);
                    break;
                default:
                    Debug.LogError($"can't deserialize {m_gateServiceName}");
                    break;
            }

            // If the saved entrance data is not a check-point entity, entranceService stays null
            // and Loaded builds a fresh one.
            if (m_entranceServiceData is CheckPointService.CheckPointServiveEntity)
            {
                target.entranceService = new CheckPointService(m_entranceServiceData, () =>
                {
                    return target.m_data.entrance.GetEntityId();
                }, target.m_blockersManager);
            }

            // Each passenger's current strategy gets OnPaxStateFinished attached again, so
            // strategies that finish after loading still advance through this service.
            foreach (Passenger p in target.m_passengerManager.GetPassengersForFlight(m_flightId))
            {
                p.currentStrategy.finished += target.OnPaxStateFinished;
            }

            target.m_stateHandler.Loaded(m_handlers);
        }
    }

    /// <summary>
    /// Called when a passenger's strategy ends; it is ignored once the service is cancelled. The
    /// flow's finish transition must change the state, otherwise an error is logged and the
    /// passenger stays put.
    /// </summary>
    private void OnPaxStateFinished(Passenger passenger, bool result)
    {
        if (cancelled)
            return;

        Guid currentState = m_paxStates[passenger.id];
        Guid next = m_flow.TryAdvanceToNextState(GetState(), currentState, true);
        if (next == currentState)
        {
            Debug.LogError($"strategy finished and yet the state remained the same");
            return;
        }

        SwitchToState(passenger, currentState, next);
        return;
    }


    /// <summary>
    /// Moves one passenger. The previous state's finished counter is bumped and the new strategy
    /// starts. The id moves between the per-state lists only if the passenger was already tracked.
    /// </summary>
    private void SwitchToState(Passenger passenger, Guid previousPaxState, Guid newState)
    {
        Passenger.IStrategy newStrategy = m_flow.GetNewStrategy(newState, m_data);

        passenger.flowHistory.AddFlowChange(newState, GetState(), true);

        PS prevState = m_flow.GetPS(previousPaxState);
        PS nextState = m_flow.GetPS(newState);
        m_data.finishedCounters.IncrementCount(prevState);

        ulong id = passenger.id;
        if (newStrategy != null)
        {
            m_data.startedCounters.IncrementCount(nextState);


            if (m_paxStates.TryGetValue(id, out Guid prevS))
            {
                if (m_paxForStates.TryGetValue(prevS, out var list))
                {
                    list.Remove(id);
                }

                m_paxForStates.GetOrCreate(newState).Add(id);
            }

            m_paxStates[id] = newState;

            newStrategy.finished += OnPaxStateFinished;
            Passenger.RunStrategy(passenger.GetEntity<Passenger.PassengersEntity>(), newStrategy);
        }
        else
        {
            Debug.LogError("can't create null strategy");
        }

        // Example: 100 passengers with 4 late gives a threshold of 96. The check-in counter
        // completes when a passenger leaving CheckIn brings checkinPassed to 96; leaving Gate or
        // dying does the same for the gate counter.
        if (prevState == PS.CheckIn)
        {
            //if all is done lets close the check-in
            if (m_data.checkinPassed >= totalPassengers - m_data.late)
            {
                m_blockersManager.Complete(m_data.checkinCounter);
            }
        }
        else if (prevState == PS.Gate || nextState == PS.Die)
        {
            if (m_data.gatePassed >= totalPassengers - m_data.late)
            {
                m_blockersManager.Complete(m_data.gateCounter);
            }
        }
    }

    /// <summary>
    /// The per-state lists are snapshotted and cleared, then rebuilt group by group under each
    /// group's new state. Empty groups are dropped, and unchanged groups are re-added under their
    /// old guid.
    /// </summary>
    private void OnStateChanged()
    {
        var oldStaates = new Dictionary<Guid, List<ulong>>(m_paxForStates);
        m_paxForStates.Clear();

        //if we skipped initial blockers
        if (GetState() >= TerminalServiceData.State.CheckinStart && (m_data.checkinPassed == (totalPassengers - m_data.late)) )
        {
            m_blockersManager.Complete(m_data.checkinCounter);
        }

        // The gate counter is completed at most once, and only after Init has created it.
        if (m_data.gateCounter!=null && !m_data.gateCounter.completed && (m_data.gatePassed == (totalPassengers - m_data.late)) )
        {
            m_blockersManager.Complete(m_data.gateCounter);
        }

        foreach (Guid guid in oldStaates.Keys)
        {
            if (!oldStaates.TryGetValue(guid, out List<ulong> idList))
                continue;

            if (idList.Count == 0)
                continue;

            // Stage-driven transition (strategyCompletion false). Every passenger in the group
            // gets a new strategy of the same next state.
            Guid newState = m_flow.TryAdvanceToNextState(GetState(), guid, false);
            if (newState != guid)
            {

                PS nextState = m_flow.GetPS(newState);
                PS prevState = m_flow.GetPS(guid);
                foreach (ulong id in idList)
                {
                    Passenger passenger = m_passengerManager.objectsById[id];

                    Passenger.IStrategy newStrategy = m_flow.GetNewStrategy(newState, m_data);

                    passenger.flowHistory.AddFlowChange(newState, GetState(), false);

                    m_paxStates[id] = newState;

                    if (newStrategy != null)
                    {
                        m_data.startedCounters.IncrementCount(nextState);
                        newStrategy.finished += OnPaxStateFinished;
                        Passenger.RunStrategy(passenger.GetEntity<Passenger.PassengersEntity>(), newStrategy);
                    }
                    else
                    {
                        Debug.LogError("can't create null strategy");
                    }

                }
            }

            m_paxForStates.GetOrCreate(newState).AddRange(idList);
        }
    }

    /// <summary>
    /// Debug listing: each state guid with its passenger count, then each passenger's current
    /// strategy, or a marker for ids no longer found.
    /// </summary>
    public static string GetStatesString(Dictionary<Guid, List<ulong>> paxForStates, PassengersManager passengerManager)
    {
        StringBuilder stringBuilder = new StringBuilder();
        foreach (var kvp in paxForStates)
        {
            stringBuilder.AppendLine($"{kvp.Key}: {kvp.Value.Count} ");
            foreach (var id in kvp.Value)
            {
                if (passengerManager.TryGet(id, out var passenger))
                {
                    stringBuilder.AppendLine($"\t{passenger.currentStrategy}");
                }
                else
                {
                    stringBuilder.AppendLine("deleted passenger");
                }
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// Offsets are taken from the end of the sorted list. Example: intervals [2, 5, 9] with 2 left
    /// gives events at +9 and +5 minutes, so a resumed spawn keeps the latest slots.
    /// </summary>
    private static void RunIntervalActions(DateTime moment, List<int> intervals, int leftToSpawn, Action action)
    {
        for (var i = 0; i < leftToSpawn; i++)
        {
            var index = intervals[intervals.Count - 1 - i];
            TimeManager.AddTimeEvent(new TimeEvent(moment.AddMinutes(index), null, (x) => action()));
        }
    }


    /// <summary>
    /// Draws one offset per passenger from m_random.FromRange(0, duration) and sorts them
    /// ascending.
    /// </summary>
    private List<int> GenerateSpawnIntervals(int intervalNumber, int duration)
    {
        List<int> list = new List<int>();
        for (var i = 0; i < intervalNumber; i++)
        {
            list.Add(m_random.FromRange(0, duration));
        }

        list.Sort();
        return list;
    }

    /// <summary>
    /// Only the first entrance check point is used. With no entrance nothing spawns and spawned is
    /// not incremented, so those passengers remain due.
    /// </summary>
    private void CreatePassenger()
    {
        List<CheckPoint> list = m_checkPointsManager.GetCheckPoints(CheckPoint.Type.Entrance);

        if (list.Count > 0)
        {
            Vector3 randomPoint = (list[0] as Entrance).GetRandom();
            CreateNextPassengerForFlight(m_flightId, randomPoint);
            m_data.spawned++;
        }
    }

    /// <summary>
    /// The passenger is registered with the manager and the flight list, then placed by advancing
    /// the flow's initial state against the current stage. For example, in Spawn without delivery
    /// the hard-coded flow maps None to Terminal.
    /// </summary>
    private void CreateNextPassengerForFlight(ulong flightId, Vector3 position)
    {
        Passenger.PassengersEntity passenger = m_passengerManager.GetNextPassengerEntity(flightId);

        passenger.localPosition = position;

        m_passengerManager.SpawnedPassenger(flightId, passenger);
        Passenger createAndRegister = m_passengerManager.CreateAndRegister(passenger);
        m_passengerManager.AddToFlightList(flightId, createAndRegister);

        // A debug flight (ps_out) has no flight data; its passengers keep none, as StatsAndCleanUp allows.
        DependencyResolver.Get<FlightsDataManager>(true).TryGet(flightId, out FlightData flightData);
        createAndRegister.flightData = flightData;


        Guid initialState = m_flow.TryAdvanceToNextState(GetState(), m_flow.GetInitialPassengerState(), false);
        m_paxForStates.GetOrCreate(initialState).Add(passenger.id);
        m_paxStates[passenger.id] = initialState;

        Passenger.IStrategy strategy = m_flow.GetNewStrategy(initialState, m_data);
        strategy.finished += OnPaxStateFinished;
        Passenger.RunStrategy(passenger, strategy);

        passenger.view.flowHistory.AddFlowChange(initialState, GetState(), false);
    }

    /// <summary>
    /// Name stored by savers to identify this service type.
    /// </summary>
    public override string savableName => nameof(OutboundTerminalService);

    public override GlobalEntity Save()
    {
        return new OutboundTerminalServiceEntity(this, base.Save());
    }

    /// <summary>
    /// Restores the base state machine first, then this service's own fields through Apply.
    /// </summary>
    public override void Load(GlobalEntity savedEntity)
    {
        OutboundTerminalServiceEntity entity = savedEntity as OutboundTerminalServiceEntity;
        base.Load(entity.m_states);
        entity.Apply(this);
    }

    /// <summary>
    /// Remaining walk-in spawns are scheduled again relative to m_spawnTime, which is not saved: the
    /// spawn stage began before the current stage by the minutes spent in each stage since.
    /// </summary>
    public override void Loaded(GlobalEntity savedEntity)
    {
        // Example: Spawn began 10:00, and later stages recorded 30 and 15 minutes, with the
        // current stage stamped 10:45. Subtracting 45 minutes restores 10:00 as the spawn base.
        if (!Global.featureToggles.HasFlag(Global.FeatureToggle.UsePassengersDelivery)
            && GetState() >= TerminalServiceData.State.Spawn)
        {
            m_spawnTime = m_data.previousStateStartDate.AddMinutes(-m_data.realTimeouts.Where(x => x.Key > TerminalServiceData.State.Spawn).Sum(x => x.Value));
            RunIntervalActions(m_spawnTime, m_spawnIntervals, totalPassengers - m_data.spawned, CreatePassenger);
        }

        // ApplyLoaded runs after base.Loaded so the rebuilt sub-services attach to the restored
        // blockers.
        base.Loaded(savedEntity);
        (savedEntity as OutboundTerminalServiceEntity).ApplyLoaded(this);
        // Fallback entrance service: its expected count comes from the bus job if a bus is still
        // arriving, otherwise 0. It is started, and both facilities are claimed again.
        if (entranceService == null)
        {
            int count = m_data.arrivingBus != null ? (m_data.arrivingBus.strategy as PAXSupplyStrategy).jobPart.job.requested : 0;

            entranceService = new CheckPointService(m_data.flightId, count, 0, () =>
            {
                return m_data.entrance != null ? m_data.entrance.GetEntityId() : 0;
            }, m_blockersManager);
            entranceService.AddBlockerForState(CheckPointService.State.CleanUp,
                GetStateBlocker(TerminalServiceData.State.CheckinStart));
            entranceService.Start();
            m_data.entrance.outboundFacility.UsedBy(m_data.flightId);
            m_data.gate.facility.UsedBy(m_data.flightId);
        }
    }


    /// <summary>
    /// Debug text combining the base state, the handler state and both sub-services.
    /// </summary>
    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();

        sb.Append("Outbound Terminal ");
        sb.Append(base.ToString());

        sb.AppendLine("handlers ");
        sb.Append(m_stateHandler.ToString());

        sb.AppendLine("checkin ");
        sb.Append(checkinService.ToString());

        sb.AppendLine("gate ");
        sb.Append(gateService.ToString());

        return sb.ToString();
    }


    /// <summary>
    /// Spawns a supply vehicle from the fixed settings name and places its traffic agent on the
    /// spawn lane. It returns null when the settings are missing or the vehicle is not an
    /// AirfieldBus.
    /// </summary>
    public static AirfieldBus CreateCityBus()
    {
        ExternalRoadsLoader externalRoadsLoader = DependencyResolver.Get<ExternalRoadsLoader>(true);
        string defaultSupplyVehiclesName = "City 17";
        Settings.StaffSettings vehicleSettings = externalRoadsLoader.GetSupplyVehicleSettings(defaultSupplyVehiclesName);
        if (vehicleSettings == null)
        {
            Debug.LogError($"Can't create bus for {defaultSupplyVehiclesName}");
            return null;
        }

        AirfieldStrategyStaff spawnVehicle =
            DependencyResolver.Get<ResourceContractManager>(true).supplyStaffManager.SpawnVehicle(vehicleSettings, defaultSupplyVehiclesName)
            as AirfieldStrategyStaff;

        var spawnPoint = externalRoadsLoader.GetSupplyAgentSpawnData();

        spawnVehicle.trafficAgent.ChangeAgentCurrentLane(spawnPoint.Item2);
        return spawnVehicle as AirfieldBus;
    }
}
