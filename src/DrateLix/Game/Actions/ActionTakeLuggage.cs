/*
 * Runs a passenger's baggage-claim pickup as a state machine whose current step is kept in the
 * serializable entity, so a saved game can resume it. Walking steps are nested move actions
 * started through RunAction. When a move finishes, NestedActionHasBeenDone advances from
 * WalkingToBaggageClaim to WaitingForSlot, or from WalkingToPickupSlot to WaitingForBaggage. The
 * later steps are driven by outside calls to GoToPickupSlot, StartPickupBaggage and
 * FinishPickupBaggage, and the last of these attaches the luggage and ends the action. The action
 * registers with its baggage claim under the passenger's luggage id in SetupAction, and
 * unregisters on Stop or when the claim is changed.
 */
using System;
using UnityEngine;
using Pathfinding;
using DrateLix.Game.Actions;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using DrateLix.Game.Buildings;

namespace DrateLix.Game.Actions
{
    public sealed class ActionTakeLuggage : ActionWithAction, IBaggageClaimListener
    {
		[System.Serializable]
		public class ActionTakeLuggageEntity : ActionWithActionEntity
		{
			public Passenger.PassengersEntity           passengerEntity;
			public BaggageClaim.BaggageClaimEntity      baggageClaimEntity;
			/// <summary>
			/// Starts as Unknown because the constructor leaves it unset; SetupAsNew treats Unknown
			/// as a fresh action.
			/// </summary>
			public ActionState                          actionState;
			/// <summary>
			/// The game-time moment the pickup ends; StartPickupBaggage sets it and SetupFromSave
			/// reads it back.
			/// </summary>
			public DateTime                             pickupEndTimestamp;

			public ActionTakeLuggageEntity(Passenger.PassengersEntity passengerEntity, BaggageClaim.BaggageClaimEntity baggageClaimEntity)
			{
				this.passengerEntity    = passengerEntity;
				this.baggageClaimEntity = baggageClaimEntity;
			}
		};

		public enum ActionState
        {
            Unknown,
            WalkingToBaggageClaim,
            WaitingForSlot,
            WalkingToPickupSlot,
            WaitingForBaggage,
            TakeBaggage
        }

        /// <summary>
        /// A typed view of the base entity, fetched again on each access.
        /// </summary>
        public ActionTakeLuggageEntity entity
        {
            get { return GetEntity<ActionTakeLuggageEntity>();  }
        }

        Route m_passengersRoute;
        Passenger m_passenger;
        /// <summary>
        /// Set only in SetupAction, so Stop, ChangeBaggageClaim and the rotate helpers depend on a
        /// setup call having run first.
        /// </summary>
        IBaggageClaim m_baggageClaim;


		public static ActionTakeLuggage Create(Passenger pax, ActionTakeLuggageEntity entity)
        {
            return new ActionTakeLuggage(pax, entity);
        }

		public ActionTakeLuggage(Passenger pax, ActionTakeLuggageEntity entity) : base(entity)
        {
            m_passengersRoute = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human);
            m_passenger = pax;
        }

        private void SetState(ActionState actionState)
        {
            entity.actionState = actionState;
        }

        public void GoToPickupSlot(Vector3 position)
        {
            SetState(ActionState.WalkingToPickupSlot);
            GoToPoint(m_passengersRoute, position);
        }

        public void StartPickupBaggage()
        {
            // This guard keeps a repeated call from replaying the pickup and pushing the end
            // timestamp later.
            if (entity.actionState != ActionState.TakeBaggage)
            {
                m_passenger.PickupSomething();
                SetState(ActionState.TakeBaggage);
                // The pickup duration is converted to internal time and added to the current game
                // time as minutes.
                entity.pickupEndTimestamp = TimeManager.Now.AddMinutes(TimeManager.ConvertToInternalDuration(m_passenger.PickupDuration()));
            }
        }

        public void FinishPickupBaggage()
        {
            m_passenger.AttachLuggage();
            Done();
        }

        public override void Stop(bool quiet)
        {
            // Unregistering comes before the base stop, so the claim keeps no listener for this
            // luggage id once the action ends.
            m_baggageClaim.RemoveListener(entity.passengerEntity.luggageEntity.id);
            base.Stop(quiet);
        }

        void GoToLuggagePosition(ActionMoveAsync.ActionMoveAsyncEntity moveEntity = null)
        {
            if (moveEntity == null)
            {
                Vector3 position;
                // When every waiting position is taken, the action logs an error and finishes at
                // once instead of walking.
                if (!m_baggageClaim.GetRandomWaitingPosition(m_passenger.entity.luggageEntity.id, out position))
                {
                    Debug.LogError("could not found place for passenger, all points are busy");
                    Done();
                    return;
                }
                GoToPoint(m_passengersRoute, position);
            }
            else
            {
                GoToPoint(moveEntity);
            }
        }

		void GoToPoint(Route route, UnityEngine.Vector3 point)
		{
			var move = MoveHelper.GoToPointAction(m_passenger, route, point, m_passenger.mask);
			RunAction(move);
		}

		void GoToPoint(ActionMoveAsync.ActionMoveAsyncEntity entity)
		{
			var move = MoveHelper.GoToPointAction(m_passenger, m_passengersRoute, entity);
			RunAction(move);
		}

        protected override void NestedActionHasBeenDone(Action action)
        {
            base.NestedActionHasBeenDone(action);

            // Other states ignore a finished nested action and advance only through the public
            // methods.
            switch (entity.actionState)
            {
                case ActionState.WalkingToBaggageClaim:
                    SetState(ActionState.WaitingForSlot);
                    RotateTowardsClaim();
                    break;

                case ActionState.WalkingToPickupSlot:
                    SetState(ActionState.WaitingForBaggage);
                    RotateTowardsBaggage();
                    // Tells the claim that this luggage's owner is at the slot and passes the
                    // pickup duration.
                    m_baggageClaim.ListenerReachedTheSlot(entity.passengerEntity.luggageEntity.id, m_passenger.PickupDuration());
                    break;
            }
        }

        public void ChangeBaggageClaim(BaggageClaim newBaggageClaim)
        {
            // This is a reference comparison, so passing the same claim changes neither the
            // registration nor the route.
            if (newBaggageClaim != m_baggageClaim)
            {
                m_baggageClaim.RemoveListener(entity.passengerEntity.luggageEntity.id);
                m_baggageClaim = newBaggageClaim;
                // The entity is updated as well, so a save made after the switch reloads the new
                // claim in SetupAction.
                entity.baggageClaimEntity = newBaggageClaim.entity;
                m_baggageClaim.AddListener(entity.passengerEntity.luggageEntity.id, this);
                GoToLuggagePosition();
            }
        }

        protected override Action LoadAction(Action.ActionEntity actionEntity)
        {
            Action result = null;
            ActionState state = GetEntity<ActionTakeLuggageEntity>().actionState;
            // Only the two walking states have a nested move in progress; any other state returns
            // null and nothing is restored.
            if (state == ActionState.WalkingToBaggageClaim ||
                state == ActionState.WalkingToPickupSlot)
            {
                result = ActionMoveAsync.Create(m_passenger, m_passengersRoute, (ActionMoveAsync.ActionMoveAsyncEntity)actionEntity);
            }

            return result;
        }

        protected override void SetupAsNew()
        {
            // This must run first so that m_baggageClaim is set before GoToLuggagePosition asks it
            // for a waiting position.
            SetupAction();

            base.SetupAsNew();
            if (entity.actionState == ActionState.Unknown)
            {
                SetState(ActionState.WalkingToBaggageClaim);
                GoToLuggagePosition();
            }
        }

        protected override void SetupFromSave()
        {
            SetupAction();

            // Walking states need nothing here because LoadAction rebuilds their move; waiting
            // states restore facing and announce arrival to the claim again.
            switch (entity.actionState)
            {
                case ActionState.WaitingForSlot:
                    RotateTowardsClaim();
                    break;

                case ActionState.WaitingForBaggage:
                    m_baggageClaim.ListenerReachedTheSlot(entity.passengerEntity.luggageEntity.id, m_passenger.PickupDuration());
                    RotateTowardsBaggage();
                    break;

                case ActionState.TakeBaggage:
                    RotateTowardsBaggage();
                    // The time passed to the claim comes from the Minutes component of the gap
                    // between the stored end timestamp and now, converted back with
                    // ConvertFromInternalDuration.
                    double seconds = TimeManager.ConvertFromInternalDuration((entity.pickupEndTimestamp - TimeManager.Now).Minutes);
                    m_baggageClaim.ListenerReachedTheSlot(entity.passengerEntity.luggageEntity.id, (float)seconds);
                    break;
            }
        }

        void SetupAction()
        {
            // The claim is looked up by its saved id; the as cast yields null if that actor is not
            // an IBaggageClaim.
            var baggageClaimActor = DependencyResolver.Get<CheckPointsManager>().Get(entity.baggageClaimEntity.id);
            m_baggageClaim = baggageClaimActor as IBaggageClaim;
            m_baggageClaim.AddListener(entity.passengerEntity.luggageEntity.id, this);
        }

        void RotateTowardsBaggage()
        {
            var offset = m_baggageClaim.GetLookPositionAtPickupPoint(entity.passengerEntity.luggageEntity.id) - m_passenger.transform.position;
            // Zeroing the height difference keeps the passenger upright, so the passenger turns
            // only around the vertical axis.
            offset.y = 0;
            Quaternion rotation = Quaternion.LookRotation(offset);
            m_passenger.transform.rotation = rotation;
        }

        void RotateTowardsClaim()
        {
            // Faces the point that the claim reports as seen from the passenger's current
            // position, flattened in the same way.
            var offset = m_baggageClaim.GetLookPositionFrom(m_passenger.transform.position) - m_passenger.transform.position;
            offset.y = 0;
            Quaternion rotation = Quaternion.LookRotation(offset);
            m_passenger.transform.rotation = rotation;
        }
    }
}
