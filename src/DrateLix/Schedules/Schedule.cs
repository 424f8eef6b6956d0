/*
 * Keeps one executor's time-ordered queue of requests, arms a timer for the head request and hands
 * that request to the executor when its start time comes. The nested Data collection holds the
 * requests, rebuilds them from saved entities through the RequestsManager and keeps their total
 * scheduled hours. Schedule wraps each insert and removal so that it subscribes to or unsubscribes
 * from the request's status event, drops Done or Cancelled requests, and rebuilds the single start
 * timer. A request the executor does not take is pushed three minutes past the current game time
 * and reinserted by its start time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Requests;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Schedules
{
    [Serializable]
    public class Schedule : SavableObject
    {
        /// <summary>
        /// Saved state of a schedule: its request collection entity and the availability flag that
        /// Schedule.isAvailable reads and writes.
        /// </summary>
        [Serializable]
        public class ScheduleEntity : SavableObjectEntity
        {
            public Data.ScheduleDataEntity dataEntity;
            public bool isAvailable = true;

            public ScheduleEntity(Data.ScheduleDataEntity scheduleEntity)
            {
                dataEntity = scheduleEntity;
            }
        }

        [Serializable]
        public class Data : SavableObjectCollection<Request, Request.RequestEntity>
        {
            [Serializable]
            public class ScheduleDataEntity : SavableObjectCollectionEntity
            {
                public ScheduleDataEntity() { }
            }

            /// <summary>
            /// Sum of scheduledInterval.hours over the held requests, kept up to date by Insert,
            /// RemoveAt and Clear rather than recomputed.
            /// </summary>
            private double m_busyCapacity;

            public ScheduleDataEntity entity { get { return GetEntity<ScheduleDataEntity>(); } set { base.entity = value; } }

            public double busyCapacity { get { return m_busyCapacity; } }

            //use this for creating this class because it handles entities for us
            public static Data Create(ScheduleDataEntity entity)
            {
                Data data = new Data(entity);
                data.Setup();
                return data;
            }

            private Data(ScheduleDataEntity entity) : base(entity)
            {
            }

            /// <summary>
            /// Resolves each saved request entity to its live Request and adds it with addToEntity
            /// false, because the entity list already holds that entry and adding it again would
            /// duplicate it.
            /// </summary>
            private void Setup()
            {
                for( int i = 0; i < entity.entities.Count; ++i )
                {
                    Request.RequestEntity rEntity = entity.entities[i];
                    Request request = DependencyResolver.Get<RequestsManager>().Get(rEntity);
                    Add(request, false);
                }
            }

            public override void Insert(Request obj, int index, bool addToEntity = true)
            {
                base.Insert(obj, index, addToEntity);
                // Example: inserting a request whose interval lasts 1.5 hours raises busyCapacity
                // from 2.0 to 3.5.
                m_busyCapacity += obj.scheduledInterval.hours;
            }

            public override void RemoveAt(int index)
            {
                // The request is read before the base removal because the index no longer points
                // to it afterwards. Its current hours are subtracted, so its interval must not
                // change while it is held, which is why TryExecute removes it before updating it.
                Request request = m_objects[index];
                base.RemoveAt(index);
                m_busyCapacity -= request.scheduledInterval.hours;
            }

            public override void Clear()
            {
                base.Clear();
                m_busyCapacity = 0.0;
            }

            /// <summary>
            /// Walks the requests in order with a candidate that starts as forInverval. If the
            /// candidate overlaps a request that starts later, this returns true with that
            /// candidate; otherwise the candidate moves to the later of that request's end and
            /// forInverval.start, keeping forInverval's length. Returns false when the list is
            /// empty or the loop ends. Example: with requests at 9:00-10:00 and 12:00-13:00, a
            /// 60-minute candidate at 9:30 moves to 10:00-11:00 and then to 13:00-14:00.
            /// </summary>
            public virtual bool GetNextFreeInterval(Interval forInverval, out Interval interval)
            {
                interval = forInverval;

                if (m_objects.Count == 0)
                    return false;

                for( int i = 0; i < m_objects.Count; ++i )
                {
                    Request request = m_objects[i];

                    bool overlap = Interval.Overlap(interval, request.scheduledInterval);
                    bool runningBefore = interval.start < request.scheduledInterval.start;

                    if( overlap && runningBefore )
                    {
                        return true;
                    }

                    DateTime startInterval = request.scheduledInterval.end > forInverval.start ? request.scheduledInterval.end : forInverval.start;//earlier can't be used


                    interval = new Interval(startInterval, startInterval.AddMinutes(forInverval.minutes));
                }

                return false;
            }

            /// <summary>
            /// Returns the index of the first request that starts strictly after forInverval.start,
            /// or Count if none does, so a request with an equal start goes after the existing one.
            /// Example: starts at 9:00 and 11:00, new start 11:00 gives index 2.
            /// </summary>
            public virtual int GetPosition( Interval forInverval)
            {
                if( m_objects.Count == 0 )
                    return 0;

                for( int i = 0; i < m_objects.Count; ++i )
                {
                    Request request = m_objects[i];

                    if( forInverval.start < request.scheduledInterval.start )
                        return i;
                }

                return m_objects.Count;
            }
        }

        [NonSerialized]
        public Data data;
        [NonSerialized]
        public IExecutor executor;
        public List<Type> subscribedRequestsType;

        public ScheduleEntity entity { get { return GetEntity<ScheduleEntity>(); } }

        /// <summary>
        /// The one pending start timer for the head request, or null; SetupTimerForNextItem and
        /// RemoveTimerForNextItem keep at most one registered.
        /// </summary>
        TimeEvent m_startItemEvent;

        /// <summary>
        /// Rebuilds the data from the entity, subscribes to each restored request's status changes
        /// and arms the timer for the first request.
        /// </summary>
        public Schedule(ScheduleEntity entity, List<Type> subscribedRequestsType, IExecutor executor) : base( entity )
        {
            this.data = Data.Create(entity.dataEntity);
            this.subscribedRequestsType = subscribedRequestsType;
            this.executor = executor;

            for( int i = 0; i < data.objects.Count; ++i )
            {
                data.objects[i].StatusHasBeenChangedEvent += RequestStatusHasBeenChangedEvent;
            }

            SetupTimerForNextItem();
        }

        /// <summary>
        /// The entity is updated before redistribution so the distributor sees the new value;
        /// redistribution runs only while requests are held.
        /// </summary>
        public bool isAvailable { get { return entity.isAvailable; } 
            set { entity.isAvailable = value; if( data.objects.Count > 0) RedistributeSchedule(); } }

        public void ClearExceptExecutingItem()
        {
            // Walks backwards so each Remove shifts only entries that were already visited.
            for( int i = data.objects.Count - 1; i >= 0; --i )
            {
                Request request = data.objects[i];
                if( !request.IsExecuting() )
                    Remove(request);
            }
        }

        /// <summary>
        /// The request is stored and subscribed before HandleRequestStatus, which may remove it
        /// again at once if it is already Done or Cancelled; the timer is then rebuilt for
        /// whichever request is first.
        /// </summary>
        public void Insert(Request request, int index)
        {
            data.Insert(request, index);
            request.StatusHasBeenChangedEvent += RequestStatusHasBeenChangedEvent;
            HandleRequestStatus(request);
            SetupTimerForNextItem();
        }

        public void Add(Request request)
        {
            Insert(request, data.objects.Count);
        }


        public void Remove(Request request)
        {
            int index = data.objects.IndexOf(request);
            data.RemoveAt(index);
            request.StatusHasBeenChangedEvent -= RequestStatusHasBeenChangedEvent;

            // With nothing left, the timer is dropped and the executor is told it has free time;
            // otherwise the timer is rearmed for the new head.
            if( data.objects.Count == 0 )
            {
                RemoveTimerForNextItem();
                executor.FreeTime();
                return;
            }

            SetupTimerForNextItem();
        }
        
        public void Clear()
        {
            // Each request is detached from this executor and unsubscribed before the collection
            // is emptied; unlike Remove, this does not call FreeTime.
            foreach(Request request in data.objects)
            {
                request.RemoveExecutor(executor);
                request.StatusHasBeenChangedEvent -= RequestStatusHasBeenChangedEvent;
            }

            data.Clear();
            RemoveTimerForNextItem();
        }

        /// <summary>
        /// Arms a timer only for the first request, and only while that request is Initialized,
        /// firing at its scheduled start. The callback clears the field before TryExecute, so a
        /// reinsert inside TryExecute can arm a new timer.
        /// </summary>
        void SetupTimerForNextItem()
        {
            RemoveTimerForNextItem();

            if( data.objects.Count > 0 )
            {
                Request request = data.objects[0];

                if( request.status == Request.Status.Initialized )
                {
                    m_startItemEvent = new TimeEvent(request.scheduledInterval.start, request, (timeEvent) =>
                    {
                        m_startItemEvent = null;
                        TryExecute(timeEvent.userData as Request);
                    });

                    TimeManager.AddTimeEvent(m_startItemEvent);
                }
            }
        }

        void TryExecute(Request request)
        {
            // The status may have changed between arming and firing; only an Initialized request
            // is offered to the executor.
            if( request.status != Request.Status.Initialized ) return;

            request.AddExecutor(executor);
            // Still Initialized after AddExecutor means the executor did not take it. It is
            // removed first, which keeps busyCapacity in step, then given the same length starting
            // three minutes after now and reinserted by start time. Example: at 14:00, a 30-minute
            // request becomes 14:03-14:33.
            if( request.status == Request.Status.Initialized )
            {
                request.RemoveExecutor(executor);
                Remove(request);

                float forbiddenTime = 3.0f;
                DateTime newTime = TimeManager.Now.AddMinutes(forbiddenTime);
                Interval interval = new Interval(newTime, newTime.AddMinutes(request.scheduledInterval.minutes));
                //manually calculate it because we have to wait for next day to set
                request.UpdateScheduledInterval(interval);
                int index = data.GetPosition(request.entity.scheduledInterval);
                Insert(request, index);
            }
        }

        void RemoveTimerForNextItem()
        {
            if( m_startItemEvent != null )
            {
                TimeManager.RemoveTimeEvent(m_startItemEvent);
                m_startItemEvent = null;
            }
        }


        /// <summary>
        /// Done and Cancelled requests lose this executor and leave the schedule; every other
        /// status is ignored.
        /// </summary>
        void HandleRequestStatus(Request request)
        {
            Request.Status status = request.status;
            switch(status)
            {
                case Request.Status.Done:
                case Request.Status.Cancelled:
                    request.RemoveExecutor(executor);
                    Remove(request);
                    break;
            }
        }

        void RequestStatusHasBeenChangedEvent(Request request, Request.Status status)
        {
            HandleRequestStatus(request);
        }

        /// <summary>
        /// Register and Unregister add this schedule to, or remove it from, the shared
        /// SchedulePresetRequestsDistributor.
        /// </summary>
        public void Register()
        {
            DependencyResolver.Get<SchedulePresetRequestsDistributor>().Add(this);
        }

        public void Unregister()
        {
            DependencyResolver.Get<SchedulePresetRequestsDistributor>().Remove(this);
        }

        public void RedistributeSchedule()
        {
            DependencyResolver.Get<SchedulePresetRequestsDistributor>().RedistributeSchedule(subscribedRequestsType);
        }
    }

}
