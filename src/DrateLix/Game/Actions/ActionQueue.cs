/*
 * Moves a mover to its place in a queue and keeps it there until the queue finishes or dismisses
 * it. The action and its entity both come from static pools, so Create builds or reuses them, and
 * Setup rebinds the mover, queue and arrival callback each time. On a new start it registers with
 * the queue, reserves a place and walks there. The queue then drives it through SetNewPosition,
 * SetNewPositionInLine, QueueFinished and DismissedFromQueue, and each arrival is reported back
 * with PersonHasArrived. Stop and Done both free the place and unregister before the base class
 * runs.
 */
using System;
using Pathfinding;
using DrateLix.Core;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Actions
{
    public class ActionQueue : ActionWithAction, IQueueDelegate, IReusableObject
    {
        /// <summary>
        /// inLine chooses a straight move over pathfinding and decides whether queueReached fires
        /// on arrival. lookAt and hasLookAt hold a facing to apply once the current move ends.
        /// </summary>
        [Serializable]
        public class ActionQueueEntity : ActionWithActionEntity, IReusableObject
        {
            [Obsolete]
            public CheckPoint.CheckPointEntity checkPointEntity; // it should be always null
            public SerializableVector3 lookAt;
            public bool hasLookAt;
            public bool inLine;
            public DateTime queueStarted;
            public ulong queueId;

            public override void Reset()
            {
                base.Reset();
                lookAt = Vector3.zero;
                hasLookAt = false;
                inLine = false;
                // queueStarted stays at MaxValue until SetupAsNew stamps the current game time.
                queueStarted = DateTime.MaxValue;
            }
            
            public override void Release()
            {
                base.Release();
                m_reusableObjects.Release(this);
            }

            /// <summary>
            /// Takes a pooled entity when one is free, else builds a new one, then sets queueId and
            /// inLine.
            /// </summary>
            public static ActionQueueEntity Create(ulong queueId, bool inLine = false)
            {
                if (!m_reusableObjects.TryGetObject(out ActionQueueEntity result))
                {
                    result = new ActionQueueEntity();
                }

                result.queueId = queueId;
                result.inLine = inLine;

                return result;
            }

            private ActionQueueEntity()
            {
            }

            private static ReusableObjects m_reusableObjects = new ReusableObjects(false);
        }

        private ActionQueueEntity entity
        {
            get => GetEntity<ActionQueueEntity>();
            set => base.entity = value;
        }

        private Queue m_queue;
        private IMover m_mover;
        private EntityLogger m_entityLogger;
        private ulong m_moverId;
        private Func<bool> m_queueReached;
        private PathNode.Mask m_mask;

        private Route m_passengersRoute;
        private CheckPointsManager m_checkPointsManager;

        private ActionQueue(IMover mover, ActionQueueEntity entity, Route route) : base(entity)
        {
            this.m_passengersRoute = route;
            m_checkPointsManager = DependencyResolver.Get<CheckPointsManager>();
        }

        public static ActionQueue Create(IMover mover, Queue queue, Func<bool> queueReached, Route route, bool inline = false)
        {
            return Create(mover, queue, ActionQueueEntity.Create(queue.entity.id, inline), queueReached, route);
        }

        public static ActionQueue Create(IMover mover, ActionQueueEntity entity, Func<bool> queueReached, Route route)
        {
            return Create(mover, null, entity, queueReached, route);
        }

        /// <summary>
        /// When loading, only the entity is known, so the queue is looked up by its saved id. An id
        /// of 0 leaves queue null.
        /// </summary>
        private static ActionQueue Create(IMover mover, Queue queue, ActionQueueEntity entity, Func<bool> queueReached, Route route)
        {
            if (queue == null && entity != null && entity.queueId != 0)
            {
                queue = DependencyResolver.Get<QueueManager>().GetQueueWithId(entity.queueId);
            }

            // A reused action only gets the new entity and route here. Setup sets the mover, queue
            // and callback in both branches, which is why the constructor does not store its
            // mover.
            if (!m_reusableObjects.TryGetObject<ActionQueue>(out var action))
            {
                action = new ActionQueue(mover, entity, route){m_queueReached = queueReached};
            }
            else
            {
                action.entity = entity;
                action.m_passengersRoute = route;
            }

            action.Setup(mover, queue, queueReached);

            return action;
        }

        private void Setup(IMover mover, Queue queue, Func<bool> queueReached)
        {
            this.m_mover = mover;
            this.m_moverId = mover.GetEntity().id;
            this.m_mask = mover.mask;
            this.m_queueReached = queueReached;
            this.m_queue = queue;
        }
        
        
        
        /// <summary>
        /// Records the start time for QueueFinished, registers for queue callbacks and reserves a
        /// place before asking for its position. A mover not yet in line walks there with
        /// pathfinding, and one already in line takes a straight move. If the queue gives no
        /// position, only an error is logged and no move starts.
        /// </summary>
        protected override void SetupAsNew()
        {
            this.entity.queueStarted = TimeManager.Now;
            
            this.m_queue.AddListener(this, this.m_moverId);

            base.SetupAsNew();
            
            this.m_queue.ReservePosition(this.m_moverId);
            
            if (m_queue.GetPersonPosition(m_mover.GetEntity().id, out var position))
            {
                if (!this.entity.inLine)
                {
                    GoToPointAsync(this.m_passengersRoute, position, true);
                }
                else
                {
                    GoToPoint(position);
                }
            }
            else
            {
                Debug.LogError("pax stuck can't get a position from queue");
            }
        }

        protected override void SetupFromSave()
        {
            base.SetupFromSave();
            // After a load only the listener registration is redone here.
            this.m_queue.AddListener(this, m_moverId);
        }

        
        
        /// <summary>
        /// Nested moves saved with this action are rebuilt through Passenger.LoadActionMover.
        /// </summary>
        protected override Action LoadAction(Action.ActionEntity actionEntity)
        {
            return Passenger.LoadActionMover(this.m_mover, actionEntity);
        }

        public override void Stop(bool quiet = false)
        {
            m_queue.FreePosition(m_moverId);
            m_queue.RemoveListener(m_moverId);
            base.Stop(quiet);
        }

        protected override void Done()
        {
            m_queue.FreePosition(m_moverId);
            m_queue.RemoveListener(m_moverId);
            base.Done();
        }

        protected override void NestedActionHasBeenStopped(Action action)
        {
            base.NestedActionHasBeenStopped(action);
            Stop();
        }

        /// <summary>
        /// Applies any pending facing, then calls queueReached for a mover not marked in line. The
        /// arrival is reported to the queue only while the action is neither stopped nor about to
        /// stop.
        /// </summary>
        protected override void NestedActionHasBeenDone(Action action)
        {
            base.NestedActionHasBeenDone(action);

            if (this.entity.hasLookAt)
            {
                Quaternion lookRotation = Quaternion.LookRotation(this.entity.lookAt);
                m_mover.GetTransform().rotation = lookRotation;
                this.entity.hasLookAt = false;
            }
            
            if (!entity.inLine)
            {
                m_queueReached?.Invoke();
            }

            if (this.entity.state != State.Stopped && this.entity.state != State.ShouldStop)
            {
                m_queue.PersonHasArrived(m_moverId);
            }
            else
            {
              Debug.Log("switched the state");
            }
        }

        private void GoToPoint(Vector3 point)
        {
            GoToPointAsync(m_passengersRoute, point, false);
        }

        /// <summary>
        /// Without pathfinding, a two-point straight path is walked. With it, an asynchronous move
        /// plans from the current position on the given route with the mover's mask.
        /// </summary>
        private void GoToPointAsync(Route route, Vector3 point, bool usePathFinding)
        {
            if (!usePathFinding)
            {
                var path = MoveHelper.GetStraightPath(this.m_mover.GetTransform().position, point);
                var move = ActionMove.Create(this.m_mover, path);
                RunAction(move);
            }
            else
            {
                PathInfo info = PathInfo.Create(
                    this.m_mover.GetTransform().position, 
                    point, 
                    true, 
                    m_mask);

                var action = ActionMoveAsync.Create(this.m_mover, route, info);

                RunAction(action);
            }
        }

        /// <summary>
        /// Acts only while in progress. Vector3.Equals compares exactly, so any offset triggers a
        /// new pathfinding move. The facing waits for that move to end, and clearing inLine makes
        /// the arrival call queueReached.
        /// </summary>
        public void SetNewPosition(Vector3 position, Vector3 lookAt)
        {
            if (entity.state == State.InProgress)
            {
                if (!m_mover.GetTransform().position.Equals(position)) //we want it to be perfectly aligned
                {
                    GoToPointAsync(m_passengersRoute, position, true);
                    this.entity.lookAt = lookAt;
                    this.entity.hasLookAt = true;
                    this.entity.inLine = false;
                }    
            }
        }

        /// <summary>
        /// Moves straight to the slot and marks the mover in line, so the arrival skips
        /// queueReached. Returns false in both branches.
        /// </summary>
        public bool SetNewPositionInLine(Queue.QueueSlot slot)
        {
            if (entity.state == State.InProgress)
            {
                var position = slot.paxPosition;
                
                
                GoToPoint(position);
                this.entity.lookAt = slot.direction * Vector3.back;
                this.entity.hasLookAt = true;
                this.entity.inLine = true;

                return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Adds the time since queueStarted to a passenger's queueDuration before finishing; other
        /// movers just finish.
        /// </summary>
        public void QueueFinished()
        {
            if (this.m_mover is Passenger passenger)
            {
                passenger.entity.queueDuration += (TimeManager.Now - this.entity.queueStarted);
            }
            
            Done();
        }

        public void DismissedFromQueue()
        {
            Stop();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
        
        
        
        
        private static ReusableObjects m_reusableObjects = new ReusableObjects(false);

        /// <summary>
        /// Returns the entity to its pool, then this action to its own pool.
        /// </summary>
        public override void Release()
        {
            base.Release();
            this.entity.Release();
            m_reusableObjects.Release(this);
        }

        /// <summary>
        /// Drops the entity so a pooled action holds none until Create assigns a new one.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            this.entity = null;
        }
    }
}
