/*
 * Shows a fuel station: an AirfieldFacilitiesBuilding, the pump count of its selected facility
 * (index 0, since this file never changes it), one row per slot and a boost purchase button. Pump
 * rows are pooled. They are created on demand, reused on later redraws, and all hidden before each
 * refresh, so only the current slots show. Awake fetches the shared TransferFuel storage data, and
 * changes in its amount redraw only the pump rows. The upgrade button buys the facility's current
 * boost through an UpgradeFacilityCommand and then redraws the whole panel.
 */
using System.Collections.Generic;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class FuelStationInfoPanel : MonoBehaviour, ObjectWindow.IActorInfoPanel
{
    [SerializeField] private TMP_Text m_pumpNumberText;
    [SerializeField] private FuelStationPumpItem m_pumpItemPrefab;
    [SerializeField] private TMP_Text m_level;
    [SerializeField] private TMP_Text m_upgradeText;
    [SerializeField] private Button m_upgradeButton;

    private ResourceStorageManager.Data             m_resourceStorageData   = default;
    private List<FuelStationPumpItem>               m_fuelPumps             = new List<FuelStationPumpItem>();
    private AirfieldFacilitiesBuilding                 m_fuelStation           = default;
    private int                                     m_currentSelectedFacility = default;
    private System.Action<bool, FacilityWindow.IFacilityInfoPanel> m_showHideCallback = default;
    /// <summary>
    /// This job type keys the shared storage data fetched in Awake; SubscribeForUpdate and
    /// UnsubscribeFromUpdate use that same object.
    /// </summary>
    private JobType jobType = JobType.CreateJobType(RegularJobs.TransferFuel);

    private void Awake()
    {
        m_resourceStorageData   = DependencyResolver.Get<ResourceStorageManager>().GetStorageData(jobType);
        m_upgradeButton.onClick.AddListener(OnUpgrade);
        Debug.Log("OPEN FUEL STATION");
    }

    public ObjectWindow objectWindow { get; set; }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = -1f;
        return true;
    }

    public float GetRightPanelWidth()
    {
        return -1f;
    }

    public void ShowInfoForActor(Actor actor)
    {
        m_fuelStation = actor as AirfieldFacilitiesBuilding;

        if(m_fuelStation == null)
        {
            Debug.LogError("it is not a fuel station");
            return;
        }

        UpdatePanel();
    }

    public void SubscribeForUpdate()
    {
        m_resourceStorageData.ResourceAmountUpdated += FuelAmountUpdated;
    }

    public void UnsubscribeFromUpdate()
    {
        m_resourceStorageData.ResourceAmountUpdated -= FuelAmountUpdated;
    }

    public void UpdatePanel()
    {
        // Needs a successful ShowInfoForActor, because it dereferences m_fuelStation.
        FacilityWithSlots facility = m_fuelStation.GetFacility(m_currentSelectedFacility);
        ShowBoost(facility);
        m_pumpNumberText.text = string.Format(LocalizationManager.GetLocalized("FUEL_STATION_PUMPS_COUNT_STRING"), facility.slotsContainer.slotsCount);

        // Hiding every pooled row first keeps surplus rows out of view. For example, with 5 pooled
        // rows and 3 slots, rows 3 and 4 stay hidden.
        foreach (FuelStationPumpItem item in m_fuelPumps)
        {
            item.gameObject.SetActive(false);
        }

        UpdateFuelPumps();
    }

    public void UpdateFuelPumps()
    {
        FacilityWithSlots facility   = m_fuelStation.GetFacility(m_currentSelectedFacility);

        for (int i = 0; i < facility.slotsContainer.slotsCount; i++)
        {
            FuelStationPumpItem fuelPump = null;

            // The pool grows by one row per missing index, and rows are never destroyed here.
            if(i >= m_fuelPumps.Count)
            {
                fuelPump = Instantiate(m_pumpItemPrefab);
                m_fuelPumps.Add(fuelPump);
            }
            else
            {
                fuelPump = m_fuelPumps[i];
            }

            fuelPump.gameObject.SetActive(true);
            // Passing false keeps the row's local layout values instead of its world position when
            // it moves under this panel.
            fuelPump.transform.SetParent(this.transform, false);
            
            BaseSlot slot = facility.slotsContainer.GetSlot(i);
            // A free slot passes a null vehicle; the row number shown is the slot index plus one.
            ILoadingVehicle vehicle = slot.busy ? slot.jobPart.vehicle : null;

            fuelPump.UpdateView(i + 1, vehicle);
        }
    }

    private void ShowBoost(FacilityWithSlots facility)
    {
        FinanceManager financeManager = DependencyResolver.Get<FinanceManager>();

        // With no current boost the button is hidden. Otherwise it shows the activation price with
        // a $ prefix and is clickable only when the player can afford it.
        LoadActor.BoostConfig boost = facility.currentBoost;

        if (boost != null)
        {
            m_upgradeText.text = string.Format("${0}", boost.priceActivate.ToString());
            m_upgradeButton.interactable = financeManager.CanBuyItemWithCost(boost.priceActivate);
            m_upgradeButton.gameObject.SetActive(true);
        }
        else
        {
            m_upgradeButton.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Shows the next-level price when GetNextLevelPrice reports that one exists, using the same
    /// affordability rule. The level label is shown only at level 0 with a next level available,
    /// and then reads 1.
    /// </summary>
    private void ShowUpgrade(AirfieldFacilitiesBuilding building, int currentFacility)
    {
        FacilityWithSlots facility = building.GetFacility(currentFacility);
        FinanceManager financeManager = DependencyResolver.Get<FinanceManager>();

        int price = 0;

        bool shouldShowButton;
        // The assignment keeps the result of GetNextLevelPrice for the level check below.
        if (shouldShowButton = building.GetNextLevelPrice(currentFacility, out price))
        {
            m_upgradeText.text = string.Format("${0}", price.ToString());
            m_upgradeButton.interactable = financeManager.CanBuyItemWithCost(price);
            m_upgradeButton.gameObject.SetActive(true);
            
        }
        else
        {
            m_upgradeButton.gameObject.SetActive(false);
        }

        int level = facility.entity.level;
        // Level + 1 as max
        if (level == 0 && shouldShowButton)
        {
            m_level.gameObject.SetActive(true);
            m_level.text = (level + 1).ToString();
        }
        else
        {
            m_level.gameObject.SetActive(false);
        }
    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
    }

    /// <summary>
    /// The storage arguments are ignored. Only the pump rows are redrawn, so the boost button's
    /// affordability is not re-checked here.
    /// </summary>
    void FuelAmountUpdated(JobType jobType, int sharedFuel, int sharedCapacity)
    {
        UpdateFuelPumps();
    }

    void OnUpgrade()
    {
        ICommand command = new UpgradeFacilityCommand(m_fuelStation.GetFacility(m_currentSelectedFacility));
        // CheckAndExecute makes the check-then-run decision itself; the panel is redrawn whether
        // or not the command ran.
        DependencyResolver.Get<CommandManager>().CheckAndExecute(command);

        UpdatePanel();
    }
}
