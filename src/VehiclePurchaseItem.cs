/*
 * Shows one purchasable vehicle row in the purchase list. Setup, called from the window's list
 * data provider, binds the row to a parking and a staff settings entry and fills its labels.
 * UpdateView runs again whenever the player's balance changes, while the row is enabled and
 * registered as a finances observer. The buy button sends a hire command through the command
 * manager, and hovering over the row shows the info panel for that vehicle.
 */
using System;
using AK.Wwise;
using DrateLix.Commands;
using Settings;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Structures;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Linq;

public class VehiclePurchaseItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IScrollItem, FinanceManager.IFinancesObserver
{
    [SerializeField] private TMP_Text m_number;
    
    [SerializeField] private TMP_Text m_name;
    
    [SerializeField] private TMP_Text m_description;

    [SerializeField] private TMP_Text m_cost;
    
    [SerializeField] private TMP_Text m_maintenance;
    
    [SerializeField] private TMP_Text m_capacity;
    
    [SerializeField] private Image m_vehicleIcon;
    
    [SerializeField] private Button m_button;

    [SerializeField] private Image[] m_types;
    
    private StaffSettings m_staffSettings;

    /// <summary>
    /// Holds the count of vehicles of this kind already attached to the parking, and shows it as
    /// the row number.
    /// </summary>
    private int m_index;

    private AirfieldStaffManager m_staffManager;

    private IVehicleParking m_parking;
    
    private void Awake()
    {
        m_staffManager = DependencyResolver.Get<AirfieldStaffManager>();
        m_button.onClick.AddListener(AddUnit);
    }
    
    private void OnEnable()
    {
        ObserversManager<FinanceManager.IFinancesObserver>.Add(this);
    }

    private void OnDisable()
    {
        ObserversManager<FinanceManager.IFinancesObserver>.Remove(this);
    }
    
    public void Setup(IVehicleParking parking, StaffSettings staffSettings, int index)
    {
        m_parking = parking;
        m_staffSettings = staffSettings;

        // Example: if the parking has three attached vehicles and two have a settingsId equal to
        // the settings name, the count is 2.
        m_index = parking.attachedVehicles.Count(x => x.settingsId == staffSettings.name);
        
        UpdateView();
    }
    
    private void UpdateView()
    {
        // A balance notification can arrive before Setup, because registration happens in
        // OnEnable. This guard skips the refresh until settings exist.
        if (m_staffSettings == null) return;
        m_number.text = m_index.ToString();
        m_vehicleIcon.sprite = SpriteCache.GetSprite(m_staffSettings.iconFileName);
        m_name.text = m_staffSettings.title;
        m_description.text = m_staffSettings.longDescription;
        Color moneyColor;
        m_cost.text = StringFormatHelper.ConvertToMoneyFormat(m_staffSettings.cost, out moneyColor, 0, true);
        // Maintenance is the adjusted salary, negated and shown with two decimals plus a per-hour
        // suffix.
        m_maintenance.text =
            string.Format(
                StringFormatHelper.ConvertToMoneyFormat(-m_staffManager.GetAdjustedSalary(m_staffSettings), out moneyColor, 2, true) + " / h");
        m_capacity.text = m_staffSettings.capacity.ToString();

        // Buying needs both free space and enough money. Example: with capacity 4 and 4 spaces
        // occupied, the button is disabled whatever the balance.
        bool spaceAvailable = m_parking.spaceOccupied < m_parking.capacity;
        bool canAffordToBuy = DependencyResolver.Get<FinanceManager>().CanBuyItemWithCost(m_staffSettings.cost);
            
        m_button.interactable = spaceAvailable && canAffordToBuy;

        // Each icon slot i stands for the plane type given by GetAirplaneType(i). The icon is
        // shown when any supported plane has that type.
        for (int i = 0; i < m_types.Length; i++)
        {
            var planeType = GetAirplaneType(i);

            m_types[i].enabled = m_staffSettings.supportedPlanes.Where(x => x.GetAirplaneType() == planeType).Count() != 0;
        }
    }

    /// <summary>
    /// Maps slots 0 to 3 to Prop, Turbo, Jet and Sonic. Any other index, negative ones included,
    /// also maps to Sonic.
    /// </summary>
    public static AirplaneSettings.AirplaneT GetAirplaneType(int i)
    {
        switch (i)
        {
            case 0:
                return AirplaneSettings.AirplaneT.Prop;
            
            case 1:
                return AirplaneSettings.AirplaneT.Turbo;
            
            case 2:
                return AirplaneSettings.AirplaneT.Jet;
            
            case 3:
                return AirplaneSettings.AirplaneT.Sonic;
            
            default:
                return AirplaneSettings.AirplaneT.Sonic;
        }
    }
    
    
    public void AddUnit()
    {
        ICommand command = GetHireCommand(m_staffSettings);
        var manager = DependencyResolver.Get<CommandManager>();
        CommandBlocker blocker = null;
        // CheckCommand is reached only for a non-null command. With no blocker, the message is the
        // localized invalid-type text followed by the settings name; otherwise it is the blocker's
        // text. Either way the reason is only logged as a warning.
        if(command == null || !manager.CheckCommand(command, out blocker))
        {
            string reason = blocker == null ? LocalizationManager.GetLocalized("VEHICLE_PURCHASE_COULDNT_HIRE_INVALID_UNIT_TYPE_STRING") + m_staffSettings.name : blocker.ToString();
            ShowReason(reason);
            return;
        }
        manager.ExecuteCommand(command);
    }

    private ICommand GetHireCommand(StaffSettings settings)
    {
        // The hire command carries the settings keyValue and the parking id.
        return new HireAirfieldStaffCommand(settings.keyValue, m_parking.id);
    }

    private void ShowReason(string reason)
    {
        Debug.LogWarning(reason);
    }

    //IPointerEnter
    public void OnPointerEnter(PointerEventData eventData)
    {
        // The info panel is built from the settings name.
        DependencyResolver.Get<UIController>().ShowObjectInfoPanel(ObjectInfoPanelDataCreator.CreateForVehicle(m_staffSettings.name));
    }

    //IPointerExit
    public void OnPointerExit(PointerEventData eventData)
    {
        DependencyResolver.Get<UIController>().HideObjectInfoPanel();
    }

    public void WillBeHidden()
    {
        
    }

    public void PlayerBalanceChanged(float newBalance)
    {
        UpdateView();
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
}
