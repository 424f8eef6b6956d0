/*
 * Drives a vehicle agent along a traffic route as a resumable action. It first runs a nested path
 * search, retries after a five-minute game-time wait when no trip comes back, then hands the found
 * trip to the traffic system to start or resume. While moving, each Update works out how far the
 * trip advanced since the last frame from the stored route and lane progress, and reports that to
 * the vehicle's mover. The serializable entity keeps status, trip data and progress, so a restored
 * action rebuilds its nested search or wait through LoadAction, or resumes the trip in
 * SetupFromSave. The agent's trip-finished event ends the action, while ForceDone releases the
 * route and places the vehicle at the target position.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using UnityEngine;
using Pathfinding;
using DrateLix;
using DrateLix.Utilities;
using DrateLix.Time;
using TrafficSystem;
using Time = DrateLix.Time;

namespace DrateLix.Game.Actions
{
    public class ActionMoveTS : ActionWithAction
    {
        /// <summary>
        /// Counts, per lane, how many restored trips still have that lane at or after their route
        /// progress. Only CollectLanesUsageData fills it, and all instances share it.
        /// </summary>
        static public Dictionary<Lane, int> m_actualLaneUsages = new Dictionary<Lane, int>();

        #region Entity

        /// <summary>
        /// Saved state of the move. Status picks which nested action LoadAction rebuilds, and
        /// tripData stays null until a path is found. routeProgress and laneProgress hold the trip
        /// position seen at the last Update, so the next frame can compute the distance moved.
        /// </summary>
        [Serializable]
        public class ActionMoveTSEntity : ActionWithActionEntity
        {
            public Status                           status;
            public TrafficRoute.TrafficPathInfo     pathInfo;
            public Trip.TripData                    tripData;
            public bool                             async;
            /// <summary>
            /// Incremented each time a search starts. The first failure (value 1) shows a
            /// notification, and maxAttemptsCount caps the retries.
            /// </summary>
            public int                              attempts;
            public float                            laneProgress;
            public int                              routeProgress;
            public TrafficSystem.VehicleAgent.MovingDirection movingDirection;
            /// <summary>
            /// Zero or less means retries never run out, since the limit is only checked when it is
            /// positive.
            /// </summary>
            public int                              maxAttemptsCount;

            /// <summary>
            /// The moving direction is also copied into tripData, so a trip rebuilt from this
            /// entity runs the same way as the action.
            /// </summary>
            public ActionMoveTSEntity(TrafficRoute.TrafficPathInfo pathInfo, Trip.TripData tripData, bool async = true, TrafficSystem.VehicleAgent.MovingDirection movingDirection = TrafficSystem.VehicleAgent.MovingDirection.forward)
            {
                this.pathInfo = pathInfo;
                this.tripData = tripData;
                if(this.tripData != null)
                    this.tripData.movingDirection = movingDirection;
                this.async = async;
                this.movingDirection = movingDirection;
            }
        }

        #endregion

        #region Properties

        public ActionMoveTSEntity entity
        {
            get { return GetEntity<ActionMoveTSEntity>(); }
        }
        public Status status
        {
            get => entity.status;
            set => entity.status = value;
        }
        /// <summary>
        /// Looked up from the actor registry by the agent's actor id on first use, then cached.
        /// </summary>
        private IMover                  m_mover            => m_lazyMover ?? (m_lazyMover = ActorsManager.Get<MovableActor>(vehicleAgent.actorId));
        private IMover                  m_lazyMover;

        public VehicleAgent       vehicleAgent               { get; }
        public TrafficSystem.VehicleAgent.MovingDirection movementDirection { get => entity.movingDirection; set => entity.movingDirection = value;}
        public int maxAttemptsCount { get => entity.maxAttemptsCount; set => entity.maxAttemptsCount = value; }
        /// <summary>
        /// Up to eight Type.Method names from the call stack outside this class, captured at
        /// construction and passed to StartTripForAgent; slots stay null if the stack is shorter.
        /// </summary>
        private string[]        m_creationInfo;
        #endregion

        #region Setup

        /// <summary>
        /// Walks the current stack trace, skips frames whose declaring type is this object's
        /// runtime type, and records the first eight others. When the entity already carries trip
        /// data, it rebuilds the trip, wakes it from save and counts its remaining lanes.
        /// </summary>
        protected ActionMoveTS(VehicleAgent vehicleAgent, ActionMoveTSEntity entity) : base(entity)
        {
            this.vehicleAgent = vehicleAgent;

            StackTrace sTrace = new StackTrace();
            int maxStackInfoCount = 8;
            m_creationInfo = new string[maxStackInfoCount];

            Type type = this.GetType();

            for (int i = 0, j = 0; i < maxStackInfoCount && j < sTrace.FrameCount; j++)
            {
                MethodBase mb = sTrace.GetFrame(j).GetMethod();
                if (mb.DeclaringType != type)
                    m_creationInfo[i++] = mb.DeclaringType.Name + "." + mb.Name;
            }

            if(entity.tripData != null)
            {
                tripInfo = new TripInfo(entity.pathInfo, new Trip(entity.tripData));
                tripInfo.trip.AwakeFromSave();
                CollectLanesUsageData(tripInfo.trip);
            }
        }

        /// <summary>
        /// Snaps the target onto its nearest lane and uses that lane as the end. The start is
        /// resolved from the agent.
        /// </summary>
        protected ActionMoveTS(VehicleAgent vehicleAgent, Vector3 target, bool async = true)
            : this(
                vehicleAgent,
                new ActionMoveTSEntity(GetPathInfo(vehicleAgent, target), tripData: null, async: async, movingDirection: TrafficSystem.VehicleAgent.MovingDirection.forward))
        {
        }

        /// <summary>
        /// Uses the given end lane and point unchanged; only the start side is resolved from the
        /// agent.
        /// </summary>
        protected ActionMoveTS(VehicleAgent vehicleAgent, Lane endLane, Vector3 pointOnLane, bool async = true)
            : this(
                vehicleAgent,
                new ActionMoveTSEntity(GetPathInfo(endLane, vehicleAgent, pointOnLane), tripData: null, async: async, movingDirection: TrafficSystem.VehicleAgent.MovingDirection.forward))
        {
        }

        protected ActionMoveTS(VehicleAgent vehicleAgent, TrafficRoute.TrafficPathInfo pathInfo, bool async = true)
            : this(
                vehicleAgent,
                new ActionMoveTSEntity(pathInfo, tripData: null, async: async, movingDirection: TrafficSystem.VehicleAgent.MovingDirection.forward))
        {
        }

        /// <summary>
        /// Built from an existing trip, so SetupAsNew skips the search and runs the trip directly.
        /// </summary>
        protected ActionMoveTS(VehicleAgent vehicleAgent, TripInfo tripInfo, TrafficSystem.VehicleAgent.MovingDirection movingDirection)
            : this(
                vehicleAgent,
                new ActionMoveTSEntity(tripInfo.pathInfo, tripInfo.trip.tripData, movingDirection: movingDirection))
        {
        }

        /// <summary>
        /// Factories that mirror the protected constructors. This overload takes a ready-made
        /// entity and derives nothing from the agent.
        /// </summary>
        public static ActionMoveTS Create(VehicleAgent vehicleAgent, ActionMoveTSEntity entity)
        {
            return new ActionMoveTS(vehicleAgent, entity);
        }

        public static ActionMoveTS Create(VehicleAgent vehicleAgent, Vector3 target, bool async = true)
        {
            return new ActionMoveTS(vehicleAgent, target, async);
        }

        public static ActionMoveTS Create(VehicleAgent vehicleAgent, Lane endLane, Vector3 pointOnLane, bool async = true)
        {
            return new ActionMoveTS(vehicleAgent, endLane, pointOnLane, async);
        }

        public static ActionMoveTS Create(VehicleAgent vehicleAgent, TrafficRoute.TrafficPathInfo pathInfo, bool async = true)
        {
            return new ActionMoveTS(vehicleAgent, pathInfo, async);
        }

        public static ActionMoveTS Create(VehicleAgent vehicleAgent, TripInfo tripInfo, TrafficSystem.VehicleAgent.MovingDirection movingDirection = TrafficSystem.VehicleAgent.MovingDirection.forward)
        {
            return new ActionMoveTS(vehicleAgent, tripInfo, movingDirection);
        }

        /// <summary>
        /// Without trip data the action starts a path search. With trip data the status goes
        /// straight to Moving and the trip is started or resumed.
        /// </summary>
        protected override void SetupAsNew()
        {
            base.SetupAsNew();
            if (entity.tripData == null)
            {
                TryToFindPath();
            }
            else
            {
                status = Status.Moving;
                tripInfo = new TripInfo(entity.pathInfo, new Trip(entity.tripData));
                RunTrip(tripInfo);
            }
        }

        /// <summary>
        /// Returns at once for a null trip and for saves not older than the checked version.
        /// Otherwise it adds one to every non-null lane from routeProgress (a negative value clamps
        /// to 0) to the route's end. Example: a route of 5 lanes with routeProgress 3 increments
        /// lanes 3 and 4.
        /// </summary>
        public static void CollectLanesUsageData(Trip trip)
        {
            if(trip == null)
                return;
            if(!Global.saveVersion.LessThan(1, 0, 0, 267))
                return;
            //else there is a bug in previous versions some trips were saving wrong participants and routeProgress appeared to be bigger. This leads to wrong trafics display after updating from save
            for (int i = Math.Max(0, trip.routeProgress); i < trip.route.Length; i++)
            {
                Lane lane = trip.route[i];
                if(lane == null)
                    continue;
                // TryGetValue yields 0 for a lane not yet counted, so the first visit stores 1.
                m_actualLaneUsages.TryGetValue(lane, out int currentLaneUsage);
                m_actualLaneUsages[lane] = ++currentLaneUsage;
            }           
        }
        /// <summary>
        /// Only a saved Moving status resumes the trip here. A saved search or wait was already
        /// rebuilt and rerun by LoadFromSave in the base Run, and tripInfo came from the
        /// constructor.
        /// </summary>
        protected override void SetupFromSave()
        {
            base.SetupFromSave();
            if(entity.status != Status.Moving)
                return;
            RunTrip(tripInfo);
        }

        /// <summary>
        /// Status tells which entity type the saved nested entity holds. Any other status returns
        /// null, which the base logs as an error.
        /// </summary>
        protected override Action LoadAction(Action.ActionEntity actionEntity)
        {
            switch (status)
            {
                case Status.LookingForPath: return ActionFindPathTS.Create((ActionFindPathTS.ActionFindPathTSEntity) actionEntity);
                case Status.WaitingForNextAttempt: return ActionWait.Create((ActionWait.ActionWaitEntity) actionEntity);
                default:
                    return null;
            }
        }

        #endregion

        /// <summary>
        /// A ForceDone requested by RunTrip is applied on the next frame, before the base update
        /// runs.
        /// </summary>
        public override void Update()
        {
            if (m_shouldForceDone)
            {
                ForceDone();
                m_shouldForceDone = false;
                return;
            }
            
            base.Update();

            // A positive actor id is needed before the mover can be looked up by it.
            if (entity.status == Status.Moving && vehicleAgent.actorId > 0)
            {
                float traveledDistance = 0.0f;
                Trip trip = vehicleAgent.trip;

                if (trip == null)
                {
                    UnityEngine.Debug.LogWarning("Vehicle trip is null " + vehicleAgent.agentName);
                    return;
                }

                // Still on the same lane: the distance is the progress difference, e.g. 12.5 - 10
                // = 2.5.
                if (trip.routeProgress == entity.routeProgress)
                {
                    traveledDistance = trip.laneProgress - entity.laneProgress;
                }
                else
                {
                    // The trip has moved to another lane, so the distance is what was left of the
                    // lane from GetNextMovementLane(-1) plus the progress on the current one.
                    // Example: destination 40, stored progress 35 and new progress 3 give 40 - 35
                    // + 3 = 8. If that lane is null, the distance stays 0.
                    Lane firstLane = trip.GetNextMovementLane(-1);
                    if (firstLane != null)
                        traveledDistance = firstLane.destination - entity.laneProgress + trip.laneProgress;
                }

                // The agent has moved: its vehicle is put where the agent is before the mover takes the vehicle's place.
                m_mover.GetTransform().GetComponent<VehicleAgentProxy>()?.SyncTransform();
                m_mover.HasBeenMoved(traveledDistance);

                // Stored after reporting, so the next frame measures from here; the values are
                // also saved with the entity.
                entity.routeProgress = trip.routeProgress;
                entity.laneProgress = trip.laneProgress;
            }
        }

        /// <summary>
        /// The trip-end handler is added only when the base run left the action InProgress.
        /// </summary>
        public override void Run()
        {
            base.Run();
            
            if (entity.state == State.InProgress)
            {
                vehicleAgent.movingDirection = entity.movingDirection;
                vehicleAgent.tripFinishedEvent += TripFinished;
            }
        }

        /// <summary>
        /// Restarts from setup with state InProgress. The handler is removed before it is added, so
        /// it stays registered once.
        /// </summary>
        public void RunAgain()
        {
            SetState(State.InProgress);
            SetupAsNew();
            vehicleAgent.movingDirection = entity.movingDirection;

            vehicleAgent.tripFinishedEvent -= TripFinished;
            vehicleAgent.tripFinishedEvent += TripFinished;
        }

        /// <summary>
        /// Clears the agent's trip and unsubscribes before Done, so a later trip-finished event of
        /// this agent no longer reaches this action.
        /// </summary>
        private void TripFinished(Trip finishedTrip)
        {
            vehicleAgent.trip                  = null;
            vehicleAgent.tripFinishedEvent    -= TripFinished;

            Done();
        }

        /// <summary>
        /// Stops the agent's current trip first; the base then stops any nested search or wait.
        /// </summary>
        public override void Stop(bool quiet = false)
        {
            vehicleAgent.StopCurrentTrip();
            vehicleAgent.tripFinishedEvent -= TripFinished;
            base.Stop(quiet);
        }

        /// <summary>
        /// A nested search or wait that gets stopped stops the whole move.
        /// </summary>
        protected override void NestedActionHasBeenStopped(Action action)
        {
            base.NestedActionHasBeenStopped(action);
            Stop();
        }

        /// <summary>
        /// Runs whatever tripInfo holds, from the constructor or from ResolveTrip's Unknown-status
        /// search, without another search.
        /// </summary>
        public void StartResolvedTrip()
        {
            status = Status.Moving;
            RunTrip(tripInfo);
        }

        /// <summary>
        /// Status records which nested action has just finished.
        /// </summary>
        protected override void NestedActionHasBeenDone(Action action)
        {
            base.NestedActionHasBeenDone(action);
            switch (status)
            {
                // Only ResolveTrip sets Unknown. The search result is stored but the trip is not
                // started.
                case Status.Unknown:
                {
                    if (action is ActionFindPathTS act)
                    {
                        tripInfo = act.foundTripInfo;
                        if (tripInfo.trip != null)
                        {
                            entity.tripData = tripInfo.trip.tripData;
                            entity.tripData.movingDirection = entity.movingDirection;
                        }
                    }

                    break;
                }
                // A found trip takes the action's direction, is saved in the entity, announced
                // through pathFound and started.
                case Status.LookingForPath:
                {
                    tripInfo = (action as ActionFindPathTS).foundTripInfo;
                    if (tripInfo.trip != null)
                    {
                        tripInfo.trip.tripData.movingDirection = entity.movingDirection;
                        entity.tripData = tripInfo.trip.tripData;
                        status = Status.Moving;
                        pathFound?.Invoke(tripInfo.trip);
                        RunTrip(tripInfo);
                    }
                    else
                    {
                        // The notification comes only after the first failed attempt; later
                        // retries stay silent.
                        if (entity.attempts == 1)
                            NotificationManager.Show(NotificationData.Create(
                                NotificationData.Level.Warning,
                                NotificationData.Type.Economy,
                                LocalizationManager.GetLocalized("NO_PATH_NOTIFICATION"),
                                string.Format(LocalizationManager.GetLocalized("AGENT_COULD_NOT_FIND_A_PATH"), vehicleAgent.agentName, tripInfo.pathInfo, vehicleAgent.agentName)));
                        // With a positive limit, e.g. 3, the third failed search ends the action
                        // by teleport instead of waiting again.
                        if (maxAttemptsCount > 0 && entity.attempts >= maxAttemptsCount)
                        {
                            ForceDone();
                            return;
                        }
                        // Retries after five game minutes. The wait's completion arrives in the
                        // WaitingForNextAttempt case below.
                        WaitForNextAttempt(5);
                    }

                    break;
                }
                case Status.WaitingForNextAttempt:
                {
                    TryToFindPath();
                    break;
                }
                // A nested action that finishes while the status is Moving ends this action as
                // well.
                case Status.Moving:
                {
                    Done();
                    break;
                }
                default: return;
            }
        }

        /// <summary>
        /// The attempt is counted before the check, so early endings count too. A path with an end
        /// lane but no start lane is not searched; the vehicle is teleported instead.
        /// </summary>
        private void TryToFindPath()
        {
            status = Status.LookingForPath;
            entity.attempts++;
            if (entity.pathInfo.startLane == null && entity.pathInfo.endLane != null)
            {
                ForceDone();
                return;
            }

            RunAction(ActionFindPathTS.Create(entity.pathInfo, entity.async));
        }

        /// <summary>
        /// Minutes are added to game time from TimeManager.Now.
        /// </summary>
        private void WaitForNextAttempt(float minutes)
        {
            status = Status.WaitingForNextAttempt;
            RunAction(ActionWait.Create(TimeManager.Now.AddMinutes(minutes)));
        }

        /// <summary>
        /// If a trip exists, it releases and frees the route, stops the trip at its last lane and
        /// syncs the proxy. Then it moves both the agent and its transform to the target position,
        /// sets the end lane and that lane's direction at the target, syncs again and finishes.
        /// Unlike Stop, this ends with Done.
        /// </summary>
        public void ForceDone()
        {
            UnityEngine.Debug.LogWarning("Vehicle will be teleported to the destination point, vehicle = " + m_mover.GetTransform().name + " vehicle.id = " + m_mover.GetEntity().id);

            if (entity.tripData != null && tripInfo.trip != null)
            {
                tripInfo.trip.ReleaseRoute(false, vehicleAgent);
                tripInfo.trip.FreeRoute();
                vehicleAgent.StopTrip(tripInfo.trip, tripInfo.trip.lastLane);
                m_mover.GetTransform().GetComponent<VehicleAgentProxy>().SyncTransform();
            }
            if (entity.pathInfo != null)
            {
                Transform vehicleTransform = m_mover.GetTransform();
                vehicleAgent.worldPosition = entity.pathInfo.toPosition;
                vehicleTransform.position = entity.pathInfo.toPosition;

                Lane lane = entity.pathInfo.endLane;
                if(lane != null)
                {
                    vehicleAgent.ChangeAgentCurrentLane(lane);
                    float destination = lane.GetDestinationForPoint(entity.pathInfo.toPosition);
                    vehicleAgent.direction = lane.GetLaneDirection(destination);
                }

                VehicleAgentProxy vehicleAgentProxy = vehicleTransform.GetComponent<VehicleAgentProxy>();
                if (vehicleAgentProxy != null)
                    vehicleAgentProxy.SyncTransform();
            }

            vehicleAgent.tripFinishedEvent     -= TripFinished;
            Done();
        }

        /// <summary>
        /// A null trip moves the action to ShouldStop. A started trip resumes if it is still valid.
        /// An invalid one parents the agent to its current lane and defers ForceDone to the next
        /// Update. A fresh trip resets the stored progress to the trip's start before being handed
        /// to the traffic system.
        /// </summary>
        private void RunTrip(TripInfo tripInfo)
        {
            if (tripInfo.trip == null)
            {
                SetState(State.ShouldStop);
                return;
            }

            if (tripInfo.trip.started)
            {
                if (tripInfo.trip.isValid)
                {
                    DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem.ResumeTripForAgent(vehicleAgent, tripInfo.trip);
                }
                else
                {
                    vehicleAgent.parent = vehicleAgent.currentMovementLane;
                    m_shouldForceDone   = true;
                }
            }
            else
            {
                entity.routeProgress = 0;
                entity.laneProgress = tripInfo.trip.laneProgress;
                // Null path info counts as stopping at the end.
                tripInfo.trip.stopAtTheEnd = entity.pathInfo == null || entity.pathInfo.stopAtTheEnd;
                DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem.StartTripForAgent(vehicleAgent, tripInfo.trip, m_creationInfo);
            }
        }

        /// <summary>
        /// Set by RunTrip and consumed, then cleared, at the start of Update.
        /// </summary>
        private bool m_shouldForceDone;
        private TripInfo tripInfo;
        /// <summary>
        /// Invoked when a LookingForPath search yields a trip, before it starts; cleared in
        /// Release.
        /// </summary>
        public Action<Trip> pathFound;

        /// <summary>
        /// Returns a trip rebuilt from existing data. Otherwise it runs a non-async search with
        /// status Unknown and reads the entity right after RunAction. A trip comes back only if the
        /// search finished inside that call and the Unknown case stored its data; otherwise the
        /// result is null.
        /// </summary>
        public Trip ResolveTrip()
        {
            if (entity.tripData != null)
                return new Trip(entity.tripData);

            status = Status.Unknown;
            entity.attempts++;
            ActionFindPathTS act = ActionFindPathTS.Create(entity.pathInfo, false);
            RunAction(act);
            if (entity.tripData != null)
                return new Trip(entity.tripData);
            return null;
        }

        /// <summary>
        /// The start is the agent's current lane or, if it has none, the nearest lane allowed by
        /// the agent's type mask, with the start position snapped onto it.
        /// </summary>
        private static TrafficRoute.TrafficPathInfo GetPathInfo(Lane endLane, VehicleAgent vehicleAgent, Vector3 tripEndPoint)
        {
            PathNode.Mask mask = (PathNode.Mask) vehicleAgent.supportedTypeMask;
            Vector3 worldPosition = vehicleAgent.worldPosition;
            Lane startLane = vehicleAgent.currentMovementLane;
            TrafficSystemManagerSystem trafficSystemManager = DependencyResolver.Get<TrafficSystemManagerSystem>();
            if(startLane == null)
            {
                startLane = trafficSystemManager.GetNearestLane(worldPosition, out worldPosition, mask);
            }
            
            return TrafficRoute.TrafficPathInfo.Create(worldPosition, tripEndPoint, false, mask, startLane, endLane);
        }

        /// <summary>
        /// Snaps the target onto the nearest lane allowed by the mask and makes that lane the end.
        /// </summary>
        private static TrafficRoute.TrafficPathInfo GetPathInfo(VehicleAgent vehicleAgent, Vector3 target)
        {
            PathNode.Mask mask = (PathNode.Mask) vehicleAgent.supportedTypeMask;
            Vector3 tripEndPoint = target;
            TrafficSystemManagerSystem trafficSystemManager = DependencyResolver.Get<TrafficSystemManagerSystem>();
            Lane endLane = trafficSystemManager.GetNearestLane(tripEndPoint, out tripEndPoint, mask);
            return GetPathInfo(endLane, vehicleAgent, tripEndPoint);
        }

        #region Release
        /// <summary>
        /// Drops pathFound listeners and the trip handler so a released action gets no further
        /// callbacks.
        /// </summary>
        public override void Release()
        {
            base.Release();
            pathFound = null;
            vehicleAgent.tripFinishedEvent -= TripFinished;
        }

        #endregion

        #region Types

        /// <summary>
        /// Unknown marks ResolveTrip's search; the other values follow search, then wait on
        /// failure, then moving.
        /// </summary>
        public enum Status
        {
            Unknown,
            LookingForPath,
            WaitingForNextAttempt,
            Moving
        }

        #endregion
    }
}
