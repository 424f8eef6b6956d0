/*
 * Shows one staff type as a row in a units window: its name, icon, hire cost, a salary-based cost,
 * the current head count and that count's total cost, with buttons to hire or fire one unit.
 * Assigning itemInfo fills every label, and the salary it computes is reused by later count
 * refreshes. Staff with settings attached are handled through the terminal staff manager and
 * terminal hire/fire commands; staff without settings go through the airfield manager and
 * commands. Hire and fire are first checked by the CommandManager, and the labels are refreshed
 * only after a command runs.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DrateLix.Game.Staff;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using DrateLix.Commands;
using Settings;

public class UnitWindowItem : MonoBehaviour
{
    [SerializeField]
    private TMP_Text nameLabel;
    [SerializeField]
    private Image iconImage;
    [SerializeField]
    private TMP_Text costLabel;
    [SerializeField]
    private TMP_Text monthCostLabel;
    [SerializeField]
    private TMP_Text unitsCountLabel;
    [SerializeField]
    private TMP_Text totalMonthlyCostLabel;
    [SerializeField]
    private Button m_fireButton;

    /// <summary>
    /// Resolved in Awake; the itemInfo setter uses it, so the setter relies on Awake having run
    /// first.
    /// </summary>
    private AirfieldStaffManager m_staffManager;
    /// <summary>
    /// Cached by the itemInfo setter and reused by UpdateCountLabels, so totals stay consistent
    /// with the per-unit label.
    /// </summary>
    private float m_salary;
    
    private void Awake()
    {
        m_staffManager = DependencyResolver.Get<AirfieldStaffManager>();
    }

    private UIController.UnitWindowItemData m_itemInfo;
    public UIController.UnitWindowItemData itemInfo
    {
        get { return m_itemInfo; }
        set
        {
            m_itemInfo = value;
            // When the item carries no settings, the salary settings are looked up by objectType
            // in the airfield manager's table; either way the adjusted salary comes from the
            // airfield manager.
            m_salary = m_staffManager.GetAdjustedSalary(m_itemInfo.settings ?? m_staffManager.staffSettings[m_itemInfo.objectType]);
            nameLabel.text = m_itemInfo.name;
            iconImage.sprite = m_itemInfo.icon;
            iconImage.SetNativeSize();

            costLabel.text = m_itemInfo.cost.ToString();
            // The label shows the salary multiplied by 24; for example, a salary of 5 shows 120.
            monthCostLabel.text = (m_salary * 24).ToString();
            UpdateCountLabels();
        }
    }

    /// <summary>
    /// Called on every assignment and after each executed hire or fire, so the count reflects the
    /// latest state.
    /// </summary>
    private void UpdateCountLabels()
    {
        var unitsCount = QueryUnitsCountByType(m_itemInfo.settings);
        unitsCountLabel.text = unitsCount.ToString();
        // For example, 3 units at a salary of 2 gives 3 * 2 * 24 = 144.
        totalMonthlyCostLabel.text = (unitsCount * m_salary * 24).ToString();
        // Firing is possible only while at least one unit exists.
        m_fireButton.interactable = unitsCount > 0;
    }

    /// <summary>
    /// Non-null settings mean terminal staff, and null settings mean airfield staff; the same split
    /// is used when building the hire and fire commands.
    /// </summary>
    private IStaffManager GetStaffManager(StaffSettings settings)
    {
        IStaffManager staffManager = null;
        if (settings != null)
        {
            staffManager = DependencyResolver.Get<TerminalStaffManager>();
        }
        else
        {
            staffManager = DependencyResolver.Get<AirfieldStaffManager>();
        }
        return staffManager;
    }

    /// <summary>
    /// Terminal staff are hired one at a time by their settings key; airfield staff are hired by
    /// objectType into a parking taken from the vehicles window.
    /// </summary>
    private ICommand GetHireCommand(StaffSettings settings)
    {
        ICommand command = null;
        if (settings != null)
        {
            command = new HireTerminalStaffCommand(settings.keyValue, 1);
        }
        else
        {
            var vehicleWindow = DependencyResolver.Get<UIController>().windowManager.GetSpecialWindowWithName("VehiclesWindow")?.GetComponent<VehiclesWindow>();
            // Stays 0 when the vehicles window is not found or none of its selected parkings is an
            // AirfieldVehiclesParking.
            ulong parkingId = 0;
            if (vehicleWindow != null)
            {
                // Only the first airfield parking in the selection is used.
                foreach (var availableParking in vehicleWindow.selectedParkings)
                {
                    if (availableParking is AirfieldVehiclesParking parking)
                    {
                        parkingId = parking.id;
                        break;
                    }
                }
            }
            command = new HireAirfieldStaffCommand(m_itemInfo.objectType, parkingId);
        }
        return command;
    }

    private ICommand GetFireCommand(StaffSettings settings)
    {
        ICommand command = null;
        if (settings != null)
        {
            command = new FireTerminalStaffCommand(settings.keyValue, 1);
        }
        else
        {
            command = new FireAirfieldRandomStaffCommand(m_itemInfo.objectType);
        }
        return command;
    }

    /// <summary>
    /// When the check fails, blocker explains why; if blocker is null, a message built from
    /// objectType is logged instead, and nothing runs.
    /// </summary>
    public void AddUnit()
    {
        var command = GetHireCommand(m_itemInfo.settings);
        var commandManager = DependencyResolver.Get<CommandManager>();
        CommandBlocker blocker = null;
        if (command == null || !commandManager.CheckCommand(command, out blocker))
        {
            string reason = blocker == null ? "Couldn't hire : invalid unit type " + m_itemInfo.objectType : blocker.ToString();
            ShowReason(reason);
            return;
        }
        commandManager.ExecuteCommand(command);
        UpdateCountLabels();
    }
    
    public void RemoveUnit()
    {
        // Same check-then-execute flow as AddUnit, but with the fire command for this staff type.
        var command = GetFireCommand(m_itemInfo.settings);
        CommandBlocker blocker = null;
        var commandManager = DependencyResolver.Get<CommandManager>();
        if (command == null || !commandManager.CheckCommand(command, out blocker))
        {
            string reason = blocker == null ? "Couldn't hire : invalid unit type " + m_itemInfo.objectType : blocker.ToString();
            ShowReason(reason);
            return;
        }
        commandManager.ExecuteCommand(command);
        UpdateCountLabels();
    }

    /// <summary>
    /// The settings only choose which manager to ask; the count itself is looked up by objectType.
    /// </summary>
    private int QueryUnitsCountByType(StaffSettings staffSettings)
    {
        return GetStaffManager(staffSettings).GetStaffCountBySettingsId(m_itemInfo.objectType);
    }

    private void ShowReason(string reason)
    {
        Debug.LogWarning(reason);
    }
}
