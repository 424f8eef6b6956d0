/*
 * Takes a human through a staffed checkpoint in three stages kept in actorState: a straight move
 * to the verification node, a wait of the checkpoint's service time, then a pathfinding move to
 * the exit node when there is one. Each finished nested action advances the stage in
 * NestedActionHasBeenDone, and a stopped one stops the whole action. Because the stage is saved, a
 * reloaded action goes on from the right step when its nested action ends.
 */
using System;
using System.Collections.Generic;
using Pathfinding;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Game.Actions
{
    public class ActionSimpleVerification : ActionWithAction
    {
        private CheckPointStaff m_checkPoint;
        private Human m_mover;

        private ActionSimpleVerificationEntity entity 
        {
            get { return this.GetEntity<ActionSimpleVerificationEntity>(); }
        }
        

        [Serializable]
        public class ActionSimpleVerificationEntity : ActionWithActionEntity
        {

            /// <summary>
            /// The stage to act on when the current nested action finishes.
            /// </summary>
            public VerificationState actorState;
            public CheckPoint.CheckPointEntity checkPointEntity;
            public ActionSimpleVerificationEntity(CheckPoint.CheckPointEntity checkPointEntity)
            {
                this.checkPointEntity = checkPointEntity;
            }
        }

        public enum VerificationState
        {
            GoToVerification,
            Verification,
            GoToExit
        }

        public static ActionSimpleVerification Create(IMover mover, ActionSimpleVerificationEntity entity)
        {
            return new ActionSimpleVerification(mover, entity);
        }

        protected override Action LoadAction(ActionEntity actionEntity)
        {
            return Passenger.LoadActionMover(this.m_mover, actionEntity);
        }

        

        protected override void SetupAsNew()
        {
            base.SetupAsNew();
            entity.actorState = VerificationState.GoToVerification;
            Transform transform = this.m_checkPoint.verificationNode.transform;

            RunAction(CreateMoveAction(transform.position));
        }
        
        /// <summary>
        /// A two-node path from the current position, with no pathfinding.
        /// </summary>
        private Action CreateMoveAction(Vector3 to)
        {

            return ActionMove.Create(
                m_mover,
                new List<NodeInfo>()
                {
                    NodeInfo.Create(m_mover.GetTransform().position),
                    NodeInfo.Create(to)
                });
        }
        
        protected override void NestedActionHasBeenDone(Action action)
        {
            base.NestedActionHasBeenDone(action);

            switch (entity.actorState)
            {
                case VerificationState.GoToVerification:
                    
                    this.m_checkPoint.ArrivedForVerification();
                    entity.actorState = VerificationState.Verification;
                    // Waits until a game time rather than for a duration: a serviceTime of 5
                    // started at 10:00 waits until 10:05.
                    this.RunAction(ActionWait.Create(TimeManager.Now.AddMinutes(m_checkPoint.serviceTime)));
                    break;
                case VerificationState.Verification:
                    
                    
                    // Service is requested whether or not an exit move follows. The checkpoint's
                    // bool conversion is tested before exitNode is read. With no checkpoint or no
                    // exit node, the action finishes here.
                    this.m_checkPoint.TryToProvideService();
                    Transform transform = null;
                    if (m_checkPoint && m_checkPoint.exitNode != null)
                    {
                        transform = m_checkPoint.exitNode.transform;
                    }
                    
                    if (transform != null)
                    {
                        entity.actorState = VerificationState.GoToExit;
                        RunAction(
                            MoveHelper.GoToPointAction(
                                m_mover, 
                                m_checkPoint.route, 
                                transform.position, 
                                PathNode.Mask.Passenger, 
                                true));
                    }
                    else
                    {
                        Done();
                    }
                    break;
                case VerificationState.GoToExit:
                    Done();
                    break;
               }
        }
        
        protected override void NestedActionHasBeenStopped(Action action)
        {
            base.NestedActionHasBeenStopped(action);
            this.Stop();
        }

        /// <summary>
        /// The cast throws if the mover is not a Human.
        /// </summary>
        public ActionSimpleVerification(IMover mover, ActionSimpleVerificationEntity entity) : base(entity)
        {
            this.m_checkPoint = ActorsManager.Get<CheckPointStaff>(entity.checkPointEntity.id);
            this.m_mover = (Human)mover;
        }
    }
}
