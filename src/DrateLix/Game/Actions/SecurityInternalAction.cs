/*
 * Walks a passenger through a security checkpoint as a chain of nested actions, with the current
 * step kept in the entity's actorState so that it survives saving. Passengers without luggage go
 * to the entry, through the scanner, through the officer check and to the exit. Passengers with
 * luggage first go to the drop point and hand the bag to the checkpoint; after the officer check
 * they walk to the pickup point to take it back before exiting. Each finished nested move or wait
 * reaches NestedActionHasBeenDone, which updates actorState and starts the next nested action, and
 * the Exit step ends the action. LoadAction rebuilds the pending nested action from actorState on
 * load, and stopping returns any bag the passenger still references.
 */
using System;
using Pathfinding;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Game.Staff;
using DrateLix.Utilities;

namespace DrateLix.Game.Actions
{
	public class SecurityInternalAction : ActionWithAction
    {
        [Serializable]
        public class SecurityInternalActionEntity : ActionWithActionEntity
        {
            public VerificationState actorState;
            public CheckPointSecurityCheck.CheckPointSecurityCheckEntity checkPointEntity;
            /// <summary>
            /// Set once in SetupAsNew from the passenger's HoldLuggage, and read after the officer
            /// check to choose the exit path or the luggage pickup path.
            /// </summary>
            public Boolean baggageLess;


            public SecurityInternalActionEntity(CheckPoint.CheckPointEntity checkPointEntity)
            {
                // The cast throws if the checkpoint entity is not a security-check entity.
                this.checkPointEntity = (CheckPointSecurityCheck.CheckPointSecurityCheckEntity)checkPointEntity;
            }
        }

        public enum VerificationState
        {
            GoToEntry,
            GoToDrop,
            DropLuggage,
            MoveThroughScanner,
            OfficerCheck,
            GoToTakeLuggage,
            TakeLuggage,
            Exit
        }

        CheckPointSecurityCheck m_securityCheck;
        Passenger m_pax;
        Route m_route;

        SecurityInternalActionEntity entity
        {
            get { return GetEntity<SecurityInternalActionEntity>(); }
        }


		public static SecurityInternalAction Create(IMover mover, SecurityInternalActionEntity entity)
		{
			return new SecurityInternalAction(mover, entity);
		}

        /// <summary>
        /// Each state maps to the kind of nested action that runs in it: walking states rebuild a
        /// move and the drop, check and pickup states rebuild a wait. The saved entity must match
        /// that kind, or the cast throws.
        /// </summary>
        protected override Action LoadAction(Action.ActionEntity actionEntity)
        {
            Action action = null;
            switch (entity.actorState)
            {
            case VerificationState.GoToEntry:
            case VerificationState.GoToDrop:
            case VerificationState.MoveThroughScanner:
            case VerificationState.GoToTakeLuggage:
            case VerificationState.Exit:
                action = MoveHelper.GoToPointAction(m_pax, m_route, (ActionMoveAsync.ActionMoveAsyncEntity)actionEntity);
                break;

            case VerificationState.DropLuggage:
            case VerificationState.OfficerCheck:
            case VerificationState.TakeLuggage:
                action = ActionWait.Create((ActionWait.ActionWaitEntity)actionEntity);
                break;
            default: break;
            }
            return action;
        }

        protected override void SetupAsNew()
        {
            entity.baggageLess = !m_pax.HoldLuggage;
            if (entity.baggageLess)
            {
                entity.actorState = VerificationState.GoToEntry;
                RunAction(MoveHelper.GoToPointAction(m_pax, m_route, m_securityCheck.entryNode.position, PathNode.Mask.Passenger, true));
            }
            else
            {
                entity.actorState = VerificationState.GoToDrop;
                RunAction(MoveHelper.GoToPointAction(m_pax, m_route, m_securityCheck.dropPosition.position, PathNode.Mask.Passenger, true));
            }
        }

        protected override void NestedActionHasBeenDone(Action action)
        {
            base.NestedActionHasBeenDone(action);

            // One out variable is shared by the branches that obtain a duration before starting a
            // wait.
            float seconds;

            switch (entity.actorState)
            {
            case VerificationState.GoToEntry:
                {
                    entity.actorState = VerificationState.MoveThroughScanner;
                    RunAction(MoveHelper.GoToPointAction(m_pax, m_route, m_securityCheck.checkPosition.position, PathNode.Mask.Passenger, true));
                }
                break;

            case VerificationState.GoToDrop:
                {
                    entity.actorState = VerificationState.DropLuggage;
                    m_pax.transform.rotation = m_securityCheck.dropPosition.rotation;
                    m_pax.PutSomething(out seconds);
                    // The put duration is converted to internal time and added to now as minutes,
                    // which gives the end of the wait.
                    seconds = TimeManager.ConvertToInternalDuration(seconds);
                    RunAction(ActionWait.Create(TimeManager.Now.AddMinutes(seconds)));
                }
                break;

            case VerificationState.DropLuggage:
                {
                    // After DetachLuggage(false) the passenger's transferableObject is still read
                    // and handed to the checkpoint, which holds it until TakeLuggage or Stop
                    // removes it.
                    m_pax.DetachLuggage(false);
                    TransferableObject luggage = m_pax.transferableObject;
                    m_securityCheck.AddLuggage(luggage);
                    entity.actorState = VerificationState.MoveThroughScanner;
                    RunAction(MoveHelper.GoToPointAction(m_pax, m_route, m_securityCheck.checkPosition.position, PathNode.Mask.Passenger, true));
                }
                break;

            case VerificationState.MoveThroughScanner:
                {
                    entity.actorState = VerificationState.OfficerCheck;

                    // The duration returned by HandsUp is overwritten: the wait uses the
                    // checkpoint's serviceTime, added as minutes with no
                    // ConvertToInternalDuration.
                    m_pax.HandsUp(true, out seconds);
                    m_pax.transform.rotation = m_securityCheck.checkPosition.rotation;
                    seconds = m_securityCheck.serviceTime;

                    RunAction(ActionWait.Create(TimeManager.Now.AddMinutes(seconds)));
                }
                break;

            case VerificationState.OfficerCheck:
                {
                    m_pax.HandsUp(false);
                    // The checkpoint is marked as able to serve again as soon as this passenger's
                    // check ends, before the passenger walks on.
                    m_securityCheck.SetServiceState(CheckPointStaff.ServiceState.CanProvideService, true);

                    if (entity.baggageLess)
                    {
                        GoToExit();
                    }
                    else
                    {
                        entity.actorState = VerificationState.GoToTakeLuggage;
                        RunAction(MoveHelper.GoToPointAction(m_pax, m_route, m_securityCheck.pickupPosition.position, PathNode.Mask.Passenger, true));
                    }
                }
                break;

            case VerificationState.GoToTakeLuggage:
                {
                    entity.actorState = VerificationState.TakeLuggage;
                    m_pax.transform.rotation = m_securityCheck.pickupPosition.rotation;
                    m_pax.PickupSomething(out seconds);
                    seconds = TimeManager.ConvertToInternalDuration(seconds);
                    RunAction(ActionWait.Create(TimeManager.Now.AddMinutes(seconds)));
                }
                break;

            case VerificationState.TakeLuggage:
                {
                    TransferableObject luggage = m_pax.transferableObject;
                    entity.baggageLess = true;
                    // A missing bag is only logged; the passenger still walks to the exit.
                    if (luggage == null)
                    {
                        UnityEngine.Debug.LogError("luggage is null somehow");
                    }
                    else
                    {
                        m_securityCheck.RemoveLuggage(luggage);
                        m_pax.AttachLuggage();
                    }
                    GoToExit();
                }
                break;

            case VerificationState.Exit:
                {
                    Done();
                }
                break;
            }
        }

        /// <summary>
        /// This end step is shared by both paths; when its move completes, the Exit case calls
        /// Done.
        /// </summary>
        void GoToExit()
        {
            entity.actorState = VerificationState.Exit;
            RunAction(MoveHelper.GoToPointAction(m_pax, m_route, m_securityCheck.exitNode.position, PathNode.Mask.Passenger, true));
        }

        void Rotate(Passenger pax, UnityEngine.Transform transform)
        {
        }

        protected override void NestedActionHasBeenStopped(Action action)
        {
            base.NestedActionHasBeenStopped(action);
            // Any stopped nested move or wait stops the whole check, and Stop then returns any
            // held luggage.
            Stop(false);
        }

        public override void Stop(bool quiet)
        {
            // Any bag the passenger references is removed from the checkpoint and attached again
            // before the base stop.
            TransferableObject luggage = m_pax.transferableObject;
            if (luggage != null)
            {
                m_securityCheck.RemoveLuggage(luggage);
                m_pax.AttachLuggage();
            }
            base.Stop(quiet);
        }

		public SecurityInternalAction(IMover mover, SecurityInternalActionEntity entity) : base(entity)
        {
            // The mover must be a Passenger; the cast throws for any other IMover.
            m_securityCheck = ActorsManager.Get<CheckPointSecurityCheck>(entity.checkPointEntity.id);
            m_pax = (Passenger)mover;
            m_route = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human);
        }
    }
}
