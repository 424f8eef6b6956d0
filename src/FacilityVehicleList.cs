/*
 * Panel that lists the vehicles attached to one facility's parking, with occupancy, an upgrade
 * button priced at the next level, and hire controls. ShowVehicleList or ShowInfoForActor must run
 * first, because every refresh reads the stored parking and actor. UpdateData recomputes the
 * supported job types and matching staff settings and resizes the scroll list. It runs again after
 * each hire, upgrade or staff change event. The player's balance is cached from the finance
 * manager and kept current through the finance observer callbacks.
 */
using System.Collections.Generic;
using System.Linq;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public class FacilityVehicleList : MonoBehaviour, FacilityWindow.IFacilityInfoPanel, FinanceManager.IFinancesObserver
{
    [SerializeField] private TMP_Text m_parkingSize;
    [SerializeField] private Button m_addMoreSpace;
    [SerializeField] private TMP_Text m_upgradeCaption;
    [SerializeField] private ScrollRect m_infoScrollView;
    [SerializeField] private VehicleInfoListItem m_infoPrefab;
    [SerializeField] private CanvasGroup m_buttonGroup;
    [SerializeField] private GameObject m_infoPanel;
    [SerializeField] private GameObject m_buySomeVehiclesLabel;
    [SerializeField] private GameObject m_statsHeader;

    [SerializeField] private bool m_hideIfNoUnits;
    
    private SmartScrollList<VehicleInfoListItem> m_infoScroll;
    
    /// <summary>
    /// Level-0 load settings for each staff settings name, filled once in Awake. Names without
    /// settings are logged and left out, and UpdateShopItem then passes null.
    /// </summary>
    private Dictionary<string, LoadActor.Settings> m_loadSettings = new Dictionary<string, LoadActor.Settings>();

    private WorkersManager m_workersManager;
    private AirfieldStaffManager m_airfieldStaffManager;
    private CommandManager m_commandManager;

    /// <summary>
    /// Staff settings that match a supported job type and are listed in the parking's workersId.
    /// Rebuilt by each UpdateData.
    /// </summary>
    private List<Settings.StaffSettings> m_settingsList;

    /// <summary>
    /// Balance snapshot, refreshed by every UpdateData and by PlayerBalanceChanged, and handed to
    /// shop items.
    /// </summary>
    private float m_moneyOnAccount;

    private IVehicleParking m_parking;
    private Actor m_actor;

    [SerializeField] private string m_headerTitle = "VEHICLES";
    [SerializeField] private Sprite m_headerSprite;
    
    /// <summary>
    /// RegularJobs values that the current parking supports, reused when filling the purchase
    /// window.
    /// </summary>
    private List<JobType> m_jobTypes = new List<JobType>();

    private void Awake()
    {
        // The scroll list calls UpdateVehicleItem for each visible row index.
        m_infoScroll = new SmartScrollList<VehicleInfoListItem>(
            m_infoScrollView,
            m_infoPrefab,
            UpdateVehicleItem);

        m_workersManager = DependencyResolver.Get<WorkersManager>();
        m_airfieldStaffManager = DependencyResolver.Get<AirfieldStaffManager>();
        m_commandManager = DependencyResolver.Get<CommandManager>();

        m_addMoreSpace.onClick.AddListener(AddMoreSpaceToParking);

        var names = m_airfieldStaffManager.staffSettings.Keys.ToArray();
        var loadActorManager = DependencyResolver.Get<LoadActor.Manager>();
        foreach (var name in names)
        {
            var levelSettings = loadActorManager.GetLevelsFor("Staff", name);
            if (levelSettings != null)
            {
                // Takes the first element of the entry for level 0, 0 under the "Staff" category.
                var loadSettings = levelSettings.GetLevel(0, 0).Item1;
                m_loadSettings.Add(name, loadSettings);
            }
            else
            {
                Debug.LogWarning("no load actor settings for " + name);
            }
        }
    }

    private void OnEnable()
    {
        // Subscribed only while enabled, so staff changes made while the panel is hidden are not
        // shown until UpdateData runs again.
        m_airfieldStaffManager.staffHasBeenRemovedOrPurchased += StaffHasBeenRemovedOrPurchased;
    }

    private void OnDisable()
    {
        m_airfieldStaffManager.staffHasBeenRemovedOrPurchased -= StaffHasBeenRemovedOrPurchased;
    }

    private void StaffHasBeenRemovedOrPurchased(AirfieldStaff airfieldstaff, IVehicleParking oldParking,
        IVehicleParking newParking)
    {
        UpdateData();
    }

    public void ShowVehicleList(Actor actor, IVehicleParking parking)
    {
        m_actor = actor;
        m_parking = parking;
        UpdateData();
    }

    private void UpdateData()
    {
        // Requires m_parking to have been set by ShowVehicleList.
        var parkingLevel = m_parking.level;
        var parkingSetting = m_parking.settings;

        // The upgrade button appears only below maxLevel. Its caption is the second item of the
        // next level's data: at level 1 of max 3, the price comes from GetData(2).
        m_addMoreSpace.gameObject.SetActive(parkingSetting.maxLevel > parkingLevel);
        if (parkingSetting.maxLevel > parkingLevel)
        {
            m_upgradeCaption.text = string.Format("${0}", parkingSetting.GetData(parkingLevel + 1).Item2);
        }

        // Occupied over capacity, e.g. 3/5.
        m_parkingSize.text = string.Format("{0}/{1}", m_parking.spaceOccupied, m_parking.capacity);

        m_moneyOnAccount = DependencyResolver.Get<FinanceManager>().playerBalance;

        m_jobTypes.Clear();
        var jobTypes = System.Enum.GetValues(typeof(RegularJobs));
        foreach (RegularJobs jobType in jobTypes)
        {
            var type = JobType.CreateJobType(jobType);
            if (m_parking.IsSupportingJobType(type))
            {
                m_jobTypes.Add(type);
            }
        }

        m_settingsList =
            m_airfieldStaffManager.GetStaffSettingsByJobTypes(m_jobTypes)
                .Where(ss => m_parking.settings.workersId.Contains(ss.name)).ToList();

        // With m_hideIfNoUnits set and no matching staff settings, the panel is deactivated and
        // the list is not refreshed. Deactivation also runs OnDisable, which drops the staff event
        // subscription.
        if (m_hideIfNoUnits)
        {
            if (m_settingsList.Count == 0)
            {
                gameObject.SetActive(false);
                return;
            }
            else
            {
                gameObject.SetActive(true);
            }
        }

        // Rows follow the attached vehicles, not m_settingsList. With zero vehicles, the
        // empty-state label replaces the stats header.
        m_infoScroll.SetCount(m_parking.attachedVehiclesCount);
        m_infoScroll.UpdateVisibleItems();

        m_buySomeVehiclesLabel.SetActive(m_parking.attachedVehiclesCount == 0);
        m_statsHeader.SetActive(m_parking.attachedVehiclesCount != 0);
    }

    private void UpdateShopItem(int index, ref VehicleShopListItem item)
    {
        var vehicle = m_settingsList[index];

        // Counts attached vehicles whose settingsId equals this entry's name.
        var countOfActiveStaff = m_parking.attachedVehicles.Count(x => (x as AirfieldStaff).settingsId == vehicle.name);
        // The fee is 24 times the adjusted salary, e.g. a salary of 50 gives 1200.
        var monthlyFee = m_airfieldStaffManager.GetAdjustedSalary(vehicle) * 24;

        if (m_loadSettings.TryGetValue(vehicle.name, out var loadSettings))
        {
            item.ShowVehicle(vehicle, monthlyFee, loadSettings, countOfActiveStaff, m_moneyOnAccount,
                NumberChangedForSettings);
        }
        else
        {
            item.ShowVehicle(vehicle, monthlyFee, null, countOfActiveStaff, m_moneyOnAccount, NumberChangedForSettings);
        }
    }

    private void UpdateVehicleItem(int index, VehicleInfoListItem item)
    {
        var vehicle = m_parking.attachedVehiclesList[index];
        // The vehicle is converted to AirfieldStrategyStaff with as, so other vehicle types arrive
        // as null.
        item.ShowVehicle(vehicle as AirfieldStrategyStaff, NumberChangedForSettings);
    }

    /// <summary>
    /// Only an added unit issues a HireAirfieldStaffCommand for this parking. In every case the
    /// list is rebuilt afterwards.
    /// </summary>
    private void NumberChangedForSettings(string settingsId, bool added)
    {
        if (added)
        {
            var command = new HireAirfieldStaffCommand(settingsId, m_parking.id);
            m_commandManager.CheckAndExecute(command);
        }

        UpdateData();
    }

    private void AddMoreSpaceToParking()
    {
        SoundManager.mainAudio.PlaySound("Play_Buy_Item");

        var command = new UpgradeFacilityParkingCommand(m_parking);
        m_commandManager.CheckAndExecute(command);

        // Rereads level, capacity and the next price from the parking after the upgrade command.
        UpdateData();
    }

    #region Facility Info

    public void ShowInfoForActor(Actor actor, int facilityIndex)
    {
        var facility = FacilitiesManager.GetFacility(actor, facilityIndex);
        // The facility's parking is converted to VirtualParking with as before it is shown.
        ShowVehicleList(actor, facility.parking as VirtualParking);
    }

    #endregion

    #region Facility Stats Observer

    public void SubscribeForUpdate()
    {
        ObserversManager<FinanceManager.IFinancesObserver>.Add(this);
    }

    public void UnsubscribeFromUpdate()
    {
        ObserversManager<FinanceManager.IFinancesObserver>.Remove(this);
    }

    /// <summary>
    /// Reactivation refreshes an already open purchase window; deactivation does nothing.
    /// </summary>
    public void ParentWindowActiveStatusChanged(bool active)
    {
        if (active)
        {
            UpdateShopPanelIfActive();
        }
    }

    #endregion

    #region IFinanceManagerObserver

    public void PlayerBalanceChanged(float newBalance)
    {
        m_moneyOnAccount = newBalance;
    }

    public void PlayerRatingChanged(float newRating)
    {
    }

    public void WorkflowChanged(int workFlowCost, int currentWorkFlow)
    {
    }

    public void NewPaymentOrIncome(float value, string category, bool silent)
    {
    }
    public void NewPaymentOrIncome(float value, string category)
    {
        
    }

    #endregion

    #region Purchase Window

    public void ShowShopPanel()
    {
        string name = "VehiclePurchase";
        SoundManager.mainAudio.PlaySound("Play_WindowOpen_Small");

        WindowManager windowManager = DependencyResolver.Get<UIController>().windowManager;

        // Reuses the open purchase window of this name or opens a new one, then fills it with the
        // current job types, parking and the actor's object editor.
        var panel = windowManager.IsWindowsActive<VehiclePurchaseWindow>(name);
        if (panel == null)
        {
            panel = windowManager.OpenInternalWindow<VehiclePurchaseWindow>(name);
        }

        var editor = m_actor.GetComponent<ObjectEditorLink>();
        panel.UpdateView(m_jobTypes, m_parking, editor.objectEditor);
    }

    /// <summary>
    /// Like ShowShopPanel, but it touches the window only if it is already open and plays no sound.
    /// </summary>
    private void UpdateShopPanelIfActive()
    {
        string name = "VehiclePurchase";

        WindowManager windowManager = DependencyResolver.Get<UIController>().windowManager;
        var panel = windowManager.IsWindowsActive<VehiclePurchaseWindow>(name);
        if (panel != null)
        {
            var editor = m_actor.GetComponent<ObjectEditorLink>();
            panel.UpdateView(m_jobTypes, m_parking, editor.objectEditor);
        }
    }

    #endregion

    #region IFacilityInfoPanel implementation

    public string headerTitle => m_headerTitle;

    public Sprite headerSprite => m_headerSprite;

    #endregion
}
