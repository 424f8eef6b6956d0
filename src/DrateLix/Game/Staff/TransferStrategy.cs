/*
 * Runs a staff vehicle through one load or unload job at a facility as a small state machine.
 * Callers first run PrepareToLoad or PrepareToUnload to approach the facility, then LoadFrom or
 * UnloadTo to start the facility's work action, and ActionHasBeenDone moves the state forward each
 * time an action ends. SetState publishes each change to the staff entity and to StateChanged
 * listeners and completes the blocker stored for that state; with no listener it ends the job
 * instead. Done and Finished close the job and hand the staff back to its default strategy, and
 * TransferStrategyEntity saves and restores the state, facility, job part and blockers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using DrateLix.Game;
using DrateLix.Game.Actions;
using DrateLix.Game.Buildings;
using DrateLix.Requests;
using Settings;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Action = DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Staff
{
    public class TransferStrategy : AirfieldStrategyStaff.Strategy
    {
        private AirfieldStrategyStaff m_staff;
        private ILoadingVehicle m_loading;
        private State m_state;
        /// <summary>
        /// Set only by GotoParkingTest, from the spot the parking reserves.
        /// </summary>
        private int m_reservedSpot;
        private BlockersManager m_blockersManager;

        public AirfieldStrategyStaff staff => m_staff;
        public ILoadingVehicle loadingVehicle => m_loading;

        /// <summary>
        /// Registers a factory so AirfieldStrategyStaff can rebuild this strategy from a saved
        /// entity; C# runs it once, before the type is first used.
        /// </summary>
        static TransferStrategy()
        {
            AirfieldStrategyStaff.AddCreator(
                typeof(TransferStrategy),
                (staff, entity) => new TransferStrategy(staff, entity));
        }

        /// <summary>
        /// Every other constructor chains here, so the blockers manager is resolved before SetState
        /// or GetBlockerForState can need it.
        /// </summary>
        public TransferStrategy() : base()
        {
            m_blockersManager = DependencyResolver.Get<BlockersManager>();
        }


        protected ILoadFacility_New m_facility;
        /// <summary>
        /// Listeners get the new state and this strategy; SetState treats a null delegate as no
        /// listener and abandons the job.
        /// </summary>
        public Action<State,TransferStrategy> StateChanged;
        private JobPart m_jobPart;
        private Blocker m_startWorkingBlocker;
        /// <summary>
        /// The old job part is unsubscribed before it is replaced, so its progress no longer
        /// redraws the main panel. Both info panels are then refreshed, and assigning null just
        /// drops the subscription.
        /// </summary>
        public JobPart jobPart {
            get { return m_jobPart; }
            set {
                if (m_jobPart != null)
                {
                    m_jobPart.ProgressChanged -= ProgressChanged;
                }
                m_jobPart = value;
                SyncMainInfoContent();
                SyncExtraInfoContent();
                if (m_jobPart != null)
                {
                    m_jobPart.ProgressChanged += ProgressChanged;
                }
            }
        }

        public State state => m_state;

        public override AirfieldStrategyStaff actor => m_staff;

        /// <summary>
        /// Resource paths for the two info layouts, loaded lazily by the prefab properties below.
        /// </summary>
        private string m_mainInfoContentPath = $"{Global.VehicleContentLayouts}TransferStrategyInfo";
        private string m_extraInfoContentPath = $"{Global.VehicleContentLayouts}FlightInfoLayout";

        /// <summary>
        /// Assigns this vehicle to the first facility offering the given regular job and starts
        /// loading there. The temporary listener runs on the first state change LoadFrom makes. It
        /// clears every StateChanged listener and sets Empty, and SetState, finding no listener,
        /// then ends the work and returns the staff to its default strategy.
        /// </summary>
        [AirfieldStrategyStaff.StrategyTestCase("LoadFrom")]
        public void LoadFromTest(RegularJobs regularJobType)
        {
            var facilitiesManager = DependencyResolver.Get<FacilitiesManager>();
            var jobs = new List<JobType>{regularJobType.AsJobType()};
            var facility = facilitiesManager.GetFacilities(jobs).FirstOrDefault();
            Action<TransferStrategy.State, TransferStrategy> resetToDefault =
                (state, strategy) =>
                {
                    StateChanged = null;
                    strategy.SetState(State.Empty);
                };
            StateChanged += resetToDefault;
            var jobDescription = new JobDescription((JobType)regularJobType, 10, 1);
            facility.Assign(m_loading, jobDescription);
            LoadFrom(facility, jobDescription);
        }

        /// <summary>
        /// Both this and Aborted read from the current job part, so one must be set.
        /// </summary>
        public int CurrentLoad()
        {
            return m_jobPart.totalLoaded;
        }

        public int Aborted()
        {
            return m_jobPart.remainingItemsCount;
        }

        /// <summary>
        /// Zero stands for no flight whenever no job part is held, and SyncExtraInfoContent leaves
        /// the flight label alone in that case.
        /// </summary>
        private ulong flightId => m_jobPart?.flightId ?? 0;

        private GameObject m_mainInfoContentPrefab;
        private UIContentManager m_mainInfoContent;

        private GameObject m_extraInfoContentPrefab;
        private UIContentManager m_extraInfoContent;

        /// <summary>
        /// Holds one blocker per state, created on demand by GetBlockerForState and completed by
        /// SetState when that state is entered; it is saved and restored as a whole.
        /// </summary>
        public Dictionary<State, Blocker> m_blockers = new Dictionary<State, Blocker>();

        /// <summary>
        /// Sends the vehicle to a random airliner parking. The integer overload of Range excludes
        /// its upper bound, so the index stays within the list. The first subscribed request type
        /// serves as the job type, both for the reservation and for the approach action. When the
        /// approach ends, ActionHasBeenDone turns GotoUnloadingFacility into
        /// ReadyAtUnloadingFacility.
        /// </summary>
        public void GotoParkingTest()
        {
            var buildingsManager = DependencyResolver.Get<AirfieldBuildingsManager>();
            List<AirfieldBuilding> parkings = buildingsManager.GetAirfieldBuildings(typeof(AirlinerParking));
            AirlinerParking parking = parkings[UnityEngine.Random.Range(0, parkings.Count)] as AirlinerParking;
            Action<TransferStrategy.State, TransferStrategy> resetToDefault =
                (state, strategy) => { };
            StateChanged += resetToDefault;
            SetState(State.GotoUnloadingFacility);
            var requestTypes = m_staff.GetSubscribedRequestTypes();
            JobType jobType = requestTypes[0];
            m_reservedSpot = parking.ReserveSpot(jobType);
            var action = parking.GetApproachAction(jobType, m_staff, m_reservedSpot);
            RunAction(action);
        }

        /// <summary>
        /// Restore path used by the registered factory. m_loading is the same staff seen as
        /// ILoadingVehicle, or null if it doesn't implement that interface; ApplyTo then copies the
        /// saved fields back.
        /// </summary>
        public TransferStrategy(AirfieldStrategyStaff staff, GlobalEntity entity = null) : this()
        {
            m_staff = staff;
            m_loading = staff as ILoadingVehicle;
            var transferStrategyEntity = entity as TransferStrategyEntity;
            transferStrategyEntity.ApplyTo(this);
        }

        /// <summary>
        /// Fresh-start path; with JobType.Invalid the vehicle is not prepared for any job type.
        /// </summary>
        public TransferStrategy(AirfieldStrategyStaff staff, JobType jobType) : this()
        {
            m_staff = staff;
            m_loading = staff as ILoadingVehicle;
            if (jobType != JobType.Invalid)
            {
                m_loading.PrepareToWork(jobType);
            }
        }

        /// <summary>
        /// The work action is fetched first, so its start blocker is subscribed before SetState and
        /// RunAction run. OnStartedWorking later turns WaitForLoadSlot into LoadingAtFacility. If
        /// the action ends while still waiting, ActionHasBeenDone goes straight to Full.
        /// </summary>
        public void LoadFrom(ILoadFacility_New loadFacility, JobDescription jobDescription)
        {
            var action = loadFacility.GetWorkAction(m_loading, jobDescription);
            m_facility = loadFacility;
            jobPart = jobDescription.GetJobPart(m_loading);
            m_startWorkingBlocker = action.GetBlockerForState();
            m_startWorkingBlocker.StatusChangedEvent += OnStartedWorking;
            SetState(State.WaitForLoadSlot);
            RunAction(action);
        }

        /// <summary>
        /// Fires once for each work action and picks the working state that matches the waiting
        /// one. It then unsubscribes itself and clears the blocker, so Done and Save no longer see
        /// a pending start. Any other state only logs an error but still unsubscribes.
        /// </summary>
        private void OnStartedWorking(Blocker blocker, Blocker.State state)
        {
            if (m_state == State.WaitForLoadSlot)
            {
                SetState(State.LoadingAtFacility);
            }
            else if (m_state == State.WaitForUnloadSlot)
            {
                SetState(State.UnloadingAtFacility);
            }
            else
            {
                Debug.LogError($"wrong waiting state");
            }
            blocker.StatusChangedEvent -= OnStartedWorking;
            m_startWorkingBlocker = null;
        }

        /// <summary>
        /// Mirrors LoadFrom for unloading: it waits in WaitForUnloadSlot and becomes
        /// UnloadingAtFacility when the blocker fires. When the action ends, ActionHasBeenDone
        /// records a served service and sets Empty.
        /// </summary>
        public void UnloadTo(ILoadFacility_New loadFacility, JobDescription jobDescription)
        {
            var action = loadFacility.GetWorkAction(m_loading, jobDescription);
            m_facility = loadFacility;
            jobPart = jobDescription.GetJobPart(m_loading);
            m_startWorkingBlocker = action.GetBlockerForState();
            m_startWorkingBlocker.StatusChangedEvent += OnStartedWorking;
            SetState(State.WaitForUnloadSlot);
            RunAction(action);
        }

        /// <summary>
        /// Only moves the vehicle to the facility. The job part is attached now, so the info panels
        /// already reflect it during the approach, and arrival gives ReadyAtLoadingFacility.
        /// </summary>
        public void PrepareToLoad(ILoadFacility_New facility, JobDescription jobDescription)
        {
            var action = facility.GetApproachAction(m_loading);
            m_facility = facility;
            jobPart = jobDescription.GetJobPart(m_loading);
            SetState(State.GotoLoadingFacility);
            RunAction(action);
        }

        /// <summary>
        /// Same flow as PrepareToLoad, ending in ReadyAtUnloadingFacility.
        /// </summary>
        public virtual void PrepareToUnload(ILoadFacility_New facility, JobDescription jobDescription)
        {
            var action = facility.GetApproachAction(m_loading);
            m_facility = facility;
            jobPart = jobDescription.GetJobPart(m_loading);
            SetState(State.GotoUnloadingFacility);
            RunAction(action);
        }

        /// <summary>
        /// Clearing jobPart through its setter also drops the progress subscription before the
        /// actor switches to its default strategy.
        /// </summary>
        protected virtual void Finished()
        {
            m_loading.EndWork();
            jobPart = null;
            actor.RunDefaultStrategy();
        }

        /// <summary>
        /// Ends the job from any state. The pending start subscription is removed first, so a late
        /// blocker change cannot alter the state. If the vehicle still holds a slot (index 0 or
        /// more), the exit action is taken for that slot before the slot is freed. With an exit
        /// action, the state becomes Canceling and Finished waits until ActionHasBeenDone sees that
        /// action end; otherwise Finished runs at once.
        /// </summary>
        public void Done()
        {
            if (m_startWorkingBlocker != null)
            {
                m_startWorkingBlocker.StatusChangedEvent -= OnStartedWorking;
                m_startWorkingBlocker = null;
            }
            if (m_facility != null)
            {
                var slot = m_facility.GetSlotForJobPart(m_loading);
                if (slot >= 0)
                {
                    var facilityExitAction = m_facility.GetExitAction(m_loading, slot);
                    m_facility.FreeSlot(slot);
                    if (facilityExitAction != null)
                    {
                        // Assigned directly rather than through SetState, so Canceling notifies no
                        // listener, updates no entity text and completes no blocker.
                        m_state = State.Canceling;
                        RunAction(facilityExitAction);
                        return;
                    }
                }
            }
            Finished();
        }

        /// <summary>
        /// Chooses the next state from the state the finished action belonged to. The wait states
        /// are handled like the working states, so an action that ends before its blocker fires
        /// still reaches Full or Empty. Ready, Full and Empty ignore further completions, and an
        /// undefined enum value throws.
        /// </summary>
        public override void ActionHasBeenDone(Action action)
        {
            switch (m_state)
            {
                case State.LoadingAtFacility:
                case State.WaitForLoadSlot:
                    SetState(State.Full);
                    break;
                case State.GotoLoadingFacility:
                    SetState(State.ReadyAtLoadingFacility);
                    break;
                case State.GotoUnloadingFacility:
                    SetState(State.ReadyAtUnloadingFacility);
                    break;
                case State.UnloadingAtFacility:
                case State.WaitForUnloadSlot:
                    m_staff.ServedService();
                    SetState(State.Empty);
                    break;
                case State.Canceling:
                    Finished();
                    break;
                case State.ReadyAtLoadingFacility:
                case State.ReadyAtUnloadingFacility:
                case State.Full:
                case State.Empty:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public override void ActionHasBeenStopped(Action action)
        {
        }

        /// <summary>
        /// Rebuilds the saved running action by the restored state. Approach states use the
        /// facility's approach loader, Canceling uses its exit loader, and every other state uses
        /// AirfieldStaff.LoadDefault. The facility-based branches need ApplyTo to have restored
        /// m_facility. A null result is logged and still returned.
        /// </summary>
        public override Action LoadAction(Action.ActionEntity actionEntity)
        {
            Action action = null;
            switch (m_state)
            {
                case State.LoadingAtFacility:
                case State.UnloadingAtFacility:
                case State.WaitForLoadSlot:
                case State.WaitForUnloadSlot:
                    action = AirfieldStaff.LoadDefault(m_loading, actionEntity);
                    break;
                case State.GotoLoadingFacility:
                case State.GotoUnloadingFacility:
                    action = m_facility.LoadApproachAction(m_loading, actionEntity);
                    break;
                case State.ReadyAtLoadingFacility:
                case State.ReadyAtUnloadingFacility:
                case State.Full:
                case State.Empty:
                    action = AirfieldStaff.LoadDefault(m_loading, actionEntity);
                    break;
                case State.Canceling:
                    action = m_facility.LoadExitAction(m_loading, actionEntity);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            if (action == null)
            {
                Debug.LogError($"couldn't load action in transfer strategy: {m_state.ToString()} action entity:{(actionEntity.GetType())?.ToString()}");
            }
            return action;
        }

        /// <summary>
        /// ApplyTo restores the start blocker but not the event subscription, so it is attached
        /// again here; without this a restored waiting state would never turn into a working one.
        /// </summary>
        public override void Loaded(GlobalEntity entity)
        {
            if (m_startWorkingBlocker != null)
            {
                m_startWorkingBlocker.StatusChangedEvent += OnStartedWorking;
            }
        }

        /// <summary>
        /// Reports the runtime type, which may be a subclass, together with a snapshot entity.
        /// </summary>
        public override GlobalEntity Save(out Type type)
        {
            type = GetType();
            return new TransferStrategyEntity(this);
        }

        /// <summary>
        /// Snapshot of a strategy. The facility is stored as its entity id (0 when none) and looked
        /// up again on load, while the job part and blockers are stored as objects.
        /// </summary>
        [Serializable]
        protected class TransferStrategyEntity : GlobalEntity
        {
            private State m_state;
            private ulong m_facilityId = 0;
            private JobPart m_jobPart;
		    private Dictionary<TransferStrategy.State, Blocker> m_blockers;
            private Blocker m_startWorkingBlocker;

            public TransferStrategyEntity(TransferStrategy strategy)
            {
                m_startWorkingBlocker = strategy.m_startWorkingBlocker;
                m_blockers = strategy.m_blockers;
                m_facilityId = (ulong) (strategy.m_facility?.entityId ?? 0);
                m_state = strategy.m_state;
                m_jobPart = strategy.m_jobPart;
            }

            /// <summary>
            /// A facility id of 0 skips the lookup and leaves the strategy's facility untouched.
            /// The state is set before jobPart, so the panel refresh done by the setter sees the
            /// restored state.
            /// </summary>
            public void ApplyTo(TransferStrategy strategy)
            {
                if (m_facilityId != 0)
                {
                    var facilitiesManager = DependencyResolver.Get<FacilitiesManager>();
                    strategy.m_facility = facilitiesManager.FacilityWithId(m_facilityId);
				}
                strategy.m_startWorkingBlocker = m_startWorkingBlocker;
                strategy.m_blockers = m_blockers;
                strategy.m_state = m_state;
                // Assigned through the jobPart setter so its ProgressChanged subscription is made.
                strategy.jobPart = m_jobPart;

            }
        }

        /// <summary>
        /// Loading goes GotoLoadingFacility, ReadyAtLoadingFacility, WaitForLoadSlot,
        /// LoadingAtFacility and then Full; unloading mirrors it and ends in Empty. Canceling is
        /// used only while Done's exit action runs.
        /// </summary>
        public enum State : int
        {
            LoadingAtFacility,
            UnloadingAtFacility,
            GotoLoadingFacility,
            GotoUnloadingFacility,
            ReadyAtLoadingFacility,
            ReadyAtUnloadingFacility,
            Full,
            Empty,
            Canceling,
            WaitForLoadSlot,
            WaitForUnloadSlot,
        }

        /// <summary>
        /// Each loading and unloading pair shares one key, Full and Empty give an empty string, and
        /// the two wait states are not listed, so they give null.
        /// </summary>
        public string stateString {
            get {
                switch (m_state)
                {
                    case State.LoadingAtFacility:
                        return "LOADING_AT_STRING";
                    case State.UnloadingAtFacility:
                        return "UNLOADING_AT_STRING";
                    case State.GotoLoadingFacility:
                        return "MOVING_TO_STRING";
                    case State.GotoUnloadingFacility:
                        return "MOVING_TO_STRING";
                    case State.ReadyAtLoadingFacility:
                        return "WAITING_AT_STRING";
                    case State.ReadyAtUnloadingFacility:
                        return "WAITING_AT_STRING";
                    case State.Full:
                    case State.Empty:
                        return "";
                    case State.Canceling:
                        return "CANCELING_STRATEGY_STRING";
                }
                return null;
            }
        }

        /// <summary>
        /// Gives the facility name only for states tied to a facility. It is null for Full, Empty,
        /// Canceling and both wait states, and also when no facility is set.
        /// </summary>
        private string currentTarget
        {
            get
            {
                switch (m_state)
                {
                        case State.LoadingAtFacility:
                        case State.UnloadingAtFacility:
                        case State.GotoLoadingFacility:
                        case State.GotoUnloadingFacility:
                        case State.ReadyAtLoadingFacility:
                        case State.ReadyAtUnloadingFacility:
                        return m_facility?.facilityName;
                }
                return null;
            }
        }

        /// <summary>
        /// Entering Empty while the vehicle still holds units only logs a message, and the state
        /// still changes. With listeners, the entity text is updated before the event, so listeners
        /// read the new strings; the new state's blocker is completed after them. Without
        /// listeners, the work ends, the staff returns to its default strategy and no blocker is
        /// completed.
        /// </summary>
        private void SetState(State newState)
        {
            if (newState == State.Empty && m_loading.holdingUnits != 0)
            {
                Debug.Log("not actually empty");
            }
            m_state = newState;
            if (StateChanged != null)
            {
                m_staff.entity.targetString = currentTarget;
                m_staff.entity.stateString = stateString;
                StateChanged.Invoke(newState, this);
                if (m_blockers.TryGetValue(newState, out Blocker blocker))
                {
                    m_blockersManager.Complete(blocker);
                }
            }
            else
            {
                m_loading.EndWork();
                m_staff.RunDefaultStrategy();
            }
        }

        /// <summary>
        /// Returns the cached blocker or asks the manager for a new one named after the actor and
        /// state. A null from the manager is returned but not cached, so the next call asks again.
        /// </summary>
        public Blocker GetBlockerForState(State state)
        {
            if (!m_blockers.TryGetValue(state, out Blocker blocker))
            {
                blocker = m_blockersManager.CreateBlocker(
                    $"transfer strategy completion blocker for {actor} {state}");
                if (blocker != null)
                {
                    m_blockers[state] = blocker;
                }
            }
            return blocker;
        }

        protected void RunAction(Action action)
        {
            m_staff.RunStrategyAction(action);
        }

        /// <summary>
        /// Only the main panel shows progress, so only it is refreshed.
        /// </summary>
        private void ProgressChanged(JobPart jobPart)
        {
            SyncMainInfoContent();
        }

        /// <summary>
        /// Does nothing until a main panel exists and a job part is set. The float cast keeps the
        /// fill fractional: 3 processed with capacity 10 gives 0.3, not 0, and the text "3/10". The
        /// icon variant comes from the first job type in the staff settings.
        /// </summary>
        private void SyncMainInfoContent()
        {
            if (m_mainInfoContent == null || m_jobPart == null)
            {
                return;
            }

            if (m_mainInfoContent.TryGetUIElement("Progress", out Image progress))
            {
                if (m_jobPart == null)
                {
                    progress.fillAmount = 0;
                }
                else
                {
                    progress.fillAmount = (float)m_jobPart.processedItemsCount / m_loading.capacity;
                }
            }

            if (m_mainInfoContent.TryGetUIElement("Icon", out ImageVariants icon))
            {
                icon.variant = m_staff.staffSettings.jobTypes[0].value;
            }

            if (m_mainInfoContent.TryGetUIElement("Info", out TextMeshProUGUI info))
            {
                if (m_jobPart == null)
                {
                    info.gameObject.SetActive(false);
                    return;
                }
                
                info.gameObject.SetActive(true);
                info.text = $"{m_jobPart.processedItemsCount}/{m_loading.capacity}";
            }

        }

        /// <summary>
        /// The flight label is shown only when flightId is above 0. It shows the flight name, or
        /// "--" when the flight data lookup fails. The ramp button receives flightId either way.
        /// </summary>
        private void SyncExtraInfoContent()
        {
            if (m_extraInfoContent == null || m_jobPart == null)
            {
                return;
            }

            if (m_extraInfoContent.TryGetUIElement("FlightId", out TextMeshProUGUI flightText) && flightId > 0)
            {
                flightText.gameObject.SetActive(true);
                var flightsDataManager = DependencyResolver.Get<FlightsDataManager>();
                if (flightsDataManager.TryGet(flightId, out FlightData data))
                {
                    flightText.text = data.flightSettings.flightName;
                }
                else
                {
                    flightText.text = "--";
                }
            }

            if (m_extraInfoContent.TryGetUIElement("GoToRamp", out GoToRampComponent goToRampComponent))
            {
                goToRampComponent.SetFlightId(flightId);
            }
        }
        /// <summary>
        /// The prefab is loaded once and cached; a failed load stays null, so ?? tries again on the
        /// next access.
        /// </summary>
        private GameObject mainInfoContentPrefab => m_mainInfoContentPrefab ?? (m_mainInfoContentPrefab = ResourceLoader.Load<GameObject>(m_mainInfoContentPath));
        /// <summary>
        /// Instantiates the layout under parent and keeps its UIContentManager, so later progress
        /// changes reach it. It returns the object even without that component, and null when the
        /// prefab could not be loaded.
        /// </summary>
        public override GameObject GetMainInfoContent(Transform parent)
        {
            var go = mainInfoContentPrefab != null ? UnityEngine.Object.Instantiate(mainInfoContentPrefab, parent) : null;
            if (go != null && go.TryGetComponent(out m_mainInfoContent))
            {
                SyncMainInfoContent();
            }
            return go;
        }

        private GameObject extraInfoContentPrefab => m_extraInfoContentPrefab ?? (m_extraInfoContentPrefab = ResourceLoader.Load<GameObject>(m_extraInfoContentPath));
        /// <summary>
        /// Works like GetMainInfoContent; the extra panel is filled now and again each time jobPart
        /// changes.
        /// </summary>
        public override GameObject GetExtraInfoContent(Transform parent)
        {
            var go = extraInfoContentPrefab != null ? UnityEngine.Object.Instantiate(extraInfoContentPrefab, parent) : null;
            if (go != null && go.TryGetComponent(out m_extraInfoContent))
            {
                SyncExtraInfoContent();
            }
            return go;
        }

        /// <summary>
        /// For example "3 / 10 LOADING_AT_STRING" followed by the target and the current action
        /// when a job part exists; otherwise "no job yet" with the state key and target.
        /// </summary>
        public override string ToString()
        {
            if (m_jobPart != null)
            {
                return $"{m_jobPart.processedItemsCount} / {m_jobPart.itemsCount} {stateString} {currentTarget} {actor.currentAction}";
            }

            return "no job yet " + stateString + " " + currentTarget;
        }
    }
}
