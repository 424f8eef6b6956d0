/*
 * Runs one flight's transfer job as a state machine. Worker vehicles, each driven by a
 * TransferStrategy, load units at a source facility and unload them at a destination facility.
 * Entering FindExecutors asks FacilitiesManager for both facilities and retries every three
 * seconds until they exist, then captures free workers and listens to WorkersManager for more.
 * Strategy state events and ChangeState move the job through the load, unload and finishing
 * states, counting units into the shared JobDescription. The unloadMap flag picks which chain
 * airliner code sees through the state maps. Save, Load and Loaded persist the service, and Loaded
 * relinks its workers.
 */
using DG.Tweening;
using ExtensionMethods;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Requests;
using DrateLix.Time;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

public class TransferService : StatesWithBlockers<TransferService.TState>, IAirlinerService, ICancellableService, IWorkerListener
{
    /// <summary>
    /// Declaration order matters: StrategyChangedState, Cancelled and InitStateMap compare or walk
    /// these states by value.
    /// </summary>
    public enum TState
    {
        NotReady,
        FindExecutors,
        ExecutorsAssigned,
        ReadyAtLoading,
        StartLoading,
        Loading,
        ReadyAtUnloading,
        StartUnloading,
        Unloading,
        Finishing,
        Done
    }

    public virtual bool isVisible { get { return true; } }

    /// <summary>
    /// The runtime type name is used, so a subclass saves under its own name.
    /// </summary>
    public override string savableName { get { return GetType().ToString(); } }

    /// <summary>
    /// Save form of the service; Save writes most of these fields and Loaded reads them back, where
    /// a facility id left at 0 means that facility was never set.
    /// </summary>
    [Serializable]
    protected class TransferServiceEntity : GlobalEntity
    {
        public GlobalEntity stateAndBlocker;
        public TimeSlotParking.TimeSlotParkingEntity timeSlotEntity;
        public ulong facility1Id = 0;
        public ulong facility2Id = 0;
        public ulong flightId;
        public List<ulong> executors;
        public JobType jobType;
        public ServiceType serviceType;
        public int maxExecutors;
        public JobDescription jobDescription;
        public WorkerFilteringOption filteringOption;
        public AirlinerParkingSpot.Type spotType;
        public bool selfAssign = false;
        public bool unloadMap;
        public bool pendingUnload;
        public bool showUntis;
    }


    public string name
    {
        get
        {
            return m_serviceType.ToString();
        }
    }

    private ulong m_flightId;

    private string m_flightName;
    /// <summary>
    /// Source facility that vehicles load from, null until TryToStart receives an assignment;
    /// CaptureExecutor and FreeWorker dereference both facilities, so workers are captured only
    /// after TryToStart has set them.
    /// </summary>
    private ILoadFacility_New m_facility1;
    /// <summary>
    /// Destination facility that vehicles unload to; only its abort ends unloading early.
    /// </summary>
    private ILoadFacility_New m_facility2;
    ServiceType m_serviceType;
    public JobDescription m_jobDescription;
    WorkerFilteringOption m_filteringOption;
    /// <summary>
    /// True makes the loading chain the visible one: InitStateMap maps airliner states to the
    /// loading states, progress reports loading, and Loading waits for loading to end. False does
    /// the same for the unloading chain.
    /// </summary>
    bool m_unloadMap = false;
    /// <summary>
    /// When true, Empty events count a vehicle's load into unloading, and unloaded grows one unit
    /// at a time through IncreaseUnloaded.
    /// </summary>
    bool m_pendingUnload = false;

    WorkersManager m_workersManager;
    FacilitiesManager m_facilitiesManager;

    /// <summary>
    /// Strategies of the captured workers; CaptureWorker adds and FreeWorker removes, and an empty
    /// list counts as done for both loading and unloading.
    /// </summary>
    List<TransferStrategy> m_executors = new List<TransferStrategy>();

    bool m_showUnits;

    /// <summary>
    /// Reports the phase that InitStateMap exposes: loading progress when m_unloadMap is set,
    /// unloading progress otherwise, and 0 with no job.
    /// </summary>
    public float progress
    {
        get
        {
            if (m_jobDescription == null) return 0;
            if (m_unloadMap)
            {
                return m_jobDescription.progressLoading;
            } else
            {
                return m_jobDescription.progressUnloading;
            }
        }
    }

    public int progressInt
    {
        get
        {
            if (m_jobDescription == null) return 0;
            if (m_unloadMap)
            {
                return m_jobDescription.loadedImmediate;
            } else
            {
                return m_jobDescription.unloadedImmediate;
            }
        }
    }

    /// <summary>
    /// Returns the job's adjustedRequested count as the total shown beside progressInt.
    /// </summary>
    public int totalInt
    {
        get
        {
            if (m_jobDescription == null || !m_showUnits) return -1; // don't show progress quotient

            return m_jobDescription.adjustedRequested;
        }
    }

    /// <summary>
    /// Invoked with the service type each time FindExecutors is entered; serviceDelivered is
    /// invoked on entering Done with the delivered value, a fixed 1 and the job's cost multiplier.
    /// </summary>
    public System.Action<ServiceType> serviceRequested { get; set; }
    public System.Action<ServiceType, float, float, float> serviceDelivered { get; set; }

    public ServiceType serviceType
    {
        get
        {
            return m_serviceType;
        }
    }
    /// <summary>
    /// Weight equals the number of blockers held by the base state machine.
    /// </summary>
    public float weight { get { return totalBlockersCount; } }

    public TransferService(ServiceType serviceType, FlightData data, JobDescription jobDescription, BlockersManager blockersManager, bool unloadMap, WorkerFilteringOption filteringOption = null, bool pendingUnload = false, bool showUnits = true)
        : this(serviceType, data.entity.id, data.flightSettings.flightName, jobDescription, blockersManager, unloadMap, filteringOption, pendingUnload, showUnits)
    {

    }

    /// <summary>
    /// Stores the job, builds the state map for the chosen chain, and resolves the managers that
    /// TryToStart and the listener code use.
    /// </summary>
    public TransferService(ServiceType serviceType, ulong flightDataId, string flightName, JobDescription jobDescription, BlockersManager blockersManager, bool unloadMap, WorkerFilteringOption filteringOption = null, bool pendingUnload = false, bool showUnits = true) : base(blockersManager)
    {
        m_flightId = flightDataId;
        m_serviceType = serviceType;
        m_flightName = flightName;
        m_jobDescription = jobDescription;
        m_filteringOption = filteringOption;
        m_unloadMap = unloadMap;
        m_pendingUnload = pendingUnload;
        m_showUnits = showUnits;

        InitStateMap(unloadMap);
        InitManagers();
    }

    /// <summary>
    /// Restores through the base from a saved entity; the saved m_unloadMap is applied only in
    /// Loaded, which calls InitStateMap again with it.
    /// </summary>
    public TransferService(GlobalEntity entity, BlockersManager bm) : base(entity, bm)
    {
        InitStateMap(m_unloadMap);
    }

    /// <summary>
    /// Builds a new list on each call; an actor that is not an Actor comes out as null.
    /// </summary>
    public List<Actor> executors
    {
        get
        {
            var res = new List<Actor>();
            foreach (var strategy in m_executors)
            {
                res.Add(strategy.actor as Actor);
            }
            return res;
        }
    }
    public virtual bool canBeCancelled { get { return true; } }
    public virtual bool canBeCancelledVisual { get { return true; } }

    /// <summary>
    /// Gates leaving the current state. FindExecutors waits until TryToStart has set facility1,
    /// Unloading waits for loading to end, so with the unloading chain the service can sit in
    /// Unloading while vehicles still load, and Finishing waits for unloading to end. Every other
    /// state may leave.
    /// </summary>
    protected override bool ShouldSwitchState()
    {
        var result = true;
        switch (GetState())
        {
            case TState.FindExecutors:
                result = m_facility1 != null;
                break;
            case TState.Unloading:
                result = IsDoneWithLoading();
                break;
            case TState.Finishing:
                result = IsDoneWithUnloading();
                break;
        }

        return result;
    }

    /// <summary>
    /// Re-enters the current state, which reruns its ChangeState branch.
    /// </summary>
    public void DebugRecheckState()
    {
        ChangeState(GetState());
    }

    /// <summary>
    /// Runs on entering a state. Most branches call TryNextState at once when their condition
    /// already holds; otherwise strategy events, WorkerHasFreed or IncreaseUnloaded call it later.
    /// </summary>
    protected override void ChangeState(TState state)
    {
        switch (state)
        {
            case TState.FindExecutors:
                // A fresh search starts with nothing unloaded, so a leftover count is logged and
                // cleared.
                if(m_jobDescription.unloaded != 0)
                {
                    Debug.LogWarning($"it happened again {m_jobDescription}");
                    m_jobDescription.unloaded = 0;
                }
                serviceRequested?.Invoke(m_serviceType);
                TryToStart();
                break;
            case TState.StartLoading:
                // Vehicles that reached the loading facility earlier were held in
                // StrategyChangedState; they are now told to load.
                foreach (var strategy in m_executors)
                {
                    if (strategy.state == TransferStrategy.State.ReadyAtLoadingFacility)
                    {
                        strategy.LoadFrom(m_facility1, m_jobDescription);
                    }
                }

                TryNextState();

                break;
            case TState.StartUnloading:
                // Iterates a copy: a vehicle whose unloading is done at once (a ramp team with no agents) is freed from
                // m_executors while this runs.
                foreach (var strategy in new List<TransferStrategy>(m_executors))
                {
                    if (strategy.state == TransferStrategy.State.ReadyAtUnloadingFacility)
                    {
                        strategy.UnloadTo(m_facility2, m_jobDescription);
                    }
                }

                // With the unloading chain the service moves on at once and ShouldSwitchState
                // holds it in Unloading; with the loading chain it moves on only if unloading has
                // already ended.
                if (!m_unloadMap || IsDoneWithUnloading())
                {
                    TryNextState();
                }

                break;
            case TState.Loading:
                // With the loading chain the service stays in Loading until IsDoneWithLoading
                // holds, and the Full handler then advances it; with the unloading chain it passes
                // straight on.
                if (!m_unloadMap || IsDoneWithLoading())
                {
                    TryNextState();
                }
                break;
            case TState.Unloading:
                if (IsDoneWithUnloading())
                {
                    TryNextState();
                }
                break;
            case TState.Finishing:
                // If unloading has already ended, the listener is dropped and the remaining
                // workers are freed from a copy, since FreeWorker removes from m_executors.
                // Otherwise the Empty handler or IncreaseUnloaded ends this state.
                if (IsDoneWithUnloading())
                {
                    m_workersManager.RemoveListener(m_jobDescription.jobType, this);
                    foreach (var strategy in new List<TransferStrategy>(m_executors))
                    {
                        FreeWorker(strategy);
                    }

                    TryNextState();
                }
                break;
            case TState.NotReady:
            case TState.ExecutorsAssigned:
            case TState.ReadyAtLoading:
            case TState.ReadyAtUnloading:
                TryNextState();
                break;
            case TState.Done:
                {
                    // Reports the delivery, then ends the tasks both facilities hold for the
                    // flight.
                    serviceDelivered?.Invoke(m_serviceType, (float)m_jobDescription.deliveredValue, 1, m_jobDescription.costMultiplier);

                    FinishFacilityTasks();

                    TryNextState();
                }
                break;
        }
    }

    /// <summary>
    /// Called from ChangeState with a null timeEvent and from TimeManager on retries. The
    /// missing-facility warning therefore shows when the state is entered, not on each three-second
    /// retry, and retries continue until both facilities exist and can start a task, or until the
    /// service is cancelled.
    /// </summary>
    private void TryToStart(TimeEvent timeEvent = null)
    {
        if (cancelled) return;
        m_facilitiesManager.GetAssignedFacilitiesFor(m_flightId, m_jobDescription.jobType, out var locFacility, out var unlFacility, out var blocker);
        Debug.Log($"TransferService: try to start {m_serviceType} for {m_flightId} : {m_jobDescription.requested}\n"
            + "-load: " + m_facility1?.facilityName + "-unload: " + m_facility2?.facilityName);

        bool canLoadFrom = locFacility != null && m_facilitiesManager.CanStartTask(locFacility.id);
        bool canUnloadTo = unlFacility != null && m_facilitiesManager.CanStartTask(unlFacility.id);
        if (locFacility == null || unlFacility == null || !canLoadFrom || !canUnloadTo)
        {
            if (timeEvent == null)
            {
                NotificationManager.ShowWarning(NotificationData.Type.Business, m_serviceType.GetUIString(), string.Format(LocalizationManager.GetLocalized("NO_FACILITY_HAS_BEEN_FOUND_MESSAGE"), m_flightName));
            }
            TimeManager.AddTimeEvent(3f, TryToStart);
            return;
        }

        // Each facility starts a task for the flight; RecheckExecutors and WorkerHasFreed check
        // facility1's task before capturing workers.
        m_facility1 = locFacility;
        m_facility2 = unlFacility;
        m_facilitiesManager.TryStartTask(m_facility1.id, m_flightId);
        m_facilitiesManager.TryStartTask(m_facility2.id, m_flightId);

        // Copies the facilities' parking ids into the filter used by FilterWorkersWithFacilities.
        if (m_filteringOption != null)
        {
            SetUpParking(locFacility, unlFacility, ref m_filteringOption);
        }

        // With no units to move, the service advances without workers; an empty executor list
        // satisfies the done checks, so later states can pass straight through.
        if (m_jobDescription == null || m_jobDescription.isEmpty)
        {
            Debug.LogError("No units were requested for Loading. job: " + m_jobDescription.jobType + " flight "+m_flightName);
            TryNextState();
            return;
        }

        // Advances when workers were captured or assigning is already complete; otherwise
        // WorkerHasFreed advances it later.
        if (FindExecutors())
        {
            TryNextState();
        }
    }

    /// <summary>
    /// Both facilities must be FacilityWithSlots, since the casts are dereferenced; a facility
    /// without parking leaves its matching id in the filter as it was.
    /// </summary>
    public static void SetUpParking(ILoadFacility_New facility1, ILoadFacility_New facility2, ref WorkerFilteringOption result)
    {
        var parking1 = (facility1 as FacilityWithSlots).parking;
        var parking2 = (facility2 as FacilityWithSlots).parking;
        if(parking1 != null)
        {
            result.parkingId1 = parking1.id;
        }

        if (parking2 != null)
        {
            result.parkingId2 = parking2.id;
        }
    }

    /// <summary>
    /// Counts one unit as unloaded, and only in pending-unload mode, where Empty events add to
    /// unloading instead; the unit that completes unloading advances the state.
    /// </summary>
    public void IncreaseUnloaded()
    {
        if (m_pendingUnload)
        {
            m_jobDescription.unloaded++;

            if (IsDoneWithUnloading())
            {
                TryNextState();
            }
        }
    }


    /// <summary>
    /// Assigning ends when the service is cancelled, before facility1 is known, when no units are
    /// left unassigned, or when either facility aborts the flight.
    /// </summary>
    bool IsDoneWithAssigning()
    {
        return cancelled || m_facility1 == null || m_jobDescription.unassigned == 0 || m_facility1.IsAborted(m_flightId)|| m_facility2.IsAborted(m_flightId);
    }

    /// <summary>
    /// Loading also counts as done when no executors remain, so freeing the last worker ends the
    /// wait.
    /// </summary>
    bool IsDoneWithLoading()
    {
        return cancelled || m_jobDescription.IsCompletedLoad() || m_executors.Count == 0 || m_facility1.IsAborted(m_flightId) || m_facility2.IsAborted(m_flightId);
    }

    /// <summary>
    /// Unlike loading, only an abort at the destination facility ends unloading early.
    /// </summary>
    bool IsDoneWithUnloading()
    {
        return cancelled || m_jobDescription.IsCompletedUnload() || m_executors.Count == 0 || m_facility2.IsAborted(m_flightId);
    }

    /// <summary>
    /// Handles every captured strategy's StateChanged event, moving each vehicle through its rounds
    /// and advancing the service as the shared job counters change.
    /// </summary>
    void StrategyChangedState(TransferStrategy.State newState, TransferStrategy strategy)
    {
        switch (newState)
        {
            // The vehicle has finished loading. Its load is added to loaded, and if it reports
            // aborted units the units still missing are written off: requested 10 and loaded 6
            // after this add gives aborted += 4.
            case TransferStrategy.State.Full: // full
                var load = strategy.CurrentLoad();
                var aborted = strategy.Aborted();

                m_jobDescription.loaded += load;
                if (aborted > 0)
                {
                    m_jobDescription.aborted += m_jobDescription.requested - m_jobDescription.loaded;
                }

                // The loading wait happens in Loading with the loading chain and in Unloading with
                // the unloading chain, so both states are checked.
                if (GetState() == TState.Loading || (!m_unloadMap && GetState() == TState.Unloading))
                {
                    if (IsDoneWithLoading())
                    {
                        TryNextState();
                    }
                }

                // Advancing may have reached Done. Otherwise a loaded vehicle goes on to unload
                // and an empty one is freed.
                if (cancelled || GetState() == TState.Done) return;

                if (load != 0)
                {
                    strategy.PrepareToUnload(m_facility2, m_jobDescription);
                }
                else
                {
                    FreeWorker(strategy);
                }
                break;
            // Early arrivals push the service past ExecutorsAssigned. With the loading chain, a
            // vehicle arriving while the service is in ReadyAtLoading waits for StartLoading to
            // send all waiting vehicles together; in every other case it loads straight away.
            case TransferStrategy.State.ReadyAtLoadingFacility:
                if (GetState() <= TState.ExecutorsAssigned)
                {
                    TryNextState();
                    break;
                }
                else if (!m_unloadMap || GetState() > TState.ReadyAtLoading)
                {
                    strategy.LoadFrom(m_facility1, m_jobDescription);
                    break;
                }
                break;
            // With the unloading chain, a vehicle arriving in any state from ReadyAtLoading
            // through ReadyAtUnloading waits for StartUnloading; otherwise it unloads straight
            // away.
            case TransferStrategy.State.ReadyAtUnloadingFacility:
                if (GetState() <= TState.ExecutorsAssigned)
                {
                    TryNextState();
                    break;
                }
                else if (m_unloadMap || GetState() > TState.ReadyAtUnloading)
                {
                    strategy.UnloadTo(m_facility2, m_jobDescription);
                }
                
                break;
            // The load is counted into unloading or unloaded depending on m_pendingUnload. The
            // vehicle is then freed if the job is finishing or assigning is over; otherwise it is
            // assigned to facility1 for another round, and the listener is dropped once assigning
            // ends or the worker count reaches the job's maximum.
            case TransferStrategy.State.Empty: // empty
                if (m_pendingUnload)
                {
                    m_jobDescription.unloading += strategy.CurrentLoad();
                }
                else
                {
                    m_jobDescription.unloaded += strategy.CurrentLoad();
                }

                if (GetState() == TState.Finishing && IsDoneWithUnloading())
                {
                    m_workersManager.RemoveListener(m_jobDescription.jobType, this);
                    FreeWorker(strategy);
                    TryNextState();
                }
                else if (IsDoneWithAssigning())
                {
                    m_workersManager.RemoveListener(m_jobDescription.jobType, this);

                    FreeWorker(strategy);

                    // Freeing may empty m_executors, which the done checks read, so the service
                    // tries to advance when it was waiting in Unloading or has no workers left.
                    if (GetState() == TState.Unloading)
                    {
                        TryNextState();
                    }
                    else
                    if (m_executors.Count == 0)
                    {
                        TryNextState();
                    }
                }
                else
                {
                    m_facility1.Assign(strategy.actor as ILoadingVehicle, m_jobDescription);
                    strategy.PrepareToLoad(m_facility1, m_jobDescription);

                    if (IsDoneWithAssigning() || m_executors.Count == m_jobDescription.maxExecutorsCount)
                    {
                        m_workersManager.RemoveListener(m_jobDescription.jobType, this);
                    }
                }
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Unsubscribes before calling Done, so any event Done raises no longer reaches
    /// StrategyChangedState, then releases the actor at both facilities, which must both be set.
    /// </summary>
    void FreeWorker(TransferStrategy strategy)
    {
        m_executors.Remove(strategy);
        strategy.StateChanged -= StrategyChangedState;
        strategy.Done();

        m_facility1.ReleasedBy(strategy.actor.entityId);
        m_facility2.ReleasedBy(strategy.actor.entityId);
    }

    /// <summary>
    /// Writes the base state, facility entity ids, flight id, executor actor ids and the job
    /// fields; a facility that was never set keeps id 0.
    /// </summary>
    public override GlobalEntity Save()
    {
        InitManagers();

        var loadEntity = new TransferServiceEntity();
        loadEntity.stateAndBlocker = base.Save();

        if (m_facility1 != null)
        {
            loadEntity.facility1Id = m_facility1.entityId;
        }

        if (m_facility2 != null)
        {
            loadEntity.facility2Id = m_facility2.entityId;
        }

        loadEntity.flightId = m_flightId;

        loadEntity.executors = new List<ulong>();
        foreach (var strategy in m_executors)
        {
            loadEntity.executors.Add(strategy.actor.entity.id);
        }

        
        loadEntity.serviceType = m_serviceType;
        loadEntity.jobDescription = m_jobDescription;
        loadEntity.filteringOption = m_filteringOption;
        loadEntity.unloadMap = m_unloadMap;
        loadEntity.pendingUnload = m_pendingUnload;
        loadEntity.showUntis = m_showUnits;

        return loadEntity;
    }

    public bool done
    {
        get
        {
            return GetState() == TState.Done;
        }
    }

    BaseAirlinerService.State IAirlinerService.GetState()
    {
        // InitStateMap gives every TState an entry in m_reverseStateMap, so this lookup always
        // finds one.
        return m_reverseStateMap[GetState()];
    }

    /// <summary>
    /// First of two load phases: restores the base state and looks up the flight name by saved id;
    /// the remaining fields are restored in Loaded.
    /// </summary>
    public override void Load(GlobalEntity savedEntity)
    {
        InitManagers();

        var loadEntity = savedEntity as TransferServiceEntity;

        base.Load(loadEntity.stateAndBlocker);

        FlightData flightData;
        if (DependencyResolver.Get<FlightsDataManager>().TryGet(loadEntity.flightId, out flightData))
        {
            m_flightName = flightData.flightName;
        }
        else
        {
            Debug.LogWarning($"no flight with id {loadEntity.flightId}");
        }
    }

    /// <summary>
    /// Rebinds each saved actor's TransferStrategy to this service's handler, restores the fields,
    /// and rebuilds the state map for the saved chain.
    /// </summary>
    public override void Loaded(GlobalEntity savedEntity)
    {
        var loadEntity = savedEntity as TransferServiceEntity;

        base.Loaded(savedEntity);
        var actors = loadEntity.executors != null ? ActorsManager.Get(loadEntity.executors) : new List<Actor>();

        foreach (var actor in actors)
        {
            // Each saved executor is expected to be an AirfieldStrategyStaff whose strategy is a
            // TransferStrategy, as CaptureWorker sets up.
            var strategy = (actor as AirfieldStrategyStaff).strategy as TransferStrategy;
            m_executors.Add(strategy);
            strategy.StateChanged += StrategyChangedState;
        }

        
        m_serviceType = loadEntity.serviceType;
        m_flightId = loadEntity.flightId;
        m_jobDescription = loadEntity.jobDescription;
        m_filteringOption = loadEntity.filteringOption;
        m_unloadMap = loadEntity.unloadMap;
        InitStateMap(m_unloadMap);
        m_pendingUnload = loadEntity.pendingUnload;
        m_showUnits = loadEntity.showUntis;

        if (loadEntity.facility1Id != 0)
        {
            m_facility1 = m_facilitiesManager.FacilityWithId(loadEntity.facility1Id);
        }

        if (loadEntity.facility2Id != 0)
        {
            m_facility2 = m_facilitiesManager.FacilityWithId(loadEntity.facility2Id);
        }

        // Resumes listening for freed workers when assigning was still in progress and below the
        // maximum worker count.
        if (loadEntity.facility1Id != 0 && loadEntity.facility2Id != 0 && !IsDoneWithAssigning() && m_executors.Count != m_jobDescription.maxExecutorsCount)
        {
            m_workersManager.AddListener(m_jobDescription.jobType, this);
        }

        var state = GetState();
        // Without both facilities, a service saved during FindExecutors resumes the three-second
        // TryToStart retries; later states only log a warning.
        if (m_facility1 == null || m_facility2 == null)
        {
            if (state != TState.NotReady)
            {
                if(state == TState.FindExecutors)
                {
                    TimeManager.AddTimeEvent(3f, TryToStart);
                }
                else
                {
                    Debug.LogWarning("couldn't find facilities");
                }
            }
        }
        // For saves below the checked save version, an in-progress service whose facility1 has no
        // task for the flight gets tasks started again on both facilities.
        if (Global.saveVersion.LessThan(1, 0, 0, 263))
        {
            if (m_facility1 != null && m_facility2 != null && state >= TState.FindExecutors && state != TState.Done && !cancelled && !m_facilitiesManager.HasTask(m_facility1.id, m_flightId))
            {
                m_facilitiesManager.TryStartTask(m_facility1.id, m_flightId, true);
                m_facilitiesManager.TryStartTask(m_facility2.id, m_flightId, true);
            }
        }
    }

    /// <summary>
    /// Captures the worker into a new strategy, marks it used at both facilities and sends it to
    /// load; FreeWorker undoes the marks with ReleasedBy.
    /// </summary>
    void CaptureExecutor(ILoadingVehicle vehicle)
    {
        var strategy = CaptureWorker(vehicle as IWorker);

        m_facility1.UsedBy(vehicle.entityId);
        m_facility2.UsedBy(vehicle.entityId);

        strategy.PrepareToLoad(m_facility1, m_jobDescription);
    }

    /// <summary>
    /// Retries the worker search while in FindExecutors, and advances if any worker is held.
    /// </summary>
    public void DebugRecheckExecutors()
    {
        if (cancelled || GetState() != TState.FindExecutors) return;

        RecheckExecutors();
        if (m_executors.Count > 0)
        {
            TryNextState();
        }
    }

    /// <summary>
    /// Offers facility1 the free workers that pass the filter, smallest capacity first, and
    /// captures those AssignTheBest returns. Returns false when no worker is available or facility1
    /// has no task for the flight, and true otherwise, even if none was picked.
    /// </summary>
    bool RecheckExecutors()
    {
        var executors = m_workersManager.GetAvailableExecutors(m_jobDescription.jobType, FilterWorkersWithFacilities);
        var has = m_facilitiesManager.HasTask(m_facility1.id, m_flightId);

        if (executors.Count == 0 || !has) return false;

        var sortedFreeWorkers = executors
            .Where(worker => !worker.occupied)
            .ToList()
            .ConvertAll(x => x as ILoadingVehicle)
            .OrderBy(staff => staff.capacity)
            .ToList();
        foreach (var vehicle in m_facility1.AssignTheBest(sortedFreeWorkers, m_jobDescription))
        {
            CaptureExecutor(vehicle);
        }

        return true;
    }

    /// <summary>
    /// Returns true when the service can leave FindExecutors: assigning is already done, or at
    /// least one worker was captured. Unless the maximum count is reached it also listens for freed
    /// workers; a maximum of 0 with no workers is logged as an error.
    /// </summary>
    bool FindExecutors()
    {
        if (cancelled)
        {
            return false;
        }

        if (IsDoneWithAssigning())
        {
            return true;
        }

        if(!RecheckExecutors())
        {
            var message = string.Format(LocalizationManager.GetLocalized("NO_VEHICLES_ARE_AVAILABLE_AT_FACILITYS_PARKING_MESSAGE"), m_facility1.facilityName, m_facility2.facilityName, m_flightName);
            NotificationManager.ShowWarning(NotificationData.Type.Business, m_serviceType.GetUIString(), message);
        }

        if (m_executors.Count != m_jobDescription.maxExecutorsCount)
        {
            m_workersManager.AddListener(m_jobDescription.jobType, this);
        }
        else if(m_executors.Count == 0)
        {
            Debug.LogError($" service is done with assigning and no executors are here. Panic!");
        }

        return m_executors.Count > 0;
    }

    /// <summary>
    /// With no filter, every worker passes.
    /// </summary>
    private bool FilterWorkersWithFacilities(IWorker worker)
    {
        return m_filteringOption == null || m_filteringOption.Check(worker);
    }

    /// <summary>
    /// WorkersManager callback for a freed worker of the job type. It is ignored while facility1
    /// has no task for the flight and ends the subscription once assigning is over; otherwise it
    /// captures the worker if facility1 accepts it, and drops the subscription when the maximum
    /// worker count is reached.
    /// </summary>
    public void WorkerHasFreed(JobType workType, IWorker worker)
    {
        var hasTask = m_facilitiesManager.HasTask(m_facility1.id, m_flightId);
        if (!hasTask)
        {
            return;
        }

        if (IsDoneWithAssigning())
        {
            m_workersManager.RemoveListener(m_jobDescription.jobType, this);
            return;
        }

        var filtered = FilterWorkersWithFacilities(worker);
        if (!filtered)
        {
            return;
        }

        var strategyStaff = worker as AirfieldStrategyStaff;
        var assigned = m_facility1.Assign(strategyStaff as ILoadingVehicle, m_jobDescription) != null;

        if (assigned)
        {
            CaptureExecutor(strategyStaff as ILoadingVehicle);
        }

        if (IsDoneWithAssigning() || m_executors.Count == m_jobDescription.maxExecutorsCount)
        {
            m_workersManager.RemoveListener(m_jobDescription.jobType, this);
        }

        if(GetState() == TState.FindExecutors)
        {
            TryNextState();
        }
    }

    /// <summary>
    /// Marks the staff member occupied with a label naming the service and flight, gives it a new
    /// TransferStrategy for the job type, and subscribes to that strategy's events.
    /// </summary>
    TransferStrategy CaptureWorker(IWorker worker)
    {
        (worker as AirfieldStrategyStaff).Capture(GetOccupationString(), false);

        var airportStaff = worker as AirfieldStrategyStaff;
        var strategy = new TransferStrategy(airportStaff, m_jobDescription.jobType);
        airportStaff.strategy = strategy;
        m_executors.Add(strategy);
        strategy.StateChanged += StrategyChangedState;

        return strategy;
    }

    string GetOccupationString()
    {
        return m_serviceType.ToString() + " for " + m_flightName;
    }

    /// <summary>
    /// Resolves the managers from DependencyResolver; the entity constructor does not call it, so
    /// Load does.
    /// </summary>
    void InitManagers()
    {
        m_workersManager = DependencyResolver.Get<WorkersManager>();
        m_facilitiesManager = DependencyResolver.Get<FacilitiesManager>();
    }

    /// <summary>
    /// Frees workers from the end of the list until none remain, since FreeWorker removes each one,
    /// and cancels the job at whichever facilities are set. Facility tasks are ended only once
    /// FindExecutors was reached, because TryToStart starts them there.
    /// </summary>
    protected override void Cancelled()
    {
        m_workersManager.RemoveListener(m_jobDescription.jobType, this, false);

        while (m_executors.Count > 0)
        {
            FreeWorker(m_executors[m_executors.Count - 1]);
        }

        m_facility1?.Cancel(m_jobDescription);
        m_facility2?.Cancel(m_jobDescription);

        if (GetState() >= TState.FindExecutors)
        {
            FinishFacilityTasks();
        }
    }

    /// <summary>
    /// Ends the flight's task at each facility that is set; called on Done and on cancel.
    /// </summary>
    void FinishFacilityTasks()
    {
        if (m_facility1 != null)
        {
            m_facilitiesManager.FinishTask(m_facility1.id, m_flightId);
        }

        if (m_facility2 != null)
        {
            m_facilitiesManager.FinishTask(m_facility2.id, m_flightId);
        }
    }


    public override string ToString()
    {
        StringBuilder sb = new StringBuilder();
        // The done checks dereference the facilities, so they are printed only when both exist.
        if (m_facility1 != null && m_facility2 != null)
        {
            sb.AppendLine($@"{m_serviceType} Loading: {base.ToString()} executors: {m_executors.Count}
               job: {m_jobDescription}
               assigning {IsDoneWithAssigning()} completed
               loading   {IsDoneWithLoading()} completed
               unloading {IsDoneWithUnloading()} completed
               ");
        }
        else
        {
            sb.AppendLine($@"{m_serviceType} Loading: {base.ToString()} executors: {m_executors.Count}
               job: {m_jobDescription}
               not all facilitis are present
               ");
        }

        foreach (var strategy in m_executors)
        {
            sb.AppendLine(strategy.ToString());
        }

        return sb.ToString();
    }

    public override string GetBlockerInfoForState(TState state)
    {
        return m_flightName + m_serviceType.ToString() + ":" + state.ToString();
    }
    /// <summary>
    /// m_stateMap maps airliner-facing states to this service's states; m_reverseStateMap maps back
    /// and, after InitStateMap, covers every TState.
    /// </summary>
    Dictionary<BaseAirlinerService.State, TState> m_stateMap;
    Dictionary<TState, BaseAirlinerService.State> m_reverseStateMap;
    /// <summary>
    /// Returns null for an airliner state that has no mapping.
    /// </summary>
    private TState? GetState(BaseAirlinerService.State state)
    {
        if(m_stateMap.TryGetValue(state, out var airState))
        {
            return airState;
        }

        return default(TState?);
    }

    public bool TryFetchExternalBlockersFor(BaseAirlinerService.State state, List<Blocker> result)
    {
        var tstate = GetState(state);

        return tstate.HasValue && base.TryFetchExternalBlockersFor(tstate.Value, result);
    }

    public void AddBlockerForState(BaseAirlinerService.State state, Blocker blocker)
    {
        var tstate = GetState(state);
        if (tstate.HasValue)
        {
            base.AddBlockerForState(tstate.Value, blocker);
        }
    }

    /// <summary>
    /// For an unmapped state, a completed blocker from the manager is returned instead of a state
    /// blocker.
    /// </summary>
    public Blocker AddTimeBlocker(BaseAirlinerService.State state, DateTime time)
    {
        var tstate = GetState(state);
        if (tstate.HasValue)
        {
           return base.AddTimeBlocker(tstate.Value, time);
        }

        return m_blockersManager.CreateCompletedBlocker();
    }

    public Blocker GetStateBlocker(BaseAirlinerService.State state)
    {
        var tstate = GetState(state);
        if (tstate.HasValue)
        {
            return base.GetStateBlocker(tstate.Value);
        }

        return m_blockersManager.CreateCompletedBlocker();
    }

    /// <summary>
    /// Maps the eight airliner states onto the chain chosen by unloadMap, then gives each unmapped
    /// TState the airliner state of the nearest earlier mapped one. With unloadMap false,
    /// ReadyAtLoading, StartLoading and Loading report ExecutorsAssigned; with unloadMap true,
    /// ReadyAtUnloading, StartUnloading and Unloading report Working.
    /// </summary>
    void InitStateMap(bool unloadMap)
    {
        var list = new List<(BaseAirlinerService.State, TState)>();

        if (!unloadMap)
        {
            list.Add((BaseAirlinerService.State.NotReady, TState.NotReady));
            list.Add((BaseAirlinerService.State.FindExecutors, TState.FindExecutors));
            list.Add((BaseAirlinerService.State.ExecutorsAssigned, TState.ExecutorsAssigned));
            list.Add((BaseAirlinerService.State.ExecutorsReady, TState.ReadyAtUnloading));
            list.Add((BaseAirlinerService.State.Starting, TState.StartUnloading));
            list.Add((BaseAirlinerService.State.Working, TState.Unloading));
            list.Add((BaseAirlinerService.State.Finishing, TState.Finishing));
            list.Add((BaseAirlinerService.State.Done, TState.Done));
        }
        else
        {
            list.Add((BaseAirlinerService.State.NotReady, TState.NotReady));
            list.Add((BaseAirlinerService.State.FindExecutors, TState.FindExecutors));
            list.Add((BaseAirlinerService.State.ExecutorsAssigned, TState.ExecutorsAssigned));
            list.Add((BaseAirlinerService.State.ExecutorsReady, TState.ReadyAtLoading));
            list.Add((BaseAirlinerService.State.Starting, TState.StartLoading));
            list.Add((BaseAirlinerService.State.Working, TState.Loading));
            list.Add((BaseAirlinerService.State.Finishing, TState.Finishing));
            list.Add((BaseAirlinerService.State.Done, TState.Done));
        }

        m_stateMap = new Dictionary<BaseAirlinerService.State, TState>();
        m_reverseStateMap = new Dictionary<TState, BaseAirlinerService.State>();

        foreach (var pair in list)
        {
            m_stateMap.Add(pair.Item1, pair.Item2);
            m_reverseStateMap.Add(pair.Item2, pair.Item1);
        }

        // Enum.GetValues returns the states sorted by value, which here is declaration order;
        // NotReady comes first and is always mapped, so the seed value is never used unchanged.
        var lastKnownState = BaseAirlinerService.State.NotReady;
        var states = (TState[])Enum.GetValues(typeof(TState));
        foreach (var state in states)
        {
            if (m_reverseStateMap.TryGetValue(state, out var airState))
            {
                lastKnownState = airState;
            }
            else
            {
                m_reverseStateMap.Add(state, lastKnownState);
            }
        }
    }
}
