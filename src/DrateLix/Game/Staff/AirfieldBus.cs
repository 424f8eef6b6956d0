/*
 * Runs a passenger bus that boards passengers through its doors, holds their entities in its saved
 * entity, and lets them off first-in-first-out. The integer entity.load works as a gate. The
 * prepare-to-load and prepare-to-unload steps set it to 1, rescan the route and open the right
 * doors. The finish steps close all doors and set it back to 0. While the gate is 0, AddPassenger
 * refuses new entities. Boarded passenger views are hidden and parented to the bus. Unloading
 * shows them again and returns them to the shared passengers container. A CounterBlocker in the
 * entity compares the passengers that have entered with a target total and exposes a Blocker; it
 * is restored after a save is loaded and force-finished once unloading runs dry.
 */
using System.Collections.Generic;
using System.Linq;
using DrateLix.Game.Actions;
using DrateLix.Game.Buildings;
using DrateLix.Requests;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using Pathfinding;
using TrafficSystem;
using UnityEngine;

namespace DrateLix.Game.Staff
{
    public class AirfieldBus: AirfieldStrategyStaff, ILoadingVehicle, ILoadActor
    {
        [System.Serializable]
        public class AirfieldBusEntity : AirfieldStrategyStaffEntity
        {
            /// <summary>
            /// Used as a 0/1 flag rather than a count: 0 makes AddPassenger with addEntity true
            /// return false.
            /// </summary>
            public int load;
            public CounterBlocker counter;
            /// <summary>
            /// Kept in boarding order; UnloadPassengerFirst always takes index 0, so the first
            /// passenger in is the first one out.
            /// </summary>
            public List<MovableActor.MovableActorEntity> movableEntities = new List<MovableActor.MovableActorEntity>();

            public AirfieldBusEntity(string prefabName, string settingsId) :
                base(prefabName, settingsId) 
            {
                // Created here for new buses; SetupFromSave recreates it when a save holds none.
                counter = new CounterBlocker();
            }
        }

        #region Animation Members

        /// <summary>
        /// These state and layer names are hashed or looked up in Start and used only by
        /// ResetAnimation to snap the doors to their closed pose.
        /// </summary>
        [SerializeField]
        private string leftStateName = "DoorsL_Close";
        [SerializeField]
        private string leftLayerName = "LeftSide";
        [SerializeField]
        private string rightStateName = "DoorsR_Close";
        [SerializeField]
        private string rightLayerName = "RightSide";

        private int m_leftStateId;
        private int m_leftLayerIndex;
        private int m_rightLayerIndex;
        private int m_rightStateId;

        #endregion


        public delegate void PassengerUnloaded(IMover passenger);
        /// <summary>
        /// Raised by UnloadPassengerFirst after the passenger view is visible again and reparented,
        /// so handlers see it back in the world.
        /// </summary>
        public PassengerUnloaded PassengerUnloadedEvent;
        public AirfieldBusEntity entity => GetEntity<AirfieldBusEntity>();
        
        public RouteBus route;
        public enum Side
        {
            Left = 0,
            Right = 1,
        }

        #region Client

        private const string m_doorAnimationName = "DoorsOpened";

        /// <summary>
        /// GetDoor and CreateBusPath index into or search this list, so a bus needs at least one
        /// door for boarding and path building.
        /// </summary>
        [SerializeField]
        private List<BusDoor> m_doors = new List<BusDoor>();

        #endregion

        #region Override Methods

        protected override void Start()
        {
            base.Start();

            m_leftStateId = Animator.StringToHash(leftStateName);
            // GetLayerIndex returns -1 for an unknown layer name; the check below then logs every
            // layer name so the serialized names can be matched.
            m_leftLayerIndex = m_animator.GetLayerIndex(leftLayerName);
            m_rightLayerIndex = m_animator.GetLayerIndex(rightLayerName);
            m_rightStateId = Animator.StringToHash(rightStateName);

            if (m_leftLayerIndex == -1 || m_rightLayerIndex == -1)
            {
                Debug.LogWarning("wrong layer for bus " + name);
                for (int i = 0; i < m_animator.layerCount; i++)
                {
                    Debug.LogWarning($"layer {i}: {m_animator.GetLayerName(i)}");
                }
            }
        }

        protected override void Init()
        {
            
            base.Init();

        }

        /// <summary>
        /// Empties passengers and the load gate before ResetAnimation snaps the doors shut, so a
        /// reused bus starts empty and closed.
        /// </summary>
        protected override void Reset()
        {
            base.Reset();
            Clear();
            ResetAnimation();
        }

        public override void PrepareToSave()
        {
            base.PrepareToSave();
        }
        
        /// <summary>
        /// Passengers still aboard are children of the bus, so they are made visible and moved back
        /// to the passengers container before the bus goes. Every held entity is cast to
        /// PassengersEntity here, so any other entity type throws.
        /// </summary>
        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();
            foreach (var movableActorEntity in entity.movableEntities)
            {
                var passenger = ((Passenger.PassengersEntity) movableActorEntity).view;
                if (passenger)
                {
                    passenger.SetVisibility(true);
                    passenger.transform.SetParent(ObjectsContainer.GetPassengersContainer());
                }
            }
        }

        protected override void SetupFromSave()
        {
            base.SetupFromSave();
            // Older or partial saves can lack the list or the counter; both are replaced with
            // empty ones so later code can use them without null checks.
            if (entity.movableEntities == null)
            {
                entity.movableEntities = new List<MovableActor.MovableActorEntity>();
            }
            if (entity.counter == null)
            {
                entity.counter = new CounterBlocker();
            }

        }

        protected override void InitAfterLoading()
        {
            base.InitAfterLoading();
            // Reattaches each saved passenger view with addEntity false, so the entity is not
            // added to the list a second time and the load gate, which is 0 after loading, does
            // not block it.
            foreach (Passenger.PassengersEntity passenger in entity.movableEntities)
            {
                AddPassenger(passenger, false);
            }
            // A counter that had reached its total before saving, for example 40 of 40, is
            // finished again here so its blocker releases after loading.
            if (entity.counter.result != null && entity.counter.amount == entity.counter.total)
            {
                entity.counter.ForceFinishCounting();
            }
        }
        
        #endregion

        #region Animation

        [SerializeField]
        [InspectorButton("ResetAnimation")]
        private bool m_resetAnimations;
        /// <summary>
        /// Plays each closed state at normalized time 1, its final frame, and skips any layer where
        /// the animator reports no such state.
        /// </summary>
        private void ResetAnimation()
        {
            if (m_animator.HasState(m_leftLayerIndex, m_leftStateId))
            {
                m_animator.Play(m_leftStateId, m_leftLayerIndex, 1f);
            }
            if (m_animator.HasState(m_rightLayerIndex, m_rightStateId))
            {
                m_animator.Play(m_rightStateId, m_rightLayerIndex, 1f);
            }
        }

        /// <summary>
        /// Maps a side to its animator bool parameter; any other value gives null.
        /// </summary>
        private string GetDoorAnimationName(Side side)
        {
            switch (side)
            {
                case Side.Left:
                    return "LeftDoorsOpened";
                case Side.Right:
                    return "RightDoorsOpened";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Only sets the bool when the animator is active; otherwise it just logs and the doors
        /// stay as they are.
        /// </summary>
        public virtual void OpenDoors(Side side)
        {
            if (m_animator.isActiveAndEnabled)
            {
                m_animator.SetBool(GetDoorAnimationName(side), true);
            }
            else
            {
                Debug.LogWarning("animator is disabled for " + name);
            }
        }
        [SerializeField]
        [InspectorButton("OpenAllDoors")]
        private bool m_openAllDoors;
        public void OpenAllDoors()
        {
            OpenDoors(Side.Left);
            OpenDoors(Side.Right);
        }
        /// <summary>
        /// Clears the side's bool only when it is currently true. The local name shadows the
        /// object's name, but the warning in the else branch still prints the bus name.
        /// </summary>
        public virtual void CloseDoors(Side side)
        {
            if (m_animator.isActiveAndEnabled)
            {
                var name = GetDoorAnimationName(side);
                if (m_animator.GetBool(name))
                {
                    m_animator.SetBool(name, false);
                }
            }
            else
            {
                Debug.LogWarning("animator is disabled for " + name);
            }
        }
        [SerializeField]
        [InspectorButton("CloseAllDoors")]
        private bool m_closeAllDoors;
        public virtual void CloseAllDoors()
        {
            CloseDoors(Side.Left);
            CloseDoors(Side.Right);
        }
        #endregion

        #region Info

        /// <summary>
        /// UnityEngine.Random.Range with int arguments excludes the upper bound, so the index runs
        /// from 0 to Count-1.
        /// </summary>
        public BusDoor GetDoor()
        {
            return m_doors[UnityEngine.Random.Range(0, m_doors.Count)];
        }

        public BusDoor GetDoor(int doorIndex)
        {
            return m_doors[doorIndex];
        }

        /// <summary>
        /// A linear scan with a strict less-than check, so the first of two equally close doors
        /// wins; with no doors it returns null.
        /// </summary>
        public BusDoor GetClosestDoor(Vector3 position)
        {
            BusDoor acceptDoor = null;
            float mindist = float.MaxValue;
            for (int i = 0; i < m_doors.Count; ++i)
            {
                var door = m_doors[i];
                var distance = Vector3.Distance(position, door.center.position);
                if (distance < mindist)
                {
                    mindist = distance;
                    acceptDoor = door;
                }
            }
            return acceptDoor;
        }

        /// <summary>
        /// The cast truncates the float setting, for example 39.9 becomes 39, while the catering
        /// truck rounds up.
        /// </summary>
        public int capacity => (int) m_staffSettings.capacity;

        public int holdingUnits => entity.movableEntities.Count;

        public Vector3 ContainerPosition => transform.position;

        #endregion

        #region Passenger Entering

        /// <summary>
        /// counts passengers checkin
        /// </summary>
        /// <param name="x">total passenger in vehicle</param>
        /// <returns></returns>
        public Blocker CreateCountBlocker(int x)
        {
            entity.counter.Count(x);
            return entity.counter.result;
        }

        /// <summary>
        /// Assumes the current strategy is a TransferStrategy; the cast throws otherwise. Each call
        /// advances the job part by 1 and the entry counter by 1 after adding the passenger.
        /// </summary>
        public void AddPassengerAsJobPart(Passenger passenger)
        {
            AddPassenger(passenger.entity);
            var jobPart = ((TransferStrategy) this.strategy).jobPart;
            jobPart.Progress(1);
            if (entity.counter != null)
            {
                entity.counter.IcreaseCounter(1);
            }
            Debug.Log("pax entered bus for job");
        }

        /// <summary>
        /// Replaces the counter's target total with the number actually served, so counting can
        /// complete against the new figure.
        /// </summary>
        public void SetTotalServiced(int serviced)
        {
            Debug.LogWarning($"aborted bus at {serviced} in bus {entity.counter.amount}");
            entity.counter.SetTotal(serviced);
        }

        #endregion

        #region Passenger Adding Implementation

        /// <summary>
        /// With addEntity true the entity is added only while the load gate is open. With addEntity
        /// false, as after loading, the entity is assumed to be in the list already and only its
        /// view is attached. Returns true even when the entity has no view.
        /// </summary>
        public bool AddPassenger(MovableActor.MovableActorEntity movableActor, bool addEntity = true)
        {
            if (addEntity)
            {
                if (entity.load == 0)
                {
                    return false;
                }
                entity.movableEntities.Add(movableActor);
            }
            
            var passenger = movableActor as Passenger.PassengersEntity;
            if (passenger != null && passenger.view != null)
            {
                // The second argument is worldPositionStays, but the local position is reset to
                // zero on the next line either way, so the hidden view sits at the bus origin.
                passenger.view.transform.SetParent(transform, addEntity);
                passenger.view.transform.localPosition = UnityEngine.Vector3.zero;
                passenger.view.SetVisibility(false);
            }
            // Fires after both the list and the view are updated, so listeners read the new
            // holdingUnits.
            InfoUpdated?.Invoke();
            return true;
        }

        public void RemovePassenger(MovableActor.MovableActorEntity passenger)
        {
            entity.movableEntities.Remove(passenger);
            InfoUpdated?.Invoke();
        }

        public void Clear()
        {
            entity.movableEntities.Clear();
            entity.load = 0;
        }

        #endregion

        #region UnloadPassenger

        /// <summary>
        /// Removes the entity before checking its view. A passenger whose view has been destroyed
        /// is still dropped from the bus, and the method returns null for it.
        /// </summary>
        public Passenger UnloadPassengerFirst()
        {
            var busEntity = entity;
            if (busEntity.movableEntities.Count == 0)
            {
                Debug.LogWarning("no passengers can't unload");
                return null;
            }
            var movableActor = busEntity.movableEntities[0];
            RemovePassenger(movableActor);
            var passenger = movableActor as Passenger.PassengersEntity;
            if (passenger != null)
            {
                if (!passenger.view)
                {
                    Debug.LogWarning("passenger has been removed");
                    return null;
                }
                passenger.view.SetVisibility(true);
                passenger.view.transform.SetParent(ObjectsContainer.GetPassengersContainer());
                PassengerUnloadedEvent?.Invoke(passenger.view);
                return passenger.view;
            }
            return null;
        }

        #endregion

        #region Path

        /// <summary>
        /// Starts at the door closest to the given position and builds a passenger-mask path from
        /// its center node to that door's right-side exit node.
        /// </summary>
        public List<NodeInfo> CreateBusPath(Vector3 position)
        {
           var pathNodes = new List<NodeInfo>();
            var doorInfo = GetClosestDoor(position);
            var toExit = doorInfo.GetCorrectExitNode(Side.Right);
            var busToExitPath = Seeker.GetPath(doorInfo.center.pathNode, toExit, PathNode.Mask.Passenger);
            pathNodes.AddRange(busToExitPath);
            return pathNodes;
        }
        
        #endregion

        #region Debug

        /// <summary>
        /// Debug toggle from the inspector; it is cleared after one use, so each tick of the box
        /// sends the bus to one random gate.
        /// </summary>
        void Update()
        {
            if (m_simulateMoveToGate)
            {
                SimulateMoveToGate((CheckPointGate) DependencyResolver.Get<CheckPointsManager>(true).GetRandomCheckPoint(CheckPoint.Type.Gate));
                m_simulateMoveToGate = false;
            }
        }
        [SerializeField]
        private bool m_simulateMoveToGate;
        private void SimulateMoveToPosition(Vector3 position)
        {
            var agent = GetComponent<VehicleAgentProxy>().trafficAgent;
            // Clears earlier trip-finished subscribers so this debug move triggers none of them.
            agent.tripFinishedEvent = null;
            RunAction(ActionMoveTS.Create(agent, position, true));
        }
        
        private void SimulateMoveToGate(CheckPointGate gate)
        {
            SimulateMoveToPosition(gate.transform.position);
        }

        #endregion
        
        #region ILoadingVehicle

        /// <summary>
        /// Rescans the route, opens the load gate so AddPassenger accepts entities, and opens the
        /// right doors; PrepareToUnload repeats these steps.
        /// </summary>
        public void PrepareToLoad()
        {
            route.Scan();
            entity.load = 1;
            OpenDoors(Side.Right);
        }
        
        public void LoadUnits(int amount)
        {
            
        }

        /// <summary>
        /// Closing the gate here means later AddPassenger calls with addEntity true are refused
        /// until the next prepare step.
        /// </summary>
        public void FinishLoad()
        {
            CloseAllDoors();
            entity.load = 0;
        }

        public void PrepareToUnload()
        {
            route.Scan();
            entity.load = 1;
            OpenDoors(Side.Right);
        }
        
        public void UnloadUnit()
        {
            // Discards the returned view; listeners still learn of it through
            // PassengerUnloadedEvent.
            UnloadPassengerFirst();
        }

        public void FinishUnload()
        {
            CloseAllDoors();
            entity.load = 0;
        }

        public void PrepareToWork(JobType type)
        {
            
        }

        public void EndWork()
        {
            // Passes a null facility, so passengers are handed to their strategies with no target
            // facility.
            UnloadAllImmediately(null);
        }

        public Vector3 GetPosition()
        {
            return trafficAgent.realWorldPosition;
        }

        public Component actor => this;
        public ILoadActor unloadTarget { get; set; }
        public LoadActor.Settings plainSettings { get; set; }
        public LoadActor.Settings currentSettings { get; set; }
        public GameObject UnloadActor(FacilityWithSlots toFacility)
        {
            return UnloadActorInternal(toFacility);
        }

        public void UnloadAllImmediately(FacilityWithSlots toFacility)
        {
            // The loop ends because each UnloadPassengerFirst call removes one entity, even when
            // it returns null for a missing view.
            while (entity.movableEntities.Count > 0)
            {
                UnloadActorInternal(toFacility, true);
            }
        }

        private GameObject UnloadActorInternal(FacilityWithSlots toFacility, bool immediately = false)
        {
            // A null result means the bus was empty or the view was gone. A valid counter is then
            // force-finished, so nothing waits on passengers that will never arrive.
            var passenger = UnloadPassengerFirst();
            if (passenger == null)
            {
                if (entity.counter.IsValid())
                {
                    entity.counter.ForceFinishCounting();
                }
                return null;
            }
            var strategy = passenger.currentStrategy as Passenger.PaxTransferStrategy;
            // Only passengers running a PaxTransferStrategy are told where to go; others are
            // returned without instructions.
            strategy?.PrepareToUnload(this, toFacility, immediately);

            return passenger.gameObject;
        }

        public void LoadActor(GameObject gameObject)
        {
            var passenger = gameObject.GetComponent<Passenger>();
            // Goes through the load gate, and the false result is ignored, so calling this while
            // the gate is closed leaves the passenger outside the list.
            AddPassenger(passenger.entity);
        }

        /// <summary>
        /// Picks a random door and builds a path from the door node nearest the actor to the door
        /// center, using the actor's own mask. The move is then chained with ActionGetIntoTheBus;
        /// objects without a MovableActor get null.
        /// </summary>
        public Action GetLoadActorAction(GameObject actorGameObject)
        {
            var movableActor = actorGameObject.GetComponent<MovableActor>();
            if (movableActor != null)
            {
                var door = GetDoor();
                var path = Seeker.GetPath(fromNode: door.GetClosestPathNode(actorGameObject.transform.position),
                    targetNode: door.center.pathNode, mask: movableActor.mask);
                
                var moveAction = ActionMove.Create(movableActor,
                    ActionMove.ActionMoveEntity.Create(path, 0f));
                var actions = new List<Action>()
                {
                    moveAction,
                    new ActionGetIntoTheBus(entity, movableActor.entity)
                };
                return new ActionList<IMover>(movableActor, actions);
            }

            return null;
        }

        /// <summary>
        /// Mirrors boarding in reverse: a passenger-mask path from a random door's center to its
        /// right entry, followed by ActionGetFromBus.
        /// </summary>
        public Action GetUnloadActorAction(GameObject actorGameObject)
        {
            var movableActor = actorGameObject.GetComponent<MovableActor>();
            if (movableActor != null)
            {
                var door = GetDoor();
                var path = Seeker.GetPath(fromNode: door.center.pathNode,
                    targetNode: door.rightEntry.pathNode, PathNode.Mask.Passenger);
                var moveAction = ActionMove.Create(movableActor,
                    ActionMove.ActionMoveEntity.Create(path, 0f));
                var actions = new List<Action>()
                {
                    moveAction,
                    new ActionGetFromBus(entity, movableActor.entity)
                };
                return new ActionList<IMover>(movableActor, actions);
            }

            return null;
        }

        #endregion

        public override string ToString()
        {
            // Appends the counter's text so log lines show counting progress next to the base
            // description.
            return $"{base.ToString()} : {this.GetEntity<AirfieldBusEntity>().counter}";
        }
    }
}
