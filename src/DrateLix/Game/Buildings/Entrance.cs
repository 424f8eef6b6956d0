/*
 * Runs an entrance checkpoint where actors appear and disappear at random spawn points and where
 * served movers are sent off to a random point. Spawn points are stored as local offsets and
 * turned into world positions through the transform; GetRandom picks one with the shared Random.
 * As a load actor, the entrance moves spawned actors to a point 3 units behind a spawn point and
 * departing actors to 3 units ahead, counting each. Its outbound facility is set up in Init, saved
 * and loaded with the building's savables, and unregistered on destroy. The unload target is kept
 * as an id in the entity and resolved after loading. Stopping waits in Closing until the facility
 * has stopped and no load remains.
 */
using DrateLix.Utilities;
using UnityEngine;

using Action = DrateLix.Game.Actions.Action;
using Random =  DrateLix.Core.Random;
using System;
using DrateLix.Game.Actions;
using System.Collections.Generic;
using Pathfinding;
using Newtonsoft.Json;
using DrateLix.Game.Staff;

namespace DrateLix.Game.Buildings
{
    public class Entrance : CheckPointStaff, FacilityWindow.IContentLayoutProvider, ILoadActor, ISessionWorker {
        [System.Serializable]
        public class EntranceEntity : CheckPointStaffEntity {
            /// <summary>
            /// Set to 1000 for every new entrance.
            /// </summary>
            public float capacityPerHourRate;
            /// <summary>
            /// Holds the id of the unload target so it can be rebuilt after loading, or InvalidId
            /// when there is none.
            /// </summary>
            public ulong unloadTargetId;
            public EntranceEntity(string prefabName) : base(State.Free, prefabName) {
                capacityPerHourRate = 1000;
            }
        }

        /// <summary>
        /// These are offsets in the entrance's local space, converted to world space in GetRandom
        /// and OnDrawGizmosSelected.
        /// </summary>
        [SerializeField] [PositionHandle] public Vector3[] m_spawnPoints;

        [SerializeField] private string m_contentLayoutPrefab;
        public override string contentLayoutPrefab {
            get {
                return m_contentLayoutPrefab;
            }
        }

        [SerializeField] private FacilityWithSlots m_outboundFacility;
        public FacilityWithSlots outboundFacility { get { return m_outboundFacility; } }


        [SerializeField] private RoadNetworkAgent m_roadNetworkAgent;
        public RoadNetworkAgent roadNetworkAgent => m_roadNetworkAgent;
        private Random m_random;
        /// <summary>
        /// A runtime reference that stays in step with unloadTargetId through the unloadTarget
        /// setter and LoadedSavables.
        /// </summary>
        private ILoadActor m_unloadTarget;

        protected override void Awake() {
            m_type = Type.Entrance;
            m_outboundFacility.Awake();
            // The facility gets local id 0, matching the level-0 settings it receives in Init.
            m_outboundFacility.localId = 0;
            m_random = DependencyResolver.Get<Random>(true);
        }

        protected override void Init() {
            base.Init();

            LoadActor.Manager actorManager = DependencyResolver.Get<LoadActor.Manager>(true);
            FacilitiesManager facilitiesManager = DependencyResolver.Get<FacilitiesManager>(true);

            LoadActor.LevelSettings outboundFacilityLevelSettings = actorManager.GetLevelsFor("Facility", entity.settingsId);
            m_outboundFacility.Subscribe(entity.settingsId);
            m_outboundFacility.hasBeenStoppedEvent += HasBeenStopped;
            // Plain settings come from level index 0 at the facility's level, and current settings
            // start out equal to them before registration.
            m_outboundFacility.plainSettings = outboundFacilityLevelSettings.GetLevel(0, m_outboundFacility.entity.level).Item1;
            m_outboundFacility.currentSettings = m_outboundFacility.plainSettings;
            facilitiesManager.RegisterFacility(m_outboundFacility);
        }

        protected override void PrepareToDestroy() {
            base.PrepareToDestroy();
            FacilitiesManager facilitiesManager = DependencyResolver.Get<FacilitiesManager>(true);
            // The stop handler is removed and the facility unregistered before it unsubscribes,
            // reversing the order used in Init.
            m_outboundFacility.hasBeenStoppedEvent -= HasBeenStopped;
            facilitiesManager.UnregisterFacility(m_outboundFacility);
            m_outboundFacility.Unsubscribe();
        }

        private void HasBeenStopped(IStoppableObject stoppableObject) {
            // The entrance closes only when ReadyToStop holds.
            if (!ReadyToStop()) return;
            SetState(State.Closed);
        }

        public override Action CreateServeAction(IMover mover, GlobalEntity actionEntity, ActionCheckPoint.BestOptionFinder bestOptionFinder) {
            // generate random destination away
            Vector3 destination = GetRandom();

			// The path runs from the mover's current position to the chosen spawn point over
			// passenger nodes, and is walked asynchronously on the human route.
			PathInfo path = PathInfo.Create(mover.GetTransform().position, destination, true, PathNode.Mask.Passenger);
			RouteHumans route = DependencyResolver.Get<RoutesManager>(true).Get(Route.Type.Human) as RouteHumans;
			return ActionMoveAsync.Create(mover, route, path);

		}

        public void OnDrawGizmosSelected() {
            if (m_spawnPoints != null) {
                Color c = Gizmos.color;
                // Each spawn point is drawn as a cyan cube of size 0.33 at its world position, and
                // the previous gizmo colour is restored afterwards.
                foreach (Vector3 p in m_spawnPoints) {
                    Gizmos.color = Color.cyan;
                    Gizmos.DrawCube(transform.localToWorldMatrix.MultiplyPoint(p), Vector3.one * 0.33f);
                }
                Gizmos.color = c;
            }
        }

        public Vector3 GetRandom() {
            Vector3 v = m_random.ValueFromList<Vector3>(m_spawnPoints);
            return transform.localToWorldMatrix.MultiplyPoint(v);
        }

        public List<FacilityWindow.ContentLayoutInfo> GetContentLayoutPrefabs() {
            // This returns a single layout entry that holds only the serialized content layout
            // prefab name.
            return new List<FacilityWindow.ContentLayoutInfo>(){
                new FacilityWindow.ContentLayoutInfo(){
                    layoutPrefabs = new List<string> { contentLayoutPrefab }
                }
            };
        }

        protected override void CreateSavables() {
            base.CreateSavables();
            m_outboundFacility.Create();
        }
        protected override void SaveSavables() {
            base.SaveSavables();
            SaveSavable(m_outboundFacility);
        }

        protected override void LoadedSavables() {
            base.LoadedSavables();
            Entrance.EntranceEntity entranceEntity = GetEntity<Entrance.EntranceEntity>();
            // The target is resolved only for a valid id; an actor that is not an ILoadActor
            // leaves the reference null.
            if (GlobalEntity.IsValidId(entranceEntity.unloadTargetId)) {
                m_unloadTarget = ActorsManager.Get(entranceEntity.unloadTargetId) as ILoadActor;
            }
            LoadedSavable(m_outboundFacility);
        }

        protected override void LoadSavables() {
            base.LoadSavables();
            LoadSavable(m_outboundFacility);
        }

        protected override void SetupFromSave() {
            base.SetupFromSave();
            // If the entrance was saved while Closing and its facility was still stopping, the
            // handler is hooked again so the close can finish after loading.
            if (state == State.Closing && m_outboundFacility.workingState == WorkingState.Stopping) {
                m_outboundFacility.hasBeenStoppedEvent += FacilityHasBeenStoppedEvent;
            }
        }

        public override bool Removable() {
            return true;
        }
        protected override bool ReadyToStop() {
            return entity.serviceState == ServiceState.CanNotProvideService && m_outboundFacility.workingState == WorkingState.Stopped && !DependencyResolver.Get<CheckPointsManager>(true).HasAnyLoad(entity.id);
        }

        public override void StopWorking() {
            CheckPointStaff.State state = CheckPointStaff.State.Closing;
            bool hasLoad = DependencyResolver.Get<CheckPointsManager>(true).HasAnyLoad(entity.id);
            // This follows the same closing rules as the gate: Closing while serving or holding
            // load, otherwise service off and Closed as the target.
            if (serviceState == ServiceState.ProvidingService | hasLoad) {
                state = State.Closing;
            } else {
                SetServiceState(ServiceState.CanNotProvideService);
                state = State.Closed;
            }
            if (m_queue != null) {
                QueueLengthWasChanged(0);
                m_queue.Clear();
            }

            m_outboundFacility.StopWorking();
            if (m_outboundFacility.workingState == WorkingState.Stopping) {
                m_outboundFacility.hasBeenStoppedEvent += FacilityHasBeenStoppedEvent;
            }
            // Closed is set only when the facility has already stopped and nothing is being served
            // or held.
            bool isFacilityClosed = m_outboundFacility.workingState == WorkingState.Stopped && state == State.Closed;
            SetState(isFacilityClosed ? State.Closed : State.Closing);
        }

        private void FacilityHasBeenStoppedEvent(IStoppableObject facility) {
            bool hasLoad = DependencyResolver.Get<CheckPointsManager>(true).HasAnyLoad(entity.id);
            if (serviceState != ServiceState.ProvidingService && !hasLoad) {
                SetState(State.Closed);
            }
            (facility as FacilityWithSlots).hasBeenStoppedEvent -= FacilityHasBeenStoppedEvent;
        }

        public override void StartWorking() {
            base.StartWorking();
            m_outboundFacility.StartWorking();
            trackingIconGroup.Remove(AirfieldBuilding.DisabledBuildingIconPrefab);
        }

        #region ILoadActor

        public Component actor { get { return this; } }

        public ILoadActor unloadTarget {
            get { return m_unloadTarget; }
            // Setting null stores InvalidId, while a non-null target that is not an Actor leaves
            // the stored id unchanged.
            set {
                m_unloadTarget = value;
                EntranceEntity entity = GetEntity<EntranceEntity>();
                if (value == null) {
                    entity.unloadTargetId = GlobalEntity.InvalidId;
                } else {
                    Actor actor = value as Actor;
                    if (actor != null) {
                        entity.unloadTargetId = actor.id;
                    }
                }
            }
        }

        /// <summary>
        /// Loading and unloading by GameObject do nothing here; UnloadActor always returns null.
        /// </summary>
        public void LoadActor(GameObject gameObject) {
            
        }

        public GameObject UnloadActor(FacilityWithSlots toFacility)
        {
            return null;
        }

        public Action GetLoadActorAction(GameObject actorGameObject) {
            // spawn
            List<NodeInfo> path = new List<NodeInfo>(2) { NodeInfo.Create(actorGameObject.transform.position, PathNode.Type.Regular),
                                                      NodeInfo.Create(GetRandom() + transform.forward * -3f, PathNode.Type.Regular)};
			// The counter goes up for every actor spawned here and every actor sent off by
			// GetUnloadActorAction.
			entity.counter++;
			return ActionMove.Create(actorGameObject.GetComponent<IMover>(), ActionMove.ActionMoveEntity.Create(path));
        }

        public Action GetUnloadActorAction(GameObject actorGameObject) {
            // despawn
			entity.counter++;
			// A departing actor walks from its position to a point 3 units ahead of a random spawn
			// point, the opposite side from where spawned actors go.
			List<NodeInfo> path = new List<NodeInfo>(2) {
				NodeInfo.Create(actorGameObject.transform.position, PathNode.Type.Regular),
				NodeInfo.Create(GetRandom() + transform.forward * 3f, PathNode.Type.Regular)};
			return ActionMove.Create(actorGameObject.GetComponent<IMover>(), ActionMove.ActionMoveEntity.Create(path));
		}

        #endregion
        public class ActionWaitFacility {

        }

        #region ISessionWorker

        /// <summary>
        /// Sessions have no effect on an entrance; both methods are empty.
        /// </summary>
        public void StartSession(SessionData session) {
			
        }

        public void StopSession(ulong processId) {
			
		}

        #endregion
    }
}
