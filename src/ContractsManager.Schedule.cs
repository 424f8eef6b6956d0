using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using ExtensionMethods;
using UnityEngine;

public partial class ContractsManager
{
    [Serializable]
    private class ContractsEntity : GlobalEntity
    {
        public List<Contract> contracts;
        public List<FlightSequence> sequences;
        public Dictionary<ulong, List<FlightSchedule>> rampSchedule;
        public List<string> unscheduledFlights;
        public Dictionary<string, DateTime> pending;
        public List<FlightStatistics> stats;
        public int unscheduledBonus;
        public int flightsBonus;
    }

    #region Timetable

    /// <summary>
    /// Puts the flight on the stand's timetable, landing every day at time minutes after midnight.
    /// A flight already on a stand is moved.
    /// </summary>
    public void ScheduleFlight(string flightId, ulong parkingId, int time)
    {
        var sequence = m_sequences[flightId];
        var contract = contractsByFlights[flightId];
        bool wasScheduled = sequence.state == FlightSequence.State.scheduled;
        Unplace(flightId);
        unscheduledFlights.Remove(flightId);
        rampSchedule.GetOrCreate(parkingId).Add(new FlightSchedule { flightId = flightId, time = time });
        sequence.state = FlightSequence.State.scheduled;
        PlanFlight(flightId, TimeManager.Now);
        if (wasScheduled)
        {
            ObserversManager<IContractsObserver>.ForEach(x => x.FlightChanged(flightId));
        }
        else
        {
            ObserversManager<IContractsObserver>.ForEach(x => x.FlightScheduled(flightId, contract.settings.companyName));
        }
        Refresh(contract);
    }

    public void RemoveFlightAppearTimer(string flightId) => m_timers.Remove(flightId);

    /// <summary>
    /// Takes the flight off its stand. Only an unscheduled flight of a contract the player schedules
    /// goes back to the unscheduled list.
    /// </summary>
    public void RemoveFromSchedule(string flightId, FlightSequence.State newState)
    {
        var sequence = m_sequences[flightId];
        var settings = contractsByFlights[flightId].settings;
        bool wasScheduled = sequence.state == FlightSequence.State.scheduled;
        Unplace(flightId);
        m_timers.Remove(flightId);
        sequence.state = newState;
        unscheduledFlights.Remove(flightId);
        if (newState == FlightSequence.State.unscheduled && !settings.onDemand && !settings.isSelfScheduled)
        {
            unscheduledFlights.Add(flightId);
        }
        ObserversManager<IContractsObserver>.ForEach(x => x.FlightUnscheduled(flightId, settings.companyName, wasScheduled));
        Refresh(contractsByFlights[flightId]);
    }

    private void Unplace(string flightId)
    {
        foreach (var schedule in rampSchedule.Values)
        {
            schedule.RemoveAll(x => x.flightId == flightId);
        }
    }

    public void UnscheduleForParking(ulong parkingId)
    {
        if (rampSchedule.TryGetValue(parkingId, out var schedule))
        {
            foreach (var flight in schedule.ToList())
            {
                RemoveFromSchedule(flight.flightId, FlightSequence.State.unscheduled);
            }
        }
    }

    /// <summary>
    /// The stand's timetable is emptied and its flights that have not landed yet are called off.
    /// </summary>
    public void CancelFlightsForRamp(AirlinerParking ramp)
    {
        UnscheduleForParking(ramp.entity.id);
        var cancelled = new List<FlightDispatcher>();
        foreach (var dispatcher in DependencyResolver.Get<FlightDispatcherManager>().GetList().Where(x => x.ramp == ramp).ToList())
        {
            dispatcher.CancelPreLanding(out bool wasCancelled);
            if (wasCancelled)
            {
                cancelled.Add(dispatcher);
            }
        }
        cancelled.ForEach(x => x.Done());
    }

    public void RampHasBeenBuild(ulong rampId)
    {
        RequestContractStateUpdate(SignableState.NoRamp);
        CheckScheduled();
    }

    public void RampHasBeenDestroyed(ulong rampId)
    {
        rampSchedule.Remove(rampId);
        RequestContractStateUpdate(SignableState.NoRamp, true);
    }

    /// <summary>
    /// Drops the timetables of stands that are gone, and puts each self-scheduled flight without a
    /// stand on the first working stand in scheduled mode that is free at its earliest start.
    /// </summary>
    public void CheckScheduled()
    {
        foreach (var rampId in rampSchedule.Keys.ToList())
        {
            if (!ActorsManager.TryGet(rampId, out AirlinerParking _))
            {
                UnscheduleForParking(rampId);
                rampSchedule.Remove(rampId);
            }
        }

        var ramps = DependencyResolver.Get<AirfieldBuildingsManager>().GetAirfieldBuildings<AirlinerParking>();
        foreach (var sequence in m_sequences.Values.Where(x => x.state == FlightSequence.State.unscheduled
                     && contractsByFlights[x.flightId].settings.isSelfScheduled && !contractsByFlights[x.flightId].settings.onDemand).ToList())
        {
            var settings = FlightSettingsOf(sequence.flightId);
            var airplaneType = DependencyResolver.Get<AirplanesManager>().airplanesSettings[settings.airplaneModel].airplaneType;
            var ramp = ramps.Find(r => r.mode == AirlinerParking.ScheduleMode.Scheduled && r.IsSupportingAirplane(airplaneType) && !r.IsStopped() && !r.IsStopping()
                && (!rampSchedule.TryGetValue(r.entity.id, out var schedule)
                    || schedule.All(x => x.time >= settings.minStartTime + settings.turnAroundTime || settings.minStartTime >= x.time + FlightSettingsOf(x.flightId).turnAroundTime)));
            if (ramp != null)
            {
                ScheduleFlight(sequence.flightId, ramp.entity.id, settings.minStartTime);
            }
        }
    }

    #endregion

    #region Flights

    /// <summary>
    /// The next landing of a scheduled flight whose creation time has not passed yet.
    /// </summary>
    private void PlanFlight(string flightId, DateTime from)
    {
        var arrival = from.Date.AddMinutes(FindSchedule(flightId, out _).time);
        if (AppearTime(flightId, arrival) <= from)
        {
            arrival = arrival.AddDays(1);
        }
        m_timers[flightId] = arrival;
    }

    /// <summary>
    /// A flight is created kAppearLead minutes before it lands, or earlier when its passengers are
    /// called more than that before departure.
    /// </summary>
    private static DateTime AppearTime(string flightId, DateTime arrival)
    {
        var settings = FlightSettingsOf(flightId);
        var byPassengers = arrival.AddMinutes(settings.turnAroundTime - settings.startShift);
        var byLanding = arrival.AddMinutes(-kAppearLead);
        return byPassengers < byLanding ? byPassengers : byLanding;
    }

    /// <summary>
    /// An on-demand flight is offered once a day at a random minute of its start window.
    /// </summary>
    private void PlanOffer(string flightId, DateTime from)
    {
        var settings = FlightSettingsOf(flightId);
        var offer = from.Date.AddMinutes(DependencyResolver.Get<DrateLix.Core.Random>().FromRange(settings.minStartTime, Math.Max(settings.minStartTime, settings.maxStartTime)));
        m_timers[flightId] = offer <= from ? offer.AddDays(1) : offer;
    }

    private void PlanAll(DateTime from)
    {
        m_timers.Clear();
        foreach (var sequence in m_sequences.Values)
        {
            if (sequence.state == FlightSequence.State.scheduled)
            {
                PlanFlight(sequence.flightId, from);
            }
            else if (sequence.state == FlightSequence.State.unscheduled && contractsByFlights[sequence.flightId].settings.onDemand)
            {
                PlanOffer(sequence.flightId, from);
            }
        }
    }

    /// <summary>
    /// After a jump in time the offers lapse and every flight is planned from the new date.
    /// </summary>
    public void RestartFlights(DateTime newDate)
    {
        foreach (var flightId in m_pending.Keys.ToList())
        {
            RemovePending(flightId, RemovalReason.Expired);
        }
        PlanAll(newDate);
    }

    /// <summary>
    /// Hands the day's flight to the dispatchers, which bring the airliner to the stand.
    /// </summary>
    private void Dispatch(string flightId, DateTime arrival)
    {
        FindSchedule(flightId, out ulong rampId);
        if (!m_landingClosed && ActorsManager.TryGet(rampId, out AirlinerParking ramp)
            && !m_tryAddNewFlight(flightId, ramp, new Interval(arrival, FlightSettingsOf(flightId).turnAroundTime)))
        {
            Debug.LogWarning($"Flight {flightId} of {arrival} is skipped: its previous flight is not over");
        }
    }

    private void Offer(string flightId)
    {
        if (m_landingClosed || m_pending.ContainsKey(flightId) || DependencyResolver.Get<FlightsDataManager>().flightsData.ContainsKey(flightId))
        {
            return;
        }
        var settings = FlightSettingsOf(flightId);
        var disappear = TimeManager.Now.AddMinutes(settings.waitDuration);
        m_pending.Add(flightId, disappear);
        ForEachDemandListener(x => x.AddContract(settings, disappear));
        UpdateFastForward();
    }

    private void RemovePending(string flightId, RemovalReason reason)
    {
        if (m_pending.Remove(flightId))
        {
            var settings = FlightSettingsOf(flightId);
            ForEachDemandListener(x => x.RemoveContract(settings, reason));
            UpdateFastForward();
        }
    }

    /// <summary>
    /// The accepted flight heads for the stand at once.
    /// </summary>
    public void OnDemandAssigned(string flightId, ulong rampId)
    {
        RemovePending(flightId, RemovalReason.Accepted);
        m_tryAddNewFlight(flightId, ActorsManager.Get<AirlinerParking>(rampId), new Interval(TimeManager.Now, FlightSettingsOf(flightId).turnAroundTime));
    }

    public void OnDemandCancelled(string flightId) => RemovePending(flightId, RemovalReason.Dismissed);

    /// <summary>
    /// Fast forward stays locked while flights wait to be accepted.
    /// </summary>
    public void UpdateFastForward() => m_fastForwardLocker?.Invoke(m_pending.Count > 0);

    /// <summary>
    /// Each flight a scheduled flight makes uses one of its maxFlightsNumber attempts. When the last
    /// flight of a contract has used them all, the contract ends.
    /// </summary>
    public void FlightDispatcherHasBeenChanged(string flightId, FlightDispatcherChangeType changeType)
    {
        if (changeType != FlightDispatcherChangeType.Added || !m_sequences.TryGetValue(flightId, out var sequence) || sequence.state != FlightSequence.State.scheduled)
        {
            return;
        }
        int attemptsLeft = maxFlightsNumber - ++sequence.attempted;
        ObserversManager<IContractsObserver>.ForEach(x => x.FlightAttempted(flightId, attemptsLeft));
        if (attemptsLeft <= 0)
        {
            RemoveFromSchedule(flightId, FlightSequence.State.archived);
            var contract = contractsByFlights[flightId];
            if (contract.settings.flightSequences.All(x => m_sequences[x.flightId].state == FlightSequence.State.archived))
            {
                CloseContract(contract);
            }
        }
    }

    public void GameUpdate()
    {
        var now = TimeManager.Now;
        foreach (var flightId in m_timers.Keys.ToList())
        {
            if (!m_timers.TryGetValue(flightId, out var time))
            {
                continue;
            }
            if (contractsByFlights[flightId].settings.onDemand)
            {
                if (time <= now)
                {
                    Offer(flightId);
                    PlanOffer(flightId, time.Date.AddDays(1));
                }
            }
            else if (AppearTime(flightId, time) <= now)
            {
                Dispatch(flightId, time);
                if (m_timers.ContainsKey(flightId))
                {
                    m_timers[flightId] = time.AddDays(1);
                }
            }
        }

        foreach (var flightId in m_pending.Where(x => x.Value <= now).Select(x => x.Key).ToList())
        {
            RemovePending(flightId, RemovalReason.Expired);
        }
        archivarius.Update();
    }

    #endregion

    #region Events

    /// <summary>
    /// Contracts warned the day before are cancelled by their airlines, and the worst rated contract
    /// of each airline below its minimum rating is warned.
    /// </summary>
    public void DayChanged()
    {
        var airlinesManager = DependencyResolver.Get<AirlinesManager>();
        foreach (var contract in contracts.Where(x => x.willBeCancelled).ToList())
        {
            CloseContract(contract);
        }
        foreach (var contract in airlinesManager.GetContractsWithLowestRating())
        {
            contract.willBeCancelled = true;
        }
        airlinesManager.PeriodChanged();
        ObserversManager<IContractsStatsObserver>.ForEach(x => x.DayHasPassed());
    }

    public void YearChanged(int oldYear, int newYear) => RequestContractStateUpdate(SignableState.Outdated, true);

    /// <summary>
    /// While no airliner may land, offers are withdrawn and no flight is created.
    /// </summary>
    public void OperationsChanged(OperationalManager.OpInfo info)
    {
        m_landingClosed = info.maxLanded == 0;
        if (m_landingClosed)
        {
            foreach (var flightId in m_pending.Keys.ToList())
            {
                RemovePending(flightId, RemovalReason.Cancelled);
            }
        }
    }

    private void PlaceNewObjectEvent(ObjectEditor editor, ulong entityId) => RequestContractStateUpdate(kMaskedChecks);

    private void MoveObjectEvent(ObjectEditor editor, ulong entityId, bool isUpgrade) => RequestContractStateUpdate(kMaskedChecks, true);

    private void RemoveObjectEvent(ObjectEditor editor, ulong entityId)
    {
        UnscheduleForParking(entityId);
        RequestContractStateUpdate(kMaskedChecks, true);
    }

    private void Subscribe(bool subscribe)
    {
        var constructionManager = DependencyResolver.Get<ConstructionManager>();
        constructionManager.PlaceNewObjectEvent -= PlaceNewObjectEvent;
        constructionManager.MoveObjectEvent -= MoveObjectEvent;
        constructionManager.RemoveObjectEvent -= RemoveObjectEvent;
        if (subscribe)
        {
            constructionManager.PlaceNewObjectEvent += PlaceNewObjectEvent;
            constructionManager.MoveObjectEvent += MoveObjectEvent;
            constructionManager.RemoveObjectEvent += RemoveObjectEvent;
        }
    }

    #endregion

    #region ISaveData

    /// <summary>
    /// Every contract of the table gets an entry: tier 0 ones wait archived for their airline to
    /// offer them, the others are blocked until their tier is unlocked.
    /// </summary>
    private void CreateMissingContracts()
    {
        foreach (var settings in m_settings.Values.Where(x => !m_contractsById.ContainsKey(x.id)))
        {
            var contract = Contract.Create(settings);
            if (GetEraAndTierLevel(settings.tierNumber).tierLevel == 0)
            {
                contract.state = Contract.State.archived;
            }
            Add(contract);
        }
    }

    public void NewGame(GameSetup setup) => CreateMissingContracts();

    public void NewGameLoaded(GameSetup setup) => Subscribe(true);

    public void SaveGame(SaveData saveData)
    {
        saveData.contractsInfo = new ContractsEntity
        {
            contracts = contracts.ToList(),
            sequences = m_sequences.Values.ToList(),
            rampSchedule = rampSchedule.ToDictionary(x => x.Key, x => x.Value.ToList()),
            unscheduledFlights = unscheduledFlights.ToList(),
            pending = new Dictionary<string, DateTime>(m_pending),
            stats = archivarius.stats.ToList(),
            unscheduledBonus = m_unscheduledBonus,
            flightsBonus = m_flightsBonus
        };
    }

    public void PrepareToLoadGame()
    {
        Subscribe(false);
        ForEachDemandListener(x => x.RemoveAll());
        contracts.Clear();
        m_contractsById.Clear();
        contractsByFlights.Clear();
        m_sequences.Clear();
        m_infos.Clear();
        m_timers.Clear();
        m_pending = new Dictionary<string, DateTime>();
        rampSchedule = new Dictionary<ulong, List<FlightSchedule>>();
        unscheduledFlights = new List<string>();
        archivarius.stats = new List<FlightStatistics>();
        m_unscheduledBonus = 0;
        m_flightsBonus = 0;
        m_generator = null;
        m_landingClosed = false;
        UpdateFastForward();
    }

    /// <summary>
    /// Contracts gone from the table are dropped, new ones are added, and the flights of the signed
    /// ones are rebuilt from the table and their terms.
    /// </summary>
    public void LoadGame(SaveData saveData)
    {
        var entity = (ContractsEntity)saveData.contractsInfo;
        foreach (var contract in entity.contracts)
        {
            if (m_settings.TryGetValue(contract.contractId, out contract.settings))
            {
                Add(contract);
            }
        }
        CreateMissingContracts();
        foreach (var sequence in entity.sequences.Where(x => m_sequences.ContainsKey(x.flightId)))
        {
            m_sequences[sequence.flightId] = sequence;
        }
        rampSchedule = entity.rampSchedule;
        unscheduledFlights = entity.unscheduledFlights;
        m_pending = entity.pending;
        archivarius.stats = entity.stats;
        m_unscheduledBonus = entity.unscheduledBonus;
        m_flightsBonus = entity.flightsBonus;
        foreach (var contract in contracts.Where(x => x.state == Contract.State.signed))
        {
            GenerateFlights(contract);
        }
    }

    public void Loaded(SaveData saveData)
    {
        Subscribe(true);
        PlanAll(TimeManager.Now);
        foreach (var offer in m_pending)
        {
            ForEachDemandListener(x => x.AddContract(FlightSettingsOf(offer.Key), offer.Value));
        }
    }

    #endregion
}
