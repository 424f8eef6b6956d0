/*
 * Runs a passenger supply vehicle that loads or unloads at a facility and then leaves by an
 * external road. While preparing, it moves the vehicle ahead on its current trip so the rest of
 * the approach fits a time limit, and builds a return trip from the facility to an external spawn
 * point. If the current trip is not yet resolved, it reruns the search and waits for either
 * PathFound or a timeout event. The StateChanged handler starts loading or unloading once the
 * vehicle is ready and sends it back when Full or Empty. ActionHasBeenDone then removes the
 * vehicle from the supply staff manager. The return trip data, the timeout event and the time
 * limit are saved and reconnected on load.
 */
using System;
using System.Linq;
using Geometry;
using Pathfinding;
using DrateLix.Game.Actions;
using DrateLix.Time;
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Staff
{
    public class PAXSupplyStrategy : TransferStrategy
    {
        /// <summary>
        /// Saved data for the trip from the facility back to the external spawn point.
        /// backToCityTrip builds a Trip from it on first use and caches that Trip.
        /// </summary>
        TrafficSystem.Trip.TripData m_backToCityTripData;
        float m_maxApproachTime;
        private TimeEvent m_timeoutTimeEvent;

        private TrafficSystem.Trip m_backToCityTrip;

        private TrafficSystem.Trip backToCityTrip => m_backToCityTrip ??
                                                     (m_backToCityTripData is null
                                                         ? null
                                                         : m_backToCityTrip =
                                                             new Trip(m_backToCityTripData));

        /// <summary>
        /// Registers a factory with AirfieldStrategyStaff the first time the type is used, so saved
        /// vehicles can be rebuilt with this strategy.
        /// </summary>
        static PAXSupplyStrategy()
        {
            AirfieldStrategyStaff.AddCreator(typeof(PAXSupplyStrategy),
                (staff, entity) => new PAXSupplyStrategy(staff, entity));
        }

        /// <summary>
        /// Restores a saved strategy. A vehicle restored as Full with no saved action waits one
        /// game minute. ActionHasBeenDone treats the end of any ActionWait as the signal to remove
        /// the vehicle.
        /// </summary>
        public PAXSupplyStrategy(AirfieldStrategyStaff staff, GlobalEntity entity = null) : base(staff, entity)
        {
            (entity as PAXSupplyStrategyEntity).ApplyTo(this);

            if (state == State.Full && staff.entity.actionEntity == null)
            {
                RunAction(ActionWait.Create(TimeManager.Now.AddMinutes(1)));
            }
            
            StateChanged += StrategyStateChanged;
        }

        /// <summary>
        /// Creates a fresh strategy for the passenger transfer job type with no saved state.
        /// </summary>
        public PAXSupplyStrategy(AirfieldStrategyStaff staff) : base(staff, RegularJobs.TransferPassengers)
        {
            StateChanged += StrategyStateChanged;
        }

        
        /// <summary>
        /// Reacts to state changes raised by TransferStrategy. Being ready at a facility starts
        /// unloading or loading the current job part there, while Full and Empty both send the
        /// vehicle back toward the city.
        /// </summary>
        private void StrategyStateChanged(State newState, TransferStrategy strategy)
        {
            if (newState == State.ReadyAtUnloadingFacility)
            {
                strategy.UnloadTo(m_facility, jobPart.job);
            }
            else if (newState == State.ReadyAtLoadingFacility)
            {
                strategy.LoadFrom(m_facility, jobPart.job);
            }
            else if (newState == State.Full)
            {
                RunBackToCityAction(backToCityTrip);
            }
            else if (newState == State.Empty)
            {
                RunBackToCityAction(backToCityTrip);
            }

            return;    
            
            // With a return trip, the vehicle drives it in the forward direction; without one, it
            // is removed from the supply staff manager at once. In both cases it is dropped from
            // the facility's approaching agents.
            void RunBackToCityAction(Trip trip)
            {
                if (trip != null)
                {
                    var trip2 = new TripInfo(null, trip);
                    var backToCityAction =
                        ActionMoveTS.Create(staff.trafficAgent, trip2,
                            VehicleAgent.MovingDirection.forward);
                    staff.RunStrategyAction(backToCityAction);
                }
                else
                {
                    DependencyResolver.Get<SuppliesManagement.ResourceContractManager>().supplyStaffManager
                        .RemoveActor(staff);
                }

                (m_facility as FacilityWithSlots).RemoveApproachingAgent(staff);
            }
        }

        /// <summary>
        /// The branch order matters. A finished wait removes the vehicle. So does a finished move
        /// while Full or Empty whose last lane matches the return trip's last lane, and so does any
        /// finished move while Empty. Everything else goes to the base strategy.
        /// </summary>
        public override void ActionHasBeenDone(Action action)
        {
            if (action is ActionWait)
            {
                DependencyResolver.Get<SuppliesManagement.ResourceContractManager>().supplyStaffManager.RemoveActor(staff);
                Debug.Log("Supply Bus was removed");
            }
            else if ((state == State.Empty || state == State.Full) &&
                     action is ActionMoveTS actionMoveTs &&
                     actionMoveTs.entity.tripData.lastLane == m_backToCityTripData.lastLane)
            {
                DependencyResolver.Get<SuppliesManagement.ResourceContractManager>().supplyStaffManager
                    .RemoveActor(staff);
                Debug.Log("Supply Bus was removed");
            }
            else if (state == State.Empty && action is ActionMoveTS)
            {
                DependencyResolver.Get<SuppliesManagement.ResourceContractManager>().supplyStaffManager.RemoveActor(staff);
                Debug.Log("Supply Bus was removed");
            }
            else
            {
                base.ActionHasBeenDone(action);
            }
        }

        /// <summary>
        /// Drops every StateChanged handler once the strategy has finished.
        /// </summary>
        protected override void Finished()
        {
            base.Finished();
            StateChanged = null;
        }

        /// <summary>
        /// After the base preparation, stores the approach time limit and computes the return trip.
        /// That data can be null here and filled in later by PathFound.
        /// </summary>
        public void PrepareToLoad(ILoadFacility_New facility, JobDescription jobDescription, float maxApproachTime)
        {
            PrepareToLoad(facility, jobDescription);
            m_maxApproachTime = maxApproachTime;
            m_backToCityTripData = HackThePathTo(facility, m_maxApproachTime);
        }

        public void PrepareToUnload(ILoadFacility_New facility, JobDescription jobDescription, float maxApproachTime)
        {
            base.PrepareToUnload(facility, jobDescription);
            m_maxApproachTime = maxApproachTime;
            m_backToCityTripData = HackThePathTo(facility, maxApproachTime);
        }


        /// <summary>
        /// If the vehicle is on a traffic-system move whose trip is resolved, it is shifted along
        /// that trip so the remaining approach fits maxApproachTime. If the trip or the traffic
        /// agent is missing, it schedules a timeout, hooks PathFound, reruns the search and returns
        /// null. Otherwise it builds the return route from the exit lane of the facility's first
        /// slot to the external spawn end point for supply vehicles.
        /// </summary>
        private Trip.TripData HackThePathTo(ILoadFacility_New facility, float maxApproachTime)
        {
            if (staff.currentAction is ActionMoveTS moveTrafficSystemAction)
            {
                var trip = moveTrafficSystemAction.ResolveTrip();

                if (staff.trafficAgent is null || trip is null)
                {
                    m_timeoutTimeEvent =
                        new TimeEvent(TimeManager.Now.AddMinutes(maxApproachTime), this, SpawnTimeoutTimer);
                    TimeManager.AddTimeEvent(m_timeoutTimeEvent);
                    moveTrafficSystemAction.pathFound += PathFound;
                    moveTrafficSystemAction.RunAgain();
                    return null;
                }

                SetNewPosition(staff.trafficAgent, trip.tripData, maxApproachTime);

                // A move that has not started yet is started on the resolved trip, after the agent
                // has been repositioned.
                if (moveTrafficSystemAction.status == ActionMoveTS.Status.Unknown)
                {
                    moveTrafficSystemAction.StartResolvedTrip();
                }
            }


            var spawnPoint =
                DependencyResolver.Get<ExternalRoadsLoader>()
                    .GetSpawnPoint(ExternalRoadsData.AgentSpawnPointType.endPoint,
                        ExternalRoadsData.SpawnVehiclesType.AirportSupplyVehicles);
            var trafficSystem = DependencyResolver.Get<TrafficSystemManagerSystem>();
            var slots = (facility as FacilityWithSlots).slotsContainer.slots;
            // Reset followed by MoveNext puts the enumerator on the first slot; only that slot's
            // exit lane is used.
            slots.Reset();
            slots.MoveNext();
            var lane = (slots.Current as TrafficSlotsContainer.TrafficSlot).SlotExitLane();

            // On a road with more than one lane, the route starts from the other of the first two
            // lanes: index 0 switches to 1, and any other index switches to 0.
            if (lane.road != null && lane.road.lanes.Count > 1)
            {
                lane = lane.road.lanes[lane.road.GetIndexOfLane(lane) == 0 ? 1 : 0];
            }

            var restoredTrafficPathInfo =
                TrafficRoute.TrafficPathInfo.Create(lane.endPoint, spawnPoint.position, false, PathNode.Mask.RoadStaff, lane,
                    trafficSystem.trafficSystem.GetLaneWithId(spawnPoint.laneId));

            var tipInfo = trafficSystem.BuildTrip(Seeker.Create(), restoredTrafficPathInfo);

            // Without a trip, the vehicle has no return trip, so reaching Full or Empty removes it
            // instead of driving it away.
            if (tipInfo.trip is null)
            {
                Debug.LogWarning($"No trip from facility back to city");
                return null;
            }

            // On success, the vehicle is registered as approaching the facility; the state change
            // handler removes that registration later.
            tipInfo.trip.RouteIsUsed();
            (m_facility as FacilityWithSlots).AddApproachingAgent(staff);
            return tipInfo.trip.tripData;
        }

        /// <summary>
        /// Called when the rerun search finds a path. It unhooks itself, cancels the timeout and
        /// retries with the time still left. For example, an event due 7.5 minutes from now gives a
        /// new limit of 7.5.
        /// </summary>
        private void PathFound(Trip trip)
        {
            if (staff.currentAction is ActionMoveTS action)
            {
                action.pathFound -= PathFound;
            }

            TimeManager.RemoveTimeEvent(m_timeoutTimeEvent);


            // The due time is read here, before the field is cleared on the next line.
            var timeForApproach = (float)(m_timeoutTimeEvent.time - TimeManager.Now).TotalMinutes;
            m_timeoutTimeEvent = null;
            m_backToCityTripData = HackThePathTo(m_facility, timeForApproach);
        }

        /// <summary>
        /// Runs when no path was found before the limit. A pending move is forced done; any other
        /// current action is stopped instead.
        /// </summary>
        private void SpawnTimeoutTimer(TimeEvent timeEvent)
        {
            m_timeoutTimeEvent = null;
            if (staff.currentAction is ActionMoveTS action)
            {
                action.pathFound -= PathFound;
                action.ForceDone();
            }
            else
            {
                staff.currentAction.Stop(false);
            }
        }

        /// <summary>
        /// Places the agent part of the way along the trip so the remaining distance takes about
        /// maxApproachTime. It does this by skipping the fraction 1 − maxApproachTime /
        /// timeForApproach of the summed lane spans. Nothing moves when the whole trip already fits
        /// within the limit.
        /// </summary>
        private void SetNewPosition(VehicleAgent trafficAgent, Trip.TripData tripData, float maxApproachTime)
        {
            var timeForApproach = TrafficSystem.TrafficSystemManagerSystem.GetTimeForTripPart(trafficAgent,
                tripData.startPoint,
                tripData.lastLane.lane.endPoint, tripData, 0, tripData.firstLane.laneId, tripData.lastLane.laneId);
            if (maxApproachTime > timeForApproach)
                return;

            // Example: lane spans 0–300 and 0–400 add up to 700. With timeForApproach 10 and
            // maxApproachTime 5, the distance to skip is 700 × 0.5 = 350. The loop then subtracts
            // 300 and then 400 from it.
            var tripParts = tripData.lanes.Aggregate(0.0f, (a, x) => a + x.end - x.start) *
                            (1.0f - (maxApproachTime / timeForApproach));

            for (int i = 0; i < tripData.lanes.Length; i++)
            {
                var laneSpan = tripData.lanes[i];

                var progressOnLane = laneSpan.end - laneSpan.start;
                tripParts -= progressOnLane;

                // In the example the sum drops to -50 on lane 1, so 350 is written to laneProgress
                // and position.
                if (tripParts <= 0)
                {
                    tripData.routeProgress = i;
                    tripData.laneProgress = laneSpan.end + tripParts;
                    trafficAgent.ChangeAgentCurrentLane(laneSpan.lane);
                    trafficAgent.position = laneSpan.end + tripParts;
                    laneSpan.lane.PositionAgent(trafficAgent);
                    break;
                }
            }
        }

        /// <summary>
        /// The restored time event keeps its due time, but its callback has to be attached again to
        /// the new strategy instance.
        /// </summary>
        [Serializable]
        private class PAXSupplyStrategyEntity : TransferStrategyEntity
        {
            private readonly Trip.TripData m_backToCityTripData;
            private readonly TimeEvent m_timeoutTimeEvent;
            private readonly float m_maxApproachTime;

            public PAXSupplyStrategyEntity(PAXSupplyStrategy strategy) : base(strategy)
            {
                m_backToCityTripData = strategy.m_backToCityTripData;
                m_maxApproachTime = strategy.m_maxApproachTime;
                m_timeoutTimeEvent = strategy.m_timeoutTimeEvent;
            }

            public void ApplyTo(PAXSupplyStrategy strategy)
            {
                strategy.m_maxApproachTime = m_maxApproachTime;
                strategy.m_timeoutTimeEvent = m_timeoutTimeEvent;
                strategy.m_backToCityTripData = m_backToCityTripData;

                if (m_timeoutTimeEvent != null)
                {
                    m_timeoutTimeEvent.callback += strategy.SpawnTimeoutTimer;
                }
            }
        }

        public override GlobalEntity Save(out Type type)
        {
            type = GetType();
            return new PAXSupplyStrategyEntity(this);
        }
        /// <summary>
        /// Unless the vehicle is Full or Empty, the saved return trip is woken and its lane usage
        /// is registered. A pending timeout also needs PathFound hooked back onto the current move.
        /// </summary>
        public override void Loaded(GlobalEntity entity)
        {
            base.Loaded(entity);
            if (state != State.Full && state != State.Empty)
            {
                backToCityTrip?.AwakeFromSave();
                ActionMoveTS.CollectLanesUsageData(backToCityTrip);
            }

            if (m_timeoutTimeEvent != null)
            {
                if (staff.currentAction is ActionMoveTS action)
                {
                    action.pathFound += PathFound;
                }
            }
        }

    
        /// <summary>
        /// Cancels the job part, emptying its range. During loading or unloading, the bus counter
        /// total is also reset to zero.
        /// </summary>
        public void Cancel()
        {
            jobPart.Cancelled();
            if (state == State.LoadingAtFacility || state == State.UnloadingAtFacility)
            {
                (staff as AirfieldBus).entity.counter.SetTotal(0);
            }
        }
    }
}
