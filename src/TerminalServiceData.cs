/*
 * Holds one outbound flight's terminal progress: the current state, passenger counters, blockers
 * and the checkpoints and bus it uses. Only ids are persisted, in gateEntranceData and busId,
 * while the object references are NonSerialized. After deserialization, call Load(manager) to set
 * the manager and resolve those references again. The checkpoint properties also resolve lazily
 * through GetCheckPoint.
 */
using System;
using System.Collections.Generic;
using ExtensionMethods;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Requests;
using UnityEngine;

[Serializable]
[BlackboardNode.Exposed]
public class TerminalServiceData
{
    [StatesEnum]
    public enum State
    {
        NotReady,
        FindCheckPoints,
        Spawn,
        CheckinTimer,
        CheckinWaiting,
        CheckinStart,
        WaitingProximity,
        ProximityTimer,
        GateWaiting,
        GateTimer,
        GateReady,
        GateStart,
        Deadline,
        Done
    }

    public int boarded;

    public int spawned;

    public DateTime previousStateStartDate = DateTime.MinValue;

    public Dictionary<State, int> realTimeouts = new Dictionary<State, int>();

    public CompositeBlocker checkinFinishCondition;

    public Blocker checkinCounter;

    public CompositeBlocker gateFinishCondition;

    public Blocker gateCounter;

    /// <summary>
    /// The persisted id of arrivingBus. The setter keeps it in sync, and Load uses it to find the
    /// bus again.
    /// </summary>
    private ulong busId = GlobalEntity.InvalidId;

    public CheckPointsManager.GateEntranceRequest.Data gateEntranceData;

    [NonSerialized]
    private Entrance m_entrance;

    [NonSerialized]
    private CheckPointCheckIn m_checkin;

    [NonSerialized]
    private CheckPointGate m_gate;

    public Dictionary<OutboundTerminalService.PS, int> finishedCounters = new Dictionary<OutboundTerminalService.PS, int>();

    public Dictionary<OutboundTerminalService.PS, int> startedCounters = new Dictionary<OutboundTerminalService.PS, int>();

    /// <summary>
    /// Read from the feature toggles when the object is created. The constructor uses it to pick
    /// the middle checkpoint type.
    /// </summary>
    [BlackboardNode.ExposedOutput]
    public bool needCheckin = Global.featureToggles.HasFlag(Global.FeatureToggle.Checkin);

    [NonSerialized]
    public AirfieldBus m_arrivingBus;

    [BlackboardNode.ExposedOutput]
    public State state;

    [BlackboardNode.ExposedOutput]
    public ulong flightId;

    public int spawnDuration;

    [NonSerialized]
    private CheckPointsManager m_cpManager;

    public bool abortMission;

    /// <summary>
    /// These counters return 0 when their key has not been recorded yet.
    /// </summary>
    public int late => startedCounters.GetValueOrDefault(OutboundTerminalService.PS.Die);

    public int gatePassed => finishedCounters.GetValueOrDefault(OutboundTerminalService.PS.Gate);

    public int checkinPassed => finishedCounters.GetValueOrDefault(OutboundTerminalService.PS.CheckIn);

    public int airfieldBus => startedCounters.GetValueOrDefault(OutboundTerminalService.PS.ToThePlane);

    /// <summary>
    /// The result is cached only when non-null. A failed lookup is tried again on the next read.
    /// </summary>
    [BlackboardNode.ExposedOutput]
    public CheckPointCheckIn checkin => m_checkin ?? (m_checkin = GetCheckPoint<CheckPointCheckIn>(gateEntranceData.middleCheckPoint));

    [BlackboardNode.ExposedOutput]
    public CheckPointGate gate => m_gate ?? (m_gate = GetCheckPoint<CheckPointGate>(gateEntranceData.gate));

    [BlackboardNode.ExposedOutput]
    public FacilityWithSlots gateFacility => gate?.facility;

    [BlackboardNode.ExposedOutput]
    public Entrance entrance => m_entrance ?? (m_entrance = GetCheckPoint<Entrance>(gateEntranceData.entrance));

    private T GetCheckPoint<T>(ulong id) where T : CheckPoint, new()
    {
        T result = default(T);
        // An invalid id short-circuits before the manager is touched. A valid id needs
        // m_cpManager, which is set by the constructor or by Load. The (T) cast throws if the
        // stored checkpoint is a different type.
        if (GlobalEntity.IsValidId(id) && ((BaseActorManager<CheckPoint, CheckPoint.CheckPointEntity>)m_cpManager).TryGet(id, out CheckPoint checkPoint))
        {
            result = (T)checkPoint;
        }
        return result;
    }

    [BlackboardNode.ExposedOutput]
    public AirfieldBus arrivingBus
    {
        get
        {
            return m_arrivingBus;
        }
        set
        {
            m_arrivingBus = value;
            // Assigning null stores InvalidId, so Load will not look up a bus.
            busId = (m_arrivingBus != null) ? m_arrivingBus.id : GlobalEntity.InvalidId;
        }
    }

    /// <summary>
    /// Used for deserialization. The manager and references stay unset until Load is called.
    /// </summary>
    public TerminalServiceData()
    {
    }

    public TerminalServiceData(ulong flightId, CheckPointsManager manager)
    {
        m_cpManager = manager;
        this.flightId = flightId;
        // A true needCheckin gives type value 1, and false gives 0.
        CheckPoint.Type middle = (CheckPoint.Type)(needCheckin ? 1 : 0);
        gateEntranceData = new CheckPointsManager.GateEntranceRequest.Data(flightId, middle, FacilityRole.Load);
    }

    public void Load(CheckPointsManager manager)
    {
        m_cpManager = manager;
        if (GlobalEntity.IsValidId(gateEntranceData.middleCheckPoint))
        {
            // A failed lookup leaves m_checkin for the lazy checkin property to retry.
            manager.TryGet(gateEntranceData.middleCheckPoint, out m_checkin);
        }
        // A missing bus is only logged, and loading still goes on to the entrance and the gate.
        if (GlobalEntity.IsValidId(busId) && !ActorsManager.TryGet<AirfieldBus>(busId, out m_arrivingBus))
        {
            Debug.LogError("Failed to load arriving bus with id " + busId);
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
        // Reading checkin and gate here can trigger their lookups.
        return $"{state} checkin:{checkin} gate:{gate} boarded:{boarded}";
    }
}
