/*
 * Keeps game statistics of several kinds: per-type counters for staff, buildings, flights and
 * passengers, held in a snapshot that is saved and restored with the game; named lists of session
 * statistics; a ramp readiness tally pushed to listeners; and observable int and float value
 * holders. Staff and building counter changes are followed by notifying the statistic observers.
 * Value holders come from type tables set up in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix;
using DrateLix.Utilities;
using UnityEngine.Assertions;

// huge class grouping methods and storing data related to game statistics

public class StatisticsManager : BaseStatiscticManager<MetricType>, ISaveData
{
    public interface IStatisticObserver
    {
        void VehicleBought(string type);
        void VehicleSold(string type);
        void StaffHired(string type);
        void StaffFired(string type);
        void BuildingBought(string type);
        void BuildingSold(string type);
        void BuildingMoved(string type);
        void BuildingUpgraded(string from, string to);
    }

    private SessionStatisticManager m_sessionStatistics;

	/// <summary>
	/// Returns the net count from two counters; for example, 5 hired and 2 fired gives 3.
	/// </summary>
	public int StaffCount(string staffType) {
	    return GetMetric(MetricType.StaffHired, staffType) - GetMetric(MetricType.StaffFired, staffType);
    }

	/// <summary>
	/// The counter is raised before the observers run.
	/// </summary>
	public void HireStaff(string staffType) {
	    IncreaseMetricBy(MetricType.StaffHired, staffType, 1);
        ObserversManager<IStatisticObserver>.ForEach((notifier) => notifier.StaffHired(staffType));
        ObserversManager<IStatisticObserver>.ForEach((notifier) => notifier.VehicleBought(staffType));
    }

    public void BuildingMoved(string settingsId) {
        IncreaseMetricBy(MetricType.BuildingMoved, settingsId, 1);
        ObserversManager<IStatisticObserver>.ForEach((notifier) => notifier.BuildingMoved(settingsId));
    }

    public void BuildingUpgraded(string from, string to) {
        // Counted under the source type only; the target type is passed on to the observers.
        IncreaseMetricBy(MetricType.BuildingUpgraded, from, 1);
        ObserversManager<IStatisticObserver>.ForEach((notifier) => notifier.BuildingUpgraded(from, to));
    }

    public void FireStaff(string staffType) {
		IncreaseMetricBy(MetricType.StaffFired, staffType, 1);
        ObserversManager<IStatisticObserver>.ForEach((notifier) => notifier.StaffFired(staffType));
        ObserversManager<IStatisticObserver>.ForEach((notifier) => notifier.VehicleSold(staffType));
    }

	public int BuildingCount(string buildingType) {
		return GetMetric(MetricType.BuildingBought, buildingType) - GetMetric(MetricType.BuildingSold, buildingType);
	}

	public void BuyBuilding(string buildingType) {
        IncreaseMetricBy(MetricType.BuildingBought, buildingType, 1);
        ObserversManager<IStatisticObserver>.ForEach((notifier) => notifier.BuildingBought(buildingType));
    }
	
	public void RemoveBuilding(string buildingType) {
        IncreaseMetricBy(MetricType.BuildingSold, buildingType, 1);
        ObserversManager<IStatisticObserver>.ForEach((notifier) => notifier.BuildingSold(buildingType));
    }

    /// <summary>
    /// The metric key is the enum name plus "Service", and the amount is truncated toward zero, so
    /// 12.9 adds 12.
    /// </summary>
    public void EarnedMoney(ServiceType serviceType, float amount) {
        string serviceName = serviceType + "Service";

        IncreaseMetricBy(serviceName, (int) amount);
    }

    /// <summary>
    /// Each call raises three counters: one per airline, one per airplane name, and a total under
    /// the empty key.
    /// </summary>
    public void AirplaneServed(string name, string airlineName) {
        IncreaseMetricBy(MetricType.AirplanesServed, airlineName, 1);
        IncreaseMetricBy(MetricType.AirplanesServed, string.Empty, 1);
        IncreaseMetricBy(MetricType.AirplanesServed, name, 1);
    }

    public void AirplaneLanded(string flightName, string airlineName) {
        IncreaseMetricBy(MetricType.FlightLanded, airlineName, 1);
        IncreaseMetricBy(MetricType.FlightLanded, flightName, 1);
        IncreaseMetricBy(MetricType.FlightLanded, string.Empty, 1);
    }

    /// <summary>
    /// Flight types other than Inbound and Outbound are not counted.
    /// </summary>
    public void PassengersServed(FlightData.Type type, int count) {
        switch (type) {
            case FlightData.Type.Inbound:
                IncreaseMetricBy(MetricType.InboundPaxServed, string.Empty, count);
                break;
            case FlightData.Type.Outbound:
                IncreaseMetricBy(MetricType.OutboundPaxServed, string.Empty, count);
                break;
        }
    }

    //ISaveData

    public void NewGame(GameSetup gameSetup) {
        m_statistic = new StatisticSnapShot();
    }

    public void SaveGame(SaveData saveData) {
        saveData.statistic = m_statistic;
    }

    /// <summary>
    /// Session statistics are persisted and then emptied, so the loaded game starts with fresh
    /// session lists.
    /// </summary>
    public void PrepareToLoadGame() {
        m_sessionStatistics.SaveSessionStatistics();
        m_sessionStatistics.Clear();
    }

    /// <summary>
    /// A save without statistics falls back to an empty snapshot.
    /// </summary>
    public void LoadGame(SaveData saveData) {
        if (saveData.statistic != null) {
            m_statistic = saveData.statistic;
        } else {
            m_statistic = new StatisticSnapShot();
        }
    }

    public void Loaded(SaveData saveData) { }

    public void NewGameLoaded(GameSetup gameSetup) { }

    // Session Statistics

    public void AddPassengerStats(OutboundPaxStatistics paxStat) {
        AddStatistics("outbound_passenegers", paxStat);
    }

    /// <summary>
    /// Calls the action on each stored entry under that name; an unknown name does nothing.
    /// </summary>
    public void ForEach<T>(string name, Action<T> action) where T : class, ISessionStatistics {
        List<T> sessionStatistics;
        if (m_sessionStatistics.TryGet(name, out sessionStatistics)) {
            sessionStatistics.ForEach(action);
        }
    }

    public void AddStatistics(string name, ISessionStatistics sessionStatistic) {
        m_sessionStatistics.Add(name, sessionStatistic);
    }

    // Ramps

    Dictionary<ulong, ConnectionStatus> m_rampConnectionStatus = new Dictionary<ulong, ConnectionStatus>();
    /// <summary>
    /// Listeners receive (fully connected ramps, total ramps) on every ramp change.
    /// </summary>
    List<Action<int, int>> m_rampListeners = new List<Action<int, int>>();

    /// <summary>
    /// These are flags: a ramp counts as connected only when both Arrival and Departure are set,
    /// which equals All.
    /// </summary>
    enum ConnectionStatus { None = 0, Arrival = 1 << 0, Departure = 1 << 1, All = (1 << 0) | (1 << 1) }

    public int totalRamps { get { return m_rampConnectionStatus.Count; } }
    /// <summary>
    /// Returns a new list, so callers can change it without touching the tally.
    /// </summary>
    public List<ulong> allRampsIds {
        get {
            ulong[] ids = new ulong[m_rampConnectionStatus.Count];
            m_rampConnectionStatus.Keys.CopyTo(ids, 0);
            return new List<ulong>(ids);
        }
    }

    public void AddRampListener(Action<int, int> rampListener) {
        m_rampListeners.Add(rampListener);
    }

    public void RemoveRampListener(Action<int, int> rampListener) {
        m_rampListeners.Remove(rampListener);
    }

    /// <summary>
    /// Dictionary.Add throws on a duplicate id. A new ramp starts with no connection.
    /// </summary>
    public void AddRamp(ulong id) {
        m_rampConnectionStatus.Add(id, ConnectionStatus.None);
        UpdateListeners();
    }

    public void RemoveRamp(ulong id) {
        m_rampConnectionStatus.Remove(id);
        UpdateListeners();
    }

    /// <summary>
    /// A connected exit sets Arrival and a connected entrance sets Departure. The indexer also
    /// inserts an id that was never added.
    /// </summary>
    public void SetRampConnectedStatus(ulong id, bool exitConnected, bool entranceConnected) {
        ConnectionStatus status = ConnectionStatus.None;

        if (exitConnected) status |= ConnectionStatus.Arrival;
        if (entranceConnected) status |= ConnectionStatus.Departure;

        m_rampConnectionStatus[id] = status;
        UpdateListeners();
    }

    /// <summary>
    /// Link and mode changes alter no stored status; they only push the current tally again.
    /// </summary>
    public void RampLinkChanged(ulong id) {
        UpdateListeners();
    }

    public void RampModeChanged(ulong id) {
        UpdateListeners();
    }

    /// <summary>
    /// Example: statuses All, Arrival and None send (1, 3). Listeners are invoked from a copy, so a
    /// callback can add or remove listeners without disturbing the loop.
    /// </summary>
    void UpdateListeners() {
        int connected = 0, total = m_rampConnectionStatus.Count;

        foreach (var status in m_rampConnectionStatus.Values) {
            if (status == ConnectionStatus.All) connected++;
        }

        List<Action<int, int>> list = new List<Action<int, int>>(m_rampListeners);
        list.ForEach(x => x.Invoke(connected, total));
    }

    // ValueHolders

    public class ValueHolder<T> where T : IComparable {

        private T m_value;
        /// <summary>
        /// This is the same list instance stored in the manager's type table, so AddListener and
        /// RemoveListener change who the setter notifies.
        /// </summary>
        private List<Listener> m_listeners;
        private Func<T> m_update;

        public delegate void Listener(T value);
        public delegate T Dictator();

        /// <summary>
        /// Every assignment notifies every listener, even when the value is unchanged.
        /// </summary>
        public T value {
            get { return m_value; }
            set {
                m_value = value;
                foreach (Listener listener in m_listeners) {
                    listener(m_value);
                }
            }
        }

        public ValueHolder(T initial, Func<T> update) : this(initial, update, new List<Listener>()) {}

        public ValueHolder(T initial, Func<T> update, List<Listener> listeners) {
            this.m_listeners = listeners;
            this.m_value = initial;
            this.m_update = update;
        }

    }

    /// <summary>
    /// Stores the holder's listener list under the holder in the table for T. Holders are keyed by
    /// reference, since ValueHolder does not override equality. Returns null for any T without a
    /// table; the constructor creates tables only for int and float.
    /// </summary>
    private ValueHolder<T> CreateValueHolder<T>(T initial, Func<T> update) where T : IComparable {
        object listeners;
        if (m_megaDictionary.TryGetValue(typeof(T), out listeners)) {
            Dictionary<ValueHolder<T>, List<ValueHolder<T>.Listener>> _listeners = listeners as Dictionary<ValueHolder<T>, List<ValueHolder<T>.Listener>>;
            List<ValueHolder<T>.Listener> list = new List<ValueHolder<T>.Listener>();
            var valueHolder = new ValueHolder<T>(initial, update, list);
            _listeners.Add(valueHolder, list);
            return valueHolder;
        }
        return null;
    }

    public void AddDictator<T>(ValueHolder<T> valueHolder, ValueHolder<T>.Dictator listener) where T : IComparable {
    }

    /// <summary>
    /// Does nothing when T has no table or when the holder was not made by CreateValueHolder.
    /// </summary>
    public void AddListener<T>(ValueHolder<T> valueHolder, ValueHolder<T>.Listener listener) where T : IComparable {
        object listeners;
        List<ValueHolder<T>.Listener> l;

        if (m_megaDictionary.TryGetValue(typeof(T), out listeners) && (listeners as Dictionary<ValueHolder<T>, List<ValueHolder<T>.Listener>>).TryGetValue(valueHolder, out l)) {
            l.Add(listener);
        }

    }

    public void RemoveListener<T>(ValueHolder<T> valueHolder, ValueHolder<T>.Listener listener) where T : IComparable {
        object listeners;
        List<ValueHolder<T>.Listener> l;

        if (m_megaDictionary.TryGetValue(typeof(T), out listeners) && (listeners as Dictionary<ValueHolder<T>, List<ValueHolder<T>.Listener>>).TryGetValue(valueHolder, out l)) {
            l.Remove(listener);
        }
    }

    Dictionary<System.Type, object> m_megaDictionary = new Dictionary<Type, object>();

    /// <summary>
    /// The type tables must exist before CreateInteractiveValues runs, or the holders would come
    /// back null. Building the manager also resolves RunwaysManager and OperationalManager at that
    /// moment.
    /// </summary>
    public StatisticsManager(string statisticsFolder) {
        m_sessionStatistics = new SessionStatisticManager(statisticsFolder);
        m_megaDictionary.Add(typeof(int), new Dictionary<ValueHolder<int>, List<ValueHolder<int>.Listener>>());
        m_megaDictionary.Add(typeof(float), new Dictionary<ValueHolder<float>, List<ValueHolder<float>.Listener>>());
        CreateInteractiveValues();
    }

    private void CreateInteractiveValues() {

        RunwaysManager cpManager = DependencyResolver.Get<RunwaysManager>();
        OperationalManager opManager = DependencyResolver.Get<OperationalManager>();

        // Both holders start at 0. Their functions compute the runway count, and the runway count
        // times the current base maxOps; for example, 3 runways at 20 ops give 60.
        workingRunways = CreateValueHolder<int>(0, () => cpManager.GetRunWays().Count);
        currentMaxOps = CreateValueHolder<int>(0, () => cpManager.GetRunWays().Count * opManager.GetCurrentBaseOps().maxOps);
    }

    public ValueHolder<int> currentMaxOps;
    public ValueHolder<int> currentMaxOpsDiff;
    public ValueHolder<int> workingRunways;
}
