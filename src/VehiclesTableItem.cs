/*
 * Shows one owned airfield vehicle as a row of a vehicles table: its name, garage, operating cost,
 * a condition bar, a size indicator and a live activity label. Setup binds the staff and
 * subscribes to its activity-change event, moving the subscription from any previously bound
 * staff, and OnDestroy drops it. The row can open the vehicle's object window or fire the vehicle
 * after a CommandManager check.
 */
using System;
using System.Collections.Generic;
using DrateLix.Commands;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class VehiclesTableItem : MonoBehaviour, IScrollItem
{
    [SerializeField]
    private List<Sprite> m_conditionFillerSprites;
    
    [SerializeField]
    private List<Sprite> m_vehicleContainerSprites;
    
    [SerializeField]
    private TextMeshProUGUI m_vehicleName;
    [SerializeField]
    private TextMeshProUGUI m_garageName;
    [SerializeField]
    private TextMeshProUGUI m_operationCost;

    [SerializeField] private LabelWithIndicator m_activityIndicator;
    
    [SerializeField]
    private Image m_vehicleIconContainer;
    [SerializeField]
    private Image m_vehicleIcon;
    
    [SerializeField]
    private Image m_conditionFiller;
    [SerializeField]
    private Transform m_vehicleSize;

    /// <summary>
    /// Row backgrounds alternate between these two sprites by row index.
    /// </summary>
    [SerializeField] private Sprite m_row1Sprite, m_row2Sprite;
    
    private AirfieldStaff m_airfieldStaff;
    private AirfieldStaffManager m_airfieldStaffManager;
    /// <summary>
    /// The row's own Image; Setup swaps its sprite, so Setup must run after Awake.
    /// </summary>
    private Image m_backgroundImage;
    
    /// <summary>
    /// The garage label is filled from outside; Setup does not touch it.
    /// </summary>
    public string garageName
    {
        get
        {
            return m_garageName.text;
        }
        set
        {
            m_garageName.text = value;
        }
    }

    private void Awake()
    {
        m_airfieldStaffManager = DependencyResolver.Get<AirfieldStaffManager>();
        m_backgroundImage = GetComponent<Image>();
    }

    public void Setup(AirfieldStaff airfieldStaff, int rowIndex)
    {
        // Unsubscribes from the previous staff so a reused row does not react to that staff's
        // activity.
        if (m_airfieldStaff != null)
            m_airfieldStaff.activityHasBeenChanged -= StaffActivityHasBeenChanged;

        airfieldStaff.activityHasBeenChanged += StaffActivityHasBeenChanged;
        
        m_airfieldStaff = airfieldStaff;
        m_vehicleName.text = airfieldStaff.name;
        m_operationCost.text = "$" + m_airfieldStaffManager.GetOperationCost(airfieldStaff).ToString();
        UpdateConditionIndicator();
        
        var occupied = airfieldStaff.staffSettings.spaceOccupied;
        m_vehicleIconContainer.sprite = m_vehicleContainerSprites[occupied - 1];
        m_vehicleIconContainer.SetNativeSize();
        m_vehicleIcon.sprite = SpriteCache.GetSprite(airfieldStaff.staffSettings.smallIconFileName);

        for (int i = 0; i < 3; i++)
            m_vehicleSize.GetChild(i).gameObject.SetActive(i <= occupied - 1);

        m_activityIndicator.label = m_airfieldStaff.stateString;

        m_backgroundImage.sprite = rowIndex % 2 == 0 ? m_row1Sprite : m_row2Sprite;
    }

    private void StaffActivityHasBeenChanged(Actor actor, string previousActivity, string newActivity)
    {
        m_activityIndicator.label = m_airfieldStaff.stateString;
    }

    /// <summary>
    /// Computed only in Setup, so the bar does not follow later maintenance changes until Setup
    /// runs again.
    /// </summary>
    private void UpdateConditionIndicator()
    {
        // Maps maintenance to a sprite index; for example, 47 rounds 4.7 to 5, giving index 4 and
        // a bar 5 sprite-widths wide.
        var maintenancePart = Mathf.RoundToInt(m_airfieldStaff.entity.maintenance / 10f) - 1;

        // Low values are clamped; for example, 3 rounds to 0 and then -1, which becomes index 0.
        // There is no upper clamp, so the sprite list must cover the highest index reached.
        maintenancePart = maintenancePart < 0 ? 0 : maintenancePart;
        m_conditionFiller.sprite = m_conditionFillerSprites[maintenancePart];
        var size = m_conditionFiller.rectTransform.sizeDelta;
        size.x = m_conditionFiller.sprite.rect.width * (maintenancePart + 1);
        m_conditionFiller.rectTransform.sizeDelta = size;
    }
    
    public void FireVehicle()
    {
        ICommand command = new FireAirfieldStaffCommand(m_airfieldStaff.entity.id);
        CommandBlocker blocker = null;
        var commandManager = DependencyResolver.Get<CommandManager>();

        // On a failed check, a fail notification shows the blocker, or a fixed message when there
        // is none, and the method returns without executing.
        if (command == null || !commandManager.CheckCommand(command, out blocker))
        {
            string reason = blocker == null ? "Can't fire vehicle because it's occupied." : blocker.ToString();

            NotificationManager.Show(NotificationData.Create(NotificationData.Level.Fail, NotificationData.Type.Business, "Cannot be done", reason, 0), false);
            return;
        }
        commandManager.ExecuteCommand(command);
    }

    public void OnClick()
    {
        DependencyResolver.Get<UIController>().windowManager.OpenObjectWindow(m_airfieldStaff);
    }

    public void WillBeHidden()
    {
    }

    /// <summary>
    /// Drops the event subscription so the staff no longer calls into a destroyed row.
    /// </summary>
    private void OnDestroy()
    {
        if (m_airfieldStaff != null)
            m_airfieldStaff.activityHasBeenChanged -= StaffActivityHasBeenChanged;
    }
}
