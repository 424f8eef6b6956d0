/*
 * Drives passengers through multi-step airport actions built on ActionWithAction. Each action runs
 * one nested action at a time through RunAction, and in NestedActionHasBeenDone a state value kept
 * in its entity picks the next step. ActionMoveInsideAirplane walks a passenger to a randomly
 * chosen opened door of an airliner, waits and retries while none is usable, then boards and
 * reports one more loaded passenger. ActionCheckPoint walks to a checkpoint queue, may switch to a
 * better checkpoint through a finder delegate, queues, waits on a blocker if needed, is verified,
 * and then books satisfaction and profit; ActionCheckIn and ActionBorderControl build on it.
 * ActionBus, marked obsolete, rides a bus by storing the next state in each nested action's
 * context id.
 */
using System;
using System.Collections.Generic;
using Pathfinding;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Game.Actions
{
    /// <summary>
    /// The passenger walks to an open door of the airliner and boards. When no door is open, or
    /// the door's queue is full, the passenger re-checks it after a short wait.
    /// </summary>
    public class ActionMoveInsideAirplane : ActionWithAction
    {
        private IMover m_passenger;
        /// <summary>
        /// Queue of the chosen door; only its IsFull check decides whether the passenger keeps
        /// waiting. It is set from the door in FindTrapQueue and in LoadFromSave.
        /// </summary>
        private Queue m_queue;
        /// <summary>
        /// Route of the chosen door, handed to a queue action rebuilt in LoadAction; null until a
        /// door is found or restored.
        /// </summary>
        private Route m_queueRoute;

        public ActionMoveInsideAirplaneEntity entity { get { return GetEntity<ActionMoveInsideAirplaneEntity>(); } }
        /// <summary>
        /// The state lives in the entity rather than in a field, so it is saved and restored with
        /// the entity.
        /// </summary>
        protected ActionState m_actionState
        {
            get { return entity.actionState; }
            set { entity.actionState = value; }
        }

        /// <summary>
        /// Only the airliner's id is stored; the airliner is looked up again through ActorsManager
        /// each time it is needed.
        /// </summary>
        public static ActionMoveInsideAirplane Create(IMover mover, Airliners.Airliner airplane)
        {
            var entity = new ActionMoveInsideAirplaneEntity();
            entity.airplaneId = airplane.id;
            return new ActionMoveInsideAirplane(mover, entity);
        }

        /// <summary>
        /// Rebuilds the action around an existing entity, such as one read from a save.
        /// </summary>
        public static ActionMoveInsideAirplane Create(IMover passenger, ActionMoveInsideAirplaneEntity entity)
        {
            return new ActionMoveInsideAirplane(passenger, entity);
        }

        public ActionMoveInsideAirplane(IMover passenger, ActionMoveInsideAirplaneEntity entity) : base(entity)
        {
            m_passenger = passenger;
        }

        /// <summary>
        /// A new action starts directly at the MoveOnTrap step.
        /// </summary>
        protected override void SetupAsNew()
        {
            base.SetupAsNew();
            MoveOnTrap();
        }

        /// <summary>
        /// Saved queue actions are rebuilt with no finish callback and with the door route that
        /// LoadFromSave restores first; every other nested action goes through the passenger's
        /// generic loader.
        /// </summary>
        protected override Action LoadAction(ActionEntity actionEntity)
        {
            if (actionEntity is ActionQueue.ActionQueueEntity queueEntity)
            {
                return ActionQueue.Create(m_passenger, queueEntity, null, m_queueRoute);
            }
            return Passenger.LoadActionMover(m_passenger, actionEntity);
        }

        public override void Run()
        {
            base.Run();
        }

        protected override void NestedActionHasBeenDone(Action action)
        {
            base.NestedActionHasBeenDone(action);

            // Dispatches on the step that has just finished; each branch either starts the next
            // nested action or ends the action.
            switch (entity.actionState)
            {
                case ActionState.MoveOnGround:
                    if (m_queue.IsFull())
                        WaitForTrap();
                    else
                        MoveOnTrap();
                    break;
                // After a wait the door queue is checked again; with no queue yet, because no door
                // has been found, it retries MoveOnTrap, which searches for a door anew.
                case ActionState.WaitForTrap:
                    if (m_queue != null && m_queue.IsFull())
                        WaitForTrap();
                    else
                        MoveOnTrap();
                    break;
                // The walk to the door is finished, so boarding starts.
                case ActionState.MoveOnTrap:
                    GetOnPlane();
                    break;
                case ActionState.GetOnThePlane:
                    // The airliner counts one more loaded passenger only after the inner path has
                    // been walked, then this action ends.
                    ActorsManager.Get<Airliners.Airliner>(entity.airplaneId).LoadedPassengers(1);
                    Done();
                    break;
            }
        }

        /// <summary>
        /// The state is set before the door search, so a failed search that falls into WaitForTrap
        /// overwrites it with WaitForTrap.
        /// </summary>
        private void MoveOnTrap()
        {   
            m_actionState = ActionState.MoveOnTrap;
            // When no opened door is found, any previously stored door is kept, so the wait below
            // happens only if no door has ever been picked.
            FindTrapQueue();
            if (entity.doorEntity == null)
            {
                WaitForTrap();
                return;
            }
            var airliner = ActorsManager.Get<Airliners.Airliner>(entity.airplaneId);
            var door = airliner.sectionsController.GetDoor(entity.doorEntity);
            // Walks the whole direct path, either the stair path or the door approach plus the
            // cabin path, as one move; GetOnPlane follows.
            RunAction(ActionMove.Create(m_passenger, CreateDirectPath(airliner, door), timeRemainder: 0));
        }

        private void WaitForTrap()
        {
            m_actionState = ActionState.WaitForTrap;
            
            // Retries 0.3 minutes, that is 18 seconds, after TimeManager.Now;
            // NestedActionHasBeenDone then checks the queue again.
            RunAction(ActionWait.Create(TimeManager.Now.AddMinutes(0.3f)));
        }

        /// <summary>
        /// Resolved from the stored id on every use, never cached.
        /// </summary>
        Airliners.Airliner airplane => ActorsManager.Get<Airliners.Airliner>(entity.airplaneId);

        /// <summary>
        /// Restores the door's queue and route before base.LoadFromSave, so any nested queue action
        /// rebuilt during the base load gets the route. The id check skips this while airplaneId is
        /// still zero.
        /// </summary>
        protected override bool LoadFromSave()
        {   
            if (entity.doorEntity != null && entity.airplaneId != ulong.MinValue)
            {
                var door = airplane.sectionsController.GetDoor(entity.doorEntity);
                m_queue = door.queue;
                m_queueRoute = door.route;
            }
            bool loaded = base.LoadFromSave();

            // A known state counts as loaded even if the base load reports failure.
            if (m_actionState != ActionState.Unknown)
                loaded = true;
            return loaded;
        }

        private bool QueueReached()
        {   
            return true;
        }

        /// <summary>
        /// Picks a random opened door on each call, so retries can land on a different door. The
        /// door entity is saved so that a load can find the same door again.
        /// </summary>
        private void FindTrapQueue()
        {
            var door = (airplane).sectionsController.GetRandomOpenedDoor();
            if (door != null)
            {
                entity.doorEntity = door.entity;
                m_queue = door.queue;
                m_queueRoute = door.route;
            }
            else
            {
                Debug.LogError($"no door is available for {m_passenger}");
            }
        }

        /// <summary>
        /// Walks on the nav mesh either to the bottom node of the trap attached to a random opened
        /// door, taking that trap's queue, or to the door's on-ground position.
        /// </summary>
        private void MoveOnGround()
        {
            m_actionState = ActionState.MoveOnGround;
            Vector3 position = Vector3.one;
            var door = airplane.sectionsController.GetRandomOpenedDoor();
            if (door != null && door.attachingUnit != null)
            {
                var trap = door.attachingUnit as DrateLix.Game.Staff.AirfieldTrap;
                m_queue = trap.queue;
                position = trap.bottomNode.position;
            }
            else
            {
                position = door.onGroundPosition;
            }

            RunAction(ActionMoveNavMesh.Create(m_passenger, position));
        }

        /// <summary>
        /// Boards by walking only the path that leads inward from the stored door.
        /// </summary>
        private void GetOnPlane()
        {
            m_actionState = ActionState.GetOnThePlane;
            var path = airplane.sectionsController.GetDoor(entity.doorEntity).GetInPathFromDoor();
            var actionMove = ActionMove.Create(m_passenger, ActionMove.ActionMoveEntity.Create(path, timeRemainder: 0));
            RunAction(actionMove);
        }
        
        /// <summary>
        /// With stairs a single stair path is used; otherwise the path to the door is joined with
        /// the path from the door inward. For example, door paths of 4 and 6 nodes give a 10-node
        /// list.
        /// </summary>
        private List<NodeInfo> CreateDirectPath(Airliners.Airliner airliner, AirlinerDoor airlinerDoor)
        {
            var path = new List<NodeInfo>();
            if (airlinerDoor.HasStair())
            {
                path.AddRange(airlinerDoor.GetInPathForStair());
            }
            else
            {
                path.AddRange(airlinerDoor.GetInPathToDoor());
                path.AddRange(airlinerDoor.GetInPathFromDoor());
            }
            return path;
        }

        private List<NodeInfo> CreatePathThroughTrap(Airliners.Airliner airliner, AirlinerDoor airlinerDoor, Staff.AirfieldTrap trap)
        {
            var path = new List<NodeInfo>();

            var trapMoveInPath = Seeker.GetPath(trap.bottomNode.pathNode, trap.topNode.pathNode, PathNode.Mask.Passenger);
            path.AddRange(airlinerDoor.GetInPathFromDoor());

            return path;
        }

        [Serializable]
        public class ActionMoveInsideAirplaneEntity : ActionWithActionEntity
        {
            public ActionState actionState;
            /// <summary>
            /// Zero means no airliner is set, and LoadFromSave then skips restoring the door.
            /// </summary>
            public ulong airplaneId;
            /// <summary>
            /// Null until a door is chosen; sectionsController.GetDoor maps it back to the live
            /// door.
            /// </summary>
            public AirlinerDoor.AirlinerDoorEntity doorEntity;
        }

        /// <summary>
        /// Unknown is the value of a fresh entity; LoadFromSave treats any other value as
        /// resumable.
        /// </summary>
        public enum ActionState
        {
            Unknown,
            MoveOnGround,
            WaitForTrap,
            MoveOnTrap,
            GetOnThePlane
        }
    }

    [Obsolete]
    public class ActionBus : ActionWithAction
    {
        private IMover m_passenger;
        private Staff.AirfieldBus m_bus;

        /// <summary>
        /// Only the bus id goes into the entity; the live bus is passed in here and resolved from
        /// the staff manager on load.
        /// </summary>
        public static ActionBus Create(IMover mover, Staff.AirfieldBus bus)
        {
            var entity = new ActionBusEntity();
            entity.m_busId = bus.entityId;
            return new ActionBus(entity) { m_passenger = mover, m_bus = bus};
        }

        public static ActionBus Create(IMover mover, ActionBusEntity entity)
        {
            return new ActionBus(entity) { m_passenger = mover, m_bus = DependencyResolver.Get<Staff.AirfieldStaffManager>().Get<Staff.AirfieldBus>(entity.m_busId) };
        }

        /// <summary>
        /// Starts the ride by firing the Board handler, which walks the passenger to the bus.
        /// </summary>
        protected override void SetupAsNew()
        {
            base.SetupAsNew();
            m_handlers.Callback(ActionState.Board);
        }

        /// <summary>
        /// Handlers are registered in the constructor, and each step is started by calling Callback
        /// with a state.
        /// </summary>
        private StateHandles<ActionState> m_handlers = new StateHandles<ActionState>();

        [Serializable]
        public class ActionBusEntity : ActionWithActionEntity
        {
            public ulong m_busId;
        }

        public enum ActionState
        {
            /// <summary>
            /// Unknown is zero, which NestedActionHasBeenDone reads as meaning that no state
            /// follows.
            /// </summary>
            Unknown,
            Board,
            Wait,
            Unboard,
            Done
        }

        /// <summary>
        /// Board runs GoToBus, Wait runs Wait, Unboard runs Unboard and Done finishes the action;
        /// Unknown has no handler.
        /// </summary>
        private ActionBus(ActionBusEntity entity) : base(entity)
        {
            m_handlers.Add(ActionState.Board, GoToBus);
            m_handlers.Add(ActionState.Wait, Wait);
            m_handlers.Add(ActionState.Unboard, Unboard);
            m_handlers.Add(ActionState.Done, Done);
        }

        /// <summary>
        /// Walks from the bus door node nearest the passenger to the door's center, then moves on
        /// to Wait.
        /// </summary>
        private void GoToBus()
        {
            var door = m_bus.GetDoor();
            var path = Seeker.GetPath(door.GetClosestPathNode(m_passenger.GetTransform().position), door.center.pathNode, PathNode.Mask.Passenger);
            var actionMove = ActionMove.Create(m_passenger, ActionMove.ActionMoveEntity.Create(path, timeRemainder: 0));
            RunActionWithCallback(actionMove, ActionState.Wait);
        }

        /// <summary>
        /// Hands the passenger to the bus as part of its job and subscribes to unload events. No
        /// nested action runs here, so only the event can move the ride on.
        /// </summary>
        private void Wait()
        {
            m_bus.AddPassengerAsJobPart(m_passenger as Passenger);

            m_bus.PassengerUnloadedEvent += PassengerUnloadedEvent;
        }

        /// <summary>
        /// Walks the bus's path from the passenger's current position, then finishes through the
        /// Done state.
        /// </summary>
        private void Unboard()
        {
            var path = m_bus.CreateBusPath(m_passenger.GetTransform().position);
            var actionMove = ActionMove.Create(m_passenger, path, timeRemainder: 0);
            RunActionWithCallback(actionMove, ActionState.Done);
        }

        /// <summary>
        /// The bus raises this for each unloaded passenger; only this action's own passenger moves
        /// on to Unboard.
        /// </summary>
        private void PassengerUnloadedEvent(IMover passenger)
        {
            if (passenger == m_passenger)
            {
                m_handlers.Callback(ActionState.Unboard);
            }
        }

        /// <summary>
        /// contextId holds the state to enter next, set by RunActionWithCallback. For example, a
        /// move started with Wait carries 2 and calls the Wait handler when it is done.
        /// </summary>
        protected override void NestedActionHasBeenDone(Action action)
        {
            base.NestedActionHasBeenDone(action);

            if (action.entity.contextId != 0)
            {
                var id = (ActionState) action.entity.contextId;
                m_handlers.Callback(id);
            }
        }

        /// <summary>
        /// A stopped step stops the whole ride.
        /// </summary>
        protected override void NestedActionHasBeenStopped(Action action)
        {
            base.NestedActionHasBeenStopped(action);
            Stop(false);
        }

        /// <summary>
        /// The next state is cast to int and stored on the nested action's own entity, so no extra
        /// field in this action is needed.
        /// </summary>
        private void RunActionWithCallback(Action action, ActionState callbackId)
        {
            action.entity.contextId = (int) callbackId;
            RunAction(action);
        }

        protected override Action LoadAction(ActionEntity actionEntity)
        {
            return Passenger.LoadActionMover(m_passenger, actionEntity);
        }
    }

    public class ActionBorderControl : ActionCheckPoint
    {
        /// <summary>
        /// Created without a finder, so the passenger never switches to another checkpoint.
        /// </summary>
        public static ActionBorderControl Create(IMover mover, ActionBorderControlEntity entity)
        {
            return new ActionBorderControl(mover, entity, null);
        }

        public ActionBorderControl(IMover mover, ActionBorderControlEntity entity, BestOptionFinder bestOptionFinder) 
            : base(mover, entity, bestOptionFinder) { }

        [Serializable]
        public class ActionBorderControlEntity : ActionCheckPointEntity
        {
            public ActionBorderControlEntity(CheckPoint.CheckPointEntity checkPointEntity) : base(checkPointEntity)
            {
            }
        }
    }

    public class ActionCheckIn : ActionCheckPoint
    {
        public static ActionCheckIn Create(IMover mover, ActionCheckInEntity entity, BestOptionFinder bestOptionFinder = null)
        {
            return new ActionCheckIn(mover, entity, bestOptionFinder);
        }

        private ActionCheckIn(IMover mover, ActionCheckInEntity entity, BestOptionFinder bestOptionFinder) : base(mover, entity, bestOptionFinder) { }

        /// <summary>
        /// Hands over checked luggage, meaning a transferable object that is not cabin baggage,
        /// before the shared satisfaction and profit handling runs.
        /// </summary>
        protected override void FinishedPassengerVerification()
        {
            var passenger = (Passenger)m_mover;
            if (passenger.transferableObject != null && !passenger.transferableObject.isCabin)
            {
                passenger.PassedLuggage();
            }

            base.FinishedPassengerVerification();
        }

        [Serializable]
        public class ActionCheckInEntity : ActionCheckPointEntity
        {
            public ActionCheckInEntity(CheckPoint.CheckPointEntity checkPointEntity) : base(checkPointEntity)
            {
            }
        }
    }

    public class ActionCheckPoint : ActionWithAction
    {
        /// <summary>
        /// Given the current checkpoint's entity, returns another checkpoint to switch to, or null
        /// to keep the current one.
        /// </summary>
        public delegate CheckPoint.CheckPointEntity BestOptionFinder(CheckPoint.CheckPointEntity currentCheckPointEntity);

        private EntityLogger m_entityLogger;
        private CheckPointsManager m_checkPointsManager;
        private RouteHumans m_passengersRoute;
        private PathNode.Mask m_mask;

        protected IMover m_mover;
        protected CheckPointStaff m_checkPoint;
        private BestOptionFinder m_bestOptionFinder;

        public ActionCheckPointEntity entity => GetEntity<ActionCheckPointEntity>();

        public static ActionCheckPoint Create(IMover mover, ActionCheckPointEntity entity, BestOptionFinder finder)
        {
            return new ActionCheckPoint(mover, entity, finder);
        }

        /// <summary>
        /// Services are resolved here, and the checkpoint is looked up by the id stored in the
        /// entity, so this constructor serves both new and loaded actions.
        /// </summary>
        public ActionCheckPoint(IMover mover, ActionCheckPointEntity entity, BestOptionFinder bestOptionFinder) : base(entity)
        {
            m_checkPointsManager = DependencyResolver.Get<CheckPointsManager>();
            m_passengersRoute = DependencyResolver.Get<RoutesManager>().Get(Route.Type.Human) as RouteHumans;
            m_mask = PathNode.Mask.Passenger;
            
            SetupInfo(mover, entity.checkPointEntity.id, bestOptionFinder);
        }

        /// <summary>
        /// Can also retarget the action later; it replaces the finder even when given null.
        /// </summary>
        public void SetupInfo(IMover mover, ulong checkPointId, BestOptionFinder bestOptionFinder)
        {   
            m_bestOptionFinder = bestOptionFinder;

            m_mover = mover;
            m_checkPoint = m_checkPointsManager.Get<CheckPointStaff>(checkPointId);
        }

        /// <summary>
        /// Subclasses return true to walk with ActionMoveThroughGateways instead of ActionMoveAsync
        /// on the human route.
        /// </summary>
        protected virtual bool UseGateway()
        {
            return false;
        }
        
        protected override void SetupAsNew()
        {
            base.SetupAsNew();
            GotoEntry();
        }

        /// <summary>
        /// Resumable only if the base load succeeds and a state other than Unknown was saved.
        /// </summary>
        protected override bool LoadFromSave()
        {
            return base.LoadFromSave() && entity.checkPointPassengerState != CheckPointActorState.Unknown;
        }

        /// <summary>
        /// A saved queue action is rebuilt with QueueFinished and the human route, just as
        /// StartQueue creates it.
        /// </summary>
        protected override Action LoadAction(ActionEntity actionEntity)
        {
            Action action = null;
            if (actionEntity is ActionQueue.ActionQueueEntity queueEntity)
            {
                action = ActionQueue.Create(m_mover, queueEntity, QueueFinished, m_passengersRoute);
            }
            else
            {
                action = Passenger.LoadActionMover(m_mover, actionEntity);
            }
            return action;
        }

        /// <summary>
        /// The default verification runs ActionSimpleVerification on the checkpoint entity;
        /// subclasses can replace it.
        /// </summary>
        protected virtual Action CreateVerificationAction()
        {
            return ActionSimpleVerification.Create(m_mover, new ActionSimpleVerification.ActionSimpleVerificationEntity(m_checkPoint.entity));
        }

        protected override void NestedActionHasBeenStopped(Action action)
        {
            base.NestedActionHasBeenStopped(action);
            Stop(false);
        }

        protected override void NestedActionHasBeenDone(Action action)
        {
            base.NestedActionHasBeenDone(action);
            switch (entity.checkPointPassengerState)
            {
                case CheckPointActorState.GoToEntryPoint:
                    // Any non-null result, even the current checkpoint, sends the passenger
                    // walking again, so a finder must return null here to stay.
                    var newCheckPointEntity = m_bestOptionFinder?.Invoke(m_checkPoint.entity);
                    if (newCheckPointEntity == null)
                    {
                        StartQueue();
                    }
                    else
                    {
                        m_checkPoint = m_checkPointsManager.Get(newCheckPointEntity.id) as CheckPointStaff;
                        entity.checkPointEntity = m_checkPoint.entity;
                        GotoEntry();
                    }

                    break;
                // The blocker has finished, so the passenger is served without calling TryBeServed
                // again.
                case CheckPointActorState.WaitForService:
                    WaitForVerification();
                    break;
                case CheckPointActorState.Queue:
                    // If the checkpoint cannot serve yet, it reports a blocker and the passenger
                    // waits on it. WaitForService is set first so that Stop knows the nested
                    // action is an ActionBlocker.
                    if (m_checkPoint.TryBeServed(out var blocker))
                    {
                        WaitForVerification();
                    }
                    else
                    {
                        var actionBlocker = ActionBlocker.Create(blocker);
                        
                        SetCheckinPassengerState(CheckPointActorState.WaitForService);

                        RunAction(actionBlocker);
                    }
                    break;
                case CheckPointActorState.Verification:
                    // Rewards are booked before Done, which tells the checkpoint that the actor
                    // has passed.
                    FinishedPassengerVerification();
                    Done();
                    break;
                case CheckPointActorState.GoToExitPoint:
                    Done();
                    break;
            }
        }

        private void GotoEntry()
        {
            // Asks for the full path from the mover's position to the queue's currentSlotPosition.
            var info = PathInfo.Create(m_mover.GetTransform().position, m_checkPoint.queue.currentSlotPosition, needFullPathToPoint: true, mask: m_mask);
            var moveAction = CreateMoveAction(m_mover, info, true);
            
            // The state is set before the move runs, so its completion is dispatched as
            // GoToEntryPoint.
            SetCheckinPassengerState(CheckPointActorState.GoToEntryPoint);

            RunAction(moveAction);
        }

        /// <summary>
        /// The async flag is used only by the gateway mover.
        /// </summary>
        private Action CreateMoveAction(IMover m_mover, PathInfo info, bool async)
        {
            Action moveAction;
            if (UseGateway())
            {
                moveAction = ActionMoveThroughGateways.Create(m_mover, info, async);
            }
            else
            {
                moveAction = ActionMoveAsync.Create(m_mover, m_passengersRoute, info);
            }

            return moveAction;
        }

        /// <summary>
        /// QueueFinished is passed as the queue callback, so the passenger can still switch
        /// checkpoints while queuing.
        /// </summary>
        private void StartQueue()
        {   
            var actionQueue = ActionQueue.Create(m_mover, m_checkPoint.queue, QueueFinished, m_passengersRoute);
            SetCheckinPassengerState(CheckPointActorState.Queue);

            RunAction(actionQueue);
        }

        /// <summary>
        /// Passed to each ActionQueue as its callback. When the finder proposes a checkpoint whose
        /// entity is a different object from the current one, the passenger heads there; it returns
        /// false in every case.
        /// </summary>
        protected virtual bool QueueFinished()
        {
            CheckPoint.CheckPointEntity newCheckPointEntity = null;
            if (m_bestOptionFinder != null)
            {
                newCheckPointEntity = m_bestOptionFinder(m_checkPoint.entity);
            }

            if (newCheckPointEntity != null && newCheckPointEntity != m_checkPoint.entity)
            {
                RestartWithCheckPoint(newCheckPointEntity.id);
            }

            return false;
        }

        /// <summary>
        /// Switches both the live checkpoint and the saved entity, so a load resumes at the new
        /// checkpoint.
        /// </summary>
        private void RestartWithCheckPoint(ulong checkPointId)
        {
            m_checkPoint = m_checkPointsManager.Get<CheckPointStaff>(checkPointId);
            entity.checkPointEntity = m_checkPoint.entity;
            GotoEntry();
        }

        /// <summary>
        /// Marks the checkpoint as ProvidingService before verification starts; Stop sets it back
        /// to CanProvideService if the action is stopped in this state.
        /// </summary>
        protected void WaitForVerification()
        {   
            SetCheckinPassengerState(CheckPointActorState.Verification);
            m_checkPoint.StartedServicingPassenger();
            m_checkPoint.SetServiceState(CheckPointStaff.ServiceState.ProvidingService);

            var waitAction = CreateVerificationAction();
            
            RunAction(waitAction);
        }

        /// <summary>
        /// Acts only for checkpoints that implement ISatisfyingPoint. Each listed need is satisfied
        /// at the checkpoint's quality, and the profit, scaled by the passenger type's coefficient,
        /// is booked as commercial income, added to the checkpoint's amenity metric and added to
        /// the passenger's spending.
        /// </summary>
        protected virtual void FinishedPassengerVerification()
        {   
            if (m_checkPoint is ISatisfyingPoint satisfyingCheckPoint)
            {
                var passenger = m_mover as Passenger;
                var passengersManager = DependencyResolver.Get<PassengersManager>();
                var financeManager = DependencyResolver.Get<FinanceManager>();

                foreach (PassengerNeed.Type type in satisfyingCheckPoint.satisfactionTypes)
                {
                    var quality = satisfyingCheckPoint.GetSatisfactionQuality(type);
                    passenger.entity.NeedSatisfied(type, quality);
                }
                
                StatisticsManager statisticsManager = DependencyResolver.Get<StatisticsManager>();
                // The cast truncates toward zero: a profit of 10 with a coefficient of 1.25 gives
                // 12.5, booked as 12.
                var profit = (int) (satisfyingCheckPoint.profit * passengersManager.GetProfitCoefficient(passenger.paxType));

                var reason = passenger.flightData.flightSettings.airlineName + " " + passenger.flightData.flightName 
                                                              + ": Passengers needs";
                financeManager.AddFunds(profit, FinanceManager.IncomeCategory.Commercial, reason);
                // One metric per checkpoint, keyed by its id, such as amenity_7.
                var metricName = $"amenity_{m_checkPoint.id}";
                statisticsManager.IncreaseMetricBy(metricName, profit);
                passenger.AddSpentMoney(profit);
            }
        }

        private void SetCheckinPassengerState(CheckPointActorState state)
        {
            entity.checkPointPassengerState = state;
        }

        public override void Stop(bool quiet)
        {
            // Read before base.Stop, so the action that was nested when stopping began is still
            // known.
            Action action = nestedAction;
            base.Stop(quiet);
            
            // Checkpoint bookkeeping is skipped while the game is loading or clearing.
            if (!Global.isLoading && !Global.isClearing)
            {
                if (entity.checkPointPassengerState == CheckPointActorState.Verification)
                {
                    m_checkPoint.SetServiceState(CheckPointStaff.ServiceState.CanProvideService);
                    
                } else if (entity.checkPointPassengerState == CheckPointActorState.WaitForService)
                {
                    if (action != null)
                    {
                        // In WaitForService the nested action is the ActionBlocker started in the
                        // Queue branch, and its blocker id withdraws the passenger's request to be
                        // served.
                        ulong blockerId = ((ActionBlocker) action).blockerId;
                        m_checkPoint.DontWantToBeServed(blockerId);
                    }
                }
            }
        }

        /// <summary>
        /// The checkpoint is told only after the base class has finished the action.
        /// </summary>
        protected override void Done()
        {
            base.Done();
            m_checkPoint.ActorPassedCheckPoint(m_mover);
        }

        public override string ToString()
        {
            return $"{entity.checkPointPassengerState}";
        }

        [Serializable]
        public class ActionCheckPointEntity : ActionWithActionEntity
        {
            public CheckPoint.CheckPointEntity checkPointEntity;
            public CheckPointActorState checkPointPassengerState;
            public DateTime finishVerificationTime;

            public ActionCheckPointEntity(CheckPoint.CheckPointEntity checkPointEntity)
            {
                this.checkPointEntity = checkPointEntity;
            }
        }

        /// <summary>
        /// Unknown is the value of a fresh entity and makes LoadFromSave fail.
        /// </summary>
        public enum CheckPointActorState
        {
            Unknown,
            GoToEntryPoint,
            Queue,
            WaitForService,
            Verification,
            GoToExitPoint
        }
    }
}
