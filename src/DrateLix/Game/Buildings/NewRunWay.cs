/*
 * Runs a runway that lets one aircraft use it at a time, and acts as the construction target for
 * runway exits. Occupy puts an airplane id in the queue for its listener type. StartNextItem picks
 * the next id from the current work group, and ScheduleItem tells that airplane's listener how
 * long until it may approach, then sets a timer. TryNext runs on that timer, clears the slot and
 * schedules again. Work groups rotate in a fixed cycle, and each group serves up to its count
 * before the next takes over. The queue and the inbound/outbound counters decide when a Stopping
 * runway may become Stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Airliners;
using DrateLix.Builders;
using static Reward;
using DrateLix.Roads;
using DrateLix.Structures;
using DrateLix.Time;
using UnityEngine;
using UnityEngine.UI;
using DrateLix.Utilities;

namespace DrateLix.Game.Buildings
{
    public class NewRunWay : CheckPoint, IRunway, IConstructionTarget, IEditableObject, IStoppableObject, ObjectWindow.IContentLayoutProvider, IAnimatedArrowOwner
    {

        /// <summary>
        /// Fractions along the runway line, passed to Line.GetPoint: the ready fraction gives
        /// departurePoint, the start fraction gives takeOffPoint, and OnDrawGizmos marks both.
        /// </summary>
        [SerializeField] private float m_takeOffReadyPosition = 0.95f;
        [SerializeField] private float m_takeOffStartPosition = 0.7f;


        /// <summary>
        /// Saved runway state: who holds the runway, the waiting queues, the rotation position and
        /// the pending timer.
        /// </summary>
        [Serializable]
        new public class NewRunWayEntity : CheckPoint.CheckPointEntity
        {
            /// <summary>
            /// Id of the airplane that currently holds the runway; 0 means the runway is free, and
            /// Occupy checks this value.
            /// </summary>
            public ulong airplaneId;
            /// <summary>
            /// Index into m_workSequence of the group being served; FindWorkGroup advances it and
            /// wraps it to 0.
            /// </summary>
            public int queueProcessingIndex;
            /// <summary>
            /// How many more aircraft of the current group may be scheduled before StartNextItem
            /// rotates to another group.
            /// </summary>
            public int leftToSchedule;
            /// <summary>
            /// Time when the last scheduled aircraft is expected to clear the runway; ScheduleItem
            /// delays the next approach to at least this moment.
            /// </summary>
            public DateTime timeWhenFree;
            public AirfieldBuilding.State state;
            /// <summary>
            /// Due time of the pending TryNext timer, or DateTime.MinValue after TryNext runs;
            /// hasTimer, Free and SetupFromSave compare it with the current time.
            /// </summary>
            public DateTime nextCheck;
            public bool canMove;

            public Direction direction = Direction.Both;
            /// <summary>
            /// Saved exit ids; UpdateExits turns them back into RunwayExit objects in m_exits.
            /// </summary>
            public HashSet<ulong> exits = new HashSet<ulong>();

            public Dictionary<RunwayListenerType, List<ulong>> arrivalQueue =
                new Dictionary<RunwayListenerType, List<ulong>>();

            public NewRunWayEntity(string settingsId) : base(settingsId)
            {
                // All three listener types get a list, so Occupy, StartNextItem and FindWorkGroup
                // can index arrivalQueue by type without a missing-key exception.
                arrivalQueue = new Dictionary<RunwayListenerType, List<ulong>> {
                    { RunwayListenerType.Arrival, new List<ulong>() },
                    { RunwayListenerType.Departure, new List<ulong>() },
                    { RunwayListenerType.Passing, new List<ulong>() }
                };
                airplaneId = 0;
                canMove = true;
            }
        }

        /// <summary>
        /// Which traffic the runway is set for; CanShowArrow uses it to choose which direction
        /// arrows to display.
        /// </summary>
        public enum Direction
        {
            Arrival,
            Departure,
            Both
        }

        /// <summary>
        /// Observers reached through ObserversManager: StatusChanged from StartWorking and
        /// StopWorking, DirectionChanged from the runwayDirection setter.
        /// </summary>
        public interface IRunwayStatusListener
        {
            void StatusChanged(NewRunWay newRunWay, bool enabled);
            void DirectionChanged(NewRunWay newRunWay);
        }

        /// <summary>
        /// Listeners keyed by airplane id; ScheduleItem looks up every queued id here, so an
        /// airplane must be registered before it is scheduled, and Dictionary.Add throws on a
        /// repeated id.
        /// </summary>
        Dictionary<ulong, IRunwayListener> m_listeners = new Dictionary<ulong, IRunwayListener>();

        /// <summary>
        /// One step of the service rotation: a listener type and the largest batch of that type
        /// served in a row.
        /// </summary>
        class WorkGroup
        {
            public RunwayListenerType type;
            public int count;

            public WorkGroup(RunwayListenerType type, int count)
            {
                this.type = type;
                this.count = count;
            }
        }



        List<WorkGroup> m_workSequence = new List<WorkGroup>();



        /// <summary>
        /// Load callbacks receive (inbound count, outbound count, airplane id on the runway or 0).
        /// </summary>
        List<Action<int, int, ulong>> m_loadListeners = new List<Action<int, int, ulong>>();

        public void AddListener(Action<int, int, ulong> listener)
        {
            m_loadListeners.Add(listener);
        }

        public void RemoveListener(Action<int, int, ulong> listener)
        {
            m_loadListeners.Remove(listener);
        }

        void NotifyListeners(int newValue, int newValue2, ulong entity)
        {
            for (int i = 0; i < m_loadListeners.Count; i++)
            {
                m_loadListeners[i].Invoke(newValue, newValue2, entity);
            }
        }


        protected override bool includeSavableChildren => true;

        public string contentLayoutPrefab
        {
            get { return "RunwayContentLayout"; }
        }

        [SerializeField] EmbeddedLine m_runwayRoad;
        EmbeddedLinesController m_embeddedRoadsController;

        [SerializeField] Transform m_touchDownPositon;

        /// <summary>
        /// Receives the runway, the old direction and the new direction from the runwayDirection
        /// setter.
        /// </summary>
        public Action<IRunway, Direction, Direction> directionSwitched { get; set; }

        public Direction runwayDirection
        {
            get
            {
                return entity.direction;
            }
            // Raises both notifications on every assignment, even when the new direction equals
            // the old one.
            set
            {
                var old = entity.direction;
                entity.direction = value;
                directionSwitched?.Invoke(this, old, value);
                ObserversManager<IRunwayStatusListener>.ForEach(i =>
                {
                    i.DirectionChanged(this);
                });
            }
        }

        public new NewRunWayEntity entity { get{
                return GetEntity<NewRunWayEntity>();
            } }

        public Vector3 roadConnectionAtStart
        {
            get { return m_runwayRoad.lineStart.position; }
        }

        public Vector3 roadConnectionAtEnd
        {
            get { return m_runwayRoad.lineEnd.position; }
        }

        public HasBeenStarted hasBeenStartedEvent { get; set; }
        public HasBeenStopped hasBeenStoppedEvent { get; set; }

        [SerializeField] AnimatedDirectionArrow arrivalArrow;
        [SerializeField] AnimatedDirectionArrow departureArrow;

        /// <summary>
        /// Minimum minutes between runway uses, recomputed from the current maximum operations in
        /// each ScheduleItem call.
        /// </summary>
        float m_minimalInterval = 0;

        OperationalManager m_operationalManager;


        const string m_disabledBuildingIconPrefab = "Prefabs/UI/TrackingIcons/DisabledBuilding";

        /// <summary>
        /// Cache filled on first access to airfieldBuildingsSettings.
        /// </summary>
        Settings.AirplaneAccommodationSettings m_airfieldBuildingsSettings;

        [SerializeField] MarkedLine m_limitRanges;
        [SerializeField] List<TypeId> m_acceptRoadTypes;

        /// <summary>
        /// Lazily looks up the settings by the entity's settingsId. If there is no entry, an error
        /// is logged and null is returned, and the lookup runs again on the next access.
        /// </summary>
        public Settings.AirplaneAccommodationSettings airfieldBuildingsSettings
        {
            get
            {

                if (m_airfieldBuildingsSettings == null)
                {
                    if (!DependencyResolver.Get<AirfieldBuildingsManager>().buildingsSettings.TryGetValue(entity.settingsId, out m_airfieldBuildingsSettings))
                    {
                        Debug.LogError("no airfield settings for " + entity.settingsId);
                    }
                }
                return m_airfieldBuildingsSettings;
            }
        }

        /// <summary>
        /// A runway loaded in the Stopped state gets the disabled icon back, because StopWorking
        /// does not run during loading.
        /// </summary>
        protected override void InitAfterLoading()
        {
            base.InitAfterLoading();
            if (entity.state == AirfieldBuilding.State.Stopped)
            {
                trackingIconGroup.Add(m_disabledBuildingIconPrefab);
            }
        }

        public AirfieldBuilding.State state
        {
            get { return entity.state; }
            // Only a change to Stopped raises hasBeenStoppedEvent; Stopping and Working raise
            // nothing here.
            set
            {
                entity.state = value;
                if (entity.state == AirfieldBuilding.State.Stopped)
                {
                    hasBeenStoppedEvent?.Invoke(this);
                }
            }
        }

        public void AddListener(ulong listenerId, IRunwayListener listener)
        {
            m_listeners.Add(listenerId, listener);
        }

        public void RemoveListener(ulong listenerId)
        {
            m_listeners.Remove(listenerId);
        }

        /// <summary>
        /// If the runway is free, the id is queued and scheduling starts at once. Otherwise the id
        /// is queued unless it is the airplane already on the runway, and it waits for the TryNext
        /// timer.
        /// </summary>
        public void Occupy(ulong airplaneId, RunwayListenerType type)
        {
            if (entity.airplaneId == 0)
            {
                entity.arrivalQueue[type].Add(airplaneId);
                StartNextItem();
            }
            else
            {
                if (entity.airplaneId != airplaneId)
                {
                    entity.arrivalQueue[type].Add(airplaneId);
                }
            }
        }

        /// <summary>
        /// Clears the slot only when this airplane holds it, and removes the id from every queue.
        /// Freeing does not schedule the next aircraft by itself; the timer set by ScheduleItem
        /// does that.
        /// </summary>
        public void Free(ulong airplaneId)
        {
            if (entity.airplaneId == airplaneId)
            {
                entity.airplaneId = 0;
                NotifyListeners(m_currentInbound, m_currentOutbound, 0);
            }

            bool isEmpty = true;
            foreach (var queueElement in entity.arrivalQueue)
            {
                queueElement.Value.Remove(airplaneId);
                isEmpty &= queueElement.Value.Count == 0;
            }

            // Completes a pending stop once nothing is queued or counted.
            if (state == AirfieldBuilding.State.Stopping)
            {
                if (isPossibleToStop)
                {
                    StopWorking();
                }
            }

            // The queue still has aircraft but the timer's due time has passed, so nothing would
            // advance it; TryNext is run directly.
            if (!isEmpty && entity.nextCheck < TimeManager.Now)
            {
                Debug.LogWarning(
                    "it shouldn't happen but there was no timer and the queue wasn't empty (Free)");
                TryNext(null);
            }
        }

        /// <summary>
        /// Example: the group is (Arrival, 3) and five arrivals wait. Three arrivals are scheduled
        /// one per call, leftToSchedule then reaches 0, and FindWorkGroup moves on to the next
        /// non-empty type. If every queue is empty, nothing is scheduled and the runway stays free
        /// until the next Occupy.
        /// </summary>
        void StartNextItem()
        {
            // Needs m_workSequence filled in Awake and queueProcessingIndex inside its range.
            WorkGroup group = m_workSequence[entity.queueProcessingIndex];

            var arrivalQueue = entity.arrivalQueue[group.type];


            if (entity.leftToSchedule <= 0 || arrivalQueue.Count == 0)
            {
                Debug.Log("Started new work session");
                group = FindWorkGroup();

                if (group != null)
                {
                    arrivalQueue = entity.arrivalQueue[group.type];
                    entity.leftToSchedule = group.count;
                }
                else
                {
                    entity.leftToSchedule = 0;
                    arrivalQueue = null;
                }
            }

            if (arrivalQueue != null && arrivalQueue.Count > 0)
            {
                ScheduleItem(arrivalQueue[0]);
                arrivalQueue.RemoveAt(0);
                entity.leftToSchedule--;
            }
        }

        /// <summary>
        /// Checks the groups after the current index, wrapping around, and checks the current group
        /// last. Example with three groups and index 1: it checks 2, then 0, then 1. The index
        /// stays on the group found; if none is found it returns null, with the index back where it
        /// started.
        /// </summary>
        WorkGroup FindWorkGroup()
        {
            int n = entity.queueProcessingIndex;

            WorkGroup result = null;

            do
            {
                entity.queueProcessingIndex++;
                if (entity.queueProcessingIndex >= m_workSequence.Count)
                {
                    entity.queueProcessingIndex = 0;
                }

                Debug.Log("search for a queue" + entity.queueProcessingIndex);
                WorkGroup group = m_workSequence[entity.queueProcessingIndex];
                if (entity.arrivalQueue[group.type].Count > 0)
                {
                    result = group;
                    break;
                }
            } while (n != entity.queueProcessingIndex);

            return result;
        }

        /// <summary>
        /// All times are in minutes. With maxOps 5 the minimal interval is 15/5 = 3; a maxOps of 0
        /// counts as 1, giving 15.
        /// </summary>
        void ScheduleItem(ulong item)
        {
            int maxOps = m_operationalManager.GetCurrentBaseOps().maxOps;

            m_minimalInterval = 15.0f / (maxOps != 0 ? maxOps : 1);

            // A negative approach time from the listener is raised to 0.
            float approachTime = m_listeners[item].GetTimeToApproachRWY();
            float approach = Mathf.Max(0, approachTime);
            float airplaneActionTime = Mathf.Max(m_minimalInterval, m_listeners[item].GetTimeOnRWY()) + m_correction;


            float minNextWait = airplaneActionTime;

            entity.airplaneId = item;

            // Example: the previous aircraft frees the runway 2 minutes from now and this one
            // needs 1 minute to approach, so approach becomes 2.
            approach = Mathf.Max(approach, (float) (entity.timeWhenFree - TimeManager.Now).TotalMinutes);

            // A NaN time is replaced by 4 minutes, so timeWhenFree and the timer get a finite
            // value.
            if (float.IsNaN(approach))
            {
                Debug.LogError("Nan approachTime for " + ((MonoBehaviour)m_listeners[item]).name + " on runway " + name);
                approach = 4;
            }

            if (float.IsNaN(airplaneActionTime))
            {
                Debug.LogError("Nan timeOnRunway for " + ((MonoBehaviour)m_listeners[item]).name + " on runway " + name);
                airplaneActionTime = 4;
                minNextWait = airplaneActionTime;
            }

            m_listeners[item].RunwayIsFree(approach);

            Debug.Log("Now " + TimeManager.Now + " run on runway " + airplaneActionTime+" total approach "+ approach+ " app = "+ approachTime+" prev = "+ entity.timeWhenFree);


            // Example: approach 2, time on runway 1, interval 3, correction 0, so the action time
            // is 3. timeWhenFree is now+5, while TryNext fires at now+3. The next aircraft is then
            // scheduled while this one is still on the runway, and its approach is pushed back by
            // the 2 minutes left.
            entity.timeWhenFree = TimeManager.Now.AddMinutes(airplaneActionTime + approach);
            entity.nextCheck = TimeManager.Now.AddMinutes(minNextWait);
            TimeManager.AddTimeEvent(minNextWait, TryNext);
            NotifyListeners(m_currentInbound, m_currentOutbound, item);
        }

        /// <summary>
        /// Clears the holder and the timer mark (so hasTimer turns false), tells load listeners the
        /// runway is empty, then schedules from the queue.
        /// </summary>
        void TryNext(TimeEvent timeEvent)
        {
            entity.nextCheck = DateTime.MinValue;
            entity.airplaneId = 0;
            NotifyListeners(m_currentInbound, m_currentOutbound, 0);
            StartNextItem();
        }

        [SerializeField] float m_minimumOffsetFromIntersection = 50;

        public Vector3 touchDownPoint
        {
            get { return m_touchDownPositon.position; }
        }

        public Vector3 takeOffPoint
        {
            get { return m_line.GetPoint(m_takeOffStartPosition); }
        }

        public Vector3 departurePoint
        {
            get { return m_line.GetPoint(m_takeOffReadyPosition); }
        }

        public ulong entityId
        {
            get { return entity.id; }
        }


        Line m_line;
        public Vector3 direction
        {
            get { return (m_line.p1 - m_line.p0).normalized; }
        }
        NewRoadBuilderManager m_roadBuildManager;

        float m_correction = 0;

        /// <summary>
        /// Aircraft waiting in all queues, plus one if an airplane holds the runway.
        /// </summary>
        public int currentLoad
        {
            get
            {
                var airplaneOnRunway = entity.arrivalQueue.Aggregate(0, (a, x) => a + x.Value.Count);
                var count = entity.airplaneId == 0 ? 0 : 1;
                return airplaneOnRunway + count;
            }
        }

        public int currentOutbound
        {
            get
            {
                return m_currentOutbound;
            }
            // Set from outside; each change notifies the load listeners and completes a pending
            // stop once everything reaches zero.
            set
            {
                m_currentOutbound = value;
                NotifyListeners(m_currentInbound, m_currentOutbound, entity.airplaneId);

                if (isPossibleToStop && state == AirfieldBuilding.State.Stopping)
                {
                    StopWorking();
                }
            }
        }

        public int currentInbound
        {
            get
            {
                return m_currentInbound;
            }
            // Same as currentOutbound, for the inbound count.
            set
            {
                m_currentInbound = value;
                NotifyListeners(m_currentInbound, m_currentOutbound, entity.airplaneId);
                if (isPossibleToStop && state == AirfieldBuilding.State.Stopping)
                {
                    StopWorking();
                }
            }
        }

        /// <summary>
        /// RunwayExit objects matching entity.exits; the set is rebuilt from the ids by
        /// UpdateExits.
        /// </summary>
        HashSet<RunwayExit> m_exits = new HashSet<RunwayExit>();

        public Line runwayLine => m_line;

        public void AddExit(RunwayExit exit)
        {
            entity.exits.Add(exit.id);
            m_exits.Add(exit);
        }

        /// <summary>
        /// True while the TryNext timer's due time has not passed.
        /// </summary>
        public bool hasTimer
        {
            get
            {
                return entity.nextCheck >= TimeManager.Now;
            }
        }

        /// <summary>
        /// Runs TryNext at once, which also releases the airplane currently holding the runway.
        /// </summary>
        public void ForceUpdateQueue()
        {
            Debug.LogWarning("it shouldn't happen but there was no timer and the queue wasn't empty(RWYWindow)");
            TryNext(null);
        }

        public void RemoveExit(RunwayExit exit)
        {
            entity.exits.Remove(exit.id);
            m_exits.Remove(exit);
        }

        /// <summary>
        /// Fills the work rotation before Init or any scheduling can index m_workSequence.
        /// </summary>
        protected override void Awake() {
            base.Awake();
            m_embeddedRoadsController = gameObject.GetComponent<EmbeddedLinesController>();
            m_type = Type.Runway;
            // Arrivals, departures and passing aircraft alternate in batches of up to three.
            m_workSequence.Add(new WorkGroup(RunwayListenerType.Arrival, 3));
            m_workSequence.Add(new WorkGroup(RunwayListenerType.Departure, 3));
            m_workSequence.Add(new WorkGroup(RunwayListenerType.Passing, 3));
        }

        /// <summary>
        /// m_line is set from the road endpoints only after base.Init, and direction, takeOffPoint
        /// and departurePoint read it. operationCorrectionInterval is the minutes that ScheduleItem
        /// adds to every runway use.
        /// </summary>
        protected override void Init() {
            UpdateExits();
            DependencyResolver.Get<RunwaysManager>().Add(this);
            m_operationalManager = DependencyResolver.Get<OperationalManager>();
            m_roadBuildManager = DependencyResolver.Get<NewRoadBuilderManager>();
            m_correction = DependencyResolver.Get<GlobalSettingsManager>().operationCorrectionInterval;
            base.Init();
            m_line.p0 = m_runwayRoad.lineStart.position;
            m_line.p1 = m_runwayRoad.lineEnd.position;
        }

        /// <summary>
        /// Ids that no longer resolve are skipped but kept in entity.exits; the HashSet keeps
        /// repeated calls from duplicating exits.
        /// </summary>
        private void UpdateExits() {
            foreach (ulong exitId in entity.exits) {
                RunwayExit exitTransform;
                if (ActorsManager.TryGet(exitId, out exitTransform)) {
                    m_exits.Add(exitTransform);
                }
            }
        }

        protected override void PrepareToDestroy() {
            base.PrepareToDestroy();
            DependencyResolver.Get<RunwaysManager>().Remove(this);
        }

        protected override void SetupAsNew() {
            base.SetupAsNew();
            // With timeWhenFree in the past, the first ScheduleItem gets no extra delay, because
            // the negative minutes lose to the approach time in Mathf.Max.
            entity.timeWhenFree = DateTime.MinValue;
        }

        /// <summary>
        /// Re-arms the saved timer for the minutes it still has left. If the timer had already run
        /// out while aircraft wait and nobody holds the runway, TryNext is queued at 0 minutes to
        /// restart the queue.
        /// </summary>
        protected override void SetupFromSave() {
            base.SetupFromSave();
            if (entity.nextCheck >= TimeManager.Now) {
                TimeManager.AddTimeEvent((float)(entity.nextCheck - TimeManager.Now).TotalMinutes, TryNext);
                return;
            }

            if (currentLoad != 0 && entity.airplaneId == 0) {
                Debug.LogWarning("it shouldn't happen but there was no timer and the queue wasn't empty (Save)");
                TimeManager.AddTimeEvent(0, TryNext);
            }
        }


        /// <summary>
        /// Moves from the touchdown point along the runway direction by length world units.
        /// </summary>
        public Vector3 GetLandingStartPoint(int length)
        {
            return m_touchDownPositon.position + direction * length;
        }

        /// <summary>
        /// The heading is flattened to the horizontal plane and faces against the runway direction.
        /// The airliner's local touchDownPoint is rotated into that heading, its rotationOffset is
        /// added along it, and the sum is subtracted from departurePoint.
        /// </summary>
        public Vector3 GetDeparturePoint(Airliner airliner) {
            Vector3 reverseDirection = -direction;
            reverseDirection.y = 0;
            Quaternion rotation = Quaternion.LookRotation(reverseDirection, Vector3.up);

            return departurePoint - (rotation * airliner.touchDownPoint + reverseDirection * airliner.trafficAgent.rotationOffset);
        }


        /// <summary>
        /// Refreshes exits from the saved ids first, so exits built since the last refresh also
        /// enter edit mode.
        /// </summary>
        public void BeginEditing() {
            UpdateExits();
            m_embeddedRoadsController.BeginEditing();
            foreach (RunwayExit exitTransform in m_exits) {
                exitTransform.BeginEditing();
            }
        }

        public void EndEditing() {
            UpdateExits();
            m_embeddedRoadsController.EndEditing();
            foreach (RunwayExit exitTransform in m_exits) {
                exitTransform.EndEditing();
            }
        }

        /// <summary>
        /// Sells every exit before the runway goes. It loops over a copy of m_exits, so selling can
        /// remove exits from the set without breaking the loop.
        /// </summary>
        public void WillBeDestroyed() {
            var constructionManager = DependencyResolver.Get<ConstructionManager>();
            foreach (RunwayExit exit in new List<RunwayExit>(m_exits)) {
                SellExit(exit, constructionManager);
            }

            m_embeddedRoadsController.WillBeDestroyed();

            DependencyResolver.Get<UIController>().UpdateAllPrices();
        }

        public void Destroyed()
        {
        }

        /// <summary>
        /// A missing editor logs an error and returns before any refund. When bought and sold
        /// counts become equal, each unlockable's metric goes up by one, and the item is locked
        /// when that metric reaches 1.
        /// </summary>
        public void SellExit(RunwayExit runwayExit, ConstructionManager constructionManager)
        {
            var exitObjectEditor = constructionManager.GetObjectEditor(runwayExit.id);
            if (exitObjectEditor == null) {
                Debug.LogError(string.Format("Failed selling objects, no objectEditor for runwayExit with id {0}", runwayExit.id));
                return;
            }

            string exitName = exitObjectEditor.entity.settingsId;
            var exitSettings = constructionManager.buildingSettings[exitName];

            string description = string.Format(LocalizationManager.GetLocalized("SELLING_DESCRIPTION_STRING"), exitSettings.name);
            DependencyResolver.Get<FinanceManager>().AddFunds(exitSettings.sellingPrice, FinanceManager.IncomeCategory.Commercial, description, false);

            var stats = DependencyResolver.Get<StatisticsManager>();
            stats.RemoveBuilding(exitSettings.name);

            int placed = stats.GetMetric(MetricType.BuildingBought, exitSettings.name);
            int sold = stats.GetMetric(MetricType.BuildingSold, exitSettings.name);
            DependencyResolver.Get<Manager>().ApplyRewardList(exitSettings.rewardsDestroy);
            if (placed == sold)
            {
                var lockManager = DependencyResolver.Get<LockManager>();
                foreach (Settings.LockedFeaturesSettings l in exitSettings.unlockableItems)
                {
                    stats.IncreaseMetricBy(l.rawName, 1);
                    if (stats.GetMetric(l.rawName) == 1)
                    {
                        lockManager.LockItem(l.category,l.name);
                    }
                }
            }
            constructionManager.RemoveObject(runwayExit.id);
        }

        /// <summary>
        /// Moving sells the exits in the same way as destroying the runway.
        /// </summary>
        public void WillBeMoved() {
            WillBeDestroyed();
        }

        public void WasMoved() {
        }


        public bool IsSupportingAirplaneType(Settings.AirplaneSettings.AirplaneType airplaneType) {
            return airfieldBuildingsSettings.supportedTypes.Any(st => st == airplaneType);
        }

        public bool Removable() {
            return true;
        }

        public bool IsStopped() {
            return state == AirfieldBuilding.State.Stopped;
        }

        public bool IsStopping() {
            return state == AirfieldBuilding.State.Stopping;
        }

        public string stoppingStatusDescription
        {
            get { return ""; }
        }

        /// <summary>
        /// Stopping is possible only when no aircraft is queued, none holds the runway, and both
        /// counters are zero.
        /// </summary>
        bool isPossibleToStop
        {
            get { return currentLoad == 0 && m_currentInbound == 0 && m_currentOutbound == 0; }
        }

        int m_currentOutbound = 0;
        int m_currentInbound = 0;

        /// <summary>
        /// Becomes Stopped at once when idle; otherwise it stays Stopping until Free or a counter
        /// setter calls this again. The icon and observers are updated on every call.
        /// </summary>
        public void StopWorking() {
            if (isPossibleToStop) {
                state = AirfieldBuilding.State.Stopped;
            }
            else {
                state = AirfieldBuilding.State.Stopping;
            }

            trackingIconGroup.Add(m_disabledBuildingIconPrefab);


            ObserversManager<IRunwayStatusListener>.ForEach(i =>
            {
                i.StatusChanged(this, false);
            });
        }

        public void StartWorking() {
            state = AirfieldBuilding.State.Working;

            trackingIconGroup.Remove(m_disabledBuildingIconPrefab);

            ObserversManager<IRunwayStatusListener>.ForEach(i =>
            {
                i.StatusChanged(this, true);
            });
        }

        /// <summary>
        /// Once the runway is no longer fresh it is marked as unable to move, and removal is
        /// refused.
        /// </summary>
        public virtual void NotFreshAnymore(out bool canRemove)
        {
            entity.canMove = false;
            canRemove = false;
        }


        public bool ShouldIgnoreCollision(IConstructionObject constructionObject, IConstructionTarget constructionTarget)
        {
            return false;
        }

        List<TargetInputResult> m_cachedResults = new List<TargetInputResult>(1);
        /// <summary>
        /// Accepts only a CreationManager carrying a RunwayExit whose road type is listed in
        /// m_acceptRoadTypes. The exit snaps to the runway when the input lies within its collider
        /// width, and the snapped point is rejected if it or either end of the exit falls inside a
        /// limited range. The same list instance is returned on every accepted call, so its content
        /// is replaced each time.
        /// </summary>
        public List<TargetInputResult> CanAcceptInput(IConstructionObject constructionObject, InputData inputData, bool strict)
        {
            var comp = constructionObject as CreationManager;
            if (comp == null) return null;

            var currentGameObject = comp.gameObject;

            var creationRoad = currentGameObject.GetComponent<RunwayExit>();
            if (creationRoad == null) return null;
            if (!m_acceptRoadTypes.Contains(creationRoad.roadTypeId))
            {
                return null;
            }

            Vector3 pos = m_line.GetClosestPointToPoint(inputData.position, true);
            float distance = Vector3.Distance(pos, inputData.position);


            float minorRadius = currentGameObject.GetComponent<BoxCollider>().size.x;

            if (distance < minorRadius)
            {
                Vector3 mousePosition = inputData.mousePosition;

                // When the input lies on the runway (within 0.01), the exit keeps its own
                // rotation; otherwise it turns perpendicular to the runway, toward the side the
                // input is on.
                bool isRotatesToStart = Vector3.Distance(pos - mousePosition, Vector3.zero) <= 0.01f;

                Quaternion connectionRot;
                if (isRotatesToStart)
                {
                    connectionRot = comp.transform.rotation;
                }
                else
                {
                    connectionRot = Quaternion.LookRotation(m_line.p1 - m_line.p0);
                    float yAngle = connectionRot.eulerAngles.y + (IsLeft(m_line.p0, m_line.p1, inputData.mousePosition) ? 90 : -90);
                    connectionRot = Quaternion.Euler(0, yAngle, 0);
                }

                Vector3 connectionPos = pos;

                Vector3 intersectionPos;
                float d;
                if (m_runwayRoad.GetClosestIntersectionPosition(pos, out intersectionPos, out d, false) && d < minorRadius)
                {
                    float tIntersection = m_line.GetT(intersectionPos, true);
                    if (tIntersection > 0.01f && tIntersection < 0.99f)
                    {
                        connectionPos = intersectionPos;
                    }
                    else
                    {
                        // Near the runway ends the exit is pushed inward from the nearer end.
                        // Example: an offset of 50 on a 1000-long line gives t = 0.05 or 0.95.
                        float minimumTOffset = m_minimumOffsetFromIntersection / m_line.length;
                        float t = m_line.GetT(pos, true);
                        connectionPos = m_line.GetPoint((t < 0.5f ? minimumTOffset : (1 - minimumTOffset)));
                    }
                }


                Vector3 size = comp.boundsObject.GetBounds().size;
                if (m_limitRanges != null)
                {
                    if (m_limitRanges.GetRangeForPoint(connectionPos) != null ||
                    m_limitRanges.GetRangeForPoint(connectionPos + m_limitRanges.direction * size.x / 2) != null ||
                    m_limitRanges.GetRangeForPoint(connectionPos - m_limitRanges.direction * size.x / 2) != null)
                    {
                        return null;
                    }
                }

                m_cachedResults.Clear();
                m_cachedResults.Add(new TargetInputResult(m_objectBoundShape, distance, new TransformInfo(connectionRot, connectionPos)));
                return m_cachedResults;
            }

            return null;
        }

        /// <summary>
        /// Sign of the cross product in the XZ plane; true only when it is positive, so collinear
        /// points count as not left.
        /// </summary>
        bool IsLeft(Vector3 A, Vector3 B, Vector3 C)
        {
            return Math.Sign((B.x - A.x) * (C.z - A.z) - (B.z - A.z) * (C.x - A.x)) == 1;
        }

        public void DiscardLastChanges()
        {
        }

        public void ApplyLastChanges()
        {
        }

        public void ReceiveObject(IGameObjectInfo objectInfo, ObjectEditor objectEditor)
        {
        }

        public void SetupObjectEditor(ObjectEditor objectEditor, CreationManager creationManager)
        {
        }

        public ShapeLayer GetShapeLayer()
        {
            return ShapeLayer.Buildings;
        }


        public void AcceptInput(IConstructionObject constructionObject)
        {
        }

        /// <summary>
        /// Builds the line from the road endpoints, because m_line is set only in Init. The cyan
        /// cube marks the ready position and the yellow cube the take-off start.
        /// </summary>
        protected override void OnDrawGizmos() {
            base.OnDrawGizmos();
            var line = new Line(m_runwayRoad.lineStart.position, m_runwayRoad.lineEnd.position);
            Vector3 start = line.GetPoint(m_takeOffStartPosition);
            Vector3 ready = line.GetPoint(m_takeOffReadyPosition);
            Gizmos.color = Color.cyan;
            Gizmos.DrawCube(ready, Vector3.one * 10);
            Gizmos.color = Color.yellow;
            Gizmos.DrawCube(start, Vector3.one * 10);
        }

        /// <summary>
        /// With no entity yet every arrow is shown, and Both shows every arrow. Arrival or
        /// Departure shows only the matching arrow.
        /// </summary>
        public bool CanShowArrow(AnimatedDirectionArrow arrow)
        {
            if (m_entity == null)
            {
                return true;
            }
            switch (runwayDirection)
            {
                case Direction.Arrival:
                    if (arrivalArrow == arrow)
                    {
                        return true;
                    }
                    break;
                case Direction.Both:
                    return true;
                case Direction.Departure:
                    if (departureArrow == arrow)
                    {
                        return true;
                    }
                    break;
                default:
                    break;
            }

            return false;
        }

        UnityEngine.GameObject IRunway.gameObject => gameObject;
    }
}
