/*
 * Tracks each airline's tier progress and decides which of its contracts the player can see, sign
 * or schedule. IncomeCounter turns signable contracts into cumulative per-tier income ceilings for
 * each airline and year. RefreshAvailableContractsForYear uses those ceilings to rebuild an
 * airline's availableContracts. UpdateContractStates, UpdateTierInfo, UpdateTierStats and
 * UpdateNextTierAvailability then derive counts, fleet lists, stats and next-tier flags from that
 * list, so they must run after it. Contract, time and finance callbacks re-run parts of this
 * pipeline for the affected airline, and UnlockTierCommand raises an airline's tier and charges
 * its workflow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Collections;
using DrateLix.Commands;
using DrateLix.Utilities;
using DrateLix.Console;
using DrateLix.Time;
using UnityEngine;
using ExtensionMethods;

public class AirlinesManager : ISaveData, ITimeObserver, ContractsManager.IContractsObserver, ContractsManager.IContractsStatsObserver, FinanceManager.IFinancesObserver, IConsoleCommandProvider
{
	/// <summary>
	/// Holds, per airline and year, a list of m_maxTier income sums indexed by tier level. After
	/// FillCounter each nonzero entry also includes all lower nonzero tiers, so it serves as the
	/// income ceiling for an airline at that tier.
	/// </summary>
	public class IncomeCounter
	{
		private readonly int m_maxTier;
		/// <summary>
		/// Years after this one are clamped to it on both write and read; int.MaxValue leaves every
		/// year as is.
		/// </summary>
		private readonly int m_lastYear;
		/// <summary>
		/// Maps airline name to year to a list of m_maxTier per-tier sums.
		/// </summary>
		private readonly Dictionary<string, Dictionary<int, List<int>>> m_data = new Dictionary<string, Dictionary<int, List<int>>>();

		public IncomeCounter(int maxTier, int lastYear)
		{
			m_maxTier = maxTier;
			m_lastYear = lastYear;
		}

		private void AddIncome(string airline, int year, int tier, int income)
		{
			// Later years fold into the last year's entry. A contract running three years past
			// m_lastYear therefore adds its income to that entry three times.
			if (year > m_lastYear)
			{
				year = m_lastYear;
			}

			var airlineInfo = m_data.GetOrCreate(airline);

			List<int> tierInfo;
			// A year's list is created on first use with every tier at zero.
			if (!airlineInfo.TryGetValue(year, out tierInfo))
			{
				tierInfo = Enumerable.Range(0, m_maxTier).Select(_ => 0).ToList();
				airlineInfo.Add(year, tierInfo);
			}

			// tier must lie in 0 to m_maxTier-1; any other level throws.
			tierInfo[tier] += income;
		}

		/// <summary>
		/// Returns 0 for an unknown airline or for a year no contract covered. The tier must stay
		/// in the same range as in AddIncome.
		/// </summary>
		public int GetIncome(string airline, int year, int tier)
		{
			if (year > m_lastYear)
			{
				year = m_lastYear;
			}

			Dictionary<int, List<int>> airlineInfo;
			if (!m_data.TryGetValue(airline, out airlineInfo))
			{
				return 0;
			}

			List<int> tierInfo;
			if (!airlineInfo.TryGetValue(year, out tierInfo))
			{
				return 0;
			}

			return tierInfo[tier];
		}

		/// <summary>
		/// Rebuilds all data from scratch. Each contract adds approximateIncome times its
		/// flight-sequence count to every year from startYear up to, but not including, endYear. A
		/// contract whose endYear is not after startYear adds nothing.
		/// </summary>
		public void FillCounter(IEnumerable<Contract.Settings> contracts)
		{
			m_data.Clear();

			foreach (var contractSettings in contracts)
			{
				var end = contractSettings.endYear;
				var current = contractSettings.startYear;
				var tierNumber = ContractsManager.GetEraAndTierLevel(contractSettings.tierNumber).tierLevel;

				while (current < end)
				{
					AddIncome(contractSettings.companyName, current, tierNumber, contractSettings.approximateIncome * contractSettings.flightSequences.Count);
					++current;
				}
			}

			// Turns each year's list into running totals over nonzero tiers while zero tiers stay
			// zero. v is read before the entry changes, so accum sums the original values.
			// Example: [0,10,0,5,7] becomes [0,10,0,15,22].
			foreach (var airlineContracts in m_data.Values)
			{
				foreach (var tierContracts in airlineContracts.Values)
				{
					var accum = 0;
					for (int i = 0; i < tierContracts.Count; ++i)
					{
						var v = tierContracts[i];
						if (v > 0)
						{
							tierContracts[i] += accum;
							accum += v;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Per airline, its tier settings for every era, kept in input order.
	/// </summary>
	public Dictionary<string, List<Settings.AirlineTierSettings>> airlineTierSettings { get; private set; }
	public Dictionary<string, Settings.AirlineSettings> airlinesSettings { get; private set; }
	public Dictionary<string, Airline> airlines { get; private set; }

	public event Action<List<string>> NewContractListener;
	public event Action<string> TierUnlocked;

	private readonly IncomeCounter m_incomeCounter;

	private int m_activeEra;
	/// <summary>
	/// Size of each IncomeCounter list, so usable tier levels run from 0 to 6.
	/// </summary>
	private const int kMaxTier = 7;

	private readonly FinanceManager m_financeManager;
	private ContractsManager m_contractsManagerLazy;
	private readonly Era.Manager m_eraManager;

	/// <summary>
	/// Resolved through DependencyResolver on first access and cached for later uses.
	/// </summary>
	private ContractsManager m_contractsManager => m_contractsManagerLazy ?? (m_contractsManagerLazy = DependencyResolver.Get<ContractsManager>());
	/// <summary>
	/// Both indexes are rebuilt by InitialAirlinesUpdate and read by the refresh and counting
	/// methods.
	/// </summary>
	private readonly Dictionary<string, Contract> m_contractsByName = new Dictionary<string, Contract>();
	private readonly Dictionary<string, List<Contract>> m_contractsByAirline = new Dictionary<string, List<Contract>>();

	/// <summary>
	/// Notified through ObserversManager when an airline is refreshed or when its next tier becomes
	/// unlockable.
	/// </summary>
	public interface IObserver
	{
		void AirlineUpdated(Airline airline);
		void AirlineTierAvailable(Airline airline);
	}

	public AirlinesManager(FinanceManager finance, Dictionary<string, Settings.AirlineSettings> airlinesSettings, List<Settings.AirlineTierSettings> tierTempSettings)
	{
		m_financeManager = finance;
		this.airlinesSettings = airlinesSettings;
		m_eraManager = DependencyResolver.Get<Era.Manager>();

		var settingsManager = DependencyResolver.Get<GlobalSettingsManager>();
		// Stays int.MaxValue unless the final era exists, and in that case years are clamped to
		// its end year.
		int incomeLastYear = int.MaxValue;
		if (m_eraManager.totalErasCount >= settingsManager.finalEra)
		{
			var finalEra = m_eraManager.GetEra(settingsManager.finalEra);
			incomeLastYear = finalEra.endYear;
		}

		m_incomeCounter = new IncomeCounter(kMaxTier , incomeLastYear);
		airlineTierSettings = new Dictionary<string, List<Settings.AirlineTierSettings>>();

		// Every configured airline gets a list even with no tiers. Tier settings naming an airline
		// that is not configured are dropped by the TryGetValue below.
		foreach (var airlineName in airlinesSettings.Keys)
		{
			airlineTierSettings.Add(airlineName, new List<Settings.AirlineTierSettings>());
		}

		foreach (var sett in tierTempSettings)
		{
			var name = sett.airlineName;
			List<Settings.AirlineTierSettings> tiers;
			if (airlineTierSettings.TryGetValue(name, out tiers))
			{
				// A duplicate is logged but still added; GetSettingsFor's Find returns the first
				// match.
				if (tiers.FindIndex(x => x.era == sett.era && x.number == sett.number) >= 0)
				{
					Debug.LogError("tier duplicate");
				}

				tiers.Add(sett);
			}
		}

		// Only the finance observer is registered here; NewGameLoaded and Loaded register the
		// contract and time observers.
		ObserversManager<FinanceManager.IFinancesObserver>.Add(this);
	}

	/// <summary>
	/// Replaces nextTier with a fresh Tier for the given era and level and sets nextTierState to
	/// Exists alone, so every progress flag must be earned again. Without usable settings (none, or
	/// targetIncome 0) the airline has no next tier.
	/// </summary>
	private void SetNextTier(Airline airline, int era, int nextTier)
	{
		var settings = GetSettingsFor(airline, era, nextTier);
		if (settings != null)
		{
			var tier = new Airline.Tier();
			airline.nextTier = tier;
			airline.nextTierState = Airline.NextTierState.Exists;
			tier.Activate(settings, UpdateNextTierAvailability);
		}
		else
		{
			airline.nextTier = null;
			airline.nextTierState = Airline.NextTierState.None;
		}
	}

	/// <summary>
	/// Rebuilds both contract indexes from the contracts manager; Add throws on a repeated
	/// contractId. Anything reading m_contractsByAirline needs this to have run.
	/// </summary>
	private void InitialAirlinesUpdate()
	{
		m_contractsByName.Clear();
		m_contractsByAirline.Clear();

		foreach (var contract in m_contractsManager.contracts)
		{
			m_contractsByName.Add(contract.contractId, contract);
			m_contractsByAirline.GetOrCreate(contract.settings.companyName).Add(contract);
		}
	}

	/// <summary>
	/// Rebuilds availableContracts and nextAvailableContracts for the year. Returns true when
	/// availableContracts gained an id it did not hold before. Next-tier contracts only feed the
	/// preview list. OnDemand contracts at or below the current tier are signed or archived, and
	/// the others are listed. Contracts at any other tier level are ignored.
	/// </summary>
	private bool RefreshAvailableContractsForYear(Airline airline, int year)
	{
		// Unregistered for the whole rebuild, so contract notifications raised by the SignContract
		// and ArchiveContract calls below do not reach this manager. It registers again before
		// returning.
		ObserversManager<ContractsManager.IContractsObserver>.Remove(this);
		bool containsNewContracts = false;
		var alreadyAvailable = new HashSet<string>();
		foreach (var availableContract in airline.availableContracts)
		{
			alreadyAvailable.Add(availableContract.settings.id);
		}

		airline.availableContracts.Clear();
		airline.nextAvailableContracts.Clear();

		List<Contract> airlineContracts;
		if (m_contractsByAirline.TryGetValue(airline.name, out airlineContracts))
		{
			foreach (var contract in airlineContracts)
			{
				var tierLevel = ContractsManager.GetEraAndTierLevel(contract.settings.tierNumber).tierLevel;

				// Only signable contracts unlocked this year are previewed, and their state is
				// left unchanged.
				if (tierLevel == airline.nextTierNumber)
				{
					if (contract.settings.scheduleType == Settings.ScheduleType.Signable &&
						m_contractsManager.IsUnlockedIn(contract.settings, year))
					{
						airline.nextAvailableContracts.Add(contract);
					}
				}
				else if (tierLevel <= airline.currentTierNumber)
				{
					// OnDemand contracts never enter availableContracts. Once unlocked, an
					// archived one is set to proposed and signed at once. A signed one that is not
					// unlocked this year is archived.
					if (contract.settings.scheduleType == Settings.ScheduleType.OnDemand)
					{
						if (m_contractsManager.IsUnlockedIn(contract.settings, year))
						{
							if (contract.state == Contract.State.archived)
							{
								contract.state = Contract.State.proposed;
								m_contractsManager.SignContract(contract);
							}
						}
						else if (contract.state == Contract.State.signed)
						{
							m_contractsManager.ArchiveContract(contract);
						}
					}
					else if (m_contractsManager.IsUnlockedIn(contract.settings, year))
					{
						// A signed contract always stays. Any other contract must fit under the
						// ceiling, checked against the signed total from before this call. With
						// 100 signed, a ceiling of 150 and a candidate of 40, 140 fits; a 60
						// candidate would not.
						if (contract.state == Contract.State.signed || !IsIncomeLimitReached(airline, contract.settings.approximateIncome))
						{
							// Ids seen again are removed from alreadyAvailable, so after the loop
							// it holds only the contracts that dropped out.
							if (!alreadyAvailable.Contains(contract.settings.id))
							{
								containsNewContracts = true;
							}
							else
							{
								alreadyAvailable.Remove(contract.settings.id);
							}


							airline.availableContracts.Add(contract);
							// An archived contract that re-enters the list is offered again as
							// proposed.
							if (contract.state == Contract.State.archived)
							{
								contract.state = Contract.State.proposed;
							}
						}
					}
				}
			}

			// Proposed contracts that dropped out go back to archived; every other state is kept.
			foreach (var missingContract in alreadyAvailable)
			{
				Contract contract;
				if (m_contractsByName.TryGetValue(missingContract, out contract))
				{
					if (contract.state == Contract.State.proposed) // signed contract identifies as missing because it would exceed airline income limit
					{
						contract.state = Contract.State.archived;
					}
				}
			}
		}

		ObserversManager<ContractsManager.IContractsObserver>.Add(this);
		return containsNewContracts;
	}

	/// <summary>
	/// Creates one Airline per configured airline, keyed by its settings name, with the default
	/// rating and zero as its third argument.
	/// </summary>
	public void NewGame(GameSetup gameSetup)
	{
		airlines = new Dictionary<string, Airline>();

		foreach (var airlineSettings in airlinesSettings.Values)
		{
			airlines.Add(airlineSettings.name, new Airline(airlineSettings.name, airlineSettings.defaultRating, 0));
		}
	}

	/// <summary>
	/// Builds airlines only from the save, so a configured airline missing from the save is not
	/// created; repeated names throw.
	/// </summary>
	public void LoadGame(SaveData saveData)
	{
		airlines = new Dictionary<string, Airline>();

		foreach (var globalEntity in saveData.airlinesEntities)
		{
			var airline = new Airline(globalEntity);
			airlines.Add(airline.name, airline);
		}
	}

	/// <summary>
	/// Order matters: indexes, then incomes, then the next tier per airline, then the refresh. The
	/// counts, fleet, stats and flags all read the refreshed lists.
	/// </summary>
	public void NewGameLoaded(GameSetup gameSetup)
	{
		m_activeEra = m_eraManager.currentEra;
		InitialAirlinesUpdate();
		UpdatePotentialIncomes();
		var year = TimeManager.CurrentYear;
		m_incomeCounter.FillCounter(m_contractsManager.signableContracts);

		foreach (var airline in airlines.Values)
		{
			// The next tier is built before the updates so UpdateNextTierAvailability sees it.
			SetNextTier(airline, m_eraManager.currentEra, airline.nextTierNumber);
			RefreshAvailableContractsForYear(airline, year);
			UpdateTierInfo(airline);
			UpdateContractStates(airline);
			UpdateTierStats(airline, year);
			UpdateNextTierAvailability(airline);
		}

		ObserversManager<ContractsManager.IContractsObserver>.Add(this);
		ObserversManager<ITimeObserver>.Add(this);
	}

	/// <summary>
	/// Unlike NewGameLoaded, this keeps the saved nextTierState flags and rebuilds only the Tier
	/// object when the Exists flag is set.
	/// </summary>
	public void Loaded(SaveData saveData)
	{
		m_activeEra = m_eraManager.currentEra;
		InitialAirlinesUpdate();
		UpdatePotentialIncomes();
		var year = TimeManager.CurrentYear;

		foreach (var airline in airlines.Values)
		{
			if (airline.nextTierState.HasFlag(Airline.NextTierState.Exists))
			{
				var settings = GetSettingsFor(airline, m_eraManager.currentEra, airline.nextTierNumber);

				if (settings != null)
				{
					airline.nextTier = new Airline.Tier();
					airline.nextTier.Activate(settings, UpdateNextTierAvailability);
				}
				else
				{
					// The saved flags remain. If nextTier is null, UpdateNextTierAvailability
					// below resets the state to None.
					Debug.LogWarning("tier was removed from configs " + airline.name);
				}
			}

			RefreshAvailableContractsForYear(airline, year);
			UpdateTierInfo(airline);
			UpdateContractStates(airline);
			UpdateTierStats(airline, year);
			UpdateNextTierAvailability(airline);
		}

		ObserversManager<ContractsManager.IContractsObserver>.Add(this);
		ObserversManager<ITimeObserver>.Add(this);
	}

	/// <summary>
	/// Stops contract and time callbacks until Loaded registers them again.
	/// </summary>
	public void PrepareToLoadGame()
	{
		ObserversManager<ContractsManager.IContractsObserver>.Remove(this);
		ObserversManager<ITimeObserver>.Remove(this);
	}

	public void SaveGame(SaveData saveData)
	{
		saveData.airlinesEntities = new List<GlobalEntity>();

		foreach (var airline in airlines.Values)
		{
			saveData.airlinesEntities.Add(airline.Save());
		}
	}

	/// <summary>
	/// Signed income is recomputed first because the refresh's income-limit test reads
	/// currentPotentialIncome. An airline name missing from airlines throws.
	/// </summary>
	public void ContractCanceled(string flightId, string airlineName)
	{
		var airline = airlines[airlineName];
		UpdateSignContractIncome(airline);
		RefreshAvailableContractsForYear(airline, TimeManager.CurrentYear);
		UpdateContractStates(airline);
		UpdateNextTierAvailability(airline);
	}

	/// <summary>
	/// Only schedule counts and next-tier flags change here, so no refresh is needed.
	/// </summary>
	public void FlightScheduled(string flightId, string airlineName)
	{
		var airline = airlines[airlineName];
		UpdateContractStates(airline);
		UpdateNextTierAvailability(airline);
	}

	/// <summary>
	/// Only the scheduled-flight count and the next-tier flags are re-derived.
	/// </summary>
	public void FlightUnscheduled(string flightId, string airlineName, bool wasScheduled)
	{
		var airline = airlines[airlineName];
		UpdateNextTierAvailability(airline);
	}

	public void ContractSigned(string flightId, string airlineName)
	{
		var airline = airlines[airlineName];
		UpdateSignContractIncome(airline);
		RefreshAvailableContractsForYear(airline, TimeManager.CurrentYear);
		UpdateContractStates(airline);
		UpdateNextTierAvailability(airline);
	}

	public void FlightChanged(string flightId) { }

	public void FlightAttempted(string flightId, int attemptsLeft) { }

	/// <summary>
	/// For each airline rated below its minimumRating, picks the signed-or-scheduled contract with
	/// the lowest finance rating. Each airline yields at most one contract, and ties keep the first
	/// one found. Airlines with no such contract add nothing.
	/// </summary>
	public List<Contract> GetContractsWithLowestRating()
	{
		List<Contract> result = new List<Contract>();

		foreach (Airline airline in airlines.Values)
		{
			if (airline.rating < airlinesSettings[airline.name].minimumRating)
			{
				float minRating = float.MaxValue;
				Contract minRatingContract = null;
				List<Contract> airlineContracts;

				m_contractsByAirline.TryGetValue(airline.name, out airlineContracts);

				if (airlineContracts != null)
				{
					foreach (var contract in airlineContracts)
					{
						var rating = m_financeManager.GetContractRating(contract.contractId);
						if (contract.isSignedOrScheduled && minRating > rating)
						{
							minRating = rating;
							minRatingContract = contract;
						}
					}

					if (minRatingContract != null)
					{
						result.Add(minRatingContract);
					}
				}
			}
		}

		return result;
	}

	/// <summary>
	/// Both indexers throw for an unknown airline name.
	/// </summary>
	public void ApplyCancelingAdjustment(string airlineName)
	{
		airlines[airlineName].AdjustRating(airlinesSettings[airlineName].cancelAdjustingRating);
	}

	public void AddRating(string airlineName, float finalRating, float weight)
	{
		airlines[airlineName].AddRating(finalRating, weight);
	}

	public void PeriodChanged()
	{
		foreach (var airline in airlines.Values)
		{
			airline.PeriodChanged();
		}
	}

	/// <summary>
	/// True when current workflow covers the existing cost plus this airline's cost. For example,
	/// 20 current, 15 cost and 5 for the airline gives 20 &gt;= 20, which is true.
	/// </summary>
	public bool CanSignAirline(string airlineName)
	{
		Settings.AirlineSettings settings;

		if (airlinesSettings.TryGetValue(airlineName, out settings))
		{
			return (m_financeManager.currentWorkFlow >= m_financeManager.workFlowCost + settings.workFlowCost);
		}

		Debug.LogError("no airline with name " + airlineName);
		return false;
	}

	/// <summary>
	/// Lets callers holding only a name trigger the check; unknown names are ignored.
	/// </summary>
	private void UpdateNextTierAvailability(string airlineName)
	{
		Airline airline;
		if (!airlines.TryGetValue(airlineName, out airline)) { return; }
		UpdateNextTierAvailability(airline);
	}

	/// <summary>
	/// Recounts scheduled flights, then refreshes the next tier's progress flags: enough workflow,
	/// new flights, all previous flights scheduled, and tasks done. Raises TierUnlocked and
	/// AirlineTierAvailable when the tier becomes unlockable.
	/// </summary>
	private void UpdateNextTierAvailability(Airline airline)
	{
		int allRequestCount = 0;

		airline.flightsScheduled = 0;

		var cm = m_contractsManager;
		var fm = m_financeManager;

		// Only flight sequences of signable, available contracts that have been touched and are
		// not archived are counted.
		foreach (var availableContract in airline.availableContracts)
		{
			foreach (var flightSequence in availableContract.settings.flightSequences)
			{
				var airlineFlightSequence = cm.GetSequence(flightSequence.flightId);

				if (availableContract.settings.isSignable &&
					airlineFlightSequence.state != ContractsManager.FlightSequence.State.untouched &&
					airlineFlightSequence.state != ContractsManager.FlightSequence.State.archived
				   )
				{
					if (airlineFlightSequence.state == ContractsManager.FlightSequence.State.scheduled)
					{
						++airline.flightsScheduled;
					}
					else
					{
						++allRequestCount;
					}
				}
			}
		}

		// flightsScheduled is already refreshed, so it stays current even when there is no next
		// tier.
		if (airline.nextTier == null)
		{
			airline.nextTierState = Airline.NextTierState.None;
			return;
		}

		// Every schedulable flight must be scheduled. Zero of zero counts only at tier 0: 4 of 4
		// is true, 0 of 0 at tier 0 is true, and 0 of 0 at tier 2 is false.
		bool hasScheduledFlights = airline.flightsScheduled == airline.flightsCanBeScheduled && (airline.flightsCanBeScheduled > 0 || airline.currentTierNumber == 0);
		bool shouldBeCompleted = true;
		// An empty task list leaves this true.
		for (int i = 0; i < airline.nextTier.tasks.Count; ++i)
		{
			var task = airline.nextTier.tasks[i];
			shouldBeCompleted &= task.IsCompleted;
		}

		// EnoughWorkflow is kept in sync but does not gate the unlock notification below.
		if (fm.freeWorkflow >= airline.nextTier.workflowCost)
		{
			EnumUtils.Set(ref airline.nextTierState, Airline.NextTierState.EnoughWorkflow);
		}
		else
		{
			EnumUtils.Unset(ref airline.nextTierState, Airline.NextTierState.EnoughWorkflow);
		}

		bool hasFlights = airline.newFlights > 0;
		// Counts conditions that became true in this call, so repeated calls with unchanged
		// progress notify only once.
		var prevComplete = 0;
		if (hasFlights && !airline.nextTierState.HasFlag(Airline.NextTierState.HasFlights))
		{
			++prevComplete;
		}

		if (hasFlights)
		{
			EnumUtils.Set(ref airline.nextTierState, Airline.NextTierState.HasFlights);
		}
		else
		{
			EnumUtils.Unset(ref airline.nextTierState, Airline.NextTierState.HasFlights);
		}

		if (hasScheduledFlights && !airline.nextTierState.HasFlag(Airline.NextTierState.PreviousFlightsScheduled))
		{
			++prevComplete;
			EnumUtils.Set(ref airline.nextTierState, Airline.NextTierState.PreviousFlightsScheduled);
		}

		if (!hasScheduledFlights && airline.nextTierState.HasFlag(Airline.NextTierState.PreviousFlightsScheduled))
		{
			EnumUtils.Unset(ref airline.nextTierState, Airline.NextTierState.PreviousFlightsScheduled);
		}

		// TasksCompleted is set here but never cleared; only SetNextTier or a new Tier resets it.
		if (shouldBeCompleted && !airline.nextTierState.HasFlag(Airline.NextTierState.TasksCompleted))
		{
			++prevComplete;
			airline.nextTierState |= Airline.NextTierState.TasksCompleted;
		}

		// Flights, scheduling and tasks must all hold, and at least one must have just turned
		// true.
		if (hasFlights && hasScheduledFlights && shouldBeCompleted && prevComplete > 0)
		{
			TierUnlocked?.Invoke(airline.name);

			ObserversManager<AirlinesManager.IObserver>.ForEach(observer => observer.AirlineTierAvailable(airline));
		}
	}

	/// <summary>
	/// Rebuilds the fleet lists as model and count pairs from the current and next-tier contract
	/// lists. Each list is sorted by ascending count.
	/// </summary>
	private void UpdateTierInfo(Airline airline)
	{
		airline.fleet.Clear();
		airline.nextFleet.Clear();

		foreach (var kv in ComputeFleet(airline.availableContracts))
		{
			airline.fleet.Add((kv.Key, kv.Value));
		}

		foreach (var kv in ComputeFleet(airline.nextAvailableContracts))
		{
			airline.nextFleet.Add((kv.Key, kv.Value));
		}

		// List.Sort is not stable, so models with equal counts may come out in any order.
		airline.fleet.Sort((x, y) => x.count.CompareTo(y.count));
		airline.nextFleet.Sort((x, y) => x.count.CompareTo(y.count));
	}

	/// <summary>
	/// Counts contracts per airplane model, one per contract rather than per flight sequence. Two
	/// contracts of model A and one of B give A:2, B:1. Null entries are skipped.
	/// </summary>
	private static Dictionary<string, int> ComputeFleet(List<Contract> contracts)
	{
		var airplaneTypes = new Dictionary<string, int>();
		foreach (var contract in contracts)
		{
			if (contract == null) { continue; }

			string aircraft = contract.template.airplaneModel;

			int count;
			airplaneTypes.TryGetValue(aircraft, out count);
			airplaneTypes[aircraft] = count + 1;
		}

		return airplaneTypes;
	}

	/// <summary>
	/// Sums workflow over tiers 1 to the current tier in the current era, skipping tiers without
	/// usable settings. Fills currentStats and nextStats from those sums, the counter and the
	/// flight counts set by UpdateContractStates.
	/// </summary>
	private void UpdateTierStats(Airline airline, int year)
	{
		int currentTierLevel = airline.currentTierNumber;
		int currentEra = m_eraManager.currentEra;
		int accumWorkflow = 0;
		int possibleIncomePerDay = 0;
		for (int i = 1; i <= currentTierLevel; ++i)
		{
			var currSetting = GetSettingsFor(airline, currentEra, i);
			if (currSetting != null)
			{
				accumWorkflow += currSetting.workflow;
				// Overwritten on each pass, so it ends as the counter value of the highest tier
				// with settings; that value is already cumulative.
				possibleIncomePerDay = m_incomeCounter.GetIncome(airline.name, year, currSetting.number);
			}
		}

		// The localization key is one below the level, so tier 3 reads AirlineTier2; tier 0 shows
		// "-".
		airline.currentStats.description = currentTierLevel == 0 ? "-" : LocalizationManager.GetLocalized(string.Format("AirlineTier{0}", currentTierLevel - 1));
		airline.currentStats.number = currentTierLevel;
		airline.currentStats.accFlightsCount = airline.flightsCanBeScheduled;
		airline.currentStats.workflow = accumWorkflow;
		airline.currentStats.possibleIncomePerDay = possibleIncomePerDay;

		var nextLevel = currentTierLevel + 1;
		var nextSettings = GetSettingsFor(airline, currentEra, nextLevel);

		if (nextSettings != null)
		{
			airline.nextStats.number = nextLevel;
			airline.nextStats.description = LocalizationManager.GetLocalized(string.Format("AirlineTier{0}", nextLevel - 1));
			airline.nextStats.accFlightsCount = airline.flightsCanBeScheduled + airline.newFlights;
			airline.nextStats.tierFlights = airline.newFlights;
			airline.nextStats.workflow = accumWorkflow + (nextSettings != null ? nextSettings.workflow : 0);
			// The next tier's figure never falls below the current one.
			airline.nextStats.possibleIncomePerDay = Math.Max(possibleIncomePerDay, m_incomeCounter.GetIncome(airline.name, year, nextSettings.number));
		}
		else
		{
			// Without a next tier every next stat is zeroed and number becomes -1.
			airline.nextStats.number = -1;
			airline.nextStats.description = string.Empty;
			airline.nextStats.accFlightsCount = 0;
			airline.nextStats.tierFlights = 0;
			airline.nextStats.workflow = 0;
			airline.nextStats.possibleIncomePerDay = 0;
			Debug.LogWarning("there is no next tier for " + airline.name);
		}
	}

	/// <summary>
	/// Counts flight sequences of tierBlocked, non-OnDemand contracts of the given tier that are
	/// unlocked this year. The result becomes newFlights.
	/// </summary>
	private int GetCountFor(Airline airline, int concernedTier)
	{
		int count = 0;
		List<Contract> contracts;
		if (m_contractsByAirline.TryGetValue(airline.name, out contracts))
		{
			foreach (var c in contracts)
			{
				var eraAndTier = ContractsManager.GetEraAndTierLevel(c.settings.tierNumber);

				if (eraAndTier.tierLevel == concernedTier &&
					c.settings.scheduleType != Settings.ScheduleType.OnDemand &&
					c.state == Contract.State.tierBlocked &&
					m_contractsManager.IsUnlockedIn(c.settings, TimeManager.CurrentYear)
				   )
				{
					// Adds flight sequences, not contracts: contracts with 3 and 2 sequences give
					// 5.
					count += c.settings.flightSequences.Count;
				}
			}
		}

		return count;
	}

	/// <summary>
	/// Refreshes contract incomes, refills the counter from signableContracts and recomputes every
	/// airline's signed income, in that order.
	/// </summary>
	private void UpdatePotentialIncomes()
	{
		m_contractsManager.UpdateIncomes();
		m_incomeCounter.FillCounter(m_contractsManager.signableContracts);
		foreach (var airline in airlines.Values)
		{
			UpdateSignContractIncome(airline);
		}
	}

	/// <summary>
	/// Only signed contracts in availableContracts count. OnDemand contracts never enter that list,
	/// so they are excluded.
	/// </summary>
	private void UpdateSignContractIncome(Airline airline)
	{
		airline.currentPotentialIncome = 0;
		foreach (var contract in airline.availableContracts)
		{
			if (contract.state == Contract.State.signed)
			{
				airline.currentPotentialIncome += contract.settings.approximateIncome;
			}
		}
	}

	/// <summary>
	/// Counts signed contracts and sums the flight sequences the player can schedule. That sum
	/// covers proposed or signed, non-OnDemand contracts unlocked this year. Also counts the
	/// flights the next tier would add.
	/// </summary>
	private void UpdateContractStates(Airline airline)
	{
		int signedContracts = 0;
		airline.flightsCanBeScheduled = 0;

		foreach (var contract in airline.availableContracts)
		{
			if (contract.state == Contract.State.signed)
			{
				++signedContracts;
			}

			if (contract.state == Contract.State.proposed || contract.state == Contract.State.signed)
			{
				if (contract.settings.scheduleType != Settings.ScheduleType.OnDemand &&
					m_contractsManager.IsUnlockedIn(contract.settings, TimeManager.CurrentYear))
				{
					airline.flightsCanBeScheduled += contract.settings.flightSequences.Count;
				}
			}
		}

		airline.newFlights = GetCountFor(airline, airline.nextTierNumber);

		airline.signedContracts = signedContracts;
	}

	/// <summary>
	/// Copies flight-editor values onto tier settings matched by airline, era and number, using the
	/// first match. Unmatched tiers stay unchanged, and applyIncome is passed through to Apply.
	/// </summary>
	public static void ApplyFESettings(IEnumerable<Settings.AirlineTierSettings> tierSettings, List<Settings.AirlineTierFlightEditorSettings> feTiers, bool applyIncome = true)
	{
		foreach (var tier in tierSettings)
		{
			var index = feTiers.FindIndex(x => x.airlineName == tier.airlineName && x.era == tier.era && x.number == tier.number);
			if (index >= 0)
			{
				tier.Apply(feTiers[index], applyIncome);
			}
		}
	}

	/// <summary>
	/// Strictly above the ceiling: 100 signed plus 50 against 140 is reached, and against 150 it is
	/// not. The ceiling is taken at the airline's current tier level.
	/// </summary>
	private bool IsIncomeLimitReached(Airline airline, int income)
	{
		return airline.currentPotentialIncome + income > m_incomeCounter.GetIncome(airline.name, TimeManager.CurrentYear, airline.currentTierNumber);
	}

	/// <summary>
	/// Clamps the era to finalEra, then finds the first setting for that era and level. Returns
	/// null for an unknown airline, no match, or a zero targetIncome.
	/// </summary>
	private Settings.AirlineTierSettings GetSettingsFor(Airline airline, int eraNumber, int tierLevel)
	{
		var glblSett = DependencyResolver.Get<GlobalSettingsManager>();
		if (eraNumber > glblSett.finalEra)
		{
			eraNumber = glblSett.finalEra;
		}

		List<Settings.AirlineTierSettings> tierSettingsList;
		if (!airlineTierSettings.TryGetValue(airline.name, out tierSettingsList))
		{
			return null;
		}

		var settings = tierSettingsList.Find(x => x.era == eraNumber && x.number == tierLevel);

		// A tier with zero target income is treated as absent everywhere this is called.
		if (settings != null && settings.targetIncome == 0)
		{
			settings = null;
		}

		return settings;
	}

	/// <summary>
	/// Accumulates until DayChanged moves it into earnedTotal.
	/// </summary>
	public void AddAirlineIncome(string airlineName, float income)
	{
		airlines[airlineName].earnedToday += income;
	}

	/// <summary>
	/// Flights with no known contract or airline are ignored; delayed flights count as both served
	/// and delayed.
	/// </summary>
	public void FlightIsOver(FlightStatistics stats)
	{
		Contract contract;
		Airline airline;
		if (m_contractsManager.contractsByFlights.TryGetValue(stats.flightId, out contract) &&
			airlines.TryGetValue(contract.settings.companyName, out airline))
		{
			airline.flightsServed++;
			airline.moneyEarned += stats.income;
			if (stats.state == FlightStatistics.State.Delayed)
			{
				airline.flightsDelayed++;
			}
		}
	}

	public void FlightAdded(FlightStatistics stats)
	{
		Contract contract;
		Airline airline;
		if (m_contractsManager.contractsByFlights.TryGetValue(stats.flightId, out contract) &&
			airlines.TryGetValue(contract.settings.companyName, out airline))
		{
			airline.flightsAttempted++;
		}
	}

	/// <summary>
	/// An outdated flight can change signed income and schedulable counts, so both are recomputed.
	/// </summary>
	public void FlightOutdated(FlightStatistics stats)
	{
		Contract contract;
		Airline airline;
		if (m_contractsManager.contractsByFlights.TryGetValue(stats.flightId, out contract) &&
			airlines.TryGetValue(contract.settings.companyName, out airline))
		{
			UpdateSignContractIncome(airline);
			UpdateContractStates(airline);
		}
	}

	public void DayHasPassed()
	{
	}

	public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
	{
		interpreter.AddGroup("Airlines and tiers");
		interpreter.AddCommand("airline_list", () =>
		{
			foreach (var airlineName in airlines.Keys)
			{
				Debug.Log(airlineName);
			}
		}, "lists all the airlines");

		// Reruns the full refresh for one airline and then notifies AirlineUpdated observers.
		interpreter.AddCommand<string>("airline_update", (airlineName) =>
		{
			Airline airline;
			if (airlines.TryGetValue(airlineName, out airline))
			{
				var year = TimeManager.CurrentYear;
				RefreshAvailableContractsForYear(airline, TimeManager.CurrentYear);
				UpdateSignContractIncome(airline);
				UpdateNextTierAvailability(airline);
				UpdateTierInfo(airline);
				UpdateContractStates(airline);
				UpdateTierStats(airline, year);

				ObserversManager<AirlinesManager.IObserver>.ForEach(observer => observer.AirlineUpdated(airline));
			}
			else
			{
				Debug.LogError("Can't find an airline " + airlineName);
			}
		}, "update airlineInfo", interpreter.ListCompletion(() => airlines.Keys.ToList()));

		interpreter.AddCommand<string>("airline_show", (airlineName) =>
		{	
			Airline airline;
			if (airlines.TryGetValue(airlineName, out airline))
			{
				Debug.Log(string.Format("available flights: {0}", airline.availableContracts.Count));
				Debug.Log(string.Format("requested flights: {0}", airline.availableContracts.Count - airline.signedContracts));
				Debug.Log(string.Format("scheduled flights: {0}", airline.signedContracts));
				Debug.Log(string.Format("rating : {0}", airline.rating));
				Debug.Log(string.Format("earned : {0}", airline.moneyEarned));

				Debug.Log("fleet :");
				foreach (var aircraft in airline.fleet)
				{
					Debug.Log(string.Format("{0}: {1}", aircraft.airplane, aircraft.count));
				}

				var currenrEra = m_eraManager.currentEra;

				Debug.Log("Tiers : ");
				List<Settings.AirlineTierSettings> tiersSett;
				if (airlineTierSettings.TryGetValue(airlineName, out tiersSett))
				{
					// Lists current-era tiers by number with the current one in parentheses, for
					// example " 1  (2)  3 ".
					var lstSett = tiersSett.Where(x => x.era == currenrEra).OrderBy(x => x.number).ToList();
					StringBuilder sb = new StringBuilder();

					foreach (var sett in lstSett)
					{
						if (sett.number == airline.currentTierNumber)
						{
							sb.Append(string.Format(" ({0}) ", sett.number));
						}
						else
						{
							sb.Append(string.Format(" {0} ", sett.number));
						}
					}

					Debug.Log(sb);
				}

				if (airline.nextTier != null)
				{
					Debug.Log(airline.nextTier);
				}
				else
				{
					Debug.Log("no current tier");
				}
			}
			else
			{
				Debug.LogWarning("no airline with the name \"" + airlineName + "\" has been found");
			}
		}, "show airline info", interpreter.ListCompletion(() => airlines.Keys.ToList()));
	}

	/// <summary>
	/// Moves the day's income into the running total and clears it for the next day.
	/// </summary>
	public void DayChanged()
	{
		foreach (var a in airlines.Values)
		{
			a.earnedTotal += a.earnedToday;
			a.earnedToday = 0f;
		}
	}

	public void YearChanged(int oldYear, int newYear)
	{
		List<string> airlinesWithNewContracts = new List<string>();

		// On an era change, the workflow cost moves from the old era's tier settings to the new
		// era's for tiers 1 up to the current one. Example: a tier costing 5 in the old era and
		// 8 in the new one raises the cost by 3. The next tier is then rebuilt from the new era.
		if (m_activeEra != m_eraManager.currentEra)
		{
			var currEra = m_activeEra;
			m_activeEra = m_eraManager.currentEra;
			// Summed over all airlines and applied to workFlowCost once after the loop.
			int workflowDelta = 0;

			foreach (var airline in airlines.Values)
			{
				for (int tier = 1; tier <= airline.currentTierNumber; ++tier)
				{
					var currSetting = GetSettingsFor(airline, currEra, tier);
					if (currSetting != null)
					{
						workflowDelta -= currSetting.workflow;
					}

					currSetting = GetSettingsFor(airline, m_activeEra, tier);
					if (currSetting != null)
					{
						workflowDelta += currSetting.workflow;
					}
				}

				// The next tier is rebuilt from the new era, which resets its progress flags.
				SetNextTier(airline, m_activeEra, airline.nextTierNumber);
			}

			m_financeManager.workFlowCost += workflowDelta;
		}

		// Incomes and the counter are refreshed before any airline, because the income-limit test
		// reads both.
		UpdatePotentialIncomes();

		foreach (var airline in airlines.Values)
		{
			if (RefreshAvailableContractsForYear(airline, newYear))
			{
				airlinesWithNewContracts.Add(airline.name);
			}

			UpdateContractStates(airline);
			UpdateTierInfo(airline);
			UpdateTierStats(airline, newYear);
			UpdateNextTierAvailability(airline);
		}

		m_contractsManager.RequestContractStateUpdate(ContractsManager.SignableState.unassigned); //update contract schedule type

		// Only airlines whose list gained a contract id are announced and updated.
		if (airlinesWithNewContracts.Count > 0)
		{
			NewContractListener(airlinesWithNewContracts);

			foreach (var airlineName in airlinesWithNewContracts)
			{
				ObserversManager<AirlinesManager.IObserver>.ForEach(observer => observer.AirlineUpdated(airlines[airlineName]));
			}
		}
	}

	public void PlayerBalanceChanged(float newBalance) { }

	public void PlayerRatingChanged(float newRating) { }

	/// <summary>
	/// Free workflow changed, so each airline's EnoughWorkflow flag and unlock check are
	/// re-evaluated.
	/// </summary>
	public void WorkflowChanged(int workFlowCost, int currentWorkFlow)
	{
		foreach (var airline in airlines.Values)
		{
			UpdateNextTierAvailability(airline);
		}
	}

	public void NewPaymentOrIncome(float value, string category, bool silent) { }

	/// <summary>
	/// Serializable command that raises one airline to m_tierLevel. It charges that tier's
	/// workflow, pays its sign bonus and builds the following tier.
	/// </summary>
	[Serializable]
	public class UnlockTierCommand : ICommand
	{
		private readonly string m_airlineName;
		private readonly int m_tierLevel;

		public UnlockTierCommand(string airline, int tierLevel)
		{
			m_airlineName = airline;
			m_tierLevel = tierLevel;
		}

		/// <summary>
		/// Allowed only when the airline exists, the tier has usable settings in the current era,
		/// and free workflow covers the tier's workflow.
		/// </summary>
		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			var manager = DependencyResolver.Get<AirlinesManager>();
			var eraManager = manager.m_eraManager;
			var financeManager = manager.m_financeManager;
			Airline airline;
			if (!manager.airlines.TryGetValue(m_airlineName, out airline))
			{
				reason = new CommandBlocker(CommandBlocker.Reason.ObjectNotFound, "No airline with this name");
				return false;
			}

			var settings = manager.GetSettingsFor(airline, eraManager.currentEra, m_tierLevel);
			if (settings == null)
			{
				reason = new CommandBlocker(CommandBlocker.Reason.ObjectNotFound, "No airline with this name");
				return false;
			}

			if (financeManager.freeWorkflow < settings.workflow)
			{
				reason = new CommandBlocker(CommandBlocker.Reason.NotEnoughResources, LocalizationManager.GetLocalized("NOT_ENOUGH_WORKFLOW_POINTS_TEXT"));
				return false;
			}

			reason = CommandBlocker.NoBlockers;
			return true;
		}

		/// <summary>
		/// Execute expects CanBeDone to have passed, because settings from the current era is
		/// dereferenced below. Does nothing for an unknown airline.
		/// </summary>
		public void Execute(IBlackBoard commandBoard)
		{
			Airline airline;
			var manager = DependencyResolver.Get<AirlinesManager>();
			var contractsManager = manager.m_contractsManager;
			var eraManager = manager.m_eraManager;
			var financeManager = manager.m_financeManager;

			if (manager.airlines.TryGetValue(m_airlineName, out airline))
			{
				// Set first so the refresh below admits contracts up to the new tier and uses its
				// ceiling.
				airline.currentTierNumber = m_tierLevel;
				var year = TimeManager.CurrentYear;

				List<Contract> airlineContracts;
				if (manager.m_contractsByAirline.TryGetValue(m_airlineName, out airlineContracts))
				{
					foreach (var contractSettings in airlineContracts)
					{
						if (contractsManager.IsUnlockedIn(contractSettings.settings, year) &&
							ContractsManager.GetEraAndTierLevel(contractSettings.settings.tierNumber).tierLevel == m_tierLevel)
						{
							// OnDemand contracts wait archived, as tier 0 ones start, so the refresh
							// below signs them.
							contractSettings.state = contractSettings.settings.scheduleType == Settings.ScheduleType.OnDemand ? Contract.State.archived : Contract.State.proposed;
						}
					}
				}

				// The old next tier is deactivated before it is replaced.
				airline.nextTier?.Deactivate();

				var settings = manager.GetSettingsFor(airline, eraManager.currentEra, m_tierLevel);

				var nextSettings = manager.GetSettingsFor(airline, eraManager.currentEra, m_tierLevel + 1);
				if (nextSettings != null)
				{
					var nextTier = new Airline.Tier();
					airline.nextTier = nextTier;
					airline.nextTierState = Airline.NextTierState.Exists;
					airline.nextTier.Activate(nextSettings, manager.UpdateNextTierAvailability);
				}
				else
				{
					airline.nextTier = null;
					airline.nextTierState = Airline.NextTierState.None;
				}


				// Incomes must be current before the refresh, and the refresh must precede the
				// fleet, counts and stats that read its lists.
				manager.UpdatePotentialIncomes();
				manager.RefreshAvailableContractsForYear(airline, year);
				manager.UpdateTierInfo(airline);
				manager.UpdateContractStates(airline);
				manager.UpdateTierStats(airline, year);

				// The unlocked tier's workflow joins the running workflow cost, which
				// CanSignAirline and free workflow both depend on.
				financeManager.workFlowCost += settings.workflow;
				string eventExplanation = string.Format(LocalizationManager.GetLocalized("SIGNED_TIER_STRING"), airline.name);
				financeManager.AddFunds(settings.signBonus, FinanceManager.IncomeCategory.ContractSign, eventExplanation);

				ObserversManager<AirlinesManager.IObserver>.ForEach(observer => observer.AirlineUpdated(airline));
				const ContractsManager.SignableState updateState = ContractsManager.SignableState.proposed | ContractsManager.SignableState.assigned;
				// Asks the contracts manager to update proposed or assigned contracts of this
				// airline at or below the new tier.
				contractsManager.UpdateWithFilter(updateState, (x) => x.settings.companyName == airline.name && ContractsManager.GetEraAndTierLevel(x.settings.tierNumber).tierLevel <= m_tierLevel);
			}
		}

		public void UpdateData(IBlackBoard commandBoard) { }
	}
}
