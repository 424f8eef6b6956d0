/*
 * Lists resource amounts grouped by delivery status for one job type in a recycling scroll list,
 * and refreshes whenever the storage reports a change. Awake binds the list and fetches the
 * storage data for m_jobType; OnEnable redraws and subscribes, and OnDisable unsubscribes.
 */
using System.Linq;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;

public class ResourceStatusPanel : MonoBehaviour
{
    [SerializeField]
    ResourceStatusPanelItem m_contractItemPrefab;
    [SerializeField]
    ScrollRect m_contractScrollRect;

    SmartScrollList<ResourceStatusPanelItem> m_scrollHelper;
    System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, int>> m_sharedAmountByStatus;
    ResourceStorageManager.Data m_storageData;
    JobType m_jobType;

    /// <summary>
    /// Awake reads m_jobType to pick the storage data, so this has to be called before Awake runs;
    /// a later call changes the job type passed to items but not which storage is read.
    /// </summary>
    public void ShowWithJobType(JobType jobType)
    {
        m_jobType = jobType;
    }

    void Awake()
    {
        m_scrollHelper = new SmartScrollList<ResourceStatusPanelItem>(m_contractScrollRect,
            m_contractItemPrefab, DataProvider, SmartScrollList<ResourceStatusPanelItem>.Setup.Vertical, 0);
        m_storageData = DependencyResolver.Get<ResourceStorageManager>(true).GetStorageData(m_jobType);
    }

    void OnEnable()
    {
        UpdateView();
        m_storageData.ResourceAmountUpdated += ResourceAmountUpdated;

    }

    private void OnDisable()
    {
        m_storageData.ResourceAmountUpdated -= ResourceAmountUpdated;
    }

    void ResourceAmountUpdated(JobType jobType, int sharedAmount, int sharedCapacity)
    {
        UpdateView();
    }

    void UpdateView()
    {
        // Takes a snapshot list so DataProvider can index it by visible row; each entry's Key
        // selects the status settings and its Value is the amount shown.
        m_sharedAmountByStatus = m_storageData.GetSharedStatusAndAmount().ToList();
        m_scrollHelper.SetCount(m_sharedAmountByStatus.Count);
        m_scrollHelper.UpdateVisibleItems();
    }

    void DataProvider(int index, ResourceStatusPanelItem item)
    {
        var resourceStatusSettings = m_storageData.resourceStatusSettings[m_sharedAmountByStatus[index].Key];
        item.UpdateView(m_jobType, resourceStatusSettings.perUnitRate,
            LocalizationManager.GetLocalized("RESOURCE_STATUS_TITLE_" + resourceStatusSettings.deliveryStatusTitle),
            m_sharedAmountByStatus[index].Value);
    }
}
