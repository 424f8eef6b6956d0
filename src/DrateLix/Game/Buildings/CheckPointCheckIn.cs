/*
 * A check-in desk that serves passengers for one session at a time, with a window that runs from
 * the session start for the session's timeout in minutes. Starting a session stores it in the
 * entity, registers an officer request for that window and tries to serve. Stopping clears the
 * session and queue and closes the matching officer request. Flight data, the interval and the
 * total count are read from the stored session.
 */
using System;
using DrateLix.Requests;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Game.Buildings
{
    public class CheckPointCheckIn : CheckPointStaff, ISessionWorker, IFlightDataCheckPoint
    {
        [Serializable]
        public class CheckPointCheckInEntity : CheckPointStaffEntity
        {
            /// <summary>
            /// When set, LateInit hides the desk model.
            /// </summary>
            public bool isInvisible;
            /// <summary>
            /// Session start time; MinValue after a session stops.
            /// </summary>
            public DateTime start;
            public SessionData session;
            
            [Obsolete]
            public ulong currentFlight;
            public int requested;
            public int serviced;

            public CheckPointCheckInEntity(CheckPointStaff.State state, string prefabName) : base(state, prefabName)
            {
            }

            public CheckPointCheckInEntity(string prefabName)
                : base(CheckPointStaff.State.Free, prefabName)
            {
            }
        }

        public override string contentLayoutPrefab => "FlightCheckPointInfoPanel";

        public CheckPointCheckInEntity entity => GetEntity<CheckPointCheckInEntity>();

        [SerializeField] private MeshRenderer m_modelRenderer;

        private FlightsDataManager m_flightDataManager;

        protected override void Awake()
        {
            base.Awake();
            m_type = Type.CheckIn;
        }

        protected override void Init()
        {
            base.Init();
            m_flightDataManager = DependencyResolver.Get<FlightsDataManager>();
        }

        protected override void LateInit()
        {
            base.LateInit();

            if (GetEntity<CheckPointCheckInEntity>().isInvisible)
                m_modelRenderer.enabled = false;
        }

        public override bool Removable()
        {
            // A desk can be removed only while no session is stored.
            return entity.session == null;
        }
        #region SESSIONS

        public override string ToString()
        {
            return
                $" {entity.state} service: {entity.serviceState} queue {m_queue}";
        }

        public void StartSession(SessionData session)
        {
            // start and session are stored before the request is built, since GetInterval returns
            // default while session is null.
            CheckPointCheckInEntity _entity = GetEntity<CheckPointCheckInEntity>();
            _entity.start = TimeManager.Now;
            _entity.session = session;
            _entity.counter = 0;
            // The desk's officer is wanted for the session's window, as a check-in request group asks for one per desk.
            DependencyResolver.Get<RequestsManager>().Register(RequestCheckInOfficer.Create(_entity, GetInterval()));
            TryToProvideService();
            UpdateInfo();
        }

        /// <summary>
        /// Clears the session state and drops queued passengers. It then finds this desk's officer
        /// request by checkpoint entity id and marks it done on the request and in the manager.
        /// </summary>
        public void StopSession(ulong processId)
        {
            CheckPointCheckInEntity _entity = GetEntity<CheckPointCheckInEntity>();
            _entity.start = DateTime.MinValue;
            _entity.session = null;
            SetServiceState(ServiceState.CanNotProvideService, true);
            m_queue.Clear();
            RequestsManager requests = DependencyResolver.Get<RequestsManager>();
            Request request = requests.Get<RequestCheckInOfficer>().Find(r => ((RequestOfficer.RequestOfficerEntity)r.entity).checkPointEntity.id == _entity.id);
            request.Done();
            requests.Done(request);
            UpdateInfo();
        }
        
        public FlightData GetFlightData()
        {
            var e = GetEntity<CheckPointCheckInEntity>();
            // Null without a session; otherwise the data for the session's processId.
            if (e.session == null)
                return null;
            
            return m_flightDataManager.Get(e.session.processId);
        }

        public Interval GetInterval()
        {
            var e = GetEntity<CheckPointCheckInEntity>();
            // Example: with a timeout of 30 the interval ends 30 minutes after start; without a
            // session it is default.
            if (e.session == null)
                return default;
            
            return new Interval(e.start, e.start.AddMinutes(e.session.timeout));
        }

        /// <summary>
        /// serviced reads the entity counter that StartSession resets to zero; total needs a
        /// session to be stored.
        /// </summary>
        public int serviced => entity.counter;
        public int total => entity.session.requestedAmount;

        #endregion
    }
}
