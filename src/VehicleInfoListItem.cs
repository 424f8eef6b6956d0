/*
 * Shows one owned airfield vehicle in a scroll list, with its activity, cost, maintenance,
 * capacity and supported plane types, plus buttons to show, fire or relocate it. ShowVehicle binds
 * the vehicle and a callback, and Update then refreshes the activity text and button states every
 * frame. Firing and relocating report back through the callback with the vehicle's settingsId and
 * false. Hovering the icon shows or hides the object info panel, and this subscription exists only
 * while the item is enabled.
 */
using System;
using System.Linq;
using Settings;
using UnityEngine;
using XNode;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using DrateLix.Utilities;
using DrateLix.Game.Staff;
using DrateLix.Game.Buildings;
using DrateLix.Commands;

public class VehicleInfoListItem : MonoBehaviour, IScrollItem
{
    [SerializeField]
    private Button m_showButton;
    [SerializeField]
    private Image m_icon;
    [SerializeField]
    private TMP_Text m_vehicleActivity;
    [SerializeField]
    private TMP_Text m_cost;
    [SerializeField]
    private TMP_Text m_maintenance;
    [SerializeField]
    private TMP_Text m_capacity;
    [SerializeField]
    private Button m_relocateButton;
    [SerializeField]
    private RelocateVehiclePanel m_relocatePanel;
    [SerializeField]
    private Image[] m_types;

    [SerializeField]
    private PointerBroadcaster m_vehicleIconPointerBroadcaster;

    /// <summary>
    /// Supplied by ShowVehicle; called after a fire attempt and when relocation finishes.
    /// </summary>
    private Action<string, bool> m_vehicleNumberChanged;

    private AirfieldStrategyStaff m_vehicle;
    private AirfieldStaffManager m_staffManager;

    /// <summary>
    /// Also refreshes the relocate button, so every activity update keeps that button in sync.
    /// </summary>
    private void SetupVehicleActivity(string str)
    {
        UpdateData();
        m_vehicleActivity.text = StringFormatHelper.FirstLetterToUpper(str);
    }

    private void Awake()
    {
        m_staffManager = DependencyResolver.Get<AirfieldStaffManager>();
        m_relocateButton.onClick.AddListener(OnRelocateVehicle);
    }

    /// <summary>
    /// Hides any relocate panel left open from a previous showing.
    /// </summary>
    private void OnEnable()
    {
        m_relocatePanel.Hide();
        m_vehicleIconPointerBroadcaster.pointerUpdated += PointerUpdated;
    }

    private void Update()
    {
        if (m_vehicle != null)
        {
            // The show button appears only while the vehicle is away from its parking.
            m_showButton.gameObject.SetActive(!m_vehicle.isAtParking);
            SetupVehicleActivity(m_vehicle.stateString + " " + m_vehicle.currentTarget);
        }
        else
        {
            SetupVehicleActivity("");
        }
    }
    private void OnDisable()
    {
        m_vehicleIconPointerBroadcaster.pointerUpdated -= PointerUpdated;
    }

    public void OpenVehicleWindow()
    {
        DependencyResolver.Get<UIController>().windowManager.OpenObjectWindow(m_vehicle);
    }

    private void UpdateData()
    {
        if (m_vehicle != null)
        {
            // Relocation is allowed only while the vehicle is parked; with no vehicle bound, the
            // button keeps its last state.
            m_relocateButton.interactable = m_vehicle.isAtParking;
        }
    }

    /// <summary>
    /// Binding the same vehicle again only refreshes the relocate button; the new callback is not
    /// stored in that case.
    /// </summary>
    public void ShowVehicle(AirfieldStrategyStaff vehicle, Action<string, bool> vehicleNumberChanged)
    {
        if (m_vehicle == vehicle)
        {
            UpdateData();
            return;
        }

        m_vehicle = vehicle;

        SetupVehicleActivity("");

        m_icon.sprite = SpriteCache.GetSprite(m_vehicle.staffSettings.iconFileName);
        
        m_vehicleNumberChanged = vehicleNumberChanged;
        // Type index i maps to a plane type through VehiclePurchaseItem.GetAirplaneType, and its
        // icon is shown when any supported plane has that type.
        for (int i = 0; i < m_types.Length; i++)
        {
            AirplaneSettings.AirplaneT curType = VehiclePurchaseItem.GetAirplaneType(i);
            m_types[i].gameObject.SetActive(m_vehicle.staffSettings.supportedPlanes.Count(x => x.GetAirplaneType() == curType) != 0);
        }

        Color temp;
        m_cost.text = StringFormatHelper.ConvertToMoneyFormat(m_vehicle.staffSettings.cost, out temp, 0, true);

        var timeUnit = LocalizationManager.GetLocalized("HOUR_SHORT_STRING");
        // The adjusted salary is negated before formatting and is shown per localized short hour
        // unit.
        m_maintenance.text = string.Format("{0} / {1}", StringFormatHelper.ConvertToMoneyFormat(-m_staffManager.GetAdjustedSalary(m_vehicle.staffSettings), out temp, 2, true),  timeUnit);
        m_capacity.text = m_vehicle.staffSettings.capacity.ToString();
    }

    /// <summary>
    /// The callback fires whether or not the command was executed, so listeners get an update even
    /// when firing was blocked.
    /// </summary>
    public void FireVehicle()
    {
        SoundManager.mainAudio.PlaySound("Play_WindowClose");

        ICommand command = new FireAirfieldStaffCommand(m_vehicle.entity.id);
        CommandBlocker blocker = null;
        var commandManager = DependencyResolver.Get<CommandManager>();

        if (command == null || !commandManager.CheckCommand(command, out blocker))
        {
            string reason = blocker == null ? "Can't fire vehicle because it's occupied." : blocker.ToString();

            NotificationManager.Show(NotificationData.Create(NotificationData.Level.Fail, NotificationData.Type.Business, "Cannot be done", reason, 0), false);
        }
        else
        {
            commandManager.ExecuteCommand(command);
        }
        m_vehicleNumberChanged?.Invoke(m_vehicle.settingsId, false);
    }

    /// <summary>
    /// Moves the camera to the vehicle's current world position.
    /// </summary>
    public void ShowVehicle()
    {
        SoundManager.mainAudio.PlaySound("Play_CameraPan");
        DependencyResolver.Get<SHCamera>().GoTo(m_vehicle.transform.position);
    }

    public void OnRelocateVehicle()
    {
        SoundManager.mainAudio.PlaySound("Play_WindowOpen");
        // The callback runs when the relocate panel finishes and reports the change like a fire
        // does.
        m_relocatePanel.Show(m_vehicle, () =>
        {
            m_vehicleNumberChanged?.Invoke(m_vehicle.settingsId, false);
        });
    }

    private void PointerUpdated(bool pointing)
    {
        if (pointing)
        {
            DependencyResolver.Get<UIController>().ShowObjectInfoPanel(ObjectInfoPanelDataCreator.CreateForVehicle(m_vehicle));
        }
        else
        {
            DependencyResolver.Get<UIController>().HideObjectInfoPanel(false);
        }
    }

    public void WillBeHidden()
    {
    }
}
