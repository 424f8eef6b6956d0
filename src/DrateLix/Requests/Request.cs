/*
 * Work requests whose saved state lives in a RequestEntity. Every public property reads through
 * that entity, and the object itself keeps runtime references such as executors and blockers.
 * Executors attach through AddExecutor. Status moves to Executing, Done or Cancelled through
 * SetStatus. SetStatus raises StatusHasBeenChangedEvent and completes any completion blocker keyed
 * to the new status through BlockersManager. Request blockers gate execution: CanExecuteRequest
 * needs all of them completed, and GetPriority counts the ones still open. StartAfterLoading has
 * to run after the entity is loaded so that executors and completion blockers are rebuilt from
 * saved ids.
 */
using System;
using System.Collections.Generic;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Requests
{
    public abstract class Request : SavableObject
    {
        /// <summary>
        /// Status, interval, tag and maxExecutors are not cached here, so a value written to the
        /// entity is seen at once through these properties.
        /// </summary>
        public Status status => entity.status;

        public RequestEntity entity => GetEntity<RequestEntity>();

        public Interval scheduledInterval => entity.scheduledInterval;
        
        public DateTime startTime => scheduledInterval.start;
        
        public DateTime finishTime => scheduledInterval.end;

        /// <summary>
        /// Receivers and RequestsManager match this value against subscribedRequestsType, so an
        /// override changes which receivers hear about this request.
        /// </summary>
        public virtual Type type => GetType();

        public string tag
        {
            get
            {
                return entity.tag;
            }
            set
            {
                entity.tag = value;
            }
        }

        /// <summary>
        /// IsAvailable compares executors.Count with this value. The entity default is 1, so one
        /// attached executor already makes the request unavailable.
        /// </summary>
        public int maxExecutors
        {
            get { return entity.maxExecutors; }
            set { entity.maxExecutors = value; }
        }

        /// <summary>
        /// Runtime mirror of entity.executorsEntities. AddExecutor and RemoveExecutor change both
        /// lists together so they stay in step.
        /// </summary>
        public List<IExecutor> executors = new List<IExecutor>();
        /// <summary>
        /// Keyed by the status that completes the blocker. SetStatus takes an entry out once that
        /// status is reached.
        /// </summary>
        private Dictionary<Status, Blocker> m_completionBlockers = new Dictionary<Status, Blocker>();
        /// <summary>
        /// Every entry must report completed before CanExecuteRequest returns true.
        /// </summary>
        private List<Blocker> m_requestBlockers = new List<Blocker>();

        public delegate void StatusHasBeenChangedDelegate(Request request, Status status);
        public StatusHasBeenChangedDelegate StatusHasBeenChangedEvent;

        public delegate void ExecutorHasBeenAddedDelegate(Request request, IExecutor executor);
        public ExecutorHasBeenAddedDelegate ExecutorHasBeenAddedEvent;

        public delegate void ExecutorHasBeenRemovedDelegate(Request request, IExecutor executor);
        public ExecutorHasBeenRemovedDelegate ExecutorHasBeenRemovedEvent;

        public delegate void ForEachExecutorDelegate(IExecutor executor);
        
        public delegate void IntervalHasBeenChangedDelegate(Request request, Interval newInterval);
        public IntervalHasBeenChangedDelegate IntervalHasBeenChangedEvent;

        /// <summary>
        /// Raised when a request blocker is cancelled, passing the request and its status at that
        /// moment.
        /// </summary>
        public Action<Request, Status> RequestBlockedForever;

        private BlockersManager m_blockersManager;
        
        protected Request(RequestEntity entity) : base(entity) {
            // Resolved once here. StartAfterLoading uses it to look blockers up by id, and
            // SetStatus uses it to complete them.
            m_blockersManager = DependencyResolver.Get<BlockersManager>(true);
        }

        /// <summary>
        /// Rebuilds runtime state from the entity. The base call runs first so the entity is in
        /// place before it is read.
        /// </summary>
        public override void StartAfterLoading()
        {
            base.StartAfterLoading();

            // Executors
            executors = GetExecutors(entity.executorsEntities);
            m_requestBlockers = LoadBlockers(entity.requestBlockerEntities);

            // Completion blockers

            if (entity.completionBlockersId != null && entity.completionBlockersId.Count > 0)
            {
                foreach (KeyValuePair<Status, ulong> completionBlocker in entity.completionBlockersId)
                {
                    // Dictionary.Add throws ArgumentException if the status key is already in the
                    // runtime map.
                    m_completionBlockers.Add(completionBlocker.Key, m_blockersManager.Get(completionBlocker.Value));
                }
            }
        }
        
        /// <summary>
        /// Clears the event delegates so objects subscribed earlier are not called back by a
        /// destroyed request.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            
            StatusHasBeenChangedEvent = null;
            ExecutorHasBeenAddedEvent = null;
            ExecutorHasBeenRemovedEvent = null;
            IntervalHasBeenChangedEvent = null;
        }

        public Blocker GetBlockerForState(Status status)
        {
            return null;
        }

        /// <summary>
        /// The event fires only when the new interval differs from the stored one, so setting the
        /// same interval again is silent.
        /// </summary>
        public void UpdateScheduledInterval(Interval interval)
        {
            if (scheduledInterval != interval)
            {
                entity.scheduledInterval = interval;
                IntervalHasBeenChangedEvent?.Invoke(this, interval);
            }
        }

        /// <summary>
        /// Does nothing once the request is Cancelled or Done. Executors are told first while the
        /// old status still holds. Only then is the status set, which fires the status event and
        /// completes any Cancelled completion blocker.
        /// </summary>
        public virtual void Stop()
        {
            if (status != Status.Cancelled && status != Status.Done)
            {
                ForEachExecutor(delegate (IExecutor executor)
                {
                    executor.RequestHasBeenCancelled(this);
                });

                SetStatus(Status.Cancelled);

                MarkAllUncompletedBlockers(Blocker.State.Cancelled);
            }
        }

        /// <summary>
        /// Same order as Stop: executors hear RequestHasBeenFinished before the status turns Done.
        /// Calling it on a finished or cancelled request does nothing.
        /// </summary>
        public virtual void Done()
        {
            if (status != Status.Done && status != Status.Cancelled)
            {
                ForEachExecutor(delegate (IExecutor executor)
                {
                    executor.RequestHasBeenFinished(this);
                });

                SetStatus(Status.Done);

                MarkAllUncompletedBlockers(Blocker.State.Cancelled);
            }
        }

        /// <summary>
        /// A repeated status is ignored, so listeners and completion blockers fire once per
        /// transition. A matching completion blocker is removed from both the runtime map and
        /// entity.completionBlockersId, so it is not resolved again on the next load. Example: with
        /// completionBlockersId {Done: 7}, reaching Done completes blocker 7 and drops the Done
        /// key.
        /// </summary>
        protected virtual void SetStatus(Status status)
        {
            if (entity.status != status)
            {
                entity.status = status;
                StatusHasBeenChangedEvent?.Invoke(this, status);

                if (m_completionBlockers != null && m_completionBlockers.TryGetValue(status, out Blocker blocker))
                {
                    m_blockersManager.Complete(blocker);
                    m_completionBlockers.Remove(status);
                    entity.completionBlockersId.Remove(status);
                }
            }
        }

        /// <summary>
        /// Example: with maxExecutors 2 and one executor in Executing status, this returns true; a
        /// second executor makes it false.
        /// </summary>
        public virtual bool IsAvailable()
        {
            return entity.status != Status.Done &&
                   entity.status != Status.Cancelled &&
                   executors.Count < maxExecutors;
        }

        public virtual bool IsExecuting()
        {
            return entity.status == Status.Executing;
        }

        /// <summary>
        /// The status is set to Executing before each executor's StartWithRequest runs, so
        /// executors see Executing during their start.
        /// </summary>
        private bool TryExecute()
        {
            bool isExecuted = false;

            // It needs an unfinished status, at least one executor and all of its blockers
            // completed. Otherwise the status is left as it is and false is returned.
            if (status != Status.Done && status != Status.Cancelled &&
                executors.Count > 0 && CanExecuteRequest())
            {
                SetStatus(Status.Executing);

                ForEachExecutor(delegate (IExecutor executor)
                {
                    executor.StartWithRequest(this);
                });

                isExecuted = true;
            }

            return isExecuted;
        }

        private void MarkAllUncompletedBlockers(Blocker.State state)
        {
        }
        
        #region Request Blockers

        /// <summary>
        /// Returns the live list, so changes a caller makes here bypass the entity list and the
        /// event subscriptions.
        /// </summary>
        public List<Blocker> requestBlockers => m_requestBlockers;

        /// <summary>
        /// Each call adds one more subscription to the blocker's StatusChangedEvent, so the same
        /// blocker added twice calls back twice.
        /// </summary>
        public void AddRequestBlocker(Blocker requestBlocker)
        {
            entity.requestBlockerEntities.Add(requestBlocker);
            m_requestBlockers.Add(requestBlocker);
            Subscribe(requestBlocker);
        }
        
        public void RemoveRequestBlocker(Blocker requestBlocker)
        {
            entity.requestBlockerEntities.Remove(requestBlocker);
            m_requestBlockers.Remove(requestBlocker);
            Unsubscribe(requestBlocker);
        }

        public void RemoveAllBlockersByParentEntityId(ulong parentEntityId)
        {
            // Walks from the end because RemoveRequestBlocker shrinks the list. A forward index
            // would skip the entry that slides into the removed slot.
            for (int i = m_requestBlockers.Count - 1; i >= 0; i--)
            {
                Blocker requestBlocker = m_requestBlockers[i];
                RemoveRequestBlocker(requestBlocker);
            }
        }

        private void Subscribe(Blocker blocker)
        {
            blocker.StatusChangedEvent += RequestBlockerCompletedEvent;
        }

        private void Unsubscribe(Blocker blocker)
        {
            blocker.StatusChangedEvent -= RequestBlockerCompletedEvent;
        }

        /// <summary>
        /// Unsubscribes first, so a blocker reaches this handler at most once per subscription. A
        /// Finished blocker stays in m_requestBlockers and counts as completed from then on. A
        /// Cancelled one is dropped from both lists and reported through RequestBlockedForever.
        /// </summary>
        protected virtual void RequestBlockerCompletedEvent(Blocker blocker, Blocker.State changeState)
        {
            Unsubscribe(blocker);

            switch (changeState)
            {
                case Blocker.State.Finished:
                    TryExecute();
                    // Checked apart from TryExecute's result, so observers learn that the blockers
                    // are clear even when no executor is attached and TryExecute did nothing.
                    if (CanExecuteRequest())
                    {
                        ObserversManager<IRequest>.ForEach(delegate (IRequest requestReceiver)
                        {
                            // A null subscribedRequestsType means the observer takes every request
                            // type.
                            if (requestReceiver.subscribedRequestsType == null ||
                                requestReceiver.subscribedRequestsType.Contains(type))
                            {
                                requestReceiver.BlockersCompleted(this);
                            }
                        });
                    }
                    break;

                case Blocker.State.Cancelled:
                    m_requestBlockers.Remove(blocker);
                    entity.requestBlockerEntities.Remove(blocker);
                    RequestBlockedForever?.Invoke(this, entity.status);
                    MarkAllUncompletedBlockers(Blocker.State.Cancelled);
                    break;
            }
        }
        
        private List<Blocker> LoadBlockers(List<Blocker> entities)
        {
            return new List<Blocker>();
        }

        #endregion

        /// <summary>
        /// A destroyed request never executes. An empty blocker list passes at once.
        /// </summary>
        public bool CanExecuteRequest()
        {
            if (IsDestroyed())
            {
                return false;
            }

            bool isExecute = true;
            for (int i = 0; i < m_requestBlockers.Count; i++)
            {
                if (!m_requestBlockers[i].completed)
                {
                    isExecute = false;
                    break;
                }
            }

            return isExecute;
        }
        
        /// <summary>
        /// Counts open blockers; RequestReceiver.UpdateRequest prefers lower values. Example: three
        /// blockers with one completed give priority 2.
        /// </summary>
        public int GetPriority()
        {
            int priority = 0;
            for (int i = 0; i < m_requestBlockers.Count; i++)
            {
                if (!m_requestBlockers[i].completed)
                {
                    priority++;
                }
            }

            return priority;
        }

        public static List<IExecutor> GetExecutors(List<Actor.ActorEntity> entities)
        {
            List<IExecutor> executors = new List<IExecutor>();
            foreach (Actor.ActorEntity entity in entities)
            {
                // An explicit cast, so an actor that does not implement IExecutor throws
                // InvalidCastException here.
                executors.Add((IExecutor)ActorsManager.Get(entity));
            }

            return executors;
        }

        /// <summary>
        /// The executor is recorded and announced even on a finished request, where only an error
        /// is logged. On an unfinished request whose blockers are all completed, the status turns
        /// Executing and just this executor is started.
        /// </summary>
        public virtual void AddExecutor(IExecutor executor)
        {
            entity.executorsEntities.Add(executor.GetExecutorEntity());
            executors.Add(executor);
            
            ExecutorHasBeenAddedEvent?.Invoke(this, executor);

            if (status != Status.Done && status != Status.Cancelled)
            {
                if (CanExecuteRequest())
                {
                    SetStatus(Status.Executing);

                    executor.StartWithRequest(this);
                }
            }
            else
            {
                Debug.LogError("adding an executor to a completed request");
            }
        }

        public virtual void RemoveExecutor(IExecutor executor)
        {
            entity.executorsEntities.Remove(executor.GetExecutorEntity());
            executors.Remove(executor);
            
            ExecutorHasBeenRemovedEvent?.Invoke(this, executor);
        }
        
        public virtual void ForEachExecutor(ForEachExecutorDelegate forEachDelegate)
        {
            // Example: with executors [A, B, C], removing A from inside the delegate drops the
            // count to 2. The index stays at 0, so B, now first, is visited next.
            int lastExecutorCount = executors.Count;
            for (int i = 0; i < lastExecutorCount;)
            {
                forEachDelegate(executors[i]);
                if (lastExecutorCount == executors.Count) // check if the last check not break the situation 
                    //when cycle's delegate has changed the list by itself, e.g. removing from the executors itself, 
                    //then in this case cycle's index stays on that position, and following execution drops that index object
                    //by doing that this issue exclude.
                    //as extra caution - following expression must not jump itself over the list, e.g. executionsCount = executions.count
                {
                    i++;
                }
                else
                {
                    lastExecutorCount = executors.Count;
                }
            }
        }

        /// <summary>
        /// The base version finishes unconditionally and returns true.
        /// RequestReceiver.FinishCurrentRequest detaches and searches again only when this returns
        /// false.
        /// </summary>
        public virtual bool TryToFinishRequest()
        {
            Done();
            return true;
        }

        public override string ToString()
        {
            // Shows the class name, the start and end as weekday abbreviation, hour and minutes,
            // and the status.
            return
                $"({GetType().Name}, {scheduledInterval.start:ddd:H:mm}, {scheduledInterval.end:ddd:H:mm}, {status})";
        }

        /// <summary>
        /// Returns null here. Subclasses return the text of a notice shown when the request lacks
        /// executors.
        /// </summary>
        public virtual string LackOfExecutorsNotificationDescription()
        {
            return null;
        }
        
        /// <summary>
        /// Cancelled and Done are treated as final by Stop, Done, TryExecute, IsAvailable and
        /// AddExecutor.
        /// </summary>
        public enum Status
        {
            Unknown,
            Initialized,
            Executing,
            Cancelled,
            Done
        }
        
        /// <summary>
        /// Serializable state of a request. Every field here is what survives between the save and
        /// StartAfterLoading.
        /// </summary>
        [Serializable]
        public class RequestEntity : SavableObjectEntity
        {
            public Status status;

            public Interval scheduledInterval;
            public string tag;
            public List<Actor.ActorEntity> executorsEntities = new List<Actor.ActorEntity>();
            /// <summary>
            /// Status mapped to a blocker id. StartAfterLoading resolves each id through
            /// BlockersManager.
            /// </summary>
            public Dictionary<Status, ulong> completionBlockersId = new Dictionary<Status, ulong>();
            public int maxExecutors = 1;
            /// <summary>
            /// Holds the Blocker objects themselves, not their ids, in step with m_requestBlockers.
            /// </summary>
            public List<Blocker> requestBlockerEntities = new List<Blocker>();

            /// <summary>
            /// Protected, so only subclass entities can be created with a starting interval.
            /// </summary>
            protected RequestEntity(Interval interval)
            {
                scheduledInterval = interval;
            }

            protected override void OnDestroy()
            {
                base.OnDestroy();
            }
        }
    }
}
