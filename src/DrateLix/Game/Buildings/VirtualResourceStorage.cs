/*
 * Holds one building's stock of a resource as amounts per group, and joins a shared pool for its
 * job type through ResourceStorageManager. Create or Load must supply the entity before Init,
 * which reads the working state to decide whether to register with the pool and, if a stop was
 * pending, to wait again for the facility building's stop. StopWorking and StartWorking move the
 * storage out of and into the pool, with stopping deferred until an AirfieldFacilitiesBuilding
 * stops. Pool updates show or hide a missing-resource icon, and the deletion prompt reports how
 * much stock would be lost.
 */
using UnityEngine;
using UnityEngine.Internal;

namespace DrateLix.Game.Buildings
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DrateLix.Utilities;
    using UnityEngine.Rendering;

    public class VirtualResourceStorage : GameComponent, IResourceStorage, ISavable, IStoppableObject, IVirtualInternalStorage, IDeletionPromptProvider
    {

        /// <summary>
        /// Group key for the initial stock created by Create.
        /// </summary>
        [SerializeField] private string m_resourceStatusOnStart = Global.ResourceTermlessStatus;
        [SerializeField] public string fuelStorageSettingsId = null!;
        [SerializeField] private RegularJobs m_regularJobs;
        /// <summary>
        /// Format pattern; Init fills the placeholder with the resource id of the job type to get
        /// the icon prefab path.
        /// </summary>
        private string m_noResourceBuildingIconPrefab = "Prefabs/UI/TrackingIcons/No{0}Icon";


        private JobType m_jobType = null!;

        private VirtualResourceStorageEntity m_entity = null!;

        private AirfieldBuilding m_airfieldBuilding = null!;

        private ResourceStorageManager.Data resourceStorageData = null!;

        [SerializeField] private bool m_unlimitedResources = false;

        private string m_prefab = null!;
        private FuelStoragesSettings? m_fuelStorageSettings;

        /// <summary>
        /// Saved state: the working state and the stock amount per group key.
        /// </summary>
        [Serializable]
        private class VirtualResourceStorageEntity : GlobalEntity
        {
            public WorkingState workingState;

            public Dictionary<string, int> amountByGroup = new Dictionary<string, int>();


            public VirtualResourceStorageEntity(string group, int amount)
            {
                amountByGroup.Add(group, amount);
            }
        }

        public Dictionary<string, int> amountByGroup
        {
            get => m_entity.amountByGroup;
            set => m_entity.amountByGroup = value;
        }

        public int GetAmount() => amountByGroup.Values.Sum(amount => amount);

        public string storageSettingsId => fuelStorageSettingsId;

        public int capacity => fuelStorageSettings.capacity;

        public bool unlimitedResources => m_unlimitedResources;

        /// <summary>
        /// Looked up once by fuelStorageSettingsId from AirfieldBuildingsManager, then cached.
        /// </summary>
        private FuelStoragesSettings fuelStorageSettings
        {
            get
            {
                if (m_fuelStorageSettings == null)
                {
                    var fuelStoragesManager = DependencyResolver.Get<AirfieldBuildingsManager>(true);
                    m_fuelStorageSettings = fuelStoragesManager.fuelStoragesSettings[fuelStorageSettingsId];
                }

                return m_fuelStorageSettings;
            }
        }

        public WorkingState workingState
        {
            get => m_entity.workingState;
            // Setting Stopped raises hasBeenStoppedEvent every time, even when the state was
            // already Stopped.
            set
            {
                m_entity.workingState = value;
                if (m_entity.workingState == WorkingState.Stopped)
                    hasBeenStoppedEvent?.Invoke(this);
            }
        }

        /// <summary>
        /// Registers with the pool unless stopped. A storage saved while Stopping resubscribes to
        /// the facility's stop event, so the deferred stop still completes. The amount handler is
        /// attached in every state, so the icon keeps updating while stopped.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            this.m_jobType = JobType.CreateJobType(this.m_regularJobs);
            this.m_prefab = string.Format(this.m_noResourceBuildingIconPrefab, SuppliesManagement.ResourceContractManager.GetResourceId(this.m_jobType));
            this.m_airfieldBuilding = this.gameObject.GetComponent<AirfieldBuilding>();

            this.resourceStorageData = DependencyResolver.Get<ResourceStorageManager>(true).GetStorageData(this.m_jobType);
            if(this.workingState != WorkingState.Stopped)
            {
                this.resourceStorageData.Register(this);
                if (this.workingState == WorkingState.Stopping)
                {
                    var facility = this.m_airfieldBuilding as AirfieldFacilitiesBuilding;
                    if(facility != null)
                    {
                        facility.hasBeenStoppedEvent += FacilityHasBeenStopped;
                    }
                }
            }

            this.resourceStorageData.ResourceAmountUpdated += this.ResourceAmountUpdated;
        }

        /// <summary>
        /// Shows the icon when the storage is limited and the pool holds nothing. For example,
        /// sharedAmount 0 shows it and 5 hides it; an unlimited storage never shows it.
        /// </summary>
        private void ResourceAmountUpdated(JobType jobType, int sharedAmount, int sharedCapacity)
        {
            this.ShowNoResourceTrackingIcon(!this.unlimitedResources
                        && !(sharedAmount > 0));
        }

        /// <summary>
        /// Leaves the pool, hands its stock over through RedistributeResourceFromStorage, then
        /// stops listening for pool updates.
        /// </summary>
        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();
            this.resourceStorageData.Unregister(this);
            this.resourceStorageData.RedistributeResourceFromStorage(this);

            this.resourceStorageData.ResourceAmountUpdated -= this.ResourceAmountUpdated;
        }

        public string savableName => "VirtualResourceStorage";

        /// <summary>
        /// Starts with one group keyed by m_resourceStatusOnStart. That group holds int.MaxValue
        /// when unlimited, or the settings' base amount otherwise.
        /// </summary>
        public void Create()
        {
            this.m_entity = new VirtualResourceStorageEntity(this.m_resourceStatusOnStart, m_unlimitedResources ? int.MaxValue : this.fuelStorageSettings.baseAmount);
        }

        /// <summary>
        /// Returns the entity object itself, so later changes to this storage show in it.
        /// </summary>
        public GlobalEntity Save()
        {
            return this.m_entity;
        }

        public void Load(GlobalEntity savedEntity)
        {
            this.m_entity = savedEntity as VirtualResourceStorageEntity;
        }

        public void Loaded(GlobalEntity savedEntity)
        {

        }

        /// <summary>
        /// The prefab path is the key added to or removed from the building's tracking icon group.
        /// </summary>
        public void ShowNoResourceTrackingIcon(bool show)
        {
            if (show)
            {
                this.m_airfieldBuilding.trackingIconGroup.Add(this.m_prefab);
            }
            else
            {
                this.m_airfieldBuilding.trackingIconGroup.Remove(this.m_prefab);
            }
        }

        public ISavableBehaviorPolicy behaviorPolicy { get; }

        public bool Removable()
        {
            return true;
        }

        public bool IsStopped()
        {
            return this.workingState == WorkingState.Stopped;
        }

        public bool IsStopping()
        {
            return this.workingState == WorkingState.Stopping;
        }

        /// <summary>
        /// On a facility building that has already stopped, this leaves the pool and becomes
        /// Stopped at once. On a running facility it becomes Stopping, leaves the pool now and
        /// waits for the facility's stop event. On any other building it only leaves the pool, and
        /// the working state stays as it was.
        /// </summary>
        public void StopWorking()
        {
            var facility = this.m_airfieldBuilding as AirfieldFacilitiesBuilding;
            if(facility != null)
            {
                if(facility.IsStopped())
                {
                    this.resourceStorageData.Unregister(this);
                    this.workingState = WorkingState.Stopped;
                    return;
                }
                else
                {
                    this.workingState = WorkingState.Stopping;
                    facility.hasBeenStoppedEvent += FacilityHasBeenStopped;
                }
            }
            this.resourceStorageData.Unregister(this);
        }

        /// <summary>
        /// One-shot handler: it unsubscribes itself, leaves the pool and sets Stopped, which raises
        /// this storage's own stopped event.
        /// </summary>
        private void FacilityHasBeenStopped(IStoppableObject facility)
        {
            facility.hasBeenStoppedEvent -= FacilityHasBeenStopped;
            this.resourceStorageData.Unregister(this);
            this.workingState = WorkingState.Stopped;
        }

        /// <summary>
        /// Drops any pending stop handler first, so a later facility stop cannot stop this storage,
        /// then rejoins the pool.
        /// </summary>
        public void StartWorking()
        {
            var facility = this.m_airfieldBuilding as AirfieldFacilitiesBuilding;
            if (facility != null)
            {
                facility.hasBeenStoppedEvent -= FacilityHasBeenStopped;
            }
            this.workingState = WorkingState.Working;
            this.resourceStorageData.Register(this);
        }

        public HasBeenStarted hasBeenStartedEvent { get; set; }
        public HasBeenStopped hasBeenStoppedEvent { get; set; }

        public string stoppingStatusDescription { get; }
        /// <summary>
        /// Always allows removal.
        /// </summary>
        public void NotFreshAnymore(out bool canRemove)
        {
            canRemove = true;
        }


        public string GetPromptCaption()
        {
            var resource = SuppliesManagement.ResourceContractManager.GetDisplayResourceString(this.m_jobType);
            return string.Format(LocalizationManager.GetLocalized("RESOURCE_LOSS_PROMPT_CAPTION"), resource);
        }

        public string GetPromptMessage()
        {
            // The figure is what deleting would leave here: the stock that the free space of the
            // other storages in the pool cannot take. Building the message moves nothing.
            var amount = this.amountByGroup.Values.Sum();
            var freeSpace = this.resourceStorageData.sharedCapacity - this.resourceStorageData.sharedAmount;
            // Example: amount 30, capacity 100, shared capacity 300 and shared amount 130 give
            // free space 170. Removing this storage's own 70 empty units leaves 100, so the loss
            // shown is max(0, 30 - 100) = 0. If this were the only storage, free space would be 70
            // - 70 = 0 and all 30 would be lost.
            if (this.resourceStorageData.IsRegistered(this))
                freeSpace -= this.capacity - amount;
            var resource = SuppliesManagement.ResourceContractManager.GetDisplayResourceString(this.m_jobType);
            
            // An unlimited storage reports its whole amount. Otherwise negative free space counts
            // as zero, and the reported loss never drops below zero.
            return string.Format(LocalizationManager.GetLocalized("RESOURCE_LOSS_PROMPT_MESSAGE"), this.unlimitedResources ? amount : Mathf.Max(0, amount - Mathf.Max(0, freeSpace)), resource);
        }
    }
}
