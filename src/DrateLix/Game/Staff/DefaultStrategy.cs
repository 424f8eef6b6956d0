/*
 * Drives an airfield staff vehicle through a small state machine: it stays at its parking place,
 * returns there after other tasks, and heads to a maintenance depot once its maintenance value
 * drops to zero or below. Run is the entry point, and ActionHasBeenDone advances the machine
 * whenever an action the strategy started completes. Every state change goes through SetState,
 * which also writes display strings to the staff entity and blocks the vehicle's lights only while
 * parked. Only the current state survives a save, through the nested entity that Save creates and
 * that the constructor or Loaded applies.
 */
using System;
using ExtensionMethods;
using DrateLix.Game.Actions;
using DrateLix.Game.Buildings;
using DrateLix.Time;
using DrateLix.Utilities;
using Geometry;
using Pathfinding;
using TMPro;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Staff
{
    public class DefaultStrategy: AirfieldStrategyStaff.Strategy
    {
        public override AirfieldStrategyStaff actor => m_staff;
        /// <summary>
        /// Only the two parking states have a status text key; every other state yields null, and
        /// SetState writes that null to the entity as well.
        /// </summary>
        private string stateString => m_state switch
        {
            State.Parking => "STAYING_ON_PARKING_STRING",
            State.GotoParking => "MOVING_TO_FACILITY_STRING",
            State.GotoMaintenance => null,
            State.WaitingForDepot => null,
            _ => null
        };
        private string currentTarget => m_state switch
        {
            State.Parking => "PARKING_STRING",
            State.GotoParking => "PARKING_STRING",
            State.GotoMaintenance => null,
            State.WaitingForDepot => null,
            _ => null
        };
        
        public static string kNoMaintenancePrefabPath = "Prefabs/UI/TrackingIcons/NeedsMaintenanceIcon";
        public static string kWaitingPrefabPath = "Prefabs/UI/TrackingIcons/WaitLoadingIcon";

        private State m_state;

        [Serializable]
        enum State{Parking, GotoParking, GotoMaintenance, WaitingForDepot, MovingWithTrip}
        
        AirfieldStrategyStaff m_staff;
        private AirfieldDepotBuildingFacility m_targetDepot;
        
        /// <summary>
        /// The static constructor runs once before the type is first used. It registers a factory
        /// so AirfieldStrategyStaff can build this strategy from a staff and an optional saved
        /// entity.
        /// </summary>
        static DefaultStrategy()
        {
            AirfieldStrategyStaff.AddCreator(typeof(DefaultStrategy),
                (staff, entity) => new DefaultStrategy(staff, entity));
        }
        
         public DefaultStrategy(){}

        /// <summary>
        /// A saved entity of any other type, or null, is skipped by the conditional cast, and the
        /// strategy keeps the default Parking state. UpdateLights then sets the light block to
        /// match whichever state was applied.
        /// </summary>
        public DefaultStrategy(AirfieldStrategyStaff staff, GlobalEntity entity = null)
        {
            m_staff = staff;
            (entity as DefaultStrategyEntity)?.Apply(this);
            UpdateLights();
        }

        /// <summary>
        /// Releases the manual light block so the vehicle does not keep blocked lights after the
        /// strategy is gone.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            ManuallyBlockLight(false);
        }

        /// <summary>
        /// Returns true when a maintenance-related action has been started, so the caller must not
        /// issue another one. A vehicle away from parking with no depot found gets false and is
        /// expected to head back to parking. A vehicle already parked waits five game minutes in
        /// WaitingForDepot, after which ActionHasBeenDone calls this method again.
        /// </summary>
        private bool TryGetMaintenance()
        {
            if (!NeedMaintenance)
                return false;
            
            if (GotoDepotForMaintenance())
                return true;

            if (!m_staff.isAtParking)
                return false;
            
            SetState(State.WaitingForDepot);
            m_staff.RunStrategyAction(ActionWait.Create(TimeManager.Now.AddMinutes(5)));
            return true;
        }

        /// <summary>
        /// Chooses a maintenance depot on the road network group of the vehicle's parking. It then
        /// sends the vehicle there as a maintenance job of 100 units with one executor. When no
        /// depot is found, it shows the no-maintenance icon and returns false.
        /// </summary>
        private bool GotoDepotForMaintenance()
        {
            var parkingInstance = (m_staff.parking as AirfieldVehiclesParking);
            var network = RoadNetwork.FindGroupForAgent(parkingInstance.roadNetworkAgent);
            var routes = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Roads);
            var pathInfo = PathInfo.Create(m_staff.transform.position, default, true, PathNode.Mask.RoadStaff);

            var bestDistance = float.MaxValue;
            m_targetDepot = null;
            
            var agents = network.GetAgents();
            foreach (var agent in agents)
            {
                if (!(agent is IRoadNetworkActorAgent roadActorAgent) || roadActorAgent.actor == null)
                    continue;

                if (!(roadActorAgent.actor is AirfieldDepotBuildingFacility depot))
                    continue;

                // The first depot found becomes the target without its distance being measured.
                // bestDistance stays at float.MaxValue until a later depot replaces that target.
                if (m_targetDepot == null)
                {
                    m_targetDepot = depot;
                    continue;
                }

                // One PathInfo is reused for every depot; only its fromPosition changes before the
                // path length is measured.
                pathInfo.fromPosition = depot.transform.position;
                var distance = Seeker.GetPath(routes, pathInfo).LengthOfPolyline();
                
                // A later depot wins only if it is strictly closer than bestDistance and strictly
                // less loaded than the current target. For example, with a target load of 3, a
                // depot at distance 80 with load 2 wins and bestDistance becomes 80. A following
                // depot at distance 50 with load 2 is then skipped, because its load is not lower.
                if(bestDistance<=distance || m_targetDepot.facility.currentLoad <= depot.facility.currentLoad)
                    continue;
                
                bestDistance = distance;
                m_targetDepot = depot;
            }

            if (m_targetDepot == null)
            {
                ShowNoMaintenanceIcon();
                return false;
            }

            HideNoMaintenanceIcon();
            var loadFacility = m_targetDepot.facility;
            var jobDescription = new JobDescription(JobType.CreateJobType(RegularJobs.Maintenance), 100, 1);
            // The same job description goes to the facility and to the loading action, so both
            // work on one set of counters.
            loadFacility.Assign(m_staff as ILoadingVehicle, jobDescription);
            var actionGotoMaintenance = ActionLoading.Create(loadFacility, m_staff as ILoadingVehicle, jobDescription);
            SetState(State.GotoMaintenance);
            m_staff.Capture("Maintenance", true);
            m_staff.RunStrategyAction(actionGotoMaintenance);

            return true;
        }

        /// <summary>
        /// When the staff offers no action to reach parking, this returns false and leaves the
        /// state unchanged. Otherwise it enters GotoParking and runs the move.
        /// </summary>
        private bool GotoParking()
        {
            var action = m_staff.CreateGotoParkingAction();
            if (action is null)
                return false;
            
            SetState(State.GotoParking);
            m_staff.RunStrategyAction(action);

            // The attempt limit is set on the move action after it has been handed to
            // RunStrategyAction.
            if (action is ActionMoveTS moveAction)
                moveAction.maxAttemptsCount = 4;

            return true;
        }
        
        /// <summary>
        /// Maintenance comes first. Otherwise the vehicle is marked parked if it is already there,
        /// or sent back if not. The staff is released with Free in both branches, even when
        /// GotoParking found no route.
        /// </summary>
        public void Run()
        {
            if (TryGetMaintenance()) 
                return;
            
            if (m_staff.isAtParking)
            {
                SetState(State.Parking);
                m_staff.Free();
            }
            else
            {
                GotoParking();
                m_staff.Free();
            }
        }

        [AirfieldStrategyStaff.StrategyTestCase("GotoMaintenance")]
        public void GotoMaintenanceTest()
        {
            // Forcing maintenance to zero makes NeedMaintenance true, so the depot search runs at
            // once.
            m_staff.entity.maintenance = 0;
            TryGetMaintenance();
        }
        
        [AirfieldStrategyStaff.StrategyTestCase("BackToParking")]
        public void BackToParking()
        {
            GotoParking();
        }

        /// <summary>
        /// Only three states react to a finished action; in Parking or MovingWithTrip nothing
        /// changes. Finishing maintenance sends the vehicle home. Arriving home marks it parked and
        /// immediately checks maintenance again. A finished wait retries the depot search.
        /// </summary>
        public override void ActionHasBeenDone(Action action)
        {
            switch (m_state)
            {
                case State.GotoMaintenance:
                    GotoParking();
                    m_staff.Free();
                    break;
                
                case State.GotoParking:
                    SetState(State.Parking);
                    m_staff.Parked();
                    TryGetMaintenance();
                    break;
                
                case State.WaitingForDepot:
                    TryGetMaintenance();
                    break;
            }
        }

        public override void ActionHasBeenStopped(Action action)
        {
            
        }

        /// <summary>
        /// Restoring a saved action is left to AirfieldStaff's default loader for this staff.
        /// </summary>
        public override Action LoadAction(Action.ActionEntity actionEntity)
        {
            return AirfieldStaff.LoadDefault(m_staff, actionEntity);
        }

        /// <summary>
        /// Holds only the state; the chosen depot and every other runtime value are rebuilt rather
        /// than saved.
        /// </summary>
        [Serializable]
        private class DefaultStrategyEntity: GlobalEntity
        {
            private State m_state;

            public DefaultStrategyEntity(DefaultStrategy strategy)
            {
                m_state = strategy.m_state;
            }

            public void Apply(DefaultStrategy strategy)
            {
                strategy.m_state = m_state;
            }
        }

        public override GlobalEntity Save(out Type type)
        {
            type = GetType();
            return new DefaultStrategyEntity(this);
        }

        /// <summary>
        /// Expects the entity produced by Save; unlike the constructor, the result of the cast is
        /// not checked for null.
        /// </summary>
        public override void Loaded(GlobalEntity entity)
        {
            (entity as DefaultStrategyEntity).Apply(this);
        }
        
        /// <summary>
        /// m_state is assigned first because currentTarget, stateString and UpdateLights all read
        /// it.
        /// </summary>
        private void SetState(State state)
        {
            m_state = state;
            m_staff.entity.targetString = currentTarget;
            m_staff.entity.stateString = stateString;
            UpdateLights();
        }

        private void UpdateLights()
        {
            ManuallyBlockLight(m_state == State.Parking);
        }

        private void ManuallyBlockLight(bool block)
        {
            m_staff.lightsController.manuallyBlockLights = block;
        }

        /// <summary>
        /// Starts a move along the given trip and enters MovingWithTrip; a null action leaves the
        /// state untouched. ActionHasBeenDone has no case for MovingWithTrip, so that state lasts
        /// until another method sets a new one.
        /// </summary>
        public void StartTrip(TrafficSystem.TripInfo tripInfo)
        {
            var actionGotoParking = m_staff.CreateMoveAction(tripInfo);
            if (actionGotoParking is null)
                return;
            
            SetState(State.MovingWithTrip);
            
            m_staff.RunStrategyAction(actionGotoParking);
        }

        /// <summary>
        /// Both zero and negative maintenance count as needing a depot visit.
        /// </summary>
        private bool NeedMaintenance => m_staff.entity.maintenance <= 0;

        /// <summary>
        /// A parked vehicle is placed directly on the new place and lane, without driving. A
        /// vehicle still driving to parking gets a fresh route to the new place. All other states
        /// ignore the change.
        /// </summary>
        public void ParkingPlaceChanged(AirfieldVehiclesParking.IParkingPlace parkingPlace)
        {
            switch (m_state)
            {
                case State.Parking:
                    m_staff.transform.position = parkingPlace.parkingPosition;
                    m_staff.trafficAgent.ChangeAgentCurrentLane(parkingPlace.parkingLane);
                    break;
                
                case State.GotoParking:
                    GotoParking();
                    break;
            }
        }

        /// <summary>
        /// The icon is keyed by its prefab path, so the same path is used both to add and to remove
        /// it.
        /// </summary>
        private void ShowNoMaintenanceIcon()
        {
            m_staff.trackingIconGroup.Add(kNoMaintenancePrefabPath);
        }
        
        private void HideNoMaintenanceIcon()
        {
            m_staff.trackingIconGroup.Remove(kNoMaintenancePrefabPath);
        }
    }
}
