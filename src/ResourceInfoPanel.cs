/*
 * Shows one resource storage's fill level, the shared pool's fill level and up to five upcoming
 * deliveries with price, amount, time left and a progress bar. ShowInfoForActor must run first: it
 * resolves the job type, the storage and the shared storage data that every later method reads.
 * SubscribeForUpdate then hooks storage and contract events, which rebuild the delivery rows.
 * Update re-renders the countdowns every frame. Delivery rows are pooled and reused by index, so
 * the timer pass relies on the row list built by the last rebuild.
 */
using System.Collections.Generic;
using System.Linq;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using SuppliesManagement;

public class ResourceInfoPanel : MonoBehaviour, ObjectWindow.IActorInfoPanel, FacilityWindow.IFacilityInfoPanel
{
    [SerializeField] private TMPro.TextMeshProUGUI m_capacityFuel = null;
    [SerializeField] private Image m_capacityProgress = null;
    [SerializeField] private TMPro.TextMeshProUGUI m_overalFuel = null;
    [SerializeField] private Image m_overalProgress = null;

    [SerializeField] private ResourceSupplyDeliveryItem m_nextPrefab = null;

    [SerializeField] private TMP_Text m_buttonText;
    [SerializeField] private TMP_Text m_nextDeliveriesText;

    [SerializeField] private Transform m_nextDeliveryItemsContainer = null;
    
    /// <summary>
    /// Pool of delivery rows. It only grows; rows beyond the current delivery count are kept but
    /// hidden.
    /// </summary>
    private List<ResourceSupplyDeliveryItem> m_deliveryItems = new List<ResourceSupplyDeliveryItem>();
    private IResourceStorage m_resourceStorage = null;
    private float m_extraFuelCostMultiplier = 5.0f;
    private ResourceStorageManager.Data m_storageData = null;
    private JobType m_jobType;
    public ObjectWindow objectWindow { get; set; }
    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = -1.0f;
        return true;
    }

    public float GetRightPanelWidth()
    {
        return -1.0f;
    }

    /// <summary>
    /// job type needed to init for facilities
    /// </summary>
    public void ShowInfoForActor(Actor actor, JobType jobType)
    {
        m_jobType = jobType;
        ShowInfoForActor(actor);
    }

    /// <summary>
    /// The job type comes from an AirfieldResourceStorage component when there is one, which
    /// overrides a value set by the two-argument overload. With a null actor the previous storage
    /// and job type are kept, and shared data is still fetched. A non-null actor with no
    /// IResourceStorage logs an error and returns before any label changes.
    /// </summary>
    public void ShowInfoForActor(Actor actor)
    {
        if(actor != null) {
            AirfieldResourceStorage storage = actor.GetComponent<AirfieldResourceStorage>();
            if(storage != null) {
                m_jobType = storage.jobType;
            }
        }
        if(actor != null) {
            // The actor itself may implement IResourceStorage; otherwise a component on it is
            // used.
            m_resourceStorage = actor as IResourceStorage; 
            if(m_resourceStorage == null) {
                m_resourceStorage = actor.GetComponent<IResourceStorage>();
                if(m_resourceStorage == null) {
                    Debug.LogError("it is not a fuel storage");
                    return;
                }
            }
        }

        // Resolved here because ResourceUpdated, called below, reads measurement units from it.
        m_globalSettingsManager = DependencyResolver.Get<GlobalSettingsManager>();
        
        m_storageData = DependencyResolver.Get<ResourceStorageManager>().GetStorageData(m_jobType);
        
        m_buttonText.text = GetButtonText(m_jobType);
        m_nextDeliveriesText.text = GetNextDeliveryText(m_jobType);
        
        // Fills both gauges at once from the current shared values instead of waiting for the
        // first ResourceAmountUpdated event.
        ResourceUpdated(m_jobType, m_storageData.sharedAmount, m_storageData.sharedCapacity);

        UpdatePanel();
    }

    private string GetButtonText(JobType jobType) => string.Format(LocalizationManager.GetLocalized("OPEN_RESOURCE_MANAGMENT_WINDOW_STRING"), ResourceContractManager.GetDisplayResourceString(jobType));
    private string GetNextDeliveryText(JobType jobType) => string.Format(LocalizationManager.GetLocalized("NEXT_X_DELIVERIES_COUNT_STRING"), ResourceContractManager.GetDisplayResourceString(jobType));

    [SerializeField] private string m_headerTitle = "STORAGE";
    public string headerTitle => m_headerTitle;

    [SerializeField] private Sprite m_headerSprite;
    public Sprite headerSprite => m_headerSprite;
    
    /// <summary>
    /// Looks at the building's first facility and takes the first RegularJobs value, in enum order,
    /// that it supports. If none is supported, nothing is shown.
    /// </summary>
    public void ShowInfoForActor(Actor actor, int facilityIndex)
    {
        AirfieldFacilitiesBuilding facilitiesBuilding = actor as AirfieldFacilitiesBuilding;
        FacilityWithSlots facility = facilitiesBuilding.GetFacility(0);

        foreach (RegularJobs r in System.Enum.GetValues(typeof(RegularJobs)))
        {
            JobType type = JobType.CreateJobType(r);
            if (facility.IsSupportingJobType(type) == true)
            {
                ShowInfoForActor(actor, type);
                return;
            }
        }
    }


    public void SetAppearProgress(float progress)
    {
        
    }

    /// <summary>
    /// Needs the m_storageData set by ShowInfoForActor. Rows are rebuilt before the handlers are
    /// attached, so the panel is current even if no event fires.
    /// </summary>
    public void SubscribeForUpdate()
    {
        UpdateDeliveriesInfo();
        
        m_storageData.ResourceAmountUpdated += ResourceUpdated;
        ResourceContractManager resourceContractManager = DependencyResolver.Get<ResourceContractManager>(); 
        resourceContractManager.GetData(m_jobType).contractHasBeenChanged += ContractHasBeenChanged;
    }

    public void UnsubscribeFromUpdate()
    {
        // Must run while m_storageData is still the instance that was subscribed to; a
        // ShowInfoForActor in between would swap it.
        m_storageData.ResourceAmountUpdated -= ResourceUpdated;
        ResourceContractManager resourceContractManager = DependencyResolver.Get<ResourceContractManager>();
        ResourceContractManager.Data data = resourceContractManager.GetData(m_jobType);
        if(data != null) {
            data.contractHasBeenChanged -= ContractHasBeenChanged;
        }
    }

    /// <summary>
    /// A signed, changed or removed contract changes the delivery schedule, so rows and timers are
    /// rebuilt.
    /// </summary>
    private void ContractHasBeenChanged(ResourceContract contract, ContractChangeType changeType)
    {
        UpdateDeliveriesInfo();
        UpdatePanel();
    }
    public void UpdatePanel()
    {
        UpdateNextDeliveriesTimers();
    }

    public void ParentWindowActiveStatusChanged(bool active) {}

    /// <summary>
    /// Opens the resource management window for the job type this panel last showed.
    /// </summary>
    public void RefillNow()
    {
        UIController uiController = DependencyResolver.Get<UIController>();
        uiController.OpenResourceManagement(m_jobType);
    }

    #region DELIVERIES LEGACY

    private GlobalSettingsManager m_globalSettingsManager;
    /// <summary>
    /// Hides every pooled row, then fills rows in delivery order, creating rows only when the pool
    /// runs out. Example: with 3 pooled rows and 5 deliveries, rows 0–2 are reused and 2 new ones
    /// are instantiated and added. With 2 deliveries, rows 2–4 stay hidden.
    /// </summary>
    private void UpdateDeliveriesInfo()
    {
        foreach(ResourceSupplyDeliveryItem item in m_deliveryItems) {
            item.gameObject.SetActive(false);
        }

        int index = 0;
        foreach(ResourceStorageManager.DeliveryPart delivery in m_storageData.GetNextDeliveries(5)) {
            ResourceSupplyDeliveryItem item;
            if(index >= m_deliveryItems.Count) {
                item = Instantiate(m_nextPrefab);
                // The false argument keeps the prefab's local layout values when it is placed
                // under the container.
                item.transform.SetParent(m_nextDeliveryItemsContainer, false);
                m_deliveryItems.Add(item);
            } else {
                item = m_deliveryItems[index];
            }
            
            item.price.text = StringFormatHelper.ConvertToMoneyFormat(delivery.price);
            item.deliveryAmount.text = delivery.amount.ToString();
            item.gameObject.SetActive(true);
            index++;
        }

        UpdateNextDeliveriesTimers();
    }

    /// <summary>
    /// The type argument is not read; units and labels use m_jobType. Example: local amount 250,
    /// capacity 1000 and unit "L" give "250L/1000L" and a fill of 0.25.
    /// </summary>
    private void ResourceUpdated(JobType type, int sharedAmount, int sharedCapacity)
    {
        if(m_resourceStorage != null) {
            m_capacityFuel.text = $"{m_resourceStorage.GetAmount()}{m_globalSettingsManager.GetMeasurementUnitForJobType(m_jobType)}/{m_resourceStorage.capacity}{m_globalSettingsManager.GetMeasurementUnitForJobType(m_jobType)}";
            m_capacityProgress.fillAmount = m_resourceStorage.GetAmount() / (float)m_resourceStorage.capacity;
        }

        m_overalFuel.text = string.Format("{0}{2}/{1}{2}", sharedAmount, sharedCapacity, m_globalSettingsManager.GetMeasurementUnitForJobType(m_jobType));
        m_overalProgress.fillAmount = sharedAmount / (float)sharedCapacity;

        // Every amount change also rebuilds the delivery rows and their timers.
        UpdateDeliveriesInfo();
    }
    
    /// <summary>
    /// Walks the same GetNextDeliveries(5) sequence as the rebuild and matches rows by index. Hours
    /// include whole days: 1 day 3 h 20 min left shows 27 and 20. The bar is 1 − hours/24, so 6
    /// hours left gives 0.75. More than 24 hours gives a negative value, which Image.fillAmount
    /// clamps to 0.
    /// </summary>
    private void UpdateNextDeliveriesTimers()
    {
        var index = 0;
        
        // With no rows yet, for example before the first rebuild, there is nothing to update.
        if(m_deliveryItems.Count == 0)
            return;

        foreach(ResourceStorageManager.DeliveryPart delivery in m_storageData.GetNextDeliveries(5)) {
            ResourceSupplyDeliveryItem item = m_deliveryItems[index];
            
            var diff = delivery.deliveryBaseTime - TimeManager.Now;
            var hours = diff.Days * 24;

            item.deliveryTime.text = string.Format(LocalizationManager.GetLocalized("DELIVERY_TIME_LEFT_STRING"), diff.Hours + hours, diff.Minutes);
            item.progress.fillAmount = (float)(1.0 - (diff.TotalHours / 24.0));
            index++;
        }
    }

    #endregion

    /// <summary>
    /// Runs every frame so the countdowns and bars move between events.
    /// </summary>
    private void Update()
    {
        UpdateNextDeliveriesTimers();
    }
}
