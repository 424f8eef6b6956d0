/*
 * Binds one executor to at most one Request at a time and finds it work. It registers as an
 * IRequest observer. When RequestsManager reports a change or a request's blockers clear,
 * UpdateRequest picks the free request with the fewest open blockers and the earliest start. The
 * request setter attaches or detaches the executor and stores the request entity, so the pairing
 * is saved. After loading, the getter or RegisterAndRun resolves the saved entity back to a live
 * request by id.
 */
using System;
using System.Collections.Generic;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Requests
{
    /// <summary>
    /// The IRequest members here are the callbacks RequestsManager and Request send to registered
    /// observers.
    /// </summary>
    public class RequestReceiver : SavableObject, IRequest
    {
        /// <summary>
        /// A null list means every request type: both notification paths pass null through, and it
        /// also goes to RequestsManager.Get.
        /// </summary>
        public List<Type> subscribedRequestsType { get; set; }

        /// <summary>
        /// Set once in the constructor and handed to each request this receiver attaches to.
        /// </summary>
        protected IExecutor m_executor;
        private Request m_request;

        /// <summary>
        /// Attaching happens only when the previous value is null, and detaching only when the new
        /// value is null. Assigning one non-null request over another changes just the field.
        /// </summary>
        public Request request
        {
            set
            {
                Request lastRequest = m_request;

                m_request = value;

                if (lastRequest == null && value != null)
                {
                    // AddExecutor may start the executor right away, before the request entity is
                    // stored below.
                    m_request.AddExecutor(m_executor);

                    entity.requestEntity = value.entity;
                }
                else if (lastRequest != null && value == null)
                {
                    lastRequest.RemoveExecutor(m_executor);
                    
                    entity.requestEntity = null;
                }
            }
            get
            {
                // Resolves the saved request lazily by id, so a receiver restored from save data
                // finds its request on first access.
                if (m_request == null && entity.requestEntity != null)
                {
                    m_request = DependencyResolver.Get<RequestsManager>(true).Get<Request>(entity.requestEntity.id);
                }

                return m_request;
            }
        }

        public T GetRequest<T> () where T: Request
        {
            // Returns null when there is no request or when it is not of type T.
            return request as T;
        }
        
        public RequestReceiverEntity entity => GetEntity<RequestReceiverEntity>();

        [Serializable]
        public class RequestReceiverEntity : SavableObjectEntity
        {
            public Request.RequestEntity requestEntity;
        }

        public static RequestReceiver Create(
            IExecutor requestExecutor, RequestReceiverEntity entity, List<Type> subscribedRequestsType)
        {
            return new RequestReceiver(requestExecutor, entity, subscribedRequestsType);
        }

        /// <summary>
        /// A null entity is replaced with a fresh RequestReceiverEntity, so entity is never null
        /// afterwards.
        /// </summary>
        public RequestReceiver(IExecutor requestExecutor,
            SavableObjectEntity entity, List<Type> subscribedRequestsType) : base(entity ?? new RequestReceiverEntity())
        {
            m_executor = requestExecutor;
            this.subscribedRequestsType = subscribedRequestsType;
        }

        /// <summary>
        /// Called by another object to start new request search
        /// </summary>
        public void RegisterAndRun()
        {
            // Registers before searching, so notifications sent while the search runs already
            // reach this receiver.
            Register();

            // With no saved request it searches. Otherwise it restores the field directly rather
            // than through the setter, so AddExecutor is not called again for the saved pairing.
            if (entity.requestEntity == null)
            {
                UpdateRequest();
            }
            else
            {
                m_request = DependencyResolver.Get<RequestsManager>(true).Get<Request>(entity.requestEntity.id);
            }
        }

        /// <summary>
        /// Update priority requests
        /// </summary>
        /// <returns> True when free request is found and assigned </returns>
        public bool UpdateRequest()
        {
            // Searches only while no request is held. A busy receiver returns false without
            // looking.
            if (m_request == null)
            {
                List<Request> objectives = DependencyResolver.Get<RequestsManager>(true).Get(subscribedRequestsType);

                Request bestRequest = null;
                // A candidate wins with a priority below the best so far, or an equal priority and a
                // strictly earlier start. For example, A(0, 10:00) then B(0, 9:00) picks B, while a later
                // C(1, 8:00) is skipped for its higher priority.
                int minPriority = int.MaxValue;
                DateTime minExecutionTime = DateTime.MaxValue;

                foreach (Request request in objectives)
                {
                    // A candidate needs free executor capacity, an unfinished status, a remaining
                    // amount where its type checks one, and every blocker completed.
                    if (request.IsAvailable() && request.CanExecuteRequest())
                    {
                        int priority = request.GetPriority();
                        if (priority < minPriority || (priority == minPriority && request.startTime < minExecutionTime))
                        {
                            minPriority = priority;
                            bestRequest = request;
                            minExecutionTime = request.startTime;
                        }
                    }
                }

                if (bestRequest != null)
                {
                    // Goes through the setter, so the executor is attached and the entity records
                    // the request.
                    request = bestRequest;
                    return true;
                }
                else
                {
                    // With no candidate, the executor is told it is free.
                    m_executor.FreeTime();
                }
            }

            return false;
        }

        public virtual void Register()
        {
            ObserversManager<IRequest>.Add(this);
        }

        public virtual void Unregister()
        {
            ObserversManager<IRequest>.Remove(this);
        }

        /// <summary>
        /// Drops the current request only when that exact instance is Removed or Finished.
        /// UpdateRequest then runs on every notification, so an idle receiver also picks up newly
        /// Added requests.
        /// </summary>
        public void RequestHasBeenChanged(Request request, RequestChangesType changeType)
        {
            if (this.request != null && this.request == request
                                     && (changeType == RequestChangesType.Removed ||
                                         changeType == RequestChangesType.Finished))
            {
                this.request = null;
            }

            UpdateRequest();
        }

        public void BlockersCompleted(Request request)
        {
            // The request argument is not used. Any cleared request triggers a full search, which
            // does nothing while a request is held.
            UpdateRequest();
        }

        public void FinishCurrentRequest()
        {
            if (m_request != null)
            {
                // When finishing is refused, the receiver detaches and looks for other work. When
                // it succeeds, the reference is kept here.
                if (!m_request.TryToFinishRequest())
                {
                    request = null;
                    UpdateRequest();
                }
            }
        }
    }
}
