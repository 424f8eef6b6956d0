/*
 * Implements a resource storage building that keeps its stock per group in its saved entity. It
 * joins a shared pool for its job type held by ResourceStorageManager. Init resolves the job type,
 * pool data and capacity, registers unless stopped, and subscribes to pool changes that show a
 * no-resource icon while the shared amount is zero or less. Starting registers again. Stopping
 * unregisters and warns if the first active delivery exceeds the pool's free space. Destruction
 * unregisters, redistributes the stock and unsubscribes.
 */
using System.Collections.Generic;
using System.Linq;
using Settings;
using System;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Game.Buildings
{
    public class AirfieldResourceStorage : AirfieldBuilding, IResourceStorage, IDeletionPromptProvider
    {
        [SerializeField] private RegularJobs m_regularJobs;
        [SerializeField] private bool m_unlimitedResources;
        private FuelStoragesSettings m_fuelStorageSettings;
        public JobType jobType;
        private ResourceStorageManager.Data m_resourceStorageData;
        /// <summary>
        /// Format string: the resource id of the job type fills {0} to give the icon prefab path.
        /// </summary>
        private string m_noResourceBuildingIconPrefab = "Prefabs/UI/TrackingIcons/No{0}Icon";

        private AirfieldResourceStorageEntity entity => GetEntity<AirfieldResourceStorageEntity>();
        public bool unlimitedResources => m_unlimitedResources;
        public Dictionary<string, int> amountByGroup
        {
            get => entity.amountByGroup;
            set => entity.amountByGroup = value;
        }
        public int capacity => m_fuelStorageSettings.capacity;

        public int GetAmount()
        {
            // Sums the stock across all groups; this is zero when no group exists.
            return amountByGroup.Values.Sum(amount => amount);
        }

        public string storageSettingsId => entity.settingsId;

        public void ShowNoResourceTrackingIcon(bool show)
        {
            var iconName = string.Format(m_noResourceBuildingIconPrefab, SuppliesManagement.ResourceContractManager.GetResourceId(jobType));
            if (show)
                trackingIconGroup.Add(iconName);
            else
                trackingIconGroup.Remove(iconName);
        }

        public override string contentLayoutPrefab => "ResourceStorageContentLayout";

        protected override void Init()
        {
            base.Init();
            // Order matters: the job type must exist before the pool data is looked up, and the
            // capacity lookup uses the entity's settings id.
            jobType = JobType.CreateJobType(m_regularJobs);
            m_resourceStorageData = DependencyResolver.Get<ResourceStorageManager>().GetStorageData(jobType);
            m_fuelStorageSettings = DependencyResolver.Get<AirfieldBuildingsManager>().fuelStoragesSettings[entity.settingsId];
            if (state != State.Stopped)
              m_resourceStorageData.Register(this);
            m_resourceStorageData.ResourceAmountUpdated += ResourceAmountUpdated;
        }

        private void ResourceAmountUpdated(JobType jobType, int sharedAmount, int sharedCapacity)
        {
            ShowNoResourceTrackingIcon(sharedAmount <= 0);
        }

        protected override void SetupAsNew()
        {
            base.SetupAsNew();
            // A new storage starts with 1000 units in the termless group, while the pool is called
            // with an amount of 0.
            amountByGroup.Add(Global.ResourceTermlessStatus, 1000);
            m_resourceStorageData.AddResources(Global.ResourceTermlessStatus, 0);
        }

        protected override void LateInit()
        {
            base.LateInit();
            ShowNoResourceTrackingIcon(m_resourceStorageData.sharedAmount <= 0);
        }

        public override void StartWorking()
        {
            base.StartWorking();
            m_resourceStorageData.Register(this);
        }

        public override void StopWorking()
        {
            m_resourceStorageData.Unregister(this);
            var resourceManager = DependencyResolver.Get<SuppliesManagement.ResourceContractManager>();
            var resourceContractData = resourceManager.GetData(jobType);
            if (resourceContractData.hasActiveDelivery)
            {
                var delivery = resourceContractData.activeDeliveries[0];
                // Example: a shared capacity of 500 with 420 stored leaves 80 free, so a delivery
                // of 100 shows the warning.
                var freeSpace = m_resourceStorageData.sharedCapacity - m_resourceStorageData.sharedAmount;
                if (delivery.amount > freeSpace)
                    NotificationManager.ShowWarning(
                        NotificationData.Type.Business,
                        LocalizationManager.GetLocalized("NOT_ENOUGH_SPACE_FOR_SUPPLY_CAPTION"),
                        LocalizationManager.GetLocalized("NOT_ENOUGH_SPACE_FOR_SUPPLY_MESSAGE"));
            }

            // Init checks for the Stopped state and skips registering when it finds it.
            state = State.Stopped;
        }

        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();
            m_resourceStorageData.Unregister(this);
            m_resourceStorageData.RedistributeResourceFromStorage(this);
            m_resourceStorageData.ResourceAmountUpdated -= ResourceAmountUpdated;
        }

        public string GetPromptCaption()
        {
            string resourceName = SuppliesManagement.ResourceContractManager.GetDisplayResourceString(jobType);
            return string.Format(LocalizationManager.GetLocalized("RESOURCE_LOSS_PROMPT_CAPTION"), resourceName);
        }

        public string GetPromptMessage()
        {
            // The count is what deleting would leave here: the stock that the free space of the
            // other storages in the pool cannot take. Nothing is moved before the deletion.
            int amount = amountByGroup.Values.Sum();
            // Example: the storage holds 300 of its 1000, and the pool has 1500 stored of 2000, so
            // 500 is free. While registered, its own 700 free is removed, leaving -200, which is
            // clamped to 0, so all 300 would be lost.
            int freeSpace = m_resourceStorageData.sharedCapacity - m_resourceStorageData.sharedAmount;
            if (m_resourceStorageData.IsRegistered(this))
                freeSpace -= capacity - amount;
            string resourceName = SuppliesManagement.ResourceContractManager.GetDisplayResourceString(jobType);
            // With unlimited resources, the whole stored amount is reported regardless of free
            // space.
            return string.Format(LocalizationManager.GetLocalized("RESOURCE_LOSS_PROMPT_MESSAGE"), unlimitedResources ? amount : Mathf.Max(0, amount - Mathf.Max(0, freeSpace)), resourceName);
        }

        [System.Serializable]
        public new class AirfieldResourceStorageEntity : AirfieldBuildingEntity
        {
            /// <summary>
            /// Maps group name to unit count and starts empty. Add in SetupAsNew throws if the
            /// termless group is already present.
            /// </summary>
            public Dictionary<string, int> amountByGroup = new Dictionary<string, int>();

            public AirfieldResourceStorageEntity(string settingsId) : base(settingsId) { }
        }
    }
}
