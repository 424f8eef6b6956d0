/*
 * Drives an airfield staff unit through serving an airliner. It reserves a parking spot for a job
 * type, polling every five minutes until one is free. It then drives to the spot and attaches to a
 * reserved airliner section, and later detaches and releases the spot. Progress is held in a State
 * value that ActionHasBeenDone advances whenever an action completes. SetState either passes the
 * change to StateChanged or, when nobody is subscribed, sends the staff back to its default
 * strategy on Detached. The nested entity captures state, slot, door, spot, job type and slot pose
 * for saving. Loaded restores them and resumes accordingly.
 */
using System;
using DrateLix.Game.Actions;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Staff
{
    public class AttachingStrategy : AirfieldStrategyStaff.Strategy
    {
        [Serializable]
        private class AttachingStrategyEntity : GlobalEntity
        {
            private State m_state;
            private TimeSlotParking.TimeSlotParkingEntity m_timeSlotEntity;
            private AirlinerSection.AirlinerSectionEntity m_doorEntity;
            private int m_parkingSpot;
            private JobType m_jobType;
            private SerializableVector3 m_slotPosition;
            private SerializableVector3 m_slotExitDirection;

            public AttachingStrategyEntity(AttachingStrategy strategy)
            {
                // The time slot and the door are stored as their entities and resolved back to
                // live objects on load.
                m_timeSlotEntity = strategy.m_timeSlot?.entity;
                m_doorEntity = strategy.m_door != null ? strategy.m_door.entity : null;
                m_parkingSpot = strategy.m_reservedSpot;

                m_state = strategy.m_state;
                m_jobType = strategy.m_jobType;
                m_slotPosition = strategy.m_slotPosition;
                m_slotExitDirection = strategy.m_slotExitDirection;
            }

            public void ApplyTo(AttachingStrategy strategy)
            {
                // With no saved time slot, only the state is restored. If the slot lookup fails, a
                // warning is logged but loading goes on with m_timeSlot null, and the door then
                // resolves to null through the ?. chain.
                if (m_timeSlotEntity != null)
                {
                    if (!DependencyResolver.Get<TimeSlotsManager>().TryGet(m_timeSlotEntity.id,
                            out strategy.m_timeSlot))
                    {
                        Debug.LogWarning(
                            $"Couldn't load attaching strategy for {strategy.actor.name}",
                            strategy.actor);
                    }

                    strategy.m_reservedSpot = m_parkingSpot;
                    strategy.m_jobType = m_jobType;
                    strategy.m_slotPosition = m_slotPosition;
                    strategy.m_slotExitDirection = m_slotExitDirection;

                    if(m_doorEntity != null)
                        strategy.m_door = strategy.m_timeSlot?.airliner?.sectionsController.GetSection(m_doorEntity);
                }

                strategy.m_state = m_state;
            }
        }

        public enum State
        {
            Assigned,
            GotoParking,
            ReadyOnRamp,
            Attaching,
            Attached,
            Detaching,
            Detached,
            WaitingForSpot,
        }

        /// <summary>
        /// The static constructor registers a factory with AirfieldStrategyStaff, keyed by this
        /// type. That happens once, when the type is first touched.
        /// </summary>
        static AttachingStrategy()
        {
            AirfieldStrategyStaff.AddCreator(
                typeof(AttachingStrategy),
                (staff, context) => new AttachingStrategy(staff, context));
        }

        public override AirfieldStrategyStaff actor
        {
            get { return m_staff; }
        }

        public State state
        {
            get { return m_state; }
        }

        private State m_state;
        private AirfieldStrategyStaff m_staff;
        private IAttachingUnit m_attaching;
        private TimeSlotParking m_timeSlot;
        private int m_reservedSpot;
        private AirlinerSection m_door;
        private Vector3 m_slotPosition;
        private Vector3 m_slotExitDirection;

        /// <summary>
        /// When a subscriber is present, it decides what happens after every state change. When it
        /// is null, SetState itself returns the staff to its default strategy on Detached.
        /// </summary>
        public Action<State, AttachingStrategy> StateChanged;
        private JobType m_jobType;

        public AttachingStrategy()
        {
        }

        public AttachingStrategy(AirfieldStrategyStaff staff, GlobalEntity entity = null)
        {
            m_staff = staff;
            // Null if the staff does not implement IAttachingUnit. AttachTo, DetachFrom and
            // AttachingUnitDetached all depend on it.
            m_attaching = m_staff as IAttachingUnit;
        }

        public override void Loaded(GlobalEntity entity)
        {
            (entity as AttachingStrategyEntity).ApplyTo(this);

            // After a load, Attached reapplies the ramp-agent spot placement. Detached with no
            // subscriber waits one minute; when that wait ends, ActionHasBeenDone sets Detached
            // again and the staff returns to its default strategy.
            switch (m_state)
            {
                case State.Attached:
                    SetupAirlinerDoorRampAgentRoute();
                    break;
                case State.Detached:
                    if (StateChanged == null)
                    {
                        RunAction(ActionWait.Create(TimeManager.Now.AddMinutes(1.0)));
                    }

                    break;
            }
        }

        private bool TryToReserveSpot()
        {
            // ReserveSpot gives -1 when no spot is free for the job type. That -1 stays in
            // m_reservedSpot.
            m_reservedSpot = m_timeSlot.airlinerParking.ReserveSpot(m_jobType);
            if (m_reservedSpot == -1)
            {
                return false;
            }

            GotoReservedSpot();
            return true;
        }

        private void GotoReservedSpot()
        {
            SetState(State.GotoParking);
            var action = m_timeSlot.airlinerParking.GetApproachAction(m_jobType, m_staff, m_reservedSpot);
            RunAction(action);
        }

        private void WaitForSpot()
        {
            // The state is set only on first entry, so StateChanged fires once per waiting period
            // and not on every five-minute retry. Each wait ends in the WaitingForSpot branch of
            // ActionHasBeenDone, which retries the reservation.
            if (m_state != State.WaitingForSpot)
            {
                SetState(State.WaitingForSpot);
            }

            var action = ActionWait.Create(TimeManager.Now.AddMinutes(5.0));
            RunAction(action);
        }


        public void PrepareToServeAirliner(TimeSlotParking timeSlot, JobType jobType)
        {
            // The job type and slot must be stored before TryToReserveSpot reads them.
            m_jobType = jobType;
            m_timeSlot = timeSlot;

            if (TryToReserveSpot())
                return;

            WaitForSpot();
        }

        public void AttachTo(Airliners.Airliner airliner)
        {
            SetState(State.Attaching);
            m_door = airliner.sectionsController.ReserveSectionAttaching(m_jobType, m_staff);


            // Records where the unit stands and the direction opposite its facing, as Euler
            // angles. DetachFrom passes this pose to the detach action through SetupSlotData, and
            // the pose is also saved.
            m_slotPosition = m_staff.transform.position;
            m_slotExitDirection = Quaternion.LookRotation(m_staff.transform.forward * -1).eulerAngles;

            var action = m_attaching.CreateAttachAction(airliner, m_door);
            RunAction(action);
        }

        public void DetachFrom(Airliners.Airliner airliner)
        {
            // Resets the attachable unit, frees the door and spot, and starts the default strategy
            // directly, without going through the Detached state.
            void EmergencyDetach()
            {
                AttachingUnitDetached(true);
                m_staff.RunDefaultStrategy();
            }

            if (airliner == null)
            {
                EmergencyDetach();
                return;
            }

            SetState(State.Detaching);

            // The section is fetched from the airliner again by the door's entity rather than
            // reusing m_door.
            var section = airliner.sectionsController.GetSection(m_door.entity);
            var action = ActionAttaching.Create(m_attaching, airliner,
                section,
                m_attaching.attachableUnit.detachSetup);
            if (action == null)
            {
                EmergencyDetach();
                return;
            }

            action.SetupSlotData(m_slotPosition, m_slotExitDirection);

            RunAction(action);
        }

        public override void ActionHasBeenDone(Action action)
        {
            Debug.Log("strategy action done" + action);
            // GotoParking goes to ReadyOnRamp. Attaching marks the door ready and moves to
            // Attached. Detaching clears the door and spot, then moves to Detached. Detached is
            // set again, so a subscriber or the default strategy can react. WaitingForSpot retries
            // or waits again.
            switch (m_state)
            {
                case State.Assigned:
                    break;
                case State.GotoParking:
                    SetState(State.ReadyOnRamp);
                    break;
                case State.Attaching:
                    m_door.attachingUnitIsReady = true;
                    Attached();
                    break;
                case State.Detaching:
                    AttachingUnitDetached(false);
                    SetState(State.Detached);
                    break;
                case State.Detached:
                    SetState(State.Detached);
                    break;
                case State.WaitingForSpot:
                    if(!TryToReserveSpot())
                        WaitForSpot();
                    break;
                case State.ReadyOnRamp:
                case State.Attached:
                    break;
            }
        }

        private void AttachingUnitDetached(bool forceUnitReset)
        {
            // forceUnitReset is true only on the emergency path, where no detach action has run.
            if (forceUnitReset)
                m_attaching.attachableUnit.Reset();

            m_door.attachingUnitIsReady = false;
            m_door.SetAttachingUnit(null);

            // For hosting jobs, the agent is moved onto the spot road, preferring the lane without
            // road direction.
            if(m_jobType == RegularJobs.HostingPassengers || m_jobType == RegularJobs.HostingLuggage || m_jobType == RegularJobs.HostingULD)
            {
                var spotRoad = m_timeSlot.airlinerParking.GetSpotRoad(m_jobType, m_reservedSpot);
                m_staff.trafficAgent.ChangeAgentCurrentLane(spotRoad.LaneWithNonRoadDirection() ??
                                                            spotRoad.LaneWithRoadDirection());
            }

            // ReleaseSpot reads m_timeSlot and m_reservedSpot, so it must run before they are
            // cleared below.
            ReleaseSpot();
            
            m_door = null;
            m_reservedSpot = -1;
            m_timeSlot = null;
        }

        /// <summary>
        /// Any stopped action ends in Detached, whatever the current state. SkipStep relies on this
        /// to abandon the current step.
        /// </summary>
        public override void ActionHasBeenStopped(Action action)
        {
            SetState(State.Detached);
        }

        public override GlobalEntity Save(out System.Type type)
        {
            type = GetType();
            return new AttachingStrategyEntity(this);
        }

        public override Action LoadAction(Action.ActionEntity actionEntity)
        {
            // Maps each saved action entity type to its factory. Unknown types yield null.
            switch (actionEntity)
            {
                case ActionPrepareToServeAirliner.ActionPrepareToServeAirlinerEntity e:
                    return ActionPrepareToServeAirliner.Create((AirfieldStaff)m_staff, e);
                case ActionAttaching.ActionAttachingEntity e:
                    return ActionAttaching.Create(m_attaching, e);
                case ActionMoveTS.ActionMoveTSEntity e:
                    return ActionMoveTS.Create(m_staff.trafficAgent, e);
                case ActionWait.ActionWaitEntity e:
                    return ActionWait.Create(e);
                default:
                    return null;
            }
        }

        private void SetState(State newState)
        {
            m_state = newState;

            if (StateChanged != null)
            {
                StateChanged(newState, this);
            }
            else
            {
                if (newState == State.Detached)
                    m_staff.RunDefaultStrategy();
            }
        }

        private void RunAction(Action action)
        {
            m_staff.RunStrategyAction(action);
        }

        public void ReleaseSpot()
        {
            m_timeSlot.airlinerParking.ReleaseSpot(m_jobType, m_reservedSpot);
        }

        private void Attached()
        {
            SetupAirlinerDoorRampAgentRoute();
            SetState(State.Attached);
        }

        private void SetupAirlinerDoorRampAgentRoute()
        {
            // Only AirfieldTrap staff attached at an AirlinerDoor with a RampAgentRoute reposition
            // a spot.
            if(m_staff is not AirfieldTrap airfieldTrap || m_door is not AirlinerDoor airlinerDoor)
                return;
            
            var agentRoute = airlinerDoor.defaultRoute.GetComponent<RampAgentRoute>();
            if(agentRoute == null)
                return;
            
            Pathfinding.TrapRoute trapRoute =
                airfieldTrap.route as
                    Pathfinding.TrapRoute;

            var firstNode = trapRoute!.nodeActors[0].transform.position;
            var lastNode = trapRoute.nodeActors[airfieldTrap.route.nodes.Count - 1].transform
                .position;

            // Takes the trap route's first-to-last vector in the trap's local space and negates z.
            // If the trap sits unrotated and the nodes go from (0,0,0) to (0,0,4), localDir
            // becomes (0,0,-4), so spot 0 lands at spot 1's local position plus (0,0,-4).
            var localDir = airfieldTrap.transform.InverseTransformDirection(lastNode - firstNode);
            
            localDir.z *= -1;

            agentRoute.spots[0].transform.localPosition = agentRoute.spots[1].transform.localPosition + localDir;
        }

        public void SkipStep()
        {
            // Does nothing when the staff has no current action.
            if (m_staff.currentAction != null)
                ActionHasBeenStopped(m_staff.currentAction);
        }
    }
}
