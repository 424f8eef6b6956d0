/*
 * Lists the vehicles that can be bought for one facility's parking. The public UpdateView must be
 * called before any refresh. It keeps staff settings that match the job types and are listed in
 * the parking's workersId, subscribes to the facility editor's start and stop events, and
 * refreshes. Each refresh keeps only settings the LockManager reports as available, resizes the
 * scroll list, and fills the header, status icon and upgrade button. DataProvider hands each
 * visible row its settings through Setup. Staff purchase and removal events, received while the
 * window is enabled, trigger a full refresh.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Settings;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;

public class VehiclePurchaseWindow : Window, IObjectInfoWindow
{
    [SerializeField] private ScrollRect m_scrollRect;

    [SerializeField] private VehiclePurchaseItem m_itemPrefab;

    /// <summary>
    /// Created in Awake with DataProvider as its callback for filling rows.
    /// </summary>
    private SmartScrollList<VehiclePurchaseItem> m_scrollHelper;

    private AirfieldStaffManager m_staffManager;

    /// <summary>
    /// All candidates for the current parking. m_availableStaffSettings is the unlocked subset,
    /// rebuilt on every refresh, and its indices match scroll rows.
    /// </summary>
    private List<StaffSettings> m_airfieldStaffSettings;

    private List<StaffSettings> m_availableStaffSettings = new List<StaffSettings>();
    
    private ObjectEditor m_facilityEditor;

    [SerializeField] private Image m_objectIcon;
    [SerializeField] private Image m_statusImage;
    [SerializeField] private SpriteListObject m_statusTextures;
    [SerializeField] private TMP_Text m_facilityName;
    [SerializeField] private TMP_Text m_parkingSize;
    
    [Header("Parking upgrade")]
    [SerializeField] private Button m_parkingUpgrade;
    [SerializeField] private TMP_Text m_upgradePrice;

    private ObjectStatus m_objectStatus;

    private IVehicleParking m_parking;

    private CommandManager m_commandManager;

    private void Awake()
    {
        m_commandManager = DependencyResolver.Get<CommandManager>();
        m_staffManager = DependencyResolver.Get<AirfieldStaffManager>();
        m_scrollHelper = new SmartScrollList<VehiclePurchaseItem>(m_scrollRect, m_itemPrefab, DataProvider);
        m_parkingUpgrade.onClick.AddListener(AddMoreSpaceToParking);
    }

    private void OnDestroy()
    {
        // The editor is set only by the public UpdateView, so it is null if the window was never
        // filled.
        if (m_facilityEditor != null)
        {
            m_facilityEditor.hasBeenStartedEvent -= ObjectStatusHasBeenChanged;
            m_facilityEditor.hasBeenStoppedEvent -= ObjectStatusHasBeenChanged;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        m_staffManager.staffHasBeenRemovedOrPurchased += StaffHasBeenRemovedOrPurchased;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        m_staffManager.staffHasBeenRemovedOrPurchased -= StaffHasBeenRemovedOrPurchased;
    }

    private void StaffHasBeenRemovedOrPurchased(DrateLix.Game.Staff.AirfieldStaff staff,
        IVehicleParking oldParking,
        IVehicleParking newParking)
    {
        // A purchase or removal changes the occupancy shown in the header and the rows' counts and
        // buttons.
        UpdateView();
        m_scrollHelper.UpdateVisibleItems();
    }

    public void UpdateView(List<JobType> jobTypes, IVehicleParking parking, ObjectEditor objectEditor)
    {
        m_parking = parking;
        m_facilityEditor = objectEditor;
        m_airfieldStaffSettings = m_staffManager.GetStaffSettingsByJobTypes(jobTypes).Where(ss => parking.settings.workersId.Contains(ss.name)).ToList();

        // These handlers are removed only in OnDestroy.
        m_facilityEditor.hasBeenStartedEvent += ObjectStatusHasBeenChanged;
        m_facilityEditor.hasBeenStoppedEvent += ObjectStatusHasBeenChanged;
        
        UpdateView();
    }

    private void AddMoreSpaceToParking()
    {
        // The sound plays before the check, and the view refreshes whether or not the command ran,
        // showing the new level and price.
        SoundManager.mainAudio.PlaySound("Play_Buy_Item");
        UpgradeFacilityParkingCommand command = new UpgradeFacilityParkingCommand(m_parking);
        m_commandManager.CheckAndExecute(command);
        UpdateView();
    }

    private void UpdateView()
    {
        UpdateAvailableStaff();
        
        Sprite realItemIcon = ObjectInfoPanelDataCreator.GetItemIcon(m_facilityEditor.entity.settingsId);
        m_objectIcon.sprite = realItemIcon;
        // Strips the "(Clone)" suffix Unity appends to instantiated object names.
        m_facilityName.text = m_facilityEditor.gameObject.name.Replace("(Clone)", "");
        // Example text: "3/5" for three occupied spaces out of five.
        m_parkingSize.text = $"{m_parking.spaceOccupied}/{m_parking.capacity}";
        
        DetermineObjectStatus();
        UpdateStatusControls();

        int currentParkingLevel = m_parking.level;
        var settings = m_parking.settings;
        // The upgrade button shows only below the maximum level, priced from Item2 of the next
        // level's data. Example: at level 1 of 3 it shows the level 2 price; at level 3 it is
        // hidden and the price text is left unchanged.
        m_parkingUpgrade.gameObject.SetActive(settings.maxLevel > currentParkingLevel);
        if (settings.maxLevel > currentParkingLevel)
        {
            m_upgradePrice.text = $"${settings.GetData(currentParkingLevel + 1).Item2}";
        }
    }

    private void UpdateStatusControls()
    {
        // The status enum value indexes the sprite list, so the list order must match the
        // ObjectStatus order.
        Sprite statusImage = m_statusTextures.m_items[(int)m_objectStatus].sprite;
        m_statusImage.sprite = statusImage;
    }

    private void DetermineObjectStatus()
    {
        // Stopped takes precedence over Stopping. Anything else counts as Open.
        m_objectStatus = m_facilityEditor.IsStopped()
            ? ObjectStatus.Stopped
            : (m_facilityEditor.IsStopping() ? ObjectStatus.Stopping : ObjectStatus.Open);
    }

    private void ObjectStatusHasBeenChanged(IStoppableObject terminalObject)
    {
        DetermineObjectStatus();
        UpdateStatusControls();
    }

    public void OpenFacilityWindow()
    {
        var uiController = DependencyResolver.Get<UIController>();
        uiController.windowManager.OpenObjectWindow(m_facilityEditor);
    }

    private void UpdateAvailableStaff()
    {
        m_availableStaffSettings.Clear();
        var lockManager = DependencyResolver.Get<LockManager>();
        for (int i = 0; i < m_airfieldStaffSettings.Count; i++)
        {
            string itemKey = m_airfieldStaffSettings[i].name;
            // Availability is checked under the "Vehicle" category, using the settings name as the
            // key.
            if (lockManager.IsItemAvailable("Vehicle", itemKey))
            {
                m_availableStaffSettings.Add(m_airfieldStaffSettings[i]);
            }
        }

        // The count is set before visible rows update, so row indices stay within the rebuilt
        // list.
        m_scrollHelper.SetCount(m_availableStaffSettings.Count);
        m_scrollHelper.UpdateVisibleItems();
    }

    private void DataProvider(int index, VehiclePurchaseItem item)
    {
        StaffSettings vehicle = m_availableStaffSettings[index];
        item.Setup(m_parking, vehicle, index);
    }

    private void LoanHasBeenChanged(Loan loan, LoansManager.ContractChangeType contractChangeType)
    {
        UpdateView();
    }

    public override bool ShouldCloseWindow()
    {
        return true;
    }

    public override void WindowStatusChanged(bool isActive)
    {
        
    }

    public override void WindowWillBeClosed()
    {
        
    }

    /// <summary>
    /// Accepts any object and reports showing it; the content comes only from UpdateView.
    /// </summary>
    public bool ShowInfoFor(IClickableObject obj)
    {
        return true;
    }

    public bool IsShowingInfoFor(IClickableObject obj)
    {
        return true;
    }

    /// <summary>
    /// Uses activeSelf, so only this GameObject's own flag counts, not its parents'.
    /// </summary>
    public bool isClosed => !gameObject.activeSelf;
}
