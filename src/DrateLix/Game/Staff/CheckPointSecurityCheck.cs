/*
 * Runs a staffed security checkpoint that also acts as a gateway for passenger routing. While it
 * is open it keeps three officer requests registered, one per TaskType. It turns the queue length
 * into a path weight on its gateway, so pathfinding favours shorter queues; closing drops the
 * requests and workers and makes that weight infinite. It also moves luggage along a belt with
 * DOTween, storing each tween's elapsed time in the entity on save and replaying it on load, and
 * keeps the tweens in step with game pause and game speed.
 */
namespace DrateLix.Game.Staff
{
    using System.Collections.Generic;
    using Requests;
    using Pathfinding;
    using UnityEngine;
    using Game;
    using System;
    using static DrateLix.Game.Gateways.Gateway;
    using Action = DrateLix.Game.Actions.Action;
    using ActionEntity = DrateLix.Game.Actions.Action.ActionEntity;
    using Time;
    using Actions;    
    using Gateways;    
    using Utilities;
    using DG.Tweening;

    public class CheckPointSecurityCheck : CheckPointStaff, IGateway
    {
        /// <summary>
        /// Officer roles; each one maps to a work node in m_nodes and to one generated request.
        /// </summary>
        public enum TaskType
        {
            StaffMonitorCheck,
            StaffBaggageOfficer,
            StaffMetalCheckOfficer
        }

        [SerializeField]
        public Transform dropPosition;

        [SerializeField]
        public Transform checkPosition;

        [SerializeField]
        public Transform pickupPosition;

        [SerializeField]
        private float m_pathToVerificationLength = 15f;

        [SerializeField]
        private Transform m_startLuggage;

        [SerializeField]
        private Transform m_endLuggage;

        [SerializeField]
        private Transform m_luggageContainer;

        [SerializeField]
        private float m_luggageMoveDuration;

        /// <summary>
        /// Running belt tween for each bag, keyed by the bag's entity id.
        /// </summary>
        private Dictionary<ulong, Tween> m_luggageAnimations = new Dictionary<ulong, Tween>();
        private Dictionary<TaskType, PathNodeActor> m_nodes = new Dictionary<TaskType, PathNodeActor>();

        public CheckPointSecurityCheckEntity entity { get => GetEntity<CheckPointSecurityCheckEntity>(); }

        public PathNodeActor metalCheckNode;

        public PathNodeActor baggageCheckNode;

        public Gateway gateway;

        /// <summary>
        /// The rate grows by 0.33 per assigned worker, so three workers give 0.99 of
        /// capacityPerHour.
        /// </summary>
        public override float currentCapacityPerHour => capacityPerHour * entity.capacityPerHourRate;

        private RequestsManager m_requestManager;

         /// <summary>
         /// Passenger speed used to turn service time into path weight; Init replaces it with the
         /// passengers manager's average speed.
         /// </summary>
         float m_averagePaxSpeed = 0.14f;

        [Serializable]
        public class CheckPointSecurityCheckEntity : CheckPointStaffEntity
        {
            public bool hasRequestForOfficer;
            public float capacityPerHourRate;

            /// <summary>
            /// Officer requests this checkpoint has registered. They are kept so they can be looked
            /// up and finished on close, and so they are not made again after loading.
            /// </summary>
            public List<Request.RequestEntity> requests = new List<Request.RequestEntity>();
            /// <summary>
            /// Elapsed time of each bag's belt tween, filled in PrepareToSave and replayed in
            /// LateInit.
            /// </summary>
            public Dictionary<ulong, float> luggageProgress = new Dictionary<ulong, float>();

            public CheckPointSecurityCheckEntity(State state, string prefabName) : base(state, prefabName)
            {
            }

            public CheckPointSecurityCheckEntity(string prefabName) : base(State.Free, prefabName)
            {
            }
        }

        protected override void Init()
        {
            base.Init();

            GatewaysManager.Add(this);

            // After registering with GatewaysManager, sets the gateway's starting path weight for
            // an empty queue.
            QueueLengthWasChanged(0);

            m_averagePaxSpeed = DependencyResolver.Get<PassengersManager>().AverageSpeed;
        }

        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();

            GatewaysManager.Remove(this);
        }

        protected override void Awake()
        {
            base.Awake();

            m_type = Type.SecurityCheck;

            // Fills the task-to-node map used by GetWorkNode; staffWorkNode serves the monitor
            // check.
            m_nodes.Add(TaskType.StaffMonitorCheck, staffWorkNode);
            m_nodes.Add(TaskType.StaffMetalCheckOfficer, metalCheckNode);
            m_nodes.Add(TaskType.StaffBaggageOfficer, baggageCheckNode);
            m_requestManager = DependencyResolver.Get<RequestsManager>();
        }

        protected override void Start()
        {
            base.Start();

            // A loaded checkpoint that already holds requests keeps them, so the three requests
            // are made only once.
            if (!Closed() && entity.requests.Count == 0)
            {
                GenerateRequestsForOfficers();
            }
        }

        protected override void LateInit()
        {
            base.LateInit();

            var tobjManager = DependencyResolver.Get<TransferableObjectsManager>();
            if (entity.luggageProgress != null)
            {
                // Each saved bag is looked up by id and put back on the belt at its saved tween
                // time.
                foreach (var luggageEntityId in entity.luggageProgress)
                {
                    var luggage = tobjManager.GetTransferableObject(luggageEntityId.Key);
                    AddLuggage(luggage, luggageEntityId.Value);
                }
            }
        }

        public override void PrepareToSave()
        {
            base.PrepareToSave();

            // The dictionary is cleared or created so it holds only the bags still on the belt at
            // save time.
            if (entity.luggageProgress != null)
            {
                entity.luggageProgress.Clear();
            }
            else
            {
                entity.luggageProgress = new Dictionary<ulong, float>();
            }

            foreach (var animation in m_luggageAnimations)
            {
                // Elapsed(true) includes loops; AddLuggage passes this value to Goto to resume the
                // tween.
                entity.luggageProgress.Add(animation.Key, animation.Value.Elapsed(true));
            }
        }

        protected override void QueueLengthWasChanged(int newLength)
        {
            if (!Closed())
            {
                // The count includes the passenger now choosing this gateway. Example with 2
                // queued, m_pathToVerificationLength 15, serviceTime 1 and speed 0.14: newLength
                // is 3, weight is 3 * 15 = 45, self weight is 3 * 1 * 60 * 0.14 = 25.2, for a
                // total of 70.2.
                newLength++; 
                var length = m_pathToVerificationLength;
                var weight = newLength * length ;
                var selfWeight = CalculateNodeWeight(newLength, length);
                weight += selfWeight;
                gateway.SetWeightForMask(PathNode.Mask.Passenger, weight);
            }
            else
            {
                // A closed checkpoint gets infinite weight, so passenger paths avoid it.
                gateway.SetWeightForMask(PathNode.Mask.Passenger, float.PositiveInfinity);
            }
        }

        public override void AddWorker(CheckPointControlOfficer controlOfficer)
        {
            base.AddWorker(controlOfficer);

            // Each worker adds 0.33 to the rate, and the gateway weight is recomputed for the
            // current queue right away.
            entity.capacityPerHourRate +=  0.33f;

            QueueLengthWasChanged(m_queue.Count);
        }

        public override void RemoveWorker(CheckPointControlOfficer controlOfficer)
        {
            base.RemoveWorker(controlOfficer);

            entity.capacityPerHourRate -=  0.33f;

            QueueLengthWasChanged(m_queue.Count);
        }

        public PathNodeActor GetWorkNode(TaskType taskType)
        {
            // Awake maps all three TaskType values, so any defined value finds its node.
            return m_nodes[taskType];
        }

        protected void GenerateRequestsForOfficers()
        {
            List<RequestSecurityCheckOfficer.RequestSecurityCheckOfficerEntity> generatedEntities = new List<RequestSecurityCheckOfficer.RequestSecurityCheckOfficerEntity>();

            // Each request covers the interval from now to TimeManager.MaxValue.
            generatedEntities.Add(new RequestSecurityCheckOfficer.RequestSecurityCheckOfficerEntity(GetEntity<CheckPointSecurityCheckEntity>(), TaskType.StaffMonitorCheck, new Structures.Interval(TimeManager.Now, TimeManager.MaxValue)));
            generatedEntities.Add(new RequestSecurityCheckOfficer.RequestSecurityCheckOfficerEntity(GetEntity<CheckPointSecurityCheckEntity>(), TaskType.StaffMetalCheckOfficer, new Structures.Interval(TimeManager.Now, TimeManager.MaxValue)));
            generatedEntities.Add(new RequestSecurityCheckOfficer.RequestSecurityCheckOfficerEntity(GetEntity<CheckPointSecurityCheckEntity>(), TaskType.StaffBaggageOfficer, new Structures.Interval(TimeManager.Now, TimeManager.MaxValue)));

            // Every request is registered with the manager and its entity is stored, which is how
            // SetState later finds it to finish it.
            foreach (var generatedEntity in generatedEntities)
            {
                var request = RequestSecurityCheckOfficer.Create(generatedEntity);
                m_requestManager.Register(request);

                entity.requests.Add(generatedEntity);
            }
        }

        private  float CalculateNodeWeight(int queueLength, float nominalWeight)
        {
            // An infinite service time passes straight through; otherwise the time is queueLength
            // * serviceTime * 60, which the average passenger speed turns into a distance.
            var timeSpent = (float.IsInfinity(serviceTime) ? serviceTime : queueLength * serviceTime * 60);
            return timeSpent * m_averagePaxSpeed;
        }

        public Action CreateAction(IMover mover, Action<IGateway> bestgateway, GlobalEntity entity = null)
        {
            // The explicit cast throws if a non-null entity of another type is passed.
            return ActionSecurityCheck.Create(mover, (ActionSecurityCheck.ActionSecurityCheckEntity)entity, bestgateway);
        }

        public Action CreateAction(IMover mover, Action<IGateway> bestgateway)
        {
            return CreateAction(mover, bestgateway, new ActionSecurityCheck.ActionSecurityCheckEntity(entity));
        }

        public ActionEntity CreateActionEntity(IMover mover)
        {
            return new ActionSecurityCheck.ActionSecurityCheckEntity(entity);
        }

        public override Action CreateServeAction(IMover mover, GlobalEntity actionEntity, ActionCheckPoint.BestOptionFinder finder)
        {
            if (actionEntity == null)
            {
                 // Without a saved entity, a fresh one is made for this checkpoint; an entity of
                 // another type becomes null through the as cast.
                 actionEntity = new ActionSecurityCheck.ActionSecurityCheckEntity(entity);
            }
            return ActionSecurityCheck.Create(mover, actionEntity as ActionSecurityCheck.ActionSecurityCheckEntity);
        }

        public Vector3 UpdateEntryPoint(Vector3 entryPoint)
        {
            // Ignores the proposed point and sends movers to the queue's current free slot.
            return queue.currentSlotPosition;
        }

        public bool CanExecuteAction(IMover mover)
        {
            // A mover already standing in this queue cannot start another action here.
            return !queue.Contains(mover.GetEntity().id);
        }

        public override void SetState(State state, bool notifyChanges = true)
        {
            base.SetState(state, notifyChanges);
            // Closing finishes and forgets every registered request and sends the workers away;
            // returning to Free makes new requests only when none are held.
            if (state == State.Closed)
            {
                foreach (var request in entity.requests)
                {
                    var actualRequest = m_requestManager.Get(request);
                    m_requestManager.Done(actualRequest);
                }
                entity.requests.Clear();

                ClearWorkers();
            }
            else if (state == State.Free && entity.requests.Count == 0)
            {
                GenerateRequestsForOfficers();
            }
        }

        public Gateway.Type gatewayType => Gateway.Type.SecurityCheck;

        public override bool Removable()
        {
             return true;
        }

        public void AddLuggage(TransferableObject transferableObject, float progress = 0f)
        {
            // Every bag is placed under the container and then moved on its own transform, which
            // is set to the belt start, keeping its offset from the container, before the tween is
            // built from it.
            transferableObject.PlaceSelfOnBelt(m_luggageContainer);

            var offset = transferableObject.transform.position - m_luggageContainer.position;
            transferableObject.transform.position = m_startLuggage.position + offset;

            var animation = transferableObject.transform.DOMove(m_endLuggage.position + offset, m_luggageMoveDuration);

            // Jumps to the saved elapsed time so a reloaded bag resumes where it was; a progress
            // of 0 starts it at the belt start.
            animation.Goto(progress);

            // A bag id can be added only once, since Dictionary.Add throws on a repeat.
            m_luggageAnimations.Add(transferableObject.entity.id, animation);

            // A bag added during a pause stays paused; otherwise its tween takes the current game
            // time scale.
            if (TimeManager.isPaused)
            {
                animation.Pause();
            }
            else
            {
                animation.timeScale = TimeManager.timeScale;
                animation.Play();
            }
        }

        public void RemoveLuggage(TransferableObject transferableObject)
        {
            if (m_luggageAnimations.ContainsKey(transferableObject.entity.id))
            {
                // Complete snaps the bag to the belt end before its tween is dropped; bags without
                // a tween are ignored.
                m_luggageAnimations[transferableObject.entity.id].Complete();
                m_luggageAnimations.Remove(transferableObject.entity.id);
            }
        }
        
        public override void OnPause()
        {
            // Pause, resume and speed changes are applied to every running belt tween.
            foreach (var animation in m_luggageAnimations.Values)
            {
                animation.Pause();
            }
        }

        public override void OnResume()
        {
            foreach (var animation in m_luggageAnimations.Values)
            {
                animation.Play();
            }
        }

        public override void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed)
        {
            foreach (var animation in m_luggageAnimations.Values)
            {
                animation.timeScale = timeSpeed;
            }
        }
    }
}
