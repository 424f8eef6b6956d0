/*
 * Models an airline with a rating, a current tier number, flight and earnings counters, and a
 * nested Tier that watches a list of quest tasks. A Tier resolves its tasks through QuestManager,
 * subscribes to them on Activate and reports the airline name once all of them are completed.
 * Deactivate unsubscribes only the incomplete tasks. The airline persists itself as an
 * AirlineEntity snapshot of its counters, rating, tier number and next-tier state. The contract
 * lists, fleets, visual data and nextTier are not part of that snapshot.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DrateLix.Utilities;

public class Airline : ISavable
{
    /// <summary>
    /// A tier's progress is the completion of its tasks. fleetSize counts the contract ids it
    /// holds, and workflowCost comes straight from its settings.
    /// </summary>
    public class Tier : ITaskListener
    {
        public Settings.AirlineTierSettings settings;
        public List<ITask> tasks = new List<ITask>();
        public List<string> contracts = new List<string>();

        public int fleetSize => contracts.Count;
        public int workflowCost => settings.workflow;

        public string savableName => "Tier";

        public void Deactivate()
        {
            m_listener = null;
            foreach (var task in tasks) {
                if (!task.IsCompleted) {
                    task.RemoveListener(this);
                    task.Deactivate();
                }
            }
        }

        private Action<string> m_listener;
        /// <summary>
        /// Rebuilds the task list only when its length differs from the configured task names, so a
        /// populated list of matching size is kept. It then subscribes to and activates every task
        /// and checks completion straight away, so a tier whose tasks are already done fires the
        /// listener during activation.
        /// </summary>
        public void Activate(Settings.AirlineTierSettings airlineTierSettings, Action<string> listener)
        {
            settings = airlineTierSettings;

            var questManager = DependencyResolver.Get<QuestManager>();

            if (tasks == null || tasks.Count != airlineTierSettings.tasksNames.Count) {
                tasks = new List<ITask>();
                foreach (var taskName in airlineTierSettings.tasksNames) {
                    tasks.Add(questManager.GetTask(taskName));
                }
            }

            m_listener = listener;

            foreach (var task in tasks) {
                task.AddListener(this);
                task.Activate();
            }
            TryComplete();
        }

        /// <summary>
        /// Clears m_listener before invoking it, so the airline name is reported at most once per
        /// Activate even when several task updates arrive.
        /// </summary>
        private void TryComplete()
        {
            if (AreTaskCompleted()) {
                var listener = m_listener;
                m_listener = null;
                listener?.Invoke(settings.airlineName);
            }
        }

        public void TaskUpdated(ITask task)
        {
            if (task.IsCompleted) {
                TryComplete();
            }
        }

        /// <summary>
        /// Resolves tasks the same way as Activate but neither subscribes nor activates them, so no
        /// completion callback can fire from here.
        /// </summary>
        public void ApplySettings(Settings.AirlineTierSettings airlineTierSettings)
        {
	        settings = airlineTierSettings;

	        var questManager = DependencyResolver.Get<QuestManager>();

	        if (tasks == null || tasks.Count != airlineTierSettings.tasksNames.Count) {
		        tasks = new List<ITask>();
		        foreach (var taskName in airlineTierSettings.tasksNames) {
			        tasks.Add(questManager.GetTask(taskName));
		        }
	        }
        }

        /// <summary>
        /// ANDs IsCompleted over all tasks, so an empty task list counts as completed.
        /// </summary>
        private bool AreTaskCompleted()
        {
            var isOpened = true;

            foreach (var task in tasks) {
                isOpened &= task.IsCompleted;
            }

            return isOpened;
        }

        /// <summary>
        /// Builds debug text. Only tasks that are Task instances get a name line, and each contract
        /// id is looked up through ContractsManager before it is formatted.
        /// </summary>
        public override string ToString() {
	        StringBuilder sb = new StringBuilder();
	        sb.AppendFormat("Tier #{0}\n", settings.number);
	        sb.AppendLine("tasks:");
	        if (tasks != null) {
		        foreach (var task in tasks) {
			        sb.Append('\t');
			        var simpleTask = task as Task;
			        if (simpleTask != null) {
				        sb.AppendLine($"{task} {simpleTask.settings.name}");
			        }
		        }
	        }

	        sb.AppendLine("contracts:");
	        var contractManager = DependencyResolver.Get<ContractsManager>();
	        var airlinesManager = DependencyResolver.Get<AirlinesManager>();
	        foreach (var contract in contracts) {
		        sb.Append('\t');
		        var contractObj = contractManager.FindContractById(contract, false);
		        sb.AppendLine($"{ContractsManager.GetContractString(contractObj, airlinesManager)}");
	        }
	        return sb.ToString();
        }
    }

    /// <summary>
    /// These are bit flags, so nextTierState can hold several conditions at once; for example,
    /// Exists | Shown equals 5.
    /// </summary>
    [Flags]
    public enum NextTierState
    {
        None = 0,
        Exists = 1 << 0,
        PreviousFlightsScheduled = 1 << 1,
        Shown = 1 << 2,
        EnoughWorkflow = 1 << 3,
        HasFlights = 1 << 4,
        TasksCompleted = 1 << 5
    }

    /// <summary>
    /// Serializable snapshot of the persisted airline fields. The constructor reads them from an
    /// Airline, and Apply writes the same set back.
    /// </summary>
    [Serializable]
    private class AirlineEntity : GlobalEntity
    {
        string m_name;
        int m_currentTier;
        NextTierState m_nextTierState;
        FinanceManager.Rating m_newRating;
        public int flightsServed;
        public int flightsDelayed;
        public int flightsAttempted;
        public float earningsTotal;
        public float earningsToday;
        public AirlineEntity(Airline airline)
        {
            m_name = airline.name;
            m_newRating = airline.m_rating;
            m_currentTier = airline.currentTierNumber;
            m_nextTierState = airline.nextTierState;
            flightsServed = airline.flightsServed;
            flightsDelayed = airline.flightsDelayed;
            flightsAttempted = airline.flightsAttempted;
            earningsToday = airline.earnedToday;
            earningsTotal = airline.earnedTotal;
        }

        public void Apply(Airline target)
        {
            target.name = m_name;
            target.m_rating = m_newRating;
            target.currentTierNumber = m_currentTier;
            target.flightsServed = flightsServed;
            target.flightsDelayed = flightsDelayed;
            target.flightsAttempted = flightsAttempted;
            target.nextTierState = m_nextTierState;
            target.earnedToday = earningsToday;
            target.earnedTotal = earningsTotal;
        }
    }
    
    public NextTierState nextTierState;
    public TierVisualData currentStats, nextStats;
    public string name;
    public List<Contract> availableContracts = new List<Contract>();
    public List<Contract> nextAvailableContracts = new List<Contract>();
    public List<(string airplane, int count)> fleet = new List<(string airplane, int count)>();
    public List<(string airplane, int count)> nextFleet = new List<(string airplane, int count)>();
    public int newFlights;
    public int signedContracts;
    public int maxPotentialIncome;
    public int currentPotentialIncome;
    public Tier nextTier;
    public int currentTierNumber;
    public int moneyEarned;
    public int flightsScheduled;
    public int flightsCanBeScheduled;
    public int flightsServed;
    public int flightsDelayed;
    public int flightsAttempted;
    public float earnedToday;
    public float earnedTotal;
    public int workflowCost;

    public struct TierVisualData
    {
        public int number;
        public int workflow;
        public int accFlightsCount;
        public int tierFlights;
        public int possibleIncomePerDay;
        public string description;
    }

    FinanceManager.Rating m_rating;
    public float rating => m_rating.rating;

    public int nextTierNumber => currentTierNumber + 1;
    /// <summary>
    /// HasFlag on the combined mask is true only when both the TasksCompleted and EnoughWorkflow
    /// bits are set, because None adds no bits.
    /// </summary>
    public bool canActivateNextTier => nextTierState.HasFlag(NextTierState.None | NextTierState.TasksCompleted | NextTierState.EnoughWorkflow);

    public Airline(GlobalEntity entity)
    {
        Load(entity);
    }

    /// <summary>
    /// Passes 1 as the Rating's second argument and starts at tier 0 unless another tier is given.
    /// </summary>
    public Airline(string name, float rating, int tier = 0)
    {
        this.name = name;
        m_rating = new FinanceManager.Rating(rating, 1);
        currentTierNumber = tier;
    }
    
    public void AdjustRating(float cancelAdjustingRating) {
        m_rating.AdjustDirectly(cancelAdjustingRating);
    }
    
    public void AddRating(float rating, float weight) {
        m_rating.AddRating(rating, weight);
    }

    public void PeriodChanged() {
        m_rating.AssessmentPeriodChanged();
    }

    public string savableName => "Airline";

    public void Create()
    {
    }

    public GlobalEntity Save()
    {
        return new AirlineEntity(this);
    }

    public void Loaded(GlobalEntity savedEntity)
    {
    }

    /// <summary>
    /// Expects an AirlineEntity as produced by Save, whose fields overwrite this airline's.
    /// </summary>
    public void Load(GlobalEntity savedEntity)
    {
        (savedEntity as AirlineEntity).Apply(this);
    }

    public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;
}
