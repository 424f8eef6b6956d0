/*
 * Keeps the set of live requests and tells IRequest observers when one is registered, stopped or
 * finished. It builds on SavableObjectManager for storage and save data. Each notification goes
 * only to observers whose subscribedRequestsType is null or contains the request's type. Stop and
 * Done remove and destroy the request first and notify afterwards, so receivers match the
 * destroyed instance by reference.
 */
using System;
using System.Collections.Generic;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;

namespace DrateLix.Requests
{
    public class RequestsManager : SavableObjectManager<Request, Request.RequestEntity>
    {
        [Serializable]
        public class RequestsManagerEntity : SavableObjectManagerEntity
        {
        }

        public RequestsManagerEntity entity => GetEntity<RequestsManagerEntity>();

        /// <summary>
        /// Per-request time events, keyed by the request instance. Clear empties them with the
        /// managed set.
        /// </summary>
        private Dictionary<Request, TimeEvent> m_requestStartExecutionEvents = new Dictionary<Request, TimeEvent>();
        private Dictionary<Request, TimeEvent> m_requestTimeOutEvents = new Dictionary<Request, TimeEvent>();

        public RequestsManager() : base(null)
        {
        }
        
        /// <summary>
        /// Destroys the request after removing it, so its event delegates are cleared before
        /// observers are notified.
        /// </summary>
        public override void Remove(Request request)
        {
            base.Remove(request);
            request.Destroy();
        }

        public override void Clear()
        {
            base.Clear();

            m_requestStartExecutionEvents.Clear();
            m_requestTimeOutEvents.Clear();
        }

        public void Register(Request request)
        {
            // Added before notifying, so receivers searching in response to Added find this
            // request through Get.
            Add(request, true);

            NotifyRequestChange(request, RequestChangesType.Added);
        }

        public void Stop(Request request)
        {
            Remove(request);
            NotifyRequestChange(request, RequestChangesType.Removed);
        }

        public void Done(Request request)
        {
            Remove(request);
            NotifyRequestChange(request, RequestChangesType.Finished);
        }

        /// <summary>
        /// Receivers may call UpdateRequest inside this loop and attach to requests as they go.
        /// </summary>
        private void NotifyRequestChange(Request request, RequestChangesType requestChangesType)
        {
            ObserversManager<IRequest>.ForEach(delegate(IRequest requestReceiver)
            {
                if (requestReceiver.subscribedRequestsType == null ||
                    requestReceiver.subscribedRequestsType.Contains(request.type))
                {
                    requestReceiver.RequestHasBeenChanged(request, requestChangesType);
                }
            });
        }

        public override void NewGame(GameSetup gameSetup)
        {
            base.NewGame(gameSetup);
            
            // NewGame replaces the entity with an empty one after the base setup.
            base.entity = new RequestsManagerEntity();
        }

        protected override void SaveEntity(SaveData saveData)
        {
            // Save and load use the same requestManager slot of SaveData, so the two overrides
            // must stay paired.
            saveData.requestManager = entity;
        }

        protected override SavableObjectManagerEntity GetSavedEntity(SaveData saveData)
        {
            return saveData.requestManager;
        }
    }
}
