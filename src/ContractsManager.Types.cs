using System;
using System.Collections.Generic;
using DrateLix.Game;
using DrateLix.Time;
using DrateLix.Utilities;
using Settings;

public partial class ContractsManager
{
    /// <summary>
    /// What is known about a contract's signing: its kind (proposed, assigned when every flight is on
    /// a stand, unassigned otherwise) and the requirements it misses. The flags also name what a
    /// requested update checks again.
    /// </summary>
    [Flags]
    public enum SignableState
    {
        None = 0,
        proposed = 1 << 0,
        assigned = 1 << 1,
        unassigned = 1 << 2,
        Outdated = 1 << 3,
        ScheduleLimitReached = 1 << 4,
        NoRamp = 1 << 5,
        NoRunway = 1 << 6,
        NotAllServices = 1 << 7,
        FacilityReq = 1 << 8,
        FlightsAndFacilitiesReq = 1 << 9,
        ResourceLine = 1 << 10,
        NoNeedResourceLine = 1 << 11,
        AnyContract = ~0
    }

    public enum RemovalReason
    {
        Accepted,
        Dismissed,
        Expired,
        Cancelled
    }

    public class AdditionalInfo
    {
        public SignableState signableState;
        public bool canBeSigned;
        public string reason;
    }

    public delegate void SignInfoChangedDelegate(AdditionalInfo info);

    /// <summary>
    /// One flight of a contract: where it stands and how many times it has flown since signing.
    /// </summary>
    [Serializable]
    public class FlightSequence
    {
        public enum State
        {
            untouched,
            unscheduled,
            scheduled,
            archived
        }

        public string flightId;
        public string contractId;
        public State state;
        public int attempted;
    }

    /// <summary>
    /// A flight in a stand's daily timetable, landing at time minutes after midnight.
    /// </summary>
    [Serializable]
    public class FlightSchedule
    {
        public string flightId;
        public int time;
    }

    public interface IContractsObserver
    {
        void ContractSigned(string contractId, string airline);
        void ContractCanceled(string contractId, string airline);
        void FlightScheduled(string flightId, string airline);
        void FlightUnscheduled(string flightId, string airline, bool wasScheduled);
        void FlightChanged(string flightId);
        void FlightAttempted(string flightId, int attemptsLeft);
    }

    public interface IContractsStatsObserver
    {
        void FlightAdded(FlightStatistics stats);
        void FlightIsOver(FlightStatistics stats);
        void FlightOutdated(FlightStatistics stats);
        void DayHasPassed();
    }

    public interface IVariableObserver
    {
        void MaxUnscheduledChanged(int newMaxUnscheduled);
    }

    public interface IOnDemandContracts
    {
        void AddContract(FlightSettings flightSettings, DateTime disappear);
        void RemoveContract(FlightSettings flightSettings, RemovalReason reason);
        void UpdateInfo();
        void RemoveAll();
    }

    /// <summary>
    /// Keeps the records of the flights of the last 24 hours, settles their penalties and ratings,
    /// and tells the stats observers.
    /// </summary>
    public class Archivarius
    {
        private readonly ContractsManager m_manager;
        internal List<FlightStatistics> stats = new List<FlightStatistics>();

        public Archivarius(ContractsManager manager)
        {
            m_manager = manager;
        }

        private static int minuteOfDay => (int)TimeManager.Now.TimeOfDay.TotalMinutes;

        /// <summary>
        /// Minutes since the recorded start: 1380 for a flight that started at 23:00 yesterday when
        /// it is 22:00 now.
        /// </summary>
        internal static int Age(FlightStatistics stat) => (TimeManager.DaysSinceBeginning() - stat.day) * kMinutesInDay + minuteOfDay - stat.actualStartTime;

        private static ulong RampOf(string flightId)
        {
            var dispatcher = DependencyResolver.Get<FlightDispatcherManager>().Get(flightId);
            return dispatcher?.timeSlot.entity.airlinerParkingEntity?.id ?? 0;
        }

        private int PlannedStart(string flightId) => m_manager.FindSchedule(flightId, out _)?.time ?? minuteOfDay;

        private static bool InProgress(FlightStatistics stat) => stat.state == FlightStatistics.State.InProgress || stat.state == FlightStatistics.State.InProgressDelayed;

        private FlightStatistics Running(string flightId) => stats.FindLast(x => x.flightId == flightId && InProgress(x));

        private void Rate(FlightSettings settings, float rating)
        {
            DependencyResolver.Get<FinanceManager>().AddContractRating(m_manager.contractsByFlights[settings.flightId].contractId, rating, settings.assesmentWeight);
            DependencyResolver.Get<AirlinesManager>().AddRating(settings.airlineName, rating, settings.assesmentWeight);
        }

        private static void Pay(float penalty)
        {
            if (penalty > 0)
            {
                DependencyResolver.Get<FinanceManager>().WithdrawFunds(penalty, FinanceManager.ExpenceCategory.Penalties);
            }
        }

        public void FlightArrived(string flightId)
        {
            var stat = FlightStatistics.CreateServed(FlightSettingsOf(flightId), 0, RampOf(flightId), PlannedStart(flightId), minuteOfDay);
            stats.Add(stat);
            ObserversManager<IContractsStatsObserver>.ForEach(x => x.FlightAdded(stat));
        }

        /// <summary>
        /// A late flight pays its base penalty plus the delay penalty per minute.
        /// </summary>
        public void FlightServed(string flightId, int delay, float rating, float gained, List<IAirlinerService> services)
        {
            var settings = FlightSettingsOf(flightId);
            var stat = Running(flightId);
            if (stat == null)
            {
                stats.Add(stat = FlightStatistics.CreateServed(settings, gained, RampOf(flightId), PlannedStart(flightId), minuteOfDay));
            }
            float penalty = delay > 0 ? settings.basePenalty + settings.delayPenalty * delay : 0f;
            Pay(penalty);
            stat.UpdateInfo(settings, gained, delay, Age(stat), penalty, true);
            Rate(settings, rating);
            ObserversManager<IContractsStatsObserver>.ForEach(x => x.FlightIsOver(stat));
        }

        /// <summary>
        /// A flight that cannot be served pays its base penalty.
        /// </summary>
        public void FlightCanceled(string flightId, float rating)
        {
            var settings = FlightSettingsOf(flightId);
            Pay(settings.basePenalty);
            Rate(settings, rating);
            var stat = Running(flightId);
            if (stat != null)
            {
                stat.state = FlightStatistics.State.Cancelled;
                stat.penalties = settings.basePenalty;
                ObserversManager<IContractsStatsObserver>.ForEach(x => x.FlightIsOver(stat));
                return;
            }
            stat = FlightStatistics.CreateCanceled(settings, RampOf(flightId), PlannedStart(flightId), settings.basePenalty);
            stat.penalties = settings.basePenalty;
            stats.Add(stat);
            ObserversManager<IContractsStatsObserver>.ForEach(x => x.FlightAdded(stat));
        }

        /// <summary>
        /// Running flights follow the clock; finished ones leave once a day old, running ones that
        /// never ended after two.
        /// </summary>
        internal void Update()
        {
            for (int i = stats.Count - 1; i >= 0; i--)
            {
                var stat = stats[i];
                int age = Age(stat);
                if (age >= (InProgress(stat) ? 2 : 1) * kMinutesInDay)
                {
                    stats.RemoveAt(i);
                    ObserversManager<IContractsStatsObserver>.ForEach(x => x.FlightOutdated(stat));
                }
                else if (InProgress(stat) && DependencyResolver.Get<FlightsDataManager>().flightSettings.TryGetValue(stat.flightId, out var settings))
                {
                    stat.UpdateInfo(settings, stat.income, age - settings.turnAroundTime, age, 0f, false);
                }
            }
        }
    }
}
