/*
 * Fills one slot row in the facility slot list: its 1-based number, the vehicle's size frame and
 * icon, and a load bar with caption. An empty slot shows an empty bar and localized text. The
 * loading manager is resolved in Awake and checked in ShowSlot.
 */
using System.Collections.Generic;
using static LoadActor;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;

using DrateLix.Game.Staff;
using TMPro;

public class SlotInfoPanel : MonoBehaviour, IScrollItem
{
    [SerializeField]
    private TMP_Text m_index;
    [SerializeField]
    private TMP_Text m_progressCaption;
    [SerializeField]
    private Image m_progressImage;

    /// <summary>
    /// Arguments are held units, capacity and unit suffix; 30, 120 and "" give "30/120".
    /// </summary>
    [SerializeField]
    private string m_formatProgress = "{0}{2}/{1}{2}";

    [SerializeField]
    private List<Sprite> m_vehicleContainerSprites;
    [SerializeField]
    private Image m_vehicleIconContainer;
    [SerializeField]
    private Image m_vehicleIcon;
    [SerializeField]
    private FacilityAgentProgress m_agentProgress;

    private Manager m_loadActorManager;

    private string m_units = "";

    public void ShowSlot(int i, BaseSlot slot)
    {
        // A vehicle is read only from a busy slot; otherwise the row uses the empty-slot branch.
        ILoadingVehicle vehicle = slot.busy ? slot.jobPart.vehicle : null;

        // A slot with no job part counts as JobType.Invalid; the suffix is cleared only for a
        // valid job type when the manager was resolved.
        if((slot.jobPart != null ? slot.jobPart.job.jobType : JobType.Invalid).isValid && m_loadActorManager != null)
        {
            m_units = "";
        }

        // Slot indexes start at 0, but the label starts at 1.
        m_index.text = (i+1).ToString();
        
        if (vehicle != null)
        {
            var staff = vehicle as AirfieldStaff;
            int size = staff.staffSettings.spaceOccupied;

            if(m_vehicleIconContainer != null)
            {
                m_vehicleIconContainer.gameObject.SetActive(true);
                // Size picks the frame sprite by size minus 1, so size 1 takes the first sprite;
                // the size must be between 1 and the list count.
                m_vehicleIconContainer.sprite = m_vehicleContainerSprites[size - 1];
            }

            if(m_vehicleIcon != null)
            {
                m_vehicleIcon.gameObject.SetActive(true);
                m_vehicleIcon.sprite = SpriteCache.GetSprite(staff.staffSettings.iconFileName);
            }

            // The float cast avoids integer division: 30 of 120 units gives a fill of 0.25.
            m_progressImage.fillAmount = (float) vehicle.holdingUnits / vehicle.capacity;

            m_progressCaption.text = string.Format(m_formatProgress, vehicle.holdingUnits, vehicle.capacity, m_units);
        }
        else
        {
            m_vehicleIcon.gameObject.SetActive(false);
            m_progressImage.fillAmount = 0;
            m_progressCaption.text = LocalizationManager.GetLocalized("DefaultCargoContentLayout_NoVehicleText_Text");
        }
    }

    private void Awake()
    {
        m_loadActorManager = DependencyResolver.Get<Manager>();
    }

    public void WillBeHidden()
    {
    }
}
