/*
 * Base for airfield staff whose behaviour comes from a replaceable Strategy object. Strategies are
 * rebuilt on load through a static registry that maps a strategy type to a creator: Init creates
 * the strategy from the saved type and data, SetupFromSave then calls Loaded on it, and
 * PrepareToSave writes both back. Action callbacks and loading are forwarded to the current
 * strategy, and a DefaultStrategy is installed when a new vehicle has none. Init and
 * PrepareToDestroy register and unregister the tracking icon and, when isAvailableAsWorker is set,
 * the WorkersManager executor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Classes.Game.Actors.Airliners;
using DrateLix.Game.Actions;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Game.Staff
{
    public class AirfieldStrategyStaff : AirfieldStaff
    {
        [SerializeField]
        protected List<JobTypeTransformLink> m_jobsPropertiesList;

        /// <summary>
        /// Job types built once in Awake from the serialized links; the same list is used to add
        /// and remove the worker executor.
        /// </summary>
        private List<JobType> m_jobsList;

        /// <summary>
        /// Marks a single method with a test case name.
        /// </summary>
        [System.AttributeUsage(System.AttributeTargets.Method, AllowMultiple = false)]
        public class StrategyTestCaseAttribute : PropertyAttribute
        {
            public string testCaseName;

            public StrategyTestCaseAttribute(string testCaseName)
            {
                this.testCaseName = testCaseName;
            }
        }

        public abstract class Strategy : Object
        {
            public abstract void ActionHasBeenStopped(Game.Actions.Action action);
            public abstract void ActionHasBeenDone(Game.Actions.Action action);
            public abstract GlobalEntity Save(out System.Type type);
            public abstract Game.Actions.Action LoadAction(Game.Actions.Action.ActionEntity actionEntity);
            public abstract AirfieldStrategyStaff actor { get; }
            public abstract void Loaded(GlobalEntity entity);

            public virtual GameObject GetMainInfoContent(Transform parent)
            {
                return null;
            }

            public virtual GameObject GetExtraInfoContent(Transform parent)
            {
                return null;
            }

        }

        /// <summary>
        /// Shared by all staff; filled through AddCreator and read by LoadStrategy.
        /// </summary>
        private static Dictionary<System.Type, StrategyCreator> m_strategiesCreators = new Dictionary<System.Type, StrategyCreator>();

        [Serializable]
        public class AirfieldStrategyStaffEntity : AirfieldStaffEntity
        {
            public System.Type strategyType;
            public GlobalEntity strategyData;

            public AirfieldStrategyStaffEntity(string prefabName, string settingsId) : base(prefabName, settingsId)
            {

            }
        }

        /// <summary>
        /// Read in both Init and PrepareToDestroy, so it should have the same value at both points
        /// for the executor to be removed.
        /// </summary>
        public bool isAvailableAsWorker { get; set; } = true;

        [SerializeField]
        public TrackingIconGroup trackingIconGroup;

        protected override void Awake()
        {
            base.Awake();
            m_jobsList = m_jobsPropertiesList.ConvertAll(p => p.GetJobType()).ToList();
        }

        public delegate Strategy StrategyCreator(AirfieldStrategyStaff staff, GlobalEntity strategyEntity);
        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();
            DependencyResolver.Get<TrackingIconManager>().Remove(trackingIconGroup);
            if (isAvailableAsWorker)
            {
                DependencyResolver.Get<WorkersManager>().RemoveExecutor(this, GetSubscribedRequestTypes());
            }
        }

        public Action<Strategy, Strategy> StrategyChanged;

        public virtual List<JobType> GetSubscribedRequestTypes()
        {
            return m_jobsList;
        }

        public AirfieldStrategyStaffEntity entity => GetEntity<AirfieldStrategyStaffEntity>();

        protected override void Init()
        {
            base.Init();
            // Needs a creator registered for strategyType; with none, LoadStrategy returns null
            // and SetupFromSave then has no strategy to call Loaded on.
            if(entity.strategyData != null)
            {
                m_strategy = LoadStrategy(entity.strategyType, this, entity.strategyData);
            }
            
            // Builds a tracking icon group when none is assigned, updating every 1 unit of
            // interval and drawn 5 units above the object.
            if(trackingIconGroup == null)
            {
                trackingIconGroup = gameObject.AddComponent<TrackingIconGroup>();
                trackingIconGroup.interval = 1f;
                trackingIconGroup.offset = new Vector3(0, 5f, 0);
            }
            trackingIconGroup.trackingObject = transform;
            DependencyResolver.Get<TrackingIconManager>().Add(trackingIconGroup);

            
            if (isAvailableAsWorker)
            {
                DependencyResolver.Get<WorkersManager>().AddExecutor(this, GetSubscribedRequestTypes());
            }
        }

        protected override void SetupAsNew()
        {
            base.SetupAsNew();
            // A strategy set before setup is kept; only a vehicle with none gets the default one.
            if (strategy == null)
                RunDefaultStrategy();
        }

        protected override void SetupFromSave()
        {
            base.SetupFromSave();
            m_strategy.Loaded(entity.strategyData);
        }

        public override void PrepareToSave()
        {
            // The strategy writes its own type into the entity through the out parameter so
            // LoadStrategy can find the matching creator on load.
            entity.strategyData = m_strategy.Save(out entity.strategyType);
            base.PrepareToSave();
        }

        protected sealed override Game.Actions.Action LoadAction(Game.Actions.Action.ActionEntity actionEntity)
        {
            return m_strategy.LoadAction(actionEntity);
        }

        public sealed override void ActionHasBeenStopped(Game.Actions.Action action)
        {
            base.ActionHasBeenStopped(action);
            m_strategy.ActionHasBeenStopped(action);
        }

        public sealed override void ActionHasBeenDone(Game.Actions.Action action)
        {
            base.ActionHasBeenDone(action);
            m_strategy.ActionHasBeenDone(action);
        }

        private Strategy m_strategy;

        public override void ParkingPlaceChanged(AirfieldVehiclesParking.IParkingPlace parkingPlace)
        {
            // Only the default strategy reacts to parking place changes; others ignore them.
            if (m_strategy is DefaultStrategy defaultStrategy)
                defaultStrategy.ParkingPlaceChanged(parkingPlace);
        }

        public Strategy strategy
        {
            get
            {
                return m_strategy;
            }
            set
            {
                // Stops the running action and destroys the old strategy before swapping, then
                // raises StrategyChanged with the old and new values.
                Strategy oldStrategy = m_strategy;
                if (m_strategy != null)
                {
                    StopCurrentAction();
                    m_strategy.Destroy();
                }

                m_strategy = value;

                StrategyChanged?.Invoke(oldStrategy, m_strategy);
            }
        }

        public void RunStrategyAction(Game.Actions.Action action)
        {
            RunAction(action);
        }

        protected virtual void Reset()
        {
            if (m_animator != null)
                m_animator.Rebind();
        }

        public virtual void RunDefaultStrategy()
        {
            // A fired vehicle gets no new strategy: the current one is stopped and destroyed and
            // the vehicle is fired instead.
            if (entity.fired)
            {
                StopCurrentAction();
                m_strategy.Destroy();
                Fire();
                return;
            }

            Reset();

            var s = new DefaultStrategy(this, null);
            // Assigning through the property first tears down the previous strategy; Run is called
            // only afterwards so StrategyChanged listeners see the change before the strategy
            // starts.
            strategy = s;
            s.Run();
        }

        public static void AddCreator(System.Type type, StrategyCreator creator)
        {
            // Dictionary.Add throws ArgumentException if the type is already registered.
            m_strategiesCreators.Add(type, creator);
        }

        protected bool HasCreator(System.Type type)
        {
            return m_strategiesCreators.ContainsKey(type);
        }

        protected static Strategy LoadStrategy(System.Type type, AirfieldStrategyStaff staff, GlobalEntity entity)
        {
            // Forces the type's static constructor to run first, so a creator registered there is
            // in the dictionary before the lookup.
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);

            if (m_strategiesCreators.TryGetValue(type, out var creator))
            {
                return creator.Invoke(staff, entity);
            }

            return null;
        }

        protected JobTypeTransformLink GetJobProperty(JobType jobType)
        {
            // Logs an error and returns null when the job type has no link.
            var index = m_jobsPropertiesList.FindIndex(x => x.GetJobType() == jobType);
            if (index < 0)
            {
                Debug.LogError("Can't prepare work");
                return null;
            }
            return m_jobsPropertiesList[index];
        }

        public override void TryToFire()
        {
            base.TryToFire();
            if(m_strategy == null)
                Debug.LogError("Strategy cannot be null, vehicleId = " + id);
            // Fires at once only with no strategy or the default one; a custom strategy keeps
            // running, and RunDefaultStrategy fires the vehicle later when entity.fired is set.
            if (m_strategy == null || m_strategy.GetType() == typeof(DefaultStrategy))
            {
                Fire();
            }
        }

        public override string ToString()
        {
            return $"{name} {strategy}";
        }
    }

}
