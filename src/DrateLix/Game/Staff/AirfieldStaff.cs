/*
 * Base class for airfield staff vehicles that ties a Unity object to a traffic-system vehicle
 * agent and keeps its saved state in an AirfieldStaffEntity. Awake creates the agent, Init
 * configures it and links it to the entity id, and then either SetupAsNew places it at the
 * transform or SetupFromSave restores its parking and agent data; saving goes the other way
 * through PrepareToSave. Movement and finished services drain maintenance, and zero maintenance
 * makes the vehicle count as occupied. Static LoadDefault and ActionCreator overloads rebuild
 * saved action entities into runnable actions, and the remaining members supply info-panel
 * content, tooltips, highlight meshes and parking moves.
 */
using System;
using System.Collections.Generic;
using DrateLix.Game.Actions;
using DrateLix.Game.Buildings;
using static DrateLix.Game.Buildings.AirfieldVehiclesParking;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using TMPro;
using TrafficSystem;
using static TrafficSystem.TrafficRoute;
using TypeReferences;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Staff
{
    /// <summary>
    /// Acts as a clickable object, an IWorker that other code can occupy and free, and an IVehicle
    /// that parkings hold.
    /// </summary>
    public abstract class AirfieldStaff : Staff, IClickableObject, IWorker, IVehicle
    {
        /// <summary>
        /// Starting maintenance that the entity constructor gives every newly created staff entity.
        /// </summary>
        public static readonly int DefaultMaintenance = 100;

        [Serializable]
        public class AirfieldStaffEntity : StaffEntity
        {
            /// <summary>
            /// Combined with maintenance in the occupied property, so a false flag alone does not
            /// make the vehicle free.
            /// </summary>
            public bool occupied;
            public string occupiedInfo;
            public float maintenance;
            public Trip.TripData tripData;
            public VehicleAgent.VehicleAgentData vehicleAgentData;
            /// <summary>
            /// Zero stands for no parking; the parking setter writes it and SetupFromSave reads it.
            /// </summary>
            public ulong parkingId;
            /// <summary>
            /// Set by TryToFire and kept in the save, so the flag survives a reload.
            /// </summary>
            public bool fired;

            public AirfieldStaffEntity(string prefabName, string settingsId) : base(prefabName, settingsId)
            {
                maintenance = DefaultMaintenance;
            }

            /// <summary>
            /// After the base places the transform, copies its position and forward vector into the
            /// traffic agent so the agent starts where the object is drawn; it expects a
            /// MovableActor on the object.
            /// </summary>
            public override void ApplyToTransform(Transform transform)
            {
                base.ApplyToTransform(transform);

                if (transform != null)
                {
                    var trafficAgent = transform.gameObject.GetComponent<MovableActor>().trafficAgent;
                    trafficAgent.worldPosition = transform.position;
                    trafficAgent.direction = transform.forward;
                }
            }

            /// <summary>
            /// Copies the agent's current data into the entity so SetupFromSave can hand it back to
            /// SetupWithData.
            /// </summary>
            public override void PrepareToSave(Transform transform)
            {
                base.PrepareToSave(transform);

                vehicleAgentData = transform.gameObject.GetComponent<MovableActor>().trafficAgent.vehicleAgentData;
            }
        }

        public System.Action InfoUpdated;
        /// <summary>
        /// Raised from OnDestroy, after the base class has run its own teardown.
        /// </summary>
        public System.Action Destroyed;

        /// <summary>
        /// Backing store for the Freed property.
        /// </summary>
        private Action<IWorker> m_freedAction;

        /// <summary>
        /// Agent class that Awake instantiates; when no type is chosen, Awake uses plain
        /// VehicleAgent. The chosen type needs a constructor taking a ulong and a bool.
        /// </summary>
        [SerializeField]
        [ClassExtends(typeof(TrafficSystem.VehicleAgent), false)]
        private ClassTypeReference m_vehicleAgentType;

        private VehicleAgentProxy m_vehicleAgentProxy;
        private IVehicleParking m_parking;

        [SerializeField]
        private GameObject m_extraInfoContentPrefab;
        [SerializeField]
        private GameObject m_mainInfoContentPrefab;

        public ILightsController lightsController;

        public override Pathfinding.PathNode.Mask mask => Pathfinding.PathNode.Mask.RoadStaff;
        /// <summary>
        /// The setter casts with as, so assigning an entity of another type stores null.
        /// </summary>
        public new AirfieldStaffEntity entity
        {
            get => GetEntity<AirfieldStaffEntity>() as AirfieldStaffEntity;
            set => m_entity = value as AirfieldStaffEntity;
        }

        /// <summary>
        /// Finds the building whose traffic roads include the road of the agent's current lane.
        /// Airfield buildings are searched before checkpoints, and the first match wins. Returns
        /// null when the object has no VehicleAgentProxy or no building matches.
        /// </summary>
        public Actor currentBuilding
        {
            get
            {
                Actor foundBuilding = null;

                var vehicleAgentProxy = GetComponent<VehicleAgentProxy>();
                if (vehicleAgentProxy == null)
                {
                    return null;
                }

                foreach(var airfield in DependencyResolver.Get<AirfieldBuildingsManager>().objects)
                {
                    foundBuilding = CheckBuilding(airfield, vehicleAgentProxy);
                    if (foundBuilding != null)
                    {
                        break;
                    }
                }

                if (foundBuilding != null)
                {
                    return foundBuilding;
                }

                foreach (var checkPoint in DependencyResolver.Get<CheckPointsManager>().objects)
                {
                    foundBuilding = CheckBuilding(checkPoint, vehicleAgentProxy);
                    if (foundBuilding != null)
                    {
                        break;
                    }
                }

                return foundBuilding;
            }
        }

        /// <summary>
        /// Compares roads by reference, so only the same road object counts. A building without a
        /// TrafficController never matches.
        /// </summary>
        private static Actor CheckBuilding(Actor building, VehicleAgentProxy vehicleAgentProxy)
        {
            var trafficController = building.GetComponent<TrafficController>();
            if (trafficController == null)
            {
                return null;
            }

            foreach (var road in trafficController.roads)
            {
                if (ReferenceEquals(road.road, vehicleAgentProxy.trafficAgent.currentMovementLane.road))
                {
                    return building;
                }
            }

            return null;
        }

        #region Base Action
        /// <summary>
        /// Rebuilds a saved action entity into an action for this staff. Nested lists pass
        /// ActionCreator on, so their children are rebuilt the same way, and an unknown entity type
        /// yields null.
        /// </summary>
        public static Action ActionCreator(IMover actor, Action.ActionEntity entity)
        {
            switch (entity)
            {
                case ActionMoveTS.ActionMoveTSEntity moveTsEntity:
                    return ActionMoveTS.Create((actor as AirfieldStaff).trafficAgent, moveTsEntity);
                case ActionAttaching.ActionAttachingEntity attachingEntity:
                    return ActionAttaching.Create(actor as IAttachingUnit, attachingEntity);
                case ActionWait.ActionWaitEntity waitEntity:
                    return ActionWait.Create(waitEntity);
                case ActionMove.ActionMoveEntity moveEntity:
                    return ActionMove.Create(actor, moveEntity);
                case ActionList<IMover>.ActionListEntity listEntity:
                    return new ActionList<IMover>(actor, listEntity, ActionCreator);
            }
            return null;
        }

        /// <summary>
        /// True when no parking is assigned, so vehicles without parking always count as parked.
        /// </summary>
        public bool isAtParking => parking == null || parking.IsAtParking(this);

        protected VehicleAgentProxy vehicleAgentProxy => m_vehicleAgentProxy;

        /// <summary>
        /// The setter keeps the saved id in step and writes 0 for null. SetupFromSave assigns
        /// m_parking directly, leaving the already loaded id as it is.
        /// </summary>
        public IVehicleParking parking
        {
            get => m_parking;
            set
            {
                m_parking = value;
                entity.parkingId = (ulong)(value != null ? value.id : 0);
            }
        }

        /// <summary>
        /// Reads true when maintenance is at or below zero, whatever the flag says. With the flag
        /// false and maintenance 0, occupied is still true, and setting it to false does not free
        /// the vehicle.
        /// </summary>
        public bool occupied {
            get { return entity.occupied || entity.maintenance <= 0; }
            set { entity.occupied = value; } }
        public string occupationInfo
        {
            // Turns a null saved string into an empty one, so callers never see null.
            get => string.IsNullOrEmpty(entity.occupiedInfo) ? string.Empty : entity.occupiedInfo;
            set => entity.occupiedInfo = value;
        }
        public Action<IWorker> Freed
        {
            get => m_freedAction;
            set => m_freedAction = value;
        }
        public int spaceOccupied => staffSettings.spaceOccupied;
        public string iconPath => staffSettings.smallIconFileName;
        public ulong entityId => entity.id;

        /// <summary>
        /// Drain is energyConsumptionMovement times the frame delta: a rate of 2 over a 0.5 delta
        /// removes 1. The proxy is then synced to the moved transform, which needs the proxy cached
        /// in Awake.
        /// </summary>
        public override void HasBeenMoved(float distance)
        {
            base.HasBeenMoved(distance);
            DecreaseMaintenance(staffSettings.energyConsumptionMovement * TimeManager.deltaTime);
            vehicleAgentProxy.SyncWithMoverTransform();
        }

        /// <summary>
        /// In this class the change has no effect, so maintenance only moves when a subclass
        /// overrides this method.
        /// </summary>
        protected virtual void ChangeMaintenance(float amount)
        {
        }

        /// <summary>
        /// Passes the amount negated, so callers give a positive cost.
        /// </summary>
        public virtual void DecreaseMaintenance(float amount)
        {
            ChangeMaintenance(-amount);
        }

        public virtual void IncreaseMaintenance(float amount)
        {
            ChangeMaintenance(amount);
        }

        /// <summary>
        /// Charges a flat operation cost once for each service, separate from the movement drain.
        /// </summary>
        public void ServedService()
        {
            DecreaseMaintenance(m_staffSettings.energyConsumptionOperationCost);
        }
        #endregion

        #region IClickableObject

        public ObjectPickingTool.SelectionPriority selectionPriority { get; } = ObjectPickingTool.SelectionPriority.Vehicles;

        /// <summary>
        /// Builds a new list on every read, with one entry for each MeshFilter under this object
        /// and that filter's world matrix.
        /// </summary>
        public List<HighlightData> highlightDatas
        {
            get
            {
                var meshFilters = gameObject.GetComponentsInChildren<MeshFilter>();
                var highlights = new List<HighlightData>();

                foreach(var meshFilter in meshFilters)
                {
                    highlights.Add(new HighlightData(meshFilter.mesh, meshFilter.transform.localToWorldMatrix));
                }

                return highlights;
            }
        }

        public void Highlight(bool highlight)
        {
        }

        /// <summary>
        /// isSettingsId tells the caller that the returned text is a settings id, not display text.
        /// With no entity the result is an empty string.
        /// </summary>
        public string GetToolTipMessage(out bool isSettingsId)
        {
            isSettingsId = true;
            return (entity != null) ? entity.settingsId : "";
        }

        public ObjectInfoPanelData GetObjectInfoData()
        {
            return ObjectInfoPanelDataCreator.CreateForVehicle(this);
        }

        public void DidEndEditing()
        {
        }

        public string GetWindowName()
        {
            return "VehicleWindow";
        }
        #endregion

        #region Staff
        /// <summary>
        /// Creates the traffic agent before Init needs it and caches the proxy that HasBeenMoved
        /// syncs.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            var trafficAgentType = m_vehicleAgentType.Type ?? typeof(TrafficSystem.VehicleAgent);
            trafficAgent = (TrafficSystem.VehicleAgent)Activator.CreateInstance(trafficAgentType, 4ul, false);

            m_vehicleAgentProxy = GetComponent<VehicleAgentProxy>();
        }

        /// <summary>
        /// Loading vehicles are sent to the ILoadingVehicle overload, which also handles loading
        /// actions and lists. Other staff only rebuild move, blocker and wait actions and get null
        /// for anything else.
        /// </summary>
        public static Action LoadDefault(AirfieldStaff staff, Action.ActionEntity actionEntity)
        {
            if (staff is ILoadingVehicle loadingVehicle)
                return LoadDefault(loadingVehicle, actionEntity);

            switch (actionEntity)
            {
                case ActionMoveTS.ActionMoveTSEntity entity:
                    return ActionMoveTS.Create(staff.trafficAgent, entity);
                case ActionBlocker.ActionBlockerEntity entity:
                    return ActionBlocker.Create(entity);
                case ActionWait.ActionWaitEntity entity:
                    return ActionWait.Create(entity);
            }
            return null;
        }

        /// <summary>
        /// Casts the mover to ILoadingVehicle with as for move and loading actions, so a mover that
        /// is not a loading vehicle passes null into those creators.
        /// </summary>
        public static Action LoadDefault(IMover vehicle, Action.ActionEntity actionEntity)
        {
            switch (actionEntity)
            {
                case ActionMoveTS.ActionMoveTSEntity entity:
                    return ActionMoveTS.Create((vehicle as ILoadingVehicle).trafficAgent, entity);
                case ActionBlocker.ActionBlockerEntity entity:
                    return ActionBlocker.Create(entity);
                case ActionLoading.ActionLoadingEntity entity:
                    return ActionLoading.Create(vehicle as ILoadingVehicle, entity);
                case ActionWait.ActionWaitEntity entity:
                    return ActionWait.Create(entity);
                case ActionList<ILoadingVehicle>.ActionListEntity entity:
                    return new ActionList<ILoadingVehicle>(vehicle as ILoadingVehicle, entity, LoadDefault);
                case ActionList<IMover>.ActionListEntity entity:
                    return new ActionList<IMover>(vehicle, entity, LoadDefault);
            }
            return null;
        }

        /// <summary>
        /// Each list case passes LoadDefault as its child creator, so nested entities run through
        /// the same overloads.
        /// </summary>
        public static Action LoadDefault(ILoadingVehicle vehicle, Action.ActionEntity actionEntity)
        {
            switch (actionEntity)
            {
                case ActionMoveTS.ActionMoveTSEntity entity:
                    return ActionMoveTS.Create(vehicle.trafficAgent, entity);
                case ActionBlocker.ActionBlockerEntity entity:
                    return ActionBlocker.Create(entity);
                case ActionLoading.ActionLoadingEntity entity:
                    return ActionLoading.Create(vehicle, entity);
                case ActionWait.ActionWaitEntity entity:
                    return ActionWait.Create(entity);
                case ActionList<ILoadingVehicle>.ActionListEntity entity:
                    return new ActionList<ILoadingVehicle>(vehicle, entity, LoadDefault);
                case ActionList<IMover>.ActionListEntity entity:
                    return new ActionList<IMover>(vehicle, entity, LoadDefault);
            }
            return null;
        }
        /// <summary>
        /// Runs after Awake has created the agent. It applies move settings and sets actorId to the
        /// entity id, which links the agent back to this staff.
        /// </summary>
        protected override void Init()
        {
            base.Init();

            Settings.VehicleAgentExtensions.Setup(trafficAgent, moveSettings);
            trafficAgent.actorId = entity.id;
            lightsController = GetComponent<LightsController>();
        }

        /// <summary>
        /// New staff start their agent at the spawn transform; saved staff get their position from
        /// SetupFromSave instead.
        /// </summary>
        protected override void SetupAsNew()
        {
            base.SetupAsNew();
            trafficAgent.worldPosition = transform.position;
        }

        /// <summary>
        /// Names the agent after the GameObject.
        /// </summary>
        protected override void LateInit()
        {
            base.LateInit();
            trafficAgent.agentName = gameObject.name;
        }

        /// <summary>
        /// A parking id of 0 skips the lookup and leaves m_parking as it is. A found parking that
        /// is not an IVehicleParking becomes null because of the as cast. The agent's saved data is
        /// then restored.
        /// </summary>
        protected override void SetupFromSave()
        {
            base.SetupFromSave();

            if (entity.parkingId != 0)
            {
                m_parking = DependencyResolver.Get<ParkingsManager>().GetParkingWithId(entity.parkingId) as IVehicleParking;
            }

            trafficAgent.SetupWithData(entity.vehicleAgentData);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            Destroyed?.Invoke();
        }

        /// <summary>
        /// Returns null when already parked or when no parking is set. Otherwise it builds a
        /// RoadStaff-masked path from the current position and lane to the place's position and
        /// lane.
        /// </summary>
        public Action CreateGotoParkingAction()
        {
            if(isAtParking)
            {
                return null;
            }
            var parkingPlace = parking.GetParkingPlaceForVehicle(this);
            var trafficPathInfo = TrafficPathInfo.Create(transform.position, parkingPlace.parkingPosition, false, Pathfinding.PathNode.Mask.RoadStaff, trafficAgent.currentMovementLane, parkingPlace.parkingLane);
            return ActionMoveTS.Create(trafficAgent, trafficPathInfo, true);
        }

        public Action CreateMoveAction(TripInfo tripInfo)
        {
            return ActionMoveTS.Create(trafficAgent, tripInfo, VehicleAgent.MovingDirection.forward);
        }

        /// <summary>
        /// Needs an assigned parking; with none the call dereferences null.
        /// </summary>
        public void Parked()
        {
            parking.ParkVehicle(this);
        }

        /// <summary>
        /// Only snaps the vehicle when isAtParking is true. That includes having no parking at all,
        /// so the new place's position and lane are applied then too.
        /// </summary>
        public virtual void ParkingPlaceChanged(IParkingPlace parkingPlace)
        {
            if (!isAtParking)
            {
                return;
            }

            transform.position = parkingPlace.parkingPosition;
            trafficAgent.ChangeAgentCurrentLane(parkingPlace.parkingLane);
        }

        /// <summary>
        /// Returns null when no prefab is set. The Info text shows capacity and the Icon variant
        /// comes from the first job type, so jobTypes must hold at least one entry when an Icon
        /// element exists.
        /// </summary>
        public virtual GameObject GetExtraInfoContent(Transform parent)
        {
            var content = m_extraInfoContentPrefab != null ? Instantiate(m_extraInfoContentPrefab, parent) : null;

            if (content != null && content.TryGetComponent(out UIContentManager contentManager))
            {
                if (contentManager.TryGetUIElement("Info", out TextMeshProUGUI infoText))
                {
                    infoText.text = staffSettings.capacity.ToString();
                }

                if (contentManager.TryGetUIElement("Icon", out ImageVariants iconVariants))
                {
                    iconVariants.variant = staffSettings.jobTypes[0].value;
                }
            }

            return content;
        }

        /// <summary>
        /// The size icon shows the largest size among the supported planes, and the widget marks
        /// each supported type.
        /// </summary>
        public virtual GameObject GetMainInfoContent(Transform parent)
        {
            var infoPanelObject = m_mainInfoContentPrefab != null ? Instantiate(m_mainInfoContentPrefab, parent) : null;
            if (infoPanelObject != null && infoPanelObject.TryGetComponent(out UIContentManager uiContentManager))
            {
                if (uiContentManager.TryGetUIElement("SizeIcon", out ImageVariants sizeIcon))
                {
                    sizeIcon.variant = (int)GetMaxSize(staffSettings.supportedPlanes);
                }

                if (uiContentManager.TryGetUIElement("AirplaneTypeVerticalWidget", out AirplaneTypeWidget airTypeWidget))
                {
                    airTypeWidget.ShowSupported(staffSettings.supportedPlanes);
                }
            }

            return infoPanelObject;
        }

        private Settings.AirplaneSettings.AirplaneSize GetMaxSize(List<Settings.AirplaneSettings.AirplaneType> airplaneTypes)
        {
            // Starts at Light, so an empty list also yields Light. For a list holding a Light and
            // a larger type, the larger size is returned.
            int maxSize = (int)Settings.AirplaneSettings.AirplaneSize.Light;

            foreach(var airplaneType in airplaneTypes)
            {
                int airplanesSize = (int)Settings.AirplaneTypeExtensions.GetAirplaneSize(airplaneType);
                if (airplanesSize > maxSize)
                {
                    maxSize = airplanesSize;
                }
            }

            return (Settings.AirplaneSettings.AirplaneSize)maxSize;
        }

        /// <summary>
        /// Only flags the entity; this base never calls Fire from here, so the object stays until
        /// Fire runs.
        /// </summary>
        public virtual void TryToFire()
        {
            entity.fired = true;
        }

        /// <summary>
        /// Hands this staff to the AirfieldStaffManager to destroy and remove.
        /// </summary>
        protected void Fire()
        {
            DependencyResolver.Get<AirfieldStaffManager>().DestroyAndRemove(this);
        }
        #endregion

        #region IVehicle
        /// <summary>
        /// Explicit implementation that returns the Unity object name through base.name.
        /// </summary>
        string IVehicle.name => base.name;
        #endregion
    }
}
