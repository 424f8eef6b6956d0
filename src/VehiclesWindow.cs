/*
 * Shows the airfield's vehicles grouped by parking building, alongside a shop panel for hiring new
 * vehicles. Awake resolves the managers, builds one filter button per unlocked vehicle type and
 * creates two recycled scroll lists. Their data providers read m_filteredAirfieldStaff and
 * m_availableStaffSettings by index. UpdateData is the central refresh for the garage list, the
 * "All Parkings" total, the type counters and the filtered table. Staff events, parking building
 * events and parking selection all call it. selectedParkings, kept in step with GarageListItem
 * callbacks, decides which vehicles are listed and which parking a hire command targets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AK.Wwise;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.Extensions;
using UnityEngine.UI;

/// <summary>
/// Acting as the item delegate lets every GarageListItem ask CanChangeSelectedState before
/// changing. It then reports through SelectedStateChanged.
/// </summary>
public class VehiclesWindow : Window, GarageListItem.IGarageListItemDelegate
{
    /// <summary>
    /// The same category is used to query which vehicle types are unlocked and to subscribe to
    /// unlock changes.
    /// </summary>
    public const string kVehicleLockCategory = "Vehicle";
    
    /// <summary>
    /// Groups the detail panel widgets for the selected shop entry; ItemSelected fills them.
    /// </summary>
    [Serializable]
    private class VehicleShopWindow
    {
        public TextMeshProUGUI selectedVehicleName;
        public Image selectedVehicleImage;
        public GameObject selectedVehicleOccupancy;
        public TextMeshProUGUI selectedVehiclePurchaseCost;
        public TextMeshProUGUI selectedVehicleSlotsInfo;
        public TextMeshProUGUI selectedVehicleDailyCost;
        public Button purchaseButton;
        public TextMeshProUGUI selectedVehiclePurchaseButtonLabel;
    }

    [SerializeField]
    private GameObject m_garageListItemPrefab;
    
    [SerializeField]
    private VehiclesTableItem m_vehicleTableItemPrefab;

    [SerializeField]
    private GarageListItem m_allGaragesItem;

    [SerializeField]
    private VehiclesFilterItem m_vehicleFilterItemPrefab;
    
    [SerializeField]
    private VehiclesShopItem m_vehicleShopItemPrefab;

    [SerializeField]
    private GameObject m_vehiclesContainer;

    [SerializeField]
    private GameObject m_vehiclesFilter;

    [SerializeField]
    private GameObject m_garagesList;
    
    [SerializeField]
    private ScrollRect m_vehiclesScrollRect;
    
    [SerializeField]
    private ScrollRect m_vehicleShopScrollRect;

    /// <summary>
    /// Keyed by staff settings name. Only types unlocked when Awake runs get a label, so
    /// UpdateVehicleCounters updates just those.
    /// </summary>
    private Dictionary<string, TMP_Text> m_vehicleCounters = new Dictionary<string, TMP_Text>();

    /// <summary>
    /// An empty list means "all parkings". Both selection paths clear it before adding, so it ends
    /// up holding one parking.
    /// </summary>
    public List<IVehicleParking> selectedParkings { get; private set; }

    SmartScrollList<VehiclesTableItem> m_vehiclesSmartScrollList;
    private SmartSelectableScrollList<VehiclesShopItem> m_vehiclesShopSmartScrollList;

    /// <summary>
    /// VehiclesTableDataProvider indexes this list, so its Count is pushed to the table scroll list
    /// each time it is recomputed.
    /// </summary>
    List<AirfieldStaff> m_filteredAirfieldStaff;

    /// <summary>
    /// Rebuilt by UpdateGarageList; ResetSelectedGarages and SelectParking search it by building.
    /// </summary>
    private List<GarageListItem> m_currentParkingListItems;

    AirfieldBuildingsManager m_airfieldBuildingsManager;
    AirfieldStaffManager m_airfieldStaffManager;
    CommandManager m_commandManager;

    /// <summary>
    /// Snapshot of every staff setting taken in Awake; its order fixes the indices used by the
    /// filter buttons.
    /// </summary>
    List<Settings.StaffSettings> m_airfieldStaffSettings;
    /// <summary>
    /// Unlocked subset of the settings above. Shop item indices, including those passed to
    /// ItemSelected, point into this list.
    /// </summary>
    List<Settings.StaffSettings> m_availableStaffSettings;

    #region VehicleShop 

    [SerializeField]
    private GameObject m_vehicleShop;
    
    [SerializeField]
    private GameObject m_vehicleButtonLabel;
    
    [SerializeField]
    private Image m_vehicleButtonImage;

    /// <summary>
    /// Captured in Awake before EnableVehicleShopButton can overwrite it, so a disabled button can
    /// restore it.
    /// </summary>
    private string m_vehicleButtonDisabledToolTip;

    [SerializeField]
    private GameObject m_vehicleShopButton;

    [SerializeField]
    private GameObject m_noParkingsPanel;

    [SerializeField]
    private FilterView m_vehicleFilter;

    [SerializeField]
    private GameObject m_parkingsBar;

    //Window that opens when we want to buy a new vehicle
    [SerializeField]
    private VehicleShopWindow m_vehicleShopWindow;

    /// <summary>
    /// Set by ItemSelected and hired by PurchaseSelectedItem.
    /// </summary>
    private Settings.StaffSettings m_selectedItemInShop;

    #endregion //VehicleShop

    /// <summary>
    /// First depot index that gets a list item in UpdateGarageList; at its default of 0 every
    /// parking is listed.
    /// </summary>
    private int m_parkingOffset;
    /// <summary>
    /// Base height for the growth applied in UpdateVehiclesList, read once in Awake before any
    /// resizing.
    /// </summary>
    private float defaultWindowHeight;

    [SortEnum]
    public enum SortVariants
    {
        /// <summary>
        /// This key is registered for the vehicle-type filter in Awake: it compares settings
        /// indices, not names.
        /// </summary>
        airfieldName, 
        garage
    }

    /// <summary>
    /// Built with UpdateVehicles as its callback and handed to m_vehicleFilter as that view's
    /// delegate.
    /// </summary>
    private SortFilter<AirfieldStaff, SortVariants> m_sortFilter;

    #region Overrides

    /// <summary>
    /// Order matters: the filter object must exist before SetDelegate and AddFilter. Both scroll
    /// lists must exist before UpdateAvailableStaff sizes the shop.
    /// </summary>
    private void Awake()
    {
        #region VehicleShop

        m_vehicleButtonDisabledToolTip = m_vehicleShopButton.GetComponent<ToolTipDescription>().title;
        
        #endregion //VehicleShop
    
        // The "All Parkings" item starts selected because an empty selectedParkings already means
        // all parkings.
        m_allGaragesItem.garageListItemDelegate = this;
        
        selectedParkings = new List<IVehicleParking>();
        
        m_currentParkingListItems = new List<GarageListItem>();

        m_allGaragesItem.selected = true;

        m_sortFilter = new SortFilter<AirfieldStaff, SortVariants>(UpdateVehicles);

        #region ComponentInit
        m_commandManager = DependencyResolver.Get<CommandManager>();
        m_airfieldBuildingsManager = DependencyResolver.Get<AirfieldBuildingsManager>();
        m_airfieldStaffManager = DependencyResolver.Get<AirfieldStaffManager>();

        // The list recycles row instances and calls the data provider with a row index to fill
        // each visible one.
        m_vehiclesSmartScrollList = new SmartScrollList<VehiclesTableItem>(
            targetScrollRect: m_vehiclesScrollRect,
            prefab: m_vehicleTableItemPrefab,
            dataProvider: VehiclesTableDataProvider
        );

        // Configured for single selection with no empty selection; ItemSelected receives the
        // changes.
        m_vehiclesShopSmartScrollList = new SmartSelectableScrollList<VehiclesShopItem>(
            targetScrollRect: m_vehicleShopScrollRect,
            prefab: m_vehicleShopItemPrefab,
            dataProvider: VehicleShopDataProvider,
            allowMultipleSelection: false,
            allowEmptySelection: false
        );
        // Staff events are bound for the object's whole lifetime and released in OnDestroy.
        // Building events follow OnEnable and WindowWillBeClosed instead.
        m_airfieldStaffManager.staffHasBeenRemovedOrPurchased += StaffHasBeenRemovedOrPurchased;
        #endregion //ComponentInit

        // Copies the dictionary's values into a list so they can be addressed by index.
        m_airfieldStaffSettings = new List<Settings.StaffSettings>(m_airfieldStaffManager.staffSettings.Values);
        m_availableStaffSettings = new List<Settings.StaffSettings>();

        m_vehicleFilter.SetDelegate(m_sortFilter);

        // A local, captured by the filter lambda below, so it outlives Awake. It maps settings
        // name to index in m_airfieldStaffSettings, and Dictionary.Add throws on a repeated name.
        Dictionary<string, int> m_settingsToIndex = new Dictionary<string, int>();

        LockManager lockManager = DependencyResolver.Get<LockManager>();
        // Unlock changes only refresh the shop contents; filter buttons and counters created below
        // are not rebuilt.
        lockManager.AddLockerListener(kVehicleLockCategory, VehiclesLockerListener);
        for (int i = 0; i < m_airfieldStaffSettings.Count; i++)
        {
            string settingsId = m_airfieldStaffSettings[i].name;
            m_settingsToIndex.Add(settingsId, i);
            // Each button is registered under its settings index i, so the values the filter later
            // receives are settings indices.
            if (lockManager.IsItemAvailable(kVehicleLockCategory, settingsId))
            {
                VehiclesFilterItem wfi =
                    Instantiate(m_vehicleFilterItemPrefab, Vector3.zero, Quaternion.identity, m_vehiclesContainer.transform);
                m_vehicleFilter.AddButton(i, wfi.button);
                m_vehicleCounters.Add(settingsId, wfi.number);
                
                Image icon = wfi.GetComponent<Image>(); 
                    icon.sprite = ResourceLoader.Load<Sprite>(m_airfieldStaffSettings[i].iconFileName);
                icon.SetNativeSize();
                    // Halves the native size, for example a 64x48 sprite ends up 32x24.
                    icon.rectTransform.sizeDelta = icon.rectTransform.sizeDelta * 0.5f;
            }
        } 
        
        // A vehicle passes when its type's index is among the chosen values. The count given is
        // the total number of settings, including locked ones.
        m_sortFilter.AddFilter(SortVariants.airfieldName,
            delegate(AirfieldStaff c, List<int> vals)
            {
                return vals.Contains(m_settingsToIndex[c.settingsId]);
            }, m_settingsToIndex.Count);

        m_vehiclesShopSmartScrollList.itemSelected += ItemSelected;

        // Read before UpdateVehiclesList ever resizes the window.
        defaultWindowHeight = ((RectTransform) this.transform).sizeDelta.y;
        
        UpdateAvailableStaff();
    }

    void VehiclesLockerListener(string lockerName, bool unlocked)
    {
        UpdateAvailableStaff();
    }

    /// <summary>
    /// Rebuilds the unlocked list in the same order as m_airfieldStaffSettings, then resizes the
    /// shop list and refreshes its visible rows.
    /// </summary>
    void UpdateAvailableStaff()
    {
        m_availableStaffSettings.Clear();
        LockManager lockManager = DependencyResolver.Get<LockManager>();
        for (int i = 0; i < m_airfieldStaffSettings.Count; i++)
        {
            string settingsId = m_airfieldStaffSettings[i].name;
            if (lockManager.IsItemAvailable(kVehicleLockCategory, settingsId))
            {
                m_availableStaffSettings.Add(m_airfieldStaffSettings[i]);
            }
        }
        
        m_vehiclesShopSmartScrollList.SetCount(m_availableStaffSettings.Count);
        m_vehiclesShopSmartScrollList.UpdateVisibleItems();
    }

    /// <summary>
    /// Sort/filter callback; UpdateVehiclesList applies the filter again and refreshes the table
    /// and window size.
    /// </summary>
    void UpdateVehicles()
    {
        m_filteredAirfieldStaff = m_sortFilter.Apply(GatherSelectedAirfieldStaff(GetDepotBuildings()));
        UpdateVehiclesList(GetDepotBuildings());
    }

    private void UpdateVehicleCounters()
    {
        foreach (var pair in m_vehicleCounters)
        {
            int c = m_airfieldStaffManager.GetStaffCountBySettingsId(pair.Key);
            // A zero count leaves the label blank rather than showing "0".
            pair.Value.text = c == 0 ? string.Empty : c.ToString();
        }
    }

    /// <summary>
    /// These subscriptions are removed in WindowWillBeClosed rather than OnDisable.
    /// </summary>
    protected override void OnEnable()
    {
        base.OnEnable();
        m_airfieldBuildingsManager.buildingPurchasedDelegate += BuildingPurchasedDelegate;
        m_airfieldBuildingsManager.buildingRemovedDelegate += BuildingRemovedDelegate;
    }
    private void OnDestroy()
    {
        m_airfieldStaffManager.staffHasBeenRemovedOrPurchased -= StaffHasBeenRemovedOrPurchased;
        LockManager lockManager = DependencyResolver.Get<LockManager>();
        // RemoveLockerListener takes only the callback, with no category.
        lockManager.RemoveLockerListener(VehiclesLockerListener);
    }

    /// <summary>
    /// Deselection is ignored; with empty selection disallowed, a new selection always follows.
    /// </summary>
    void ItemSelected(int itemIndex, bool selected)
    {
        if (selected)
        {
            m_selectedItemInShop = m_availableStaffSettings[itemIndex];
            
            m_vehicleShopWindow.selectedVehicleName.text = m_selectedItemInShop.name;
            m_vehicleShopWindow.selectedVehicleImage.sprite = ResourceLoader.Load<Sprite>(m_selectedItemInShop.iconFileName);
            m_vehicleShopWindow.selectedVehicleImage.SetNativeSize();

            Transform slotTransform = m_vehicleShopWindow.selectedVehicleOccupancy.transform;
            // Enables the first spaceOccupied of the three slot children. For example, 2 shows
            // slots 0 and 1 and hides 2, and any value of 3 or more shows all three.
            for (int i = 0; i < 3; i++)
            {
                var slot = slotTransform.GetChild(i);
                slot.gameObject.SetActive(i <= m_selectedItemInShop.spaceOccupied - 1);
            }

            m_vehicleShopWindow.selectedVehiclePurchaseCost.text = "$" + m_selectedItemInShop.cost.ToString();
            // The adjusted salary times 24 is shown as the daily cost; a salary of 5 displays
            // "$120".
            m_vehicleShopWindow.selectedVehicleDailyCost.text = "$" + (m_airfieldStaffManager.GetAdjustedSalary(m_selectedItemInShop)*24f).ToString();
            m_vehicleShopWindow.selectedVehiclePurchaseButtonLabel.text = "Buy for $" + m_selectedItemInShop.cost.ToString();
        }
    }

    void StaffHasBeenRemovedOrPurchased(AirfieldStaff staff, IVehicleParking oldParking, IVehicleParking newParkling)
    {
        // While hidden no refresh happens; UpdateVehiclesList could not start its coroutine on an
        // inactive object anyway.
        if (gameObject.activeInHierarchy)
        {
            UpdateData();
        }
    }
    
    void VehiclesTableDataProvider(int index, VehiclesTableItem vehiclesTableItem)
    {
        var staff = m_filteredAirfieldStaff[index];
        vehiclesTableItem.Setup(staff, index);
        // Numbered by the parking's position among depot buildings plus one. A parking not in that
        // list gives IndexOf -1 and so "Garage 0".
        var indx = GetDepotBuildings().IndexOf(staff.parking as AirfieldVehiclesParking);
        vehiclesTableItem.garageName = $"Garage {indx + 1}";
    }

    void VehicleShopDataProvider(int index, VehiclesShopItem vehiclesShopItem)
    {
        Settings.StaffSettings staff = m_availableStaffSettings[index];
        vehiclesShopItem.Setup(staff, index);
    }
    #endregion

    #region UI
    
    /// <summary>
    /// The order returned here sets both the "Parking n" and "Garage n" numbering and the order of
    /// gathered staff.
    /// </summary>
    List<AirfieldBuilding> GetDepotBuildings()
    {
        return m_airfieldBuildingsManager.Get(typeof(AirfieldVehiclesParking));
    }
    /// <summary>
    /// Sums capacity over all parkings: two parkings with capacity 4 and 6 holding 1 and 3 vehicles
    /// show 4 used of 10.
    /// </summary>
    void UpdateAllGarageItem(IReadOnlyList<AirfieldBuilding> depotBuildings)
    {
        int totalCapacity = 0;
        int usedCapacity = 0;
        for (int i = 0; i < depotBuildings.Count; ++i)
        {
            var depotBuilding = depotBuildings[i] as AirfieldVehiclesParking;
            totalCapacity += depotBuilding.capacity;
            usedCapacity += depotBuilding.usedCapacity;
        }
        
        m_allGaragesItem.usedCapacity = usedCapacity;
        m_allGaragesItem.capacity = totalCapacity;
        m_allGaragesItem.garageName = "All Parkings";
        
        // Keeps the aggregate item unselected while a specific parking is chosen.
        if (selectedParkings.Count > 0)
        {
            m_allGaragesItem.selected = false;
        }
    }
    void UpdateGarageList(IReadOnlyList<AirfieldBuilding> depotBuildings)
    {
        // Both the tracking list and the child objects are cleared, so no stale item can be
        // matched by SelectParking.
        m_currentParkingListItems.Clear();
        
        m_garagesList.transform.Clear();
        for (int i = m_parkingOffset; i < depotBuildings.Count; ++i)
        {
            var depotBuilding = depotBuildings[i] as AirfieldVehiclesParking;
            var garage = Instantiate(m_garageListItemPrefab, m_garagesList.transform, false).GetComponent<GarageListItem>();
            
            garage.garageName = $"Parking {(i + 1)}";
            garage.garageBuilding = depotBuilding;
            garage.garageListItemDelegate = this;

            m_currentParkingListItems.Add(garage);
            
            // Re-marks the rebuilt item so the selection survives a refresh.
            if (selectedParkings.Contains(depotBuilding))
                garage.selected = true;
        }
    }
    void UpdateVehiclesList(IReadOnlyList<AirfieldBuilding> depotBuildings)
    {
        m_filteredAirfieldStaff = m_sortFilter.Apply(GatherSelectedAirfieldStaff(depotBuildings));
        m_vehiclesSmartScrollList.SetCount(m_filteredAirfieldStaff.Count);
        m_vehiclesSmartScrollList.UpdateVisibleItems();
        
        float originalItemHeight = ((RectTransform)m_vehicleTableItemPrefab.transform).sizeDelta.y; 
        RectTransform mainWindow = (RectTransform) this.transform;
        var v2 = mainWindow.sizeDelta;
        
        // Past eight rows the window grows by at most two row heights. With row height h, 9
        // vehicles give default + h - 26, 12 give default + 2h - 26, and 8 or fewer give the
        // default.
        if (m_filteredAirfieldStaff.Count > 8)
        {
            int dif = m_filteredAirfieldStaff.Count - 8;
            v2.y = defaultWindowHeight + ((dif > 2) ? 2 : dif)*originalItemHeight - 26f;
        }
        else
        {
            v2.y = defaultWindowHeight;
        }
        mainWindow.sizeDelta = v2;
        if (gameObject.activeInHierarchy)
        {
            // Coroutines need an active object; UpdateViewRectHeight waits two frames so layout
            // settles before the scroll is reset.
            StartCoroutine(UpdateViewRectHeight());
        }
    }
    /// <summary>
    /// Deselects the chosen items, empties the selection and disables and closes the shop, since
    /// hiring needs a specific parking.
    /// </summary>
    void ResetSelectedGarages()
    {
        foreach (var garageListItem in m_currentParkingListItems)
        {
            if (selectedParkings.Contains(garageListItem.garageBuilding))
                garageListItem.selected = false;
        }
        
        selectedParkings.Clear();

        EnableVehicleShopButton(false);
        ShowVehiclePurchaseWindow(false);
    }

    /// <summary>
    /// Toggles the shop from its current active state.
    /// </summary>
    public void ShowVehiclePurchaseWindow()
    {
        ShowVehiclePurchaseWindow(!m_vehicleShop.activeSelf);
    }

    private void ShowVehiclePurchaseWindow(bool showWindow)
    {
        m_vehicleShop.SetActive(showWindow);
        m_vehicleButtonLabel.SetActive(!showWindow);
        //Move the shop button
        RectTransform shopButtonTransform = (RectTransform)m_vehicleShopButton.transform;
        // Opening shifts the button 5 right and widens it by 5; closing undoes that, but not when
        // the button already rests at x 0.
        if (!(shopButtonTransform.anchoredPosition.x == 0f && !showWindow))
        {
            Vector2 v = new Vector2(showWindow ? 5 : -5, 0);
            shopButtonTransform.anchoredPosition += v;
            shopButtonTransform.sizeDelta += v;

            RectTransform shopTransform = (RectTransform)m_vehicleShop.transform;
            Vector3[] worldCorners = new Vector3[4];
            shopTransform.GetWorldCorners(worldCorners);
            // Corner 2 is the top-right in world space. If the shop extends past the right screen
            // edge, the window moves left by twice the overflow: a corner at 1950 on a 1920 screen
            // gives 60.
            if (worldCorners[2].x > Screen.width)
            {
                RectTransform mainWindow = (RectTransform) this.transform;
                var v2 = new Vector2(worldCorners[2].x - Screen.width, 0);
                mainWindow.anchoredPosition -= v2 * 2;
            }
        }
    }
        
    #endregion

    #region Purchase

    ICommand GetHireCommand(Settings.StaffSettings settings)
    {
        if (settings == null)
        {
            return new HireTerminalStaffCommand(settings.keyValue);
        }
        else
        {
            // Targets the first selected parking that is an AirfieldVehiclesParking; with none the
            // id stays 0.
            ulong parkingId = 0;
            foreach (var parking in selectedParkings)
            {
                AirfieldVehiclesParking avp = parking as AirfieldVehiclesParking;
                if (avp != null)
                {
                    parkingId = avp.id;
                    break;
                }
            }
            
            return new HireAirfieldStaffCommand(settings.keyValue, parkingId);
        }
    }

    /// <summary>
    /// Checks the command before running it; CheckCommand's out blocker carries the refusal reason.
    /// </summary>
    public void PurchaseSelectedItem()
    {
        ICommand hireCommand = GetHireCommand(m_selectedItemInShop);

        CommandBlocker blocker = null;
        // blocker stays null when there is no command, giving the "invalid unit type" message.
        // Only PlaceIsOccupied reaches the player; every reason is logged.
        if (hireCommand == null || !m_commandManager.CheckCommand(hireCommand, out blocker))
        {
            if (blocker != null && blocker.reasonId == (int) CommandBlocker.Reason.PlaceIsOccupied)
            {
                NotificationManager.ShowInstantNotification(
                    "You don't have enough space for this vehicle. Choose another parking or build new one");
            }

            string reason = blocker == null
                ? "Couldn't hire : invalid unit type " + m_selectedItemInShop.name
                : blocker.ToString();
            ShowReason(reason);
            return;
        }

        // Executes only after CheckCommand passed; the list refresh comes through the staff
        // purchase event.
        m_commandManager.ExecuteCommand(hireCommand);
    }

    private void ShowReason(string reason)
    {
        Debug.LogWarning(reason);
    }

    /// <summary>
    /// The "All Parkings" item may be selected but never deselected directly; other items may
    /// change either way.
    /// </summary>
    public bool CanChangeSelectedState(GarageListItem garageListItem, bool newSelectedState)
    {
        return garageListItem != m_allGaragesItem || newSelectedState;
    }

    /// <summary>
    /// Ignores a repeated parking so the list holds no duplicates.
    /// </summary>
    private void AddSelectedParking(IVehicleParking parking)
    {
        if (selectedParkings.Contains(parking))
            return;
            
        selectedParkings.Add(parking);
    }

    /// <summary>
    /// Enabled means alpha 1 and no tooltip; disabled means alpha 0.6 and the stored tooltip. The
    /// image alpha always follows the label's.
    /// </summary>
    private void EnableVehicleShopButton(bool enable)
    {
        Color textColor = m_vehicleButtonLabel.GetComponent<TextMeshProUGUI>().color;
        Color imageColor = m_vehicleButtonImage.color;
        string tooltip;

        if (enable)
        {
            m_vehicleShopButton.GetComponent<Button>().interactable = true;
            tooltip = "";
            textColor.a = 1f;
        }
        else
        {
            m_vehicleShopButton.GetComponent<Button>().interactable = false;
            tooltip = m_vehicleButtonDisabledToolTip;
            textColor.a = 0.6f;
        }
        imageColor.a = textColor.a;
        
        m_vehicleShopButton.GetComponent<ToolTipDescription>().title = tooltip;
        m_vehicleButtonLabel.GetComponent<TextMeshProUGUI>().color = textColor;
        m_vehicleButtonImage.color = imageColor;
    }

    /// <summary>
    /// Selecting "All Parkings" clears everything. Selecting a parking makes it the only one
    /// chosen, and deselecting the last parking falls back to "All Parkings".
    /// </summary>
    public void SelectedStateChanged(GarageListItem garageListItem)
    {
        if (garageListItem == m_allGaragesItem && garageListItem.selected)
        {
            ResetSelectedGarages();
            return;
        }
        
        EnableVehicleShopButton(true);
        
        if (garageListItem.selected)
        {
            //requires deselect all garages that have been already selected other than "AllGarages" item
            m_currentParkingListItems.ForEach(p =>
            {
                if (p != garageListItem)
                    p.selected = false;
            });
            selectedParkings.Clear(); 
            AddSelectedParking(garageListItem.garageBuilding);
            m_allGaragesItem.selected = false;
            m_vehicleShopWindow.purchaseButton.interactable = true;
        }
        else
        {
            // Index lookup tolerates a building that was never in the selection.
            int ind = selectedParkings.IndexOf(garageListItem.garageBuilding);
            if (ind >= 0)
            {
                selectedParkings.RemoveAt(ind);
            }

            // With nothing left selected, "All" is reselected and purchasing disabled, since a
            // hire needs a target parking.
            if (selectedParkings.Count == 0)
            {
                m_allGaragesItem.selected = true;
                m_vehicleShopWindow.purchaseButton.interactable = false;
            }
        }

        // Guards calls that arrive before Awake has built the table list.
        if (m_vehiclesSmartScrollList != null)
            UpdateVehiclesList(GetDepotBuildings());
    }

    /// <summary>
    /// Empty selection returns the manager's full staff list; otherwise it collects the staff of
    /// each selected parking in depot order.
    /// </summary>
    List<AirfieldStaff> GatherSelectedAirfieldStaff(IReadOnlyList<AirfieldBuilding> depotBuildings)
    {
        if (selectedParkings.Count == 0)
            return m_airfieldStaffManager.objects;
        
        List<AirfieldStaff> airfieldStaff = new List<AirfieldStaff>();
        for (int i = 0; i < depotBuildings.Count; ++i)
        {
            var depotBuilding = depotBuildings[i] as AirfieldVehiclesParking;
            if (selectedParkings.Contains(depotBuilding))
                airfieldStaff.AddRange(depotBuilding.GetAll());
        }
        
        return airfieldStaff;
    }

    /// <summary>
    /// The panel and the parkings bar are mutually exclusive, and the shop is closed when no
    /// parking exists.
    /// </summary>
    private void ShowNoParkings(bool show)
    {
        m_noParkingsPanel.SetActive(show);
        m_parkingsBar.SetActive(!show);
        if (show)
        {
            ShowVehiclePurchaseWindow(false);
        }
    }

    #endregion //Purchase

    /// <summary>
    /// With no parking buildings only the empty panel is shown and the rest is skipped. Otherwise
    /// counters, total, garage list and table refresh in that order.
    /// </summary>
    public void UpdateData()
    {
        var depots = GetDepotBuildings();

        if (depots.Count == 0)
        {
            ShowNoParkings(true);
            return;
        }
        
        ShowNoParkings(false);
        
        UpdateVehicleCounters();
        UpdateAllGarageItem(depots);
        UpdateGarageList(depots);
        UpdateVehiclesList(depots);
    }

    /// <summary>
    /// If the parking already has a list item, selecting it is enough. Otherwise it is recorded
    /// first, so the rebuild in UpdateData marks its new item selected.
    /// </summary>
    public void SelectParking(IVehicleParking depotBuilding)
    {
        //deselect current selection
        ResetSelectedGarages();
        GarageListItem listItem = null;
        m_currentParkingListItems.ForEach(gli =>
        {
            if (gli.garageBuilding == depotBuilding)
                listItem = gli;
        });
        if (listItem != null)
        {
            listItem.selected = true;
            m_allGaragesItem.selected = false;
            m_vehicleShopWindow.purchaseButton.interactable = true;
        }
        else
        {
            AddSelectedParking(depotBuilding);
            
            UpdateData();    
        }
    }

    /// <summary>
    /// Two frames pass before the scroll reset so the resized rect and new rows have been laid out.
    /// </summary>
    private IEnumerator UpdateViewRectHeight()
    {
        yield return null;
        yield return null;
        m_vehiclesSmartScrollList.ResetScroll(false);
    }

    private IEnumerator UpdateVehicleShopViewRectHeight()
    {
        yield return null;
        yield return null;
        m_vehiclesSmartScrollList.ResetScroll(false);
    }
    
    /// <summary>
    /// The button state and the filter panel are flipped independently, so they stay in step only
    /// if they start in step.
    /// </summary>
    public void ToggleVehiclesFilter(PushButton pushButton)
    {
        pushButton.pushed = !pushButton.pushed;
        m_vehiclesFilter.SetActive(!m_vehiclesFilter.activeSelf);
    }
    
    /// <summary>
    /// The window can always be closed.
    /// </summary>
    public override bool ShouldCloseWindow()
    {
        return true;
    }

    /// <summary>
    /// Undoes the subscriptions made in OnEnable.
    /// </summary>
    public override void WindowWillBeClosed()
    {
        m_airfieldBuildingsManager.buildingPurchasedDelegate -= BuildingPurchasedDelegate;
        m_airfieldBuildingsManager.buildingRemovedDelegate -= BuildingRemovedDelegate;
    }

    public override void WindowStatusChanged(bool isActive)
    {
        
    }
    
    /// <summary>
    /// Only buildings that are vehicle parkings trigger a refresh; the purchase handler below
    /// follows the same rule.
    /// </summary>
    private void BuildingRemovedDelegate(AirfieldBuilding obj)
    {
        if (obj is IVehicleParking)
        {
            UpdateData();
        }
    }

    private void BuildingPurchasedDelegate(AirfieldBuilding obj)
    {
        if (obj is IVehicleParking)
        {
            UpdateData();
        }
    }
}
