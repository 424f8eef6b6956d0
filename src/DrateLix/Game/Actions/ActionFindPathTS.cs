/*
 * Builds a traffic trip between the positions in the entity's TrafficPathInfo through the
 * TrafficSystemManagerSystem, either inline or on a Future, and stores it in foundTripInfo. Run
 * resolves the manager and defers work while global loading is in progress. Coinciding endpoints
 * produce a one-span trip without a search. Unlike ActionFindPath, async success completes
 * whenever the action is not stopped, and the entity is not pooled.
 */
namespace DrateLix.Game.Actions
{
    using System;
    using Pathfinding;

    using DrateLix.Core;
    using TrafficSystem;
    using DrateLix.Utilities;
    
    using UnityEngine;

    using UnityToolbag;

    public class ActionFindPathTS : Action
    {
        [Serializable]
        public class ActionFindPathTSEntity : ActionWithAction.ActionWithActionEntity
        {
            public TrafficRoute.TrafficPathInfo pathInfo;
            public bool async;

            public ActionFindPathTSEntity(TrafficRoute.TrafficPathInfo pathInfo, bool async)
            {
                this.pathInfo = pathInfo;
                this.async = async;
            }
        }

        public new ActionFindPathTSEntity entity
        {
            get
            {
                return GetEntity<ActionFindPathTSEntity>();
            }
        }

        /// <summary>
        /// Set only through Done(TripInfo). Read it after the action reports done.
        /// </summary>
        public TrafficSystem.TripInfo foundTripInfo;

        private TrafficSystemManagerSystem m_tsmd;

        private Seeker m_seeker = Seeker.Create();
        private Future<TrafficSystem.TripInfo> m_future = Future<TrafficSystem.TripInfo>.Create();

        private ActionFindPathTS(ActionFindPathTSEntity entity) : base(entity)
        {
        }

        public static ActionFindPathTS Create(ActionFindPathTSEntity entity)
        {
            return new ActionFindPathTS(entity);
        }

        public static ActionFindPathTS Create(TrafficRoute.TrafficPathInfo pathInfo, bool async)
        {
            return new ActionFindPathTS(new ActionFindPathTSEntity(pathInfo, async));
        }

        #region Overriding DrateLix.Game.Actions.Action

        public override void Run()
        {
            // The manager is resolved on every Run and instantiated if missing, so FindPath always
            // has one.
            m_tsmd = DependencyResolver.Get<TrafficSystemManagerSystem>(instantiate: true);

            // The state is read before base.Run, because base.Run always sets InProgress and a
            // later check would always pass.
            bool calculatePath = (entity.state == State.Unknown || entity.state == State.InProgress);

            base.Run();

            if (Global.isLoading && calculatePath)
            {
                Global.LoadingFinished += StartActionAfterLoad;
            }
            else if (calculatePath)
            {
                FindPath(entity.async);
            }
        }

        private void StartActionAfterLoad()
        {
            // Unsubscribing first ensures the deferred search runs only once.
            Global.LoadingFinished -= StartActionAfterLoad;
            FindPath(entity.async);
        }

        private void FindPath(bool async)
        {
            if (entity.pathInfo.fromPosition.Equals(entity.pathInfo.toPosition))
            {
                // Positions are turned into distances along the lanes, which bound the single lane
                // span built below.
                float fromDestination = entity.pathInfo.startLane.GetDestinationForPoint(entity.pathInfo.fromPosition);
                float toDestination = entity.pathInfo.endLane.GetDestinationForPoint(entity.pathInfo.toPosition);

                Trip trip = new Trip(new LaneSpan[] { new LaneSpan(entity.pathInfo.startLane, fromDestination, toDestination) })
                { 
                    startPoint = entity.pathInfo.fromPosition,
                    endPoint = entity.pathInfo.toPosition
                };

                Done(new TripInfo(entity.pathInfo, trip));
                return;
            }

            if (async)
            {
                m_future.Reset();

                m_future.OnSuccess(finishedFuture =>
                {
                    // Unlike ActionFindPath, success completes any state except Stopped.
                    if (entity.state != State.Stopped)
                    {
                        Done(finishedFuture.value);
                    }
                });

                m_future.OnError(brokenFuture =>
                {
                    if (entity.state != State.Stopped)
                    {
                        // I don't quite know how to handle this scenario yet. Meanwhile let's just say the broken future
                        // didn't happen, that it was something that was lost in time (maybe a virtual particle, a
                        // butterfly effect or a gamma ray being emitted from the unknown into the universe). And let'
                        // some help from the nice AI see if it doesn't at least realize something went wrong in the
                        // time continuum...

                        Debug.Log("Error in async pathfinging, trying to find a path again");
                        // A failed build is retried with the same future, unless the action was
                        // stopped.
                        FindPath(async);
                    }
                });

                // Processing starts only after the success and error handlers are registered.
                m_future.Process(() => m_tsmd.BuildTrip(m_seeker, entity.pathInfo));
            }
            else // is in game hard copy mode
            {
                TrafficSystem.TripInfo trip = m_tsmd.BuildTrip(m_seeker, entity.pathInfo);

                Done(trip);
            }
        }

        #endregion Overriding DrateLix.Game.Actions.Action

        private void Done(TrafficSystem.TripInfo tripInfo)
        {
            foundTripInfo = tripInfo;
            
            // The trip is stored before Done notifies listeners, so they can read foundTripInfo.
            Done();
        }

        public override void Release()
        {
            base.Release();

            // Only the future and seeker are released here. The entity is not pooled.
            m_future.Release();
            m_seeker.Release();
        }
    }
}
