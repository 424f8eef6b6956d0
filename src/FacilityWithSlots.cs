/*
 * A facility that loads vehicles through slot containers. Awake builds its job and job-description
 * provider by reflection, and Subscribe registers its tracking icons and its parking with the
 * managers. It then hands out approach, entry and exit actions that can route a vehicle through an
 * optional waiting container before it reaches a working slot. A lazily created
 * FacilityWithSlotsEntity holds the persistent state. Its counts of incoming and using agents,
 * together with slot occupancy and parked vehicles, decide when a requested stop completes. Save
 * and Load move slot data between the containers and that entity, and nested classes resolve lanes
 * and slots from serialized scene references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DrateLix;
using DrateLix.Attributes;
using DrateLix.Game.Actions;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Structures;
using DrateLix.Utilities;
using TypeReferences;
using UnityEngine;
using ExtensionMethods;
using TrafficSystem;

[Serializable]
public class FacilityWithSlots : ILoadFacility_New, ILinkedObject, ISavable, IStoppableObject
{
    /// <summary>
    /// Awake instantiates this type with Activator.CreateInstance, so it needs a public
    /// parameterless constructor; a type that does not implement IFacilityJob yields null from the
    /// `as` cast.
    /// </summary>
    [SerializeField] [ClassImplements(typeof(IFacilityJob))]
    private ClassTypeReference m_facilityJobType;
    private IFacilityJob m_facilityJob;

    /// <summary>
    /// Name/value pairs that AwakeFacilityJob copies onto the same-named fields of the freshly
    /// created job.
    /// </summary>
    [HideInInspector, SerializeField] private List<FJSerializedProperty> m_facilityJobSerializedProperties;

    /// <summary>
    /// InitDescription instantiates this type once and configures it with m_jobDescriptionConfig.
    /// </summary>
    [SerializeField] [ClassImplements(typeof(IJobDescriptionProvider))]
    private ClassTypeReference m_jobDescriptionProviderType;

    /// <summary>
    /// Converts the serialized ClassTypeReference to a System.Type through its implicit conversion.
    /// </summary>
    public System.Type jobDescriptionProviderType
    {
        get
        {
            return m_jobDescriptionProviderType;
        }
    }

    /// <summary>
    /// InitDescription assigns this only while it is null, so a provider set earlier is kept.
    /// IsSupportingJobType and linkingGroups both dereference it.
    /// </summary>
    public IJobDescriptionProvider jobDescriptionProvider;

    [SerializeField]
    public ScriptableObject m_jobDescriptionConfig;


    /// <summary>
    /// Stored as a MonoBehaviour so Unity can serialize it. The property casts with `as`, so a
    /// component without IVehicleParking reads as null, and every caller treats null as having no
    /// parking.
    /// </summary>
    [SerializeField, ConfirmsInterface(typeof(IVehicleParking))]
    private MonoBehaviour m_parking;
    public IVehicleParking parking
    {
        get
        {
            return m_parking as IVehicleParking;
        }
    }

    /// <summary>
    /// When true, Awake creates the supply-network constraint and its warning icon listener.
    /// </summary>
    [SerializeField] private bool m_needExternalConnection;
    
    public string name;

    #region Slots

    /// <summary>
    /// Only slotsContainer and GetSupplyApproachAction consult this flag; the other slot members
    /// use m_slotsContainer directly.
    /// </summary>
    [SerializeField] private bool m_useSlotsContainer;

    [SerializeField] private SlotsContainer m_slotsContainer;
    public SlotsContainer slotsContainer
    {
        get
        {
            if (!m_useSlotsContainer)
            {
                return null;
            }

            return m_slotsContainer;
        }
    }
    /// <summary>
    /// Optional queue of waiting places. Every use checks it for null, so without it vehicles
    /// approach the working slots directly.
    /// </summary>
    [SerializeField] private SlotsContainer m_waitingSlotsContainer;

    #endregion
        
    #region Slots
    
    [SerializeField]
    private List<FacilityWithSlots.Slot> m_slots;
    [Obsolete]
    public System.Collections.ObjectModel.ReadOnlyCollection<Slot> slots
    {
        get
        {
            return m_slots.AsReadOnly();
        }
    }

    
    #endregion

    public Action<DrateLix.Game.Actions.Action> approachActionSetupDelegate;

    #region LoadActor
    /// <summary>
    /// Kept as a Component for serialization. The setter stores value.actor, so the getter returns
    /// non-null only when that actor component itself implements ILoadActor.
    /// </summary>
    [SerializeField, ConfirmsInterface(typeof(ILoadActor))] private Component m_loadActor;
    public ILoadActor loadActor
    {
        get
        {
            return m_loadActor as ILoadActor;
        }
        set
        {
            if (value != null)
            {
                m_loadActor = value.actor;
                return;
            }

            m_loadActor = null;
        }
    }
    
    public LoadActor.Settings plainSettings { get; set; }
    public LoadActor.Settings currentSettings { get; set; }
    public LoadActor.BoostConfig currentBoost { get; set; }
    #endregion

    #region IEntity
    
    /// <summary>
    /// Created on first access through entity, replaced by Load, and set to null by Create so the
    /// next access starts a fresh entity.
    /// </summary>
    private FacilityWithSlotsEntity m_entity;
    /// <summary>
    /// A non-zero value is appended to savableName, giving each facility its own save key.
    /// </summary>
    public int localId { get; set; } = 0;

    public FacilityWithSlotsEntity entity
    {
        get
        {
            return m_entity ?? (m_entity = new FacilityWithSlotsEntity());
        }

        set
        {
            m_entity = value;
        }
    }
    
    public int usedByAgentsCount 
    {
        get
        {
            return entity.usedByAgentsCount;
        }
        private set
        {
            m_entity.usedByAgentsCount = value;
        }
    }
    
    public int incomingAgentsCount 
    {
        get
        {
            return entity.incomingAgentsCount;
        }
        private set
        {
            entity.incomingAgentsCount = value;
        }
    }
    
    public bool hasIncomingAgents 
    {
        get
        {
            return incomingAgentsCount > 0;
        }
    }

    public bool usedByAgents
    {
        get
        {
            return usedByAgentsCount > 0;
        }   
    }
    
    /// <summary>
    /// Returns null when boundsShape is null. The catch also covers a destroyed boundsShape, which
    /// `?.` does not treat as null because it bypasses Unity's null check; such an error is logged
    /// and "No name" is returned.
    /// </summary>
    public string facilityName
    {
        get
        {
            try
            {
                return boundsShape?.gameObject.name;
            }
            catch (Exception e)
            {
                Debug.LogError($"exception {e}");
                return "No name";
            }
        }   
    }
    
    public WorkingState workingState 
    {
        get
        {
            return entity.workingState;
        }
        // Events fire on every assignment of Stopped or Working, even if the state had not
        // changed; assigning Stopping fires nothing.
        private set
        {
            entity.workingState = value;
            if (m_entity.workingState == WorkingState.Stopped)
            {
                hasBeenStoppedEvent?.Invoke(this);
            }
            else if (m_entity.workingState == WorkingState.Working)
            {
                hasBeenStartedEvent?.Invoke(this);
            }
        }
    }

    /// <summary>
    /// Computed once and cached. It requires jobDescriptionProvider to be set before the first
    /// read, since GetLinkGroups queries it.
    /// </summary>
    private List<int> m_linkingGroups = null;
    public List<int> linkingGroups
    {
        get
        {
            return m_linkingGroups ?? (m_linkingGroups = GetLinkGroups());
        }
    }

    /// <summary>
    /// For each CombinedServiceType, adds one hash for every job type of that service that the
    /// provider supports. The hash is built only from the service type. So a service with two
    /// supported job types contributes the same value twice, and a service with none contributes
    /// nothing.
    /// </summary>
    private List<int> GetLinkGroups()
    {
        var list = new List<int>();
        foreach (CombinedServiceType type in Enum.GetValues(typeof(CombinedServiceType)))
        {

            foreach (var jobType in ServicesManager.GetJobTypes(type))
            {
                if (IsSupportingJobType(jobType))
                    list.Add(LinkTool.GetHashCode(new List<int>() {(int)type}));
            }
        }

        return list;
    }
    
    #endregion
    
    /// <summary>
    /// Builds a facility from code instead of the inspector, with slot container use switched on.
    /// The Type arguments become ClassTypeReference through implicit conversion.
    /// </summary>
    public static FacilityWithSlots CreateFacilityFromScript(
        Type facilityJobType, 
        Type jobDescriptionProviderType,
        ScriptableObject jobDescriptionConfig,
        MonoBehaviour parking,
        SlotsContainer slotsContainer,
        SlotsContainer waitingSlotsContainer,
        ObjectBoundsShape boundsShape,
        TrackingIconGroup tig,
        RoadNetworkAgent rna)
    {        
        var facility = new FacilityWithSlots()
        {
            m_facilityJobType = facilityJobType,
            m_jobDescriptionProviderType = jobDescriptionProviderType,
            m_jobDescriptionConfig = jobDescriptionConfig,
            m_parking = parking,
            m_useSlotsContainer = true,
            m_slotsContainer = slotsContainer,
            m_waitingSlotsContainer = waitingSlotsContainer,
            boundsShape = boundsShape,
            m_trackingIconGroup = tig,
            m_roadNetworkAgent = rna
        };
        return facility;
    }

    /// <summary>
    /// Walks the job's instance fields that are public or marked SerializeField, matching Unity's
    /// serialization rule, and fills each one whose name has an entry in the list. Fields without
    /// an entry keep their defaults. GetFields does not return private fields declared in base
    /// classes, so those are never filled.
    /// </summary>
    private void AwakeFacilityJob(IFacilityJob facilityJob, List<FJSerializedProperty> facilityJobProperties)
    {
        foreach (var field in facilityJob.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).Where((FieldInfo field) => {return field.IsPublic || field.IsDefined(typeof(SerializeField));}))
        {{
            // Find returns the first entry with the name, so with duplicate names the first one
            // wins.
            var serializedProperty = facilityJobProperties.Find((FJSerializedProperty sp) => { return sp.name == field.Name;}); 
            if (serializedProperty != null)
            {
                field.SetValue(facilityJob, serializedProperty.GetValue(field.FieldType));
            }
        }}
    }

    [Serializable]
    public class FJSerializedProperty
    {
        public string name;
        public int intValue;
        public float floatValue;
        public string stringValue;
        public UnityEngine.Object objectValue;
        
        public T GetValue<T>()
        {
            return (T)GetValue(typeof(T));
        }

        /// <summary>
        /// Types must match exactly. An int field reads intValue, but a long or double field gets
        /// null. Any UnityEngine.Object subtype receives objectValue, which must then be assignable
        /// to that field's type for FieldInfo.SetValue to accept it.
        /// </summary>
        public object GetValue(System.Type valueType)
        {
            if (valueType == typeof(int))
            {
                return intValue;
            }
            if (valueType == typeof(string))
            {
                return stringValue;
            }
            if (valueType == typeof(float))
            {
                return floatValue;
            }
            return typeof(UnityEngine.Object).IsAssignableFrom(valueType) ? objectValue : null;
        }
    }
    
    #region AwakeMethod

    /// <summary>
    /// Creates and configures the provider only while none exists, so repeated calls, including the
    /// one in Awake, keep the first provider.
    /// </summary>
    public void InitDescription()
    {
        if (jobDescriptionProvider == null)
        {
            jobDescriptionProvider = System.Activator.CreateInstance(m_jobDescriptionProviderType) as IJobDescriptionProvider;
            jobDescriptionProvider.SetupWithConfig(m_jobDescriptionConfig);
        }
    }

    /// <summary>
    /// Creates the job and copies its serialized fields before it is given the facility
    /// back-reference. It then sets up the description provider, tracking icons and, if needed, the
    /// supply constraint.
    /// </summary>
    public void Awake()
    {
        m_facilityJob = System.Activator.CreateInstance(m_facilityJobType) as IFacilityJob;
        
        AwakeFacilityJob(m_facilityJob, m_facilityJobSerializedProperties);

        m_facilityJob.facility = this;
        InitDescription();

        #region TrackingIconGroup

        // When no group was assigned, one is added to the bounds shape's GameObject, refreshing
        // every 1 unit of interval and floating 5 units above it.
        if (m_trackingIconGroup == null)
        {
            m_trackingIconGroup = boundsShape.gameObject.AddComponent<TrackingIconGroup>();
            m_trackingIconGroup.interval = 1;
            m_trackingIconGroup.offset = new Vector3(0, 5, 0);    
        }
        
        // Runs in both cases, so an assigned group is re-pointed at the bounds shape too.
        m_trackingIconGroup.trackingObject = boundsShape.transform;
        #endregion

        if (needExternalConnections)
        {
            // The listener toggles the not-connected icon. Unsubscribe releases this constraint
            // through ReleaseConstraints.
            m_supplyConstraint = DependencyResolver.Get<ExternalRoadsLoader>().CreateConstraint(roadNetworkAgent, SupplyNetworkListener);       
        }
    }

    /// <summary>
    /// Uses the shared not-connected icon, keyed by its name. A broken constraint adds it to this
    /// facility's group, and a restored one removes it.
    /// </summary>
    private void SupplyNetworkListener(IConstraint constraint, bool broken)
    {
        var tig = DependencyResolver.Get<ExternalRoadsLoader>().notConnectedToSupplyNetwork;
        if (!broken)
        {
            trackingIconGroup.Remove(tig.name);
            return;
        }
        trackingIconGroup.Add(tig.name, tig);
    }

    [HideInInspector]
    public string buildingSettingsId;
    
    /// <summary>
    /// Keeps the settings id and registers the tracking icon group, which Awake creates when none
    /// was assigned. It also maps the parking to this facility, so lookups by parking reach it.
    /// </summary>
    public void Subscribe(string buildingSettingsId)
    {
        this.buildingSettingsId = buildingSettingsId;

        var tim = DependencyResolver.Get<TrackingIconManager>();
        tim.Add(trackingIconGroup);
        
        if(parking != null)
            DependencyResolver.Get<FacilitiesManager>().facilityByParking.Add(parking, this);
    }

    /// <summary>
    /// Reverses Subscribe and releases the supply constraint.
    /// </summary>
    public void Unsubscribe()
    {
        if (trackingIconGroup != null)
            DependencyResolver.Get<TrackingIconManager>().Remove(trackingIconGroup);
        
        if(parking != null)
            DependencyResolver.Get<FacilitiesManager>().facilityByParking.Remove(parking);
            
        ReleaseConstraints();

    }
    
    #endregion

    #region ISavable
    
    /// <summary>
    /// Example: localId 0 gives "FacilityWithSlots", localId 3 gives "FacilityWithSlots_3".
    /// </summary>
    public string savableName
    {
        get
        {
            return "FacilityWithSlots" + (localId == 0 ? "" : $"_{localId}");
        }
    }

    /// <summary>
    /// The next read of entity then builds a new entity with empty slot lists and zero counters.
    /// </summary>
    public void Create()
    {
        entity = null;
    }

    /// <summary>
    /// The containers write their current slot data into the entity's lists, and the entity itself
    /// is the saved state. This uses m_entity directly, so the entity must already exist.
    /// </summary>
    public GlobalEntity Save()
    {
        m_slotsContainer.Save(m_entity.slots);
        m_waitingSlotsContainer?.Save(m_entity.waitingSlots);

        return m_entity;
    }
    
    public void Loaded(GlobalEntity savedEntity)
    {}
    
    public ISavableBehaviorPolicy behaviorPolicy
    {
        get
        {
            return ISavableBehaviorPolicy.Recreatable;
        }   
    }
    
    /// <summary>
    /// savedEntity is cast with `as`. If it is another type, entity becomes null and the next read
    /// creates an empty entity. The containers then load empty slot lists.
    /// </summary>
    public void Load(GlobalEntity savedEntity)
    {
        entity = savedEntity as FacilityWithSlotsEntity;
        
        m_slotsContainer.Load(entity.slots);
        m_waitingSlotsContainer?.Load(entity.waitingSlots);
    }

    public bool Removable()
    {
        return true;
    }
    
    #endregion
    
    #region IStoppableObject
    
    public bool IsStopped()
    {
        return workingState == WorkingState.Stopped;
    }

    public bool IsStopping()
    {
        return workingState == WorkingState.Stopping;
    }

    public string stoppingStatusDescription
    {
        get
        {
            return "";
        }
    }
    /// <summary>
    /// The stop is immediate only when every slot is free, nothing is incoming or in use, all
    /// parked vehicles are home and the manager reports no tasks for this entity. Otherwise the state
    /// becomes Stopping and the check runs again from VehicleParked, ReleasedBy and
    /// RemoveApproachingAgent.
    /// </summary>
    public void StopWorking()
    {
        var fm = DependencyResolver.Get<FacilitiesManager>();

        if (AreSlotsFree() && !hasIncomingAgents && !usedByAgents)
        {
            if (parking == null || parking.IsAllVehiclesAtParking())
            {
                // Tasks still held by the manager for this entity block the stop even when the
                // site is idle.
                if(!fm.HasTasks(entityId))
                {
                    workingState = WorkingState.Stopped;
                    return;   
                }
            }
        }
        
        // Reached when any condition fails. The parked-vehicle handler re-runs StopWorking once
        // every vehicle is back.
        workingState = WorkingState.Stopping;

        if (parking != null)
        {
            parking.vehicleParked += VehicleParked;
        }
    }

    /// <summary>
    /// Drops the parked-vehicle handler only if a stop was pending, then fires the started event
    /// through the workingState setter.
    /// </summary>
    public void StartWorking()
    {
        if (workingState == WorkingState.Stopping && parking != null)
        {
            parking.vehicleParked -= VehicleParked;
        }
        
        workingState = WorkingState.Working;
    }

    /// <summary>
    /// Forces Working, which fires the started event, and reports that the facility cannot be
    /// removed.
    /// </summary>
    public void NotFreshAnymore(out bool canRemove)
    {
        workingState = WorkingState.Working;
        canRemove = false;
    }
    #endregion

    /// <summary>
    /// Delegates to the provider, so InitDescription must have run first.
    /// </summary>
    public bool IsSupportingJobType(JobType jobType)
    {
        return jobDescriptionProvider.IsSupportingJobType(jobType);
    }

    public IFacilityJob facilityJob
    {
        get
        {
            return m_facilityJob;
        }
    }
    
    public ulong entityId
    {
        get
        {
            return entity.id;
        }
    }
    
    #region IGameObjectInfoText

    public HasBeenStopped hasBeenStoppedEvent { get; set; }

    public HasBeenStarted hasBeenStartedEvent { get; set; }

    #endregion

    #region ILoadFacility

    /// <summary>
    /// Busy working slots plus agents still on their way. For example, 2 busy slots and 3 incoming
    /// agents give 5.
    /// </summary>
    public uint currentLoad 
    {
        get
        {
            return busySlotsCount + (uint)incomingAgentsCount;
        }
    }
    
    /// <summary>
    /// Counts only the main container; waiting places are not included.
    /// </summary>
    public int workingSlotsCount 
    { 
        get
        {
            return m_slotsContainer.slotsCount;
        }
    }
    
    public uint busySlotsCount 
    {
        get
        {
            return m_slotsContainer.busySlotsCount;
        }
    }
    
    #endregion

    /// <summary>
    /// Forwards to the main container's delegate; waiting slots do not raise it through here.
    /// </summary>
    public Action<BaseSlot, int, JobPart> SlotsUpdated
    {
        get
        {
            return m_slotsContainer.SlotsUpdated;
        }
        set
        {
            m_slotsContainer.SlotsUpdated = value;
        }
    }

    public bool AreSlotsFree()
    {
        return m_slotsContainer.AreSlotsFree();
    }

    /// <summary>
    /// Only a fully Stopped facility refuses, returning -1. While Stopping, reservations are still
    /// accepted.
    /// </summary>
    public int ReserveSlot(JobPart jobPart)
    {
        if (IsStopped())
        {
            return -1;
        }

        return m_slotsContainer.ReserveSlot(jobPart);
    }

    /// <summary>
    /// An id not found in the main container is freed in the waiting container instead. An id
    /// present in both always frees the main slot.
    /// </summary>
    public void FreeSlot(int slotId)
    {
        var slot = m_slotsContainer.GetSlot(slotId);
        if (slot == null)
        {
            m_waitingSlotsContainer?.FreeSlot(slotId);
            return;
        }

        m_slotsContainer.FreeSlot(slotId);
    }
    
    /// <summary>
    /// Searches the main container first, then the waiting one. Any negative result is normalised
    /// to -1.
    /// </summary>
    public int GetSlotForJobPart(ILoadingVehicle staff)
    {
        int slotId = m_slotsContainer.GetSlotForJobPart(staff);
        if (slotId < 0 && m_waitingSlotsContainer != null)
        {
            slotId = m_waitingSlotsContainer.GetSlotForJobPart(staff);
        }

        if (slotId < 0)
        {
            return -1;
        }

        return slotId;
    }
    
    /// <summary>
    /// Same search order as the overload above, but returns the slot object itself, or null when
    /// the vehicle holds no slot in either container.
    /// </summary>
    public BaseSlot GetSlotForJobPart(JobPart jobPart)
    {
        var vehicle = jobPart.vehicle;
        var slotId = m_slotsContainer.GetSlotForJobPart(vehicle);
        if (slotId >= 0)
        {
            return m_slotsContainer.GetSlot(slotId);
        }

        if (m_waitingSlotsContainer == null)
        {
            return null;
        }
            
        slotId = m_waitingSlotsContainer.GetSlotForJobPart(vehicle);
        if (slotId >= 0)
        {
            return m_waitingSlotsContainer.GetSlot(slotId);
        }

        return null;
    }
   
    public delegate bool IsWorkAborted(ulong workId);
    public IsWorkAborted abortDelegate;
    
    /// <summary>
    /// Without an abortDelegate, no work counts as aborted.
    /// </summary>
    public bool IsAborted(ulong flightId)
    {
        if (abortDelegate == null)
        {
            return false;
        }
        return abortDelegate(flightId);
    }

    public void Cancel(JobDescription jobDescription)
    {
        m_facilityJob.Cancel(jobDescription);
    }

    /// <summary>
    /// The facility job decides the amount for this vehicle, and the volume it also reports is not
    /// used. AddExecutor records the vehicle on the job description.
    /// </summary>
    public JobPart Assign(ILoadingVehicle vehicle, JobDescription jobDescription)
    {
        var amount = m_facilityJob.GetAmountForVehicle(vehicle, jobDescription, out int volume);
        return jobDescription.AddExecutor(vehicle, amount);
    }

    /// <summary>
    /// Greedy choice that removes each picked vehicle from the caller's list. Each pass takes the
    /// first vehicle whose amount covers the whole unassigned amount, or else the last one in the
    /// list. Example: unassigned 10 with amounts [4, 6]. Pass one takes 6 as the last entry; pass
    /// two takes 4, so the total 10 ends the loop. jobDescription.unassigned does not change until
    /// the Assign calls after the loop.
    /// </summary>
    public List<ILoadingVehicle> AssignTheBest(List<ILoadingVehicle> vehicles, JobDescription jobDescription)
    {
        int assigned = jobDescription.assigned;
        var assignedVehicles = new List<ILoadingVehicle>();

        while (vehicles.Count > 0 && !IsDoneWithAssigning(assignedVehicles.Count, jobDescription, assigned))
        {
            for (int i = 0; i < vehicles.Count; i++)
            {
                var vehicle = vehicles[i];

                int amount = m_facilityJob.GetAmountForVehicle(vehicle, jobDescription, out int bestVolume);

                if ((amount >= jobDescription.unassigned) || (i == vehicles.Count - 1))
                {
                    assigned += amount;
                    assignedVehicles.Add(vehicle);
                    vehicles.RemoveAt(i);

                    break;
                }
            }
        }

        foreach (ILoadingVehicle vehicle in assignedVehicles)
        {
            Assign(vehicle, jobDescription);
        }

        return assignedVehicles;
    }

    /// <summary>
    /// Done as soon as the executor count equals maxExecutorsCount, so a maximum of 0 takes no
    /// vehicle. Otherwise the total is compared against the loaded amount for an aborted flight, or
    /// the unassigned amount otherwise.
    /// </summary>
    bool IsDoneWithAssigning(int currentExecutorsCount, JobDescription jobDescription, int assigned)
    {
        if (currentExecutorsCount != jobDescription.maxExecutorsCount)
        {
            if (IsAborted(jobDescription.flightId))
            {
                return assigned >= jobDescription.loaded;
            }
            return assigned >= jobDescription.unassigned;            
        }

        return true;
    }

    public ActionLoading GetWorkAction(ILoadingVehicle vehicle, JobDescription jobDescription)
    {
        return ActionLoading.Create(this, vehicle, jobDescription);
    }

    /// <summary>
    /// With a waiting container, the vehicle first drives to the waiting area. If a waiting place
    /// is free, it is reserved for the vehicle and its entry move is appended. The first path is
    /// told not to stop at its end, and the second starts at the point on its start lane nearest
    /// where the first ends, so the two moves join. Both actions are expected to be ActionMoveTS.
    /// </summary>
    public DrateLix.Game.Actions.Action GetApproachAction(ILoadingVehicle staff)
    {
        if (m_waitingSlotsContainer != null)
        {
            var actions = new List<DrateLix.Game.Actions.Action>(2);
            
            actions.Add(m_waitingSlotsContainer.GetApproachAction(staff));
            if (m_waitingSlotsContainer.HasFreeSlots())
            {
                var parkingSlotId = m_waitingSlotsContainer.ReserveSlot(staff.entityId);
                
                var actionSecond = (m_waitingSlotsContainer.GetSlot(parkingSlotId).GetEntryAction(staff) as ActionMoveTS);
                var pathInfoSecond = actionSecond.GetEntity<ActionMoveTS.ActionMoveTSEntity>().pathInfo;

                var pathInfoFirst = ((actions[0] as ActionMoveTS).GetEntity<ActionMoveTS.ActionMoveTSEntity>().pathInfo);
                pathInfoFirst.stopAtTheEnd = false;

                pathInfoSecond.startLane.NearestPointOnLane(pathInfoFirst.toPosition, out Vector3 tryPos);
                pathInfoSecond.fromPosition = tryPos;
                actions.Add(actionSecond);
            }
            return new ActionList<ILoadingVehicle>(staff, actions);
        }
        
        return m_slotsContainer.GetApproachAction(staff);
    }

    #region ILoadFacility_New

    public bool needExternalConnections
    {
        get
        {
            return m_needExternalConnection;
        }
    }

    private IConstraint m_supplyConstraint = null;
    public IConstraint supplyConstraint
    {
        get
        {
            return m_supplyConstraint;
        }
    }

    /// <summary>
    /// Entering a working slot releases any waiting place this vehicle still holds, so the next
    /// vehicle can queue. slotId always refers to the main container.
    /// </summary>
    public DrateLix.Game.Actions.Action GetEntryAction(ILoadingVehicle vehicle, int slotId)
    {
        if (m_waitingSlotsContainer != null)
        {
            var currentLockIn = m_waitingSlotsContainer.GetSlotOccupiedBy(vehicle.entityId);
            if (currentLockIn >= 0)
            {
                m_waitingSlotsContainer.FreeSlot(currentLockIn);
            }
        }
        return m_slotsContainer.GetSlot(slotId).GetEntryAction(vehicle);
    }

    /// <summary>
    /// Uses the main slot when this vehicle occupies it. Otherwise it uses the waiting slot with
    /// the same id if there is one, and falls back to the main slot when there is none.
    /// </summary>
    public DrateLix.Game.Actions.Action GetExitAction(ILoadingVehicle vehicle, int slotId)
    {
        var slot = m_slotsContainer.GetSlot(slotId);
        if (slot == null || slot.occupiedByActor != vehicle)
        {
            var waitingSlot = m_waitingSlotsContainer?.GetSlot(slotId);
            if (waitingSlot != null)
            {
                slot = waitingSlot;
            }
        }

        return slot.GetExitAction(vehicle);
    }

    /// <summary>
    /// The explicit cast throws InvalidCastException if the saved entity is not an ActionEntity.
    /// </summary>
    public DrateLix.Game.Actions.Action LoadApproachAction(ILoadingVehicle staff, GlobalEntity entity)
    {
        return AirfieldStaff.LoadDefault(staff, (DrateLix.Game.Actions.Action.ActionEntity)entity);
    }

    /// <summary>
    /// The restored entry action decrements incomingAgentsCount once when it finishes, since the
    /// local handler removes itself. An agent saved mid-entry therefore stops counting as incoming
    /// after it arrives.
    /// </summary>
    public DrateLix.Game.Actions.Action LoadEntryAction(ILoadingVehicle staff, GlobalEntity entity)
    {
        void ActionHasBeenDone(DrateLix.Game.Actions.Action doneAction)
        {
            doneAction.ActionHasBeenDoneEvent -= ActionHasBeenDone;
            incomingAgentsCount--;
        }

        var entryAction = AirfieldStaff.LoadDefault(staff, (DrateLix.Game.Actions.Action.ActionEntity)entity);
        entryAction.ActionHasBeenDoneEvent += ActionHasBeenDone;
        return entryAction;
    }

    public DrateLix.Game.Actions.Action LoadExitAction(ILoadingVehicle staff, GlobalEntity entity)
    {
        return AirfieldStaff.LoadDefault(staff, (DrateLix.Game.Actions.Action.ActionEntity)entity);
    }

    #endregion

    /// <summary>
    /// Waits until every vehicle of the parking that raised the event is back. It then drops the
    /// handler and retries the stop, but only if the facility is still Stopping.
    /// </summary>
    private void VehicleParked(AirfieldStaff vehicle)
    {
        var parking = vehicle.parking;
        if (!parking.IsAllVehiclesAtParking())
        {
            return;
        }

        parking.vehicleParked -= VehicleParked;

        if (IsStopping())
        {
            StopWorking();
        }
    }

    /// <summary>
    /// The centroid is computed from the default shape layer on first read and never refreshed.
    /// </summary>
    private Vector3? m_centroid = null;
    public ObjectBoundsShape boundsShape;

    private Vector3 centroid
    {
        get
        {
            if (m_centroid.HasValue)
            {
                return m_centroid.Value;
            }

            m_centroid = boundsShape.GetShape(ShapeLayer.Default).centroid.ToV3();
            return m_centroid.Value;
        }
    }

    /// <summary>
    /// Builds an approach to the main container plus an entry into slot 0. The staff's traffic
    /// agent is moved to the container's entry point while the entry path is built, so the path
    /// starts there, then restored. Slot 0 is used without being reserved.
    /// </summary>
    public DrateLix.Game.Actions.Action GetSupplyApproachAction(ILoadingVehicle staff)
    {
        if (!m_useSlotsContainer)
        {
            return null;
        }

        var approachAction = m_slotsContainer.GetApproachAction(staff);
        var sourcePosition = m_slotsContainer.GetEntryPoint();
        var prevousPosition = staff.trafficAgent.worldPosition;
        staff.trafficAgent.worldPosition = sourcePosition;

        int freeSlotId = 0;
        var entryAction = m_slotsContainer.GetSlot(freeSlotId).GetEntryAction(staff);

        staff.trafficAgent.worldPosition = prevousPosition;

        var actionList =
            new ActionList<ILoadingVehicle>(
                staff, new List<DrateLix.Game.Actions.Action>() {approachAction, entryAction});

        return actionList;
    }

    public ulong id => entityId;

    /// <summary>
    /// Read from the bounds shape on every access, unlike the cached centroid.
    /// </summary>
    public Shape shape
    {
        get =>
            boundsShape.GetShape(ShapeLayer.Default, false);
    }

    public Vector3 linkedLineStartPosition => centroid;

    #region FacilityPage

    public Vector3 position => centroid;
    
    [SerializeField]
    private TrackingIconGroup m_trackingIconGroup;
    public TrackingIconGroup trackingIconGroup => m_trackingIconGroup;

    #endregion
    
    #region FacilityWithConveyor

    [Serializable]
    public class LaneWithType
    {
        public FacilityWithSlots.LaneWithType.LaneType type;
        public FacilityWithSlots.TrafficSystemLane lane;
        public VehicleAgent.MovingDirection movingDirection;

        public enum LaneType
        {
            waitingLane,
            entryLane,
            exitLane
        }
    }

    /// <summary>
    /// Resolves a traffic-system lane from a serialized source object and lane index, caching it
    /// once found.
    /// </summary>
    [Serializable]
    public class TrafficSystemLane
    {
        public enum Source
        {
            agent,
            road,
            junction,
            worldPoint,
        }
        [SerializeField] Source m_laneSource;

        [SerializeField] UnityEngine.Object m_source;
        [SerializeField] int m_lane;

        /// <summary>
        /// Only a non-null result is cached, so an unresolved lane is looked up again on every
        /// read.
        /// </summary>
        public TrafficSystem.Lane lane
        {
            get
            {
                if (m_laneObject != null)
                {
                    return m_laneObject;
                }

                return m_laneObject = GetLane();
            }
        }

        /// <summary>
        /// For a road, index 0 is the lane running with the road direction and any other index the
        /// opposite lane. For a junction, each connected road in order takes two indices: even ones
        /// run with the road and odd ones against it. For example, index 3 is the second road,
        /// against its direction. Any other source, or an index past the last road, gives null.
        /// </summary>
        private TrafficSystem.Lane GetLane()
        {
            if (m_laneSource == Source.road)
            {
                var road = (m_source as TrafficSystemRoad).road;
                if (m_lane == 0)
                {
                    return road.LaneWithRoadDirection();
                }

                return road.LaneWithNonRoadDirection();
            }

            if (m_laneSource == Source.junction)
            {
                var junction = (m_source as TrafficSystemJunction).junction;
                var index = 0;
                foreach (var road in junction.connectedRoads)
                {
                    if (m_lane >= index && m_lane <= index + 1)
                    {
                        if (m_lane % 2 == 0)
                        {
                            return road.LaneWithRoadDirection();
                        }
                        return road.LaneWithNonRoadDirection();
                    }

                    index += 2;
                }
            }

            return null;
        }

        TrafficSystem.Lane m_laneObject = null;
    }
    
    /// <summary>
    /// A point at a distance along a lane. It picks the lane mapping by the runtime type of its
    /// source object, not by a stored source kind.
    /// </summary>
    [Serializable]
    public class PointOnLane
    {
        [SerializeField] private TrafficSystemObject m_source;
        public TrafficSystemObject source
        {
            get
            {
                return m_source;
            }
            set
            {
                m_source = value;
            }
        }

        [SerializeField] private int m_lane;
        [SerializeField] private float m_destination;

        public float destination
        {
            get
            {
                return m_destination;
            }
        }

        public Vector3 position
        {
            get
            {
                return lane.GetWorldPosition(m_destination, false);
            }
        }

        public TrafficSystem.Lane lane
        {
            get
            {
                if (m_laneObject != null)
                {
                    return m_laneObject;
                }

                return m_laneObject = GetLane();
            }
        }

        /// <summary>
        /// Same index mapping as TrafficSystemLane.GetLane. A source that is neither a road nor a
        /// junction gives null.
        /// </summary>
        private TrafficSystem.Lane GetLane()
        {
            var tsRoadSource = m_source as TrafficSystemRoad;
            if (tsRoadSource != null)
            {
                var road = tsRoadSource.road;
                if (m_lane == 0)
                {
                    return road.LaneWithRoadDirection();
                }

                return road.LaneWithNonRoadDirection();
            }

            var tsJunctionSource = m_source as TrafficSystemJunction;
            if (tsJunctionSource != null)
            {
                var junction = tsJunctionSource.junction;
                var index = 0;
                foreach (var road in junction.connectedRoads)
                {
                    if (m_lane >= index && m_lane <= index + 1)
                    {
                        if (m_lane % 2 == 0)
                        {
                            return road.LaneWithRoadDirection();
                        }
                        return road.LaneWithNonRoadDirection();
                    }

                    index += 2;
                }
            }

            return null;
        }

        [SerializeField] private Color m_handleColor = Color.white;

        private TrafficSystem.Lane m_laneObject = null;
    }

    #endregion

    /// <summary>
    /// Per-slot occupancy state. The occupant is stored by entity id and resolved to an actor only
    /// when asked.
    /// </summary>
    [Serializable]
    public class Slot
    {
        [SerializeField] private Transform m_position;

        public TrafficSystemRoad inOutRoad;

        [ShowOnly]
        public bool busy = false;
        [ShowOnly]
        private ulong m_occupiedBy = 0;
        private JobPart m_jobPart = null;
        private Actor m_occupiedByActor = null;

        public JobPart jobPart
        {
            get
            {
                return m_jobPart;
            }
        }

        /// <summary>
        /// True when the slot's road has more than one lane.
        /// </summary>
        public bool needsFlipTurnAround
        {
            get
            {
                return inOutRoad.road.lanes.Count > 1;
            }
        }

        /// <summary>
        /// An id of 0 means free. Setting it also clears the cached actor.
        /// </summary>
        private ulong occupiedBy
        {
            get
            {
                return m_occupiedBy;
            }
            set
            {
                if (value == 0)
                    m_occupiedByActor = null;
                m_occupiedBy = value;
            }
        }

        /// <summary>
        /// Looks the actor up by id on first use and caches it. A lookup that returned null is
        /// retried on the next read.
        /// </summary>
        public Actor occupiedByActor
        {
            get
            {
                if (occupiedBy == 0)
                {
                    return null;
                }
                
                if (m_occupiedByActor == null)
                {
                    m_occupiedByActor = ActorsManager.Get(m_occupiedBy);
                }
                return m_occupiedByActor;
            }
        }

        [Serializable]
        public struct Data
        {
            public bool busy;
            public ulong occupiedBy;
            public JobPart jobPart;
        }

        /// <summary>
        /// Snapshot used to save and restore the slot. The setter writes the fields directly rather
        /// than through occupiedBy.
        /// </summary>
        public Data data
        {
            get
            {
                return new Data()
                {
                    busy = busy,
                    occupiedBy = m_occupiedBy,
                    jobPart = m_jobPart
                };
            }
            set
            {
                busy = value.busy;
                m_occupiedBy = value.occupiedBy;
                m_jobPart = value.jobPart;
            }
        }

        public Vector3 position
        {
            get
            {
                return m_position.position;
            }
        }

        /// <summary>
        /// The job part must carry a vehicle, since its entity id becomes the occupant.
        /// </summary>
        public void Occupy(JobPart jobPart)
        {
            busy = true;
            m_jobPart = jobPart;
            occupiedBy = m_jobPart.vehicle.entityId;
        }

        public void Free()
        {
            busy = false;
            occupiedBy = 0;
            m_jobPart = null;
        }
    }
    
    #region JSON

    /// <summary>
    /// Persistent facility state. The slot containers fill and read the two slot lists in Save and
    /// Load; the counters, working state and other fields are saved alongside them.
    /// </summary>
    [Serializable]
    public class FacilityWithSlotsEntity : GlobalEntity
    {
        public List<BaseSlot.Data> slots;
        public List<BaseSlot.Data> waitingSlots;
        
        public int incomingAgentsCount;
        public int usedByAgentsCount;
        
        public WorkingState workingState;
        public int level;
        public bool boostIsOn;
        public ulong unloadTargetForLoadActor;

        /// <summary>
        /// Starts with empty lists, so loading from a fresh entity restores no slots.
        /// </summary>
        public FacilityWithSlotsEntity()
        {
            slots = new List<BaseSlot.Data>(0);
            waitingSlots = new List<BaseSlot.Data>(0);

            usedByAgentsCount = 0;
        }
    }
    
    #endregion

    #region IRoadNetworkActor

    /// <summary>
    /// Awake passes this agent to the supply constraint when external connections are needed.
    /// </summary>
    [SerializeField]
    RoadNetworkAgent m_roadNetworkAgent;
    public IRoadNetworkActorAgent roadNetworkAgent
    {
        get
        {
            return m_roadNetworkAgent;
        }
    }

    [SerializeField] bool m_ignoreLinking;
    public bool ignoreLinking
    {
        get
        {
            return m_ignoreLinking;
        }
    }

    #endregion
    
    /// <summary>
    /// The entity id is not used; only the count changes.
    /// </summary>
    public void UsedBy(ulong entityId)
    {
        usedByAgentsCount++;
    }

    /// <summary>
    /// Each release re-checks a pending stop, so the last user leaving can complete it.
    /// </summary>
    public void ReleasedBy(ulong entityId)
    {
        usedByAgentsCount--;
        if (IsStopping())
        {
            StopWorking();
        }
    }

    public void AddApproachingAgent(AirfieldStrategyStaff agent)
    {
        incomingAgentsCount++;
    }

    /// <summary>
    /// Each arrival re-checks a pending stop, as ReleasedBy does.
    /// </summary>
    public void RemoveApproachingAgent(AirfieldStrategyStaff agent)
    {
        incomingAgentsCount--;
        if (IsStopping())
        {
            StopWorking();
        }
    }

    /// <summary>
    /// Destroys the supply constraint if one exists. The field keeps its reference afterwards.
    /// </summary>
    public void ReleaseConstraints()
    {
        supplyConstraint?.Destroyed();
    }
}
