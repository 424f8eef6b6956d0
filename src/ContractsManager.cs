using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using Settings;
using UnityEngine;

/// <summary>
/// Airline contracts: what is offered and signed, the daily timetable of contract flights on the
/// stands, on-demand offers, and the records of the flights flown. A scheduled flight is handed to
/// the flight dispatchers a while before it lands; an on-demand flight when the player accepts it.
/// </summary>
public partial class ContractsManager : ISaveData, IGameUpdate, IUnityUpdate, ITimeObserver, OperationalManager.IListener
{
    /// <summary>
    /// Minutes before the landing at which a scheduled flight is created, unless its passengers
    /// need to be called earlier.
    /// </summary>
    private const int kAppearLead = 60;
    private const int kTiersPerEra = 10;
    private const int kMinutesInDay = 24 * 60;
    private const SignableState kMaskedChecks = SignableState.NoRamp | SignableState.NoRunway | SignableState.NotAllServices;
    private const SignableState kRequirements = SignableState.Outdated | SignableState.ScheduleLimitReached | kMaskedChecks;

    private readonly Action<bool> m_fastForwardLocker;
    private readonly Func<string, AirlinerParking, Interval, bool> m_tryAddNewFlight;
    private readonly Dictionary<string, Contract.Settings> m_settings;
    private readonly Dictionary<string, Contract> m_contractsById = new Dictionary<string, Contract>();
    private readonly Dictionary<string, AdditionalInfo> m_infos = new Dictionary<string, AdditionalInfo>();
    /// <summary>
    /// Next landing of each scheduled flight, or next offer time of each on-demand flight.
    /// </summary>
    private readonly Dictionary<string, DateTime> m_timers = new Dictionary<string, DateTime>();
    /// <summary>
    /// On-demand flights on offer, with the time the offer goes.
    /// </summary>
    private Dictionary<string, DateTime> m_pending = new Dictionary<string, DateTime>();
    private readonly List<IOnDemandContracts> m_demandListeners = new List<IOnDemandContracts>();
    private FlightSettings.ContractGenerator m_generator;
    private SignableState m_requestedState;
    private bool m_forceRequested;
    private int m_unscheduledBonus;
    private int m_flightsBonus;
    private bool m_landingClosed;

    public List<Contract> contracts { get; } = new List<Contract>();
    public Dictionary<string, Contract> contractsByFlights { get; } = new Dictionary<string, Contract>();
    public Dictionary<string, FlightSequence> m_sequences = new Dictionary<string, FlightSequence>();
    public Dictionary<ulong, List<FlightSchedule>> rampSchedule { get; private set; } = new Dictionary<ulong, List<FlightSchedule>>();
    public List<string> unscheduledFlights { get; private set; } = new List<string>();
    public IEnumerable<Contract.Settings> signableContracts => m_settings.Values.Where(x => x.isSignable);
    public Archivarius archivarius { get; }

    public event Action<List<Contract>, List<AdditionalInfo>> signDelegate;

    public int maxNotScheduled => DependencyResolver.Get<GlobalSettingsManager>().maxSigningContracts + m_unscheduledBonus;
    public int notScheduledNumber => unscheduledFlights.Count;
    public int maxFlightsNumber => DependencyResolver.Get<GlobalSettingsManager>().baseMaxFlightNumber + m_flightsBonus;

    public ContractsManager(Action<bool> fastForwardLocker, Func<string, AirlinerParking, Interval, bool> tryAddNewFlight, Dictionary<string, Contract.Settings> settings)
    {
        m_fastForwardLocker = fastForwardLocker;
        m_tryAddNewFlight = tryAddNewFlight;
        m_settings = settings;
        archivarius = new Archivarius(this);
    }

    #region Lookups

    /// <summary>
    /// A tier number holds the era in its tens and the tier level in its units: 12 is era 1, tier 2.
    /// </summary>
    public static (int era, int tierLevel) GetEraAndTierLevel(int tierNumber) => (tierNumber / kTiersPerEra, tierNumber % kTiersPerEra);

    public static string GetContractString(Contract contract, AirlinesManager airlinesManager)
    {
        return $"{contract.contractId} {contract.state} {contract.settings.companyName} tier {GetEraAndTierLevel(contract.settings.tierNumber).tierLevel} rating {airlinesManager.airlines[contract.settings.companyName].rating}";
    }

    public static Tuple<bool, string> IsServiceAvailable(ServiceType service, AirplaneSettings.AirplaneType airplaneType) => ServicesManager.IsServiceAvailable(service, airplaneType);

    /// <summary>
    /// Each combined service is judged by its first service.
    /// </summary>
    public Dictionary<CombinedServiceType, Tuple<bool, string>> GetServiceAvailability(AirplaneSettings.AirplaneType airplaneType)
    {
        var result = new Dictionary<CombinedServiceType, Tuple<bool, string>>();
        foreach (CombinedServiceType type in Enum.GetValues(typeof(CombinedServiceType)))
        {
            if (type != CombinedServiceType.Invalid)
            {
                result.Add(type, IsServiceAvailable(ServicesManager.GetServicesFromCombined(type)[0], airplaneType));
            }
        }
        return result;
    }

    public bool IsUnlockedIn(Contract.Settings settings, int year) => settings.IsUnlockedIn(year);

    public Contract FindContractById(string contractId, bool logIfMissing = true)
    {
        if (!m_contractsById.TryGetValue(contractId, out var contract) && logIfMissing)
        {
            Debug.LogError("no contract with id " + contractId);
        }
        return contract;
    }

    public Contract FindContractByFlightId(string flightId)
    {
        contractsByFlights.TryGetValue(flightId, out var contract);
        return contract;
    }

    /// <summary>
    /// Null for a flight of no contract.
    /// </summary>
    public FlightSequence GetSequence(string flightId)
    {
        m_sequences.TryGetValue(flightId, out var sequence);
        return sequence;
    }

    public float GetSignReward(Contract contract) => contract.contractSignReward;

    public bool IsPending(string flightId) => m_pending.ContainsKey(flightId);

    public List<FlightStatistics> GetPreviousDayFlights() => archivarius.stats;

    public FlightStatistics GetLastFor(string flightId) => archivarius.stats.FindLast(x => x.flightId == flightId);

    private static FlightSettings FlightSettingsOf(string flightId) => DependencyResolver.Get<FlightsDataManager>().flightSettings[flightId];

    private FlightSchedule FindSchedule(string flightId, out ulong rampId)
    {
        foreach (var kv in rampSchedule)
        {
            var schedule = kv.Value.Find(x => x.flightId == flightId);
            if (schedule != null)
            {
                rampId = kv.Key;
                return schedule;
            }
        }
        rampId = 0;
        return null;
    }

    #endregion

    #region Listeners

    public void AddStatsListener(IContractsStatsObserver observer) => ObserversManager<IContractsStatsObserver>.Add(observer);

    public void RemoveStatsListener(IContractsStatsObserver observer) => ObserversManager<IContractsStatsObserver>.Remove(observer);

    public void AddVariableDelegate(IVariableObserver observer) => ObserversManager<IVariableObserver>.Add(observer);

    public void RemoveVariableDelegate(IVariableObserver observer) => ObserversManager<IVariableObserver>.Remove(observer);

    public void AddDemandListener(IOnDemandContracts listener) => m_demandListeners.Add(listener);

    public void RemoveDemandListener(IOnDemandContracts listener) => m_demandListeners.Remove(listener);

    /// <summary>
    /// A copy is walked, so a listener may leave while it is told.
    /// </summary>
    private void ForEachDemandListener(Action<IOnDemandContracts> action)
    {
        foreach (var listener in m_demandListeners.ToArray())
        {
            action(listener);
        }
    }

    #endregion

    #region Contracts

    /// <summary>
    /// Links a contract to its settings, template and aircraft and registers its flights.
    /// </summary>
    private void Add(Contract contract)
    {
        var template = SettingsProvider.Get<Dictionary<string, FlightTemplate>>(SettingsProvider.FlightTemplateConfig)[contract.settings.templateId];
        contract.ApplySettings(DependencyResolver.Get<AirlinesManager>().airlinesSettings[contract.settings.companyName], template,
            DependencyResolver.Get<AirplanesManager>().airplanesSettings[template.airplaneModel]);
        if (!m_contractsById.ContainsKey(contract.contractId))
        {
            contracts.Add(contract);
            m_contractsById.Add(contract.contractId, contract);
        }
        foreach (var sequence in contract.settings.flightSequences)
        {
            contractsByFlights[sequence.flightId] = contract;
            if (!m_sequences.ContainsKey(sequence.flightId))
            {
                m_sequences.Add(sequence.flightId, new FlightSequence { flightId = sequence.flightId, contractId = contract.contractId });
            }
        }
    }

    /// <summary>
    /// Builds or rebuilds the flight settings of a signed contract from its negotiated terms. Objects
    /// already registered are updated in place, so running flights see the new terms.
    /// </summary>
    private void GenerateFlights(Contract contract)
    {
        var flightsDataManager = DependencyResolver.Get<FlightsDataManager>();
        m_generator ??= new FlightSettings.ContractGenerator(contracts,
            SettingsProvider.Get<Dictionary<string, FlightTemplate>>(SettingsProvider.FlightTemplateConfig),
            SettingsProvider.Get<Dictionary<string, PaxTimingSettings>>(SettingsProvider.PaxTimingSettings),
            DependencyResolver.Get<AirlinesManager>().airlinesSettings);
        for (int i = 0; i < contract.settings.flightSequences.Count; i++)
        {
            if (!flightsDataManager.flightSettings.TryGetValue(contract.settings.flightSequences[i].flightId, out var flightSettings))
            {
                flightSettings = new FlightSettings();
            }
            m_generator.Reconstruct(flightSettings, contract, i);
            flightsDataManager.ReplaceFlightSettings(flightSettings);
        }
        contract.UpdateCachedInfo();
    }

    public bool CanSignContract(string contractId, NegotiatedSettings settings)
    {
        var contract = FindContractById(contractId, false);
        return contract != null && Evaluate(contract, SignableState.AnyContract).canBeSigned;
    }

    /// <summary>
    /// Signs a proposed contract: its flights wait in the unscheduled list (on-demand ones are
    /// offered daily, self-scheduled ones are placed on a stand), and a signable contract pays its
    /// bonus.
    /// </summary>
    public void SignContract(Contract contract, NegotiatedSettings settings = null)
    {
        if (!contract.Sign(settings))
        {
            return;
        }

        contract.willBeCancelled = false;
        GenerateFlights(contract);
        foreach (var flight in contract.settings.flightSequences)
        {
            var sequence = m_sequences[flight.flightId];
            sequence.state = FlightSequence.State.unscheduled;
            sequence.attempted = 0;
            if (contract.settings.onDemand)
            {
                PlanOffer(flight.flightId, TimeManager.Now);
            }
            else if (!contract.settings.isSelfScheduled)
            {
                unscheduledFlights.Add(flight.flightId);
            }
        }

        if (contract.settings.isSignable && !contract.settings.onDemand)
        {
            DependencyResolver.Get<FinanceManager>().AddFunds(GetSignReward(contract), FinanceManager.IncomeCategory.ContractSign,
                string.Format(LocalizationManager.GetLocalized("SIGNED_CONTRACT_STRING", "Contract {0} signed"), contract.settings.name));
        }

        CheckScheduled();
        Refresh(contract);
    }

    public bool CanRenegotiateContract(string contractId)
    {
        var contract = FindContractById(contractId, false);
        return contract != null && contract.state == Contract.State.signed && DependencyResolver.Get<FinanceManager>().CanBuyItemWithCost(contract.renegotiationFee);
    }

    public void RenegotiateContract(string contractId, NegotiatedSettings settings)
    {
        var contract = FindContractById(contractId);
        DependencyResolver.Get<FinanceManager>().WithdrawFunds(contract.renegotiationFee, FinanceManager.ExpenceCategory.Penalties);
        contract.negotiatedSettings = settings;
        GenerateFlights(contract);
        foreach (var flight in contract.settings.flightSequences)
        {
            ObserversManager<IContractsObserver>.ForEach(x => x.FlightChanged(flight.flightId));
        }
        Refresh(contract);
    }

    /// <summary>
    /// The player breaks a signed contract: the cancel penalty is paid and the airline thinks less
    /// of the airport.
    /// </summary>
    public void CancelContract(Contract contract)
    {
        if (contract.state == Contract.State.signed)
        {
            DependencyResolver.Get<FinanceManager>().WithdrawFunds(contract.contractCancelPenalty, FinanceManager.ExpenceCategory.Penalties);
            DependencyResolver.Get<AirlinesManager>().ApplyCancelingAdjustment(contract.settings.companyName);
        }
        ArchiveContract(contract);
    }

    /// <summary>
    /// Takes every flight of the contract out of the timetable, the unscheduled list and the offers.
    /// Flights already on their way are flown out.
    /// </summary>
    public void ArchiveContract(Contract contract)
    {
        foreach (var flight in contract.settings.flightSequences)
        {
            RemovePending(flight.flightId, RemovalReason.Cancelled);
            var sequence = m_sequences[flight.flightId];
            if (sequence.state == FlightSequence.State.scheduled || sequence.state == FlightSequence.State.unscheduled)
            {
                RemoveFromSchedule(flight.flightId, FlightSequence.State.archived);
            }
            m_timers.Remove(flight.flightId);
            sequence.state = FlightSequence.State.archived;
        }
        contract.state = Contract.State.archived;
        contract.willBeCancelled = false;
        Refresh(contract);
    }

    /// <summary>
    /// Archives a contract that ended without the player's command and tells the observers.
    /// </summary>
    private void CloseContract(Contract contract)
    {
        ArchiveContract(contract);
        ObserversManager<IContractsObserver>.ForEach(x => x.ContractCanceled(contract.contractId, contract.settings.companyName));
    }

    public void IncreaseUnscheduledFlightsBy(int amount)
    {
        m_unscheduledBonus += amount;
        ObserversManager<IVariableObserver>.ForEach(x => x.MaxUnscheduledChanged(maxNotScheduled));
        RequestContractStateUpdate(SignableState.ScheduleLimitReached);
    }

    public void IncreaseMaxFlightNumber(int amount)
    {
        m_flightsBonus += amount;
        foreach (var sequence in m_sequences.Values.Where(x => x.state == FlightSequence.State.scheduled))
        {
            ObserversManager<IContractsObserver>.ForEach(x => x.FlightAttempted(sequence.flightId, maxFlightsNumber - sequence.attempted));
        }
    }

    /// <summary>
    /// Prices follow the era, so the handling income of every contract and flight is recounted.
    /// </summary>
    public void UpdateIncomes()
    {
        foreach (var contract in contracts)
        {
            contract.UpdateCachedInfo();
            contract.settings.approximateIncome = Mathf.RoundToInt(contract.averageHandlingReward);
        }
    }

    public void UpdateCachedInfo()
    {
        UpdateIncomes();
        ForEachDemandListener(x => x.UpdateInfo());
        RequestContractStateUpdate(SignableState.AnyContract, true);
    }

    /// <summary>
    /// Applies the contract, template, airline and aircraft tables again, for example after they
    /// were edited.
    /// </summary>
    public void ReloadContracts()
    {
        foreach (var contract in contracts)
        {
            Add(contract);
            if (contract.state == Contract.State.signed)
            {
                GenerateFlights(contract);
            }
        }
        UpdateCachedInfo();
    }

    #endregion

    #region Signing state

    /// <summary>
    /// Contracts whose state holds one of the flags (all of them if forced) are checked again on the
    /// next frame.
    /// </summary>
    public void RequestContractStateUpdate(SignableState state, bool force = false)
    {
        m_requestedState |= state;
        m_forceRequested |= force;
    }

    public void UnityUpdate()
    {
        if (m_requestedState == SignableState.None && !m_forceRequested)
        {
            return;
        }
        var state = m_requestedState;
        var force = m_forceRequested;
        m_requestedState = SignableState.None;
        m_forceRequested = false;
        UpdateWithFilter(state, x => force || (GetAdditionalInfo(x).signableState & state) != 0);
    }

    /// <summary>
    /// Checks the given requirements again for the contracts that pass the filter and tells the
    /// sign listeners.
    /// </summary>
    public void UpdateWithFilter(SignableState state, Func<Contract, bool> filter)
    {
        var changed = contracts.Where(filter).ToList();
        var infos = changed.ConvertAll(x => m_infos[x.contractId] = Evaluate(x, state));
        signDelegate?.Invoke(changed, infos);
    }

    private void Refresh(Contract contract) => UpdateWithFilter(SignableState.AnyContract, x => x == contract);

    public AdditionalInfo GetAdditionalInfo(Contract contract)
    {
        if (!m_infos.TryGetValue(contract.contractId, out var info))
        {
            m_infos.Add(contract.contractId, info = Evaluate(contract, SignableState.AnyContract));
        }
        return info;
    }

    public AdditionalInfo GetAdditionalInfo(string contractId) => GetAdditionalInfo(m_contractsById[contractId]);

    /// <summary>
    /// The contract's kind, its years and the unscheduled limit are always checked; stands, runways
    /// and services only when the mask asks for them (or on the first check), otherwise kept from
    /// the last check.
    /// </summary>
    private AdditionalInfo Evaluate(Contract contract, SignableState mask)
    {
        var settings = contract.settings;
        var state = SignableState.None;
        if (m_infos.TryGetValue(contract.contractId, out var old))
        {
            state = old.signableState & ~mask & kMaskedChecks;
        }
        else
        {
            mask = SignableState.AnyContract;
        }
        if (contract.state == Contract.State.proposed)
        {
            state |= SignableState.proposed;
        }
        else if (contract.state == Contract.State.signed)
        {
            state |= !settings.onDemand && settings.flightSequences.Any(x => m_sequences[x.flightId].state != FlightSequence.State.scheduled) ? SignableState.unassigned : SignableState.assigned;
        }
        if (!IsUnlockedIn(settings, TimeManager.CurrentYear))
        {
            state |= SignableState.Outdated;
        }
        if (contract.state == Contract.State.proposed && !settings.onDemand && settings.flightSequences.Count > maxNotScheduled - notScheduledNumber)
        {
            state |= SignableState.ScheduleLimitReached;
        }
        var airplaneType = contract.airplaneType;
        if (mask.HasFlag(SignableState.NoRamp) && !DependencyResolver.Get<AirfieldBuildingsManager>().GetAirfieldBuildings<AirlinerParking>()
                .Any(x => x.IsSupportingAirplane(airplaneType) && !x.IsStopped() && !x.IsStopping() && (x.mode == AirlinerParking.ScheduleMode.OnDemand) == settings.onDemand))
        {
            state |= SignableState.NoRamp;
        }
        if (mask.HasFlag(SignableState.NoRunway) && DependencyResolver.Get<RunwaysManager>().GetWorkingForPlaneType(NewRunWay.Direction.Arrival, airplaneType).Count == 0)
        {
            state |= SignableState.NoRunway;
        }
        if (mask.HasFlag(SignableState.NotAllServices) && contract.template.requiredServices.Any(x => !IsServiceAvailable(ServicesManager.GetServicesFromCombined(x)[0], airplaneType).Item1))
        {
            state |= SignableState.NotAllServices;
        }

        var blockers = state & kRequirements;
        bool canBeSigned = contract.state == Contract.State.proposed && blockers == SignableState.None;
        return new AdditionalInfo
        {
            signableState = state,
            canBeSigned = canBeSigned,
            reason = canBeSigned ? string.Empty : blockers == SignableState.None ? contract.state.ToString() : blockers.ToString()
        };
    }

    #endregion
}
