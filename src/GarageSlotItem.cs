/*
 * Shows one garage slot with its localized name. When the slot holds airfield staff it shows a
 * condition bar, the estimated loading time and vehicle icons; otherwise it shows a vacant label.
 * UpdateView stores the staff, facility and job part and subscribes to the staff's InfoUpdated, so
 * the bar and time refresh whenever that fires. Unsubscribe detaches the handler.
 */
using System.Collections.Generic;
using DrateLix.Game.Staff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GarageSlotItem : MonoBehaviour
{
    [SerializeField]
    private List<Sprite> m_progressFillerSprites;

    [SerializeField]
    private List<Sprite> m_vehicleContainerSprites;
    
    [SerializeField]
    private TextMeshProUGUI m_slotNameText;

    [SerializeField]
    private TextMeshProUGUI m_slotEstTime;

    [SerializeField]
    private TextMeshProUGUI m_vacantLabel;

    [SerializeField]
    private GameObject m_slotInfoContainer;

    [SerializeField]
    private Image m_slotProgressImage;

    [SerializeField]
    private Image m_vehicleIconContainer;

    [SerializeField]
    private Image m_vehicleIcon;

    private GlobalSettingsManager m_globalSettingsManager;
    private float m_initialProgressSize;


    private AirfieldStaff m_airfieldStaff;
    private ILoadFacility_New m_loadFacility;
    private JobPart m_jobPart;

    /// <summary>
    /// Detaches from the staff stored by the last staff binding; a vacant UpdateView does not clear
    /// that field, so the earlier staff is still detached.
    /// </summary>
    public void Unsubscribe()
    {
        if (m_airfieldStaff != null)
        {
            m_airfieldStaff.InfoUpdated -= UpdateConditionIndicator;
        }
    }

    private void UpdateConditionIndicator()
    {
        // Maintenance over ten, rounded, minus one picks the sprite: 73 gives 7.3, then 7, then
        // index 6; results below zero are raised to 0.
        int index = (Mathf.RoundToInt(m_airfieldStaff.entity.maintenance / 10) - 1);
        index = index < 0 ? 0 : index;
        
        m_slotProgressImage.sprite = m_progressFillerSprites[index];
        
        var localScale = m_slotProgressImage.rectTransform.sizeDelta;
        // The bar grows in whole sprite widths with the index, so index 6 is seven sprite widths
        // wide.
        localScale.x = m_slotProgressImage.sprite.rect.width * (index + 1);
        m_slotProgressImage.rectTransform.sizeDelta = localScale;
        
        // The loading time is multiplied by 60 and read as seconds, so 90 gives 5400 s, shown as 1
        // hour 30 minutes; TimeSpan.Hours leaves out whole days.
        var time = System.TimeSpan.FromSeconds(m_loadFacility.facilityJob.GetLoadingTime(m_jobPart) * 60);
        m_slotEstTime.text = string.Format(LocalizationManager.GetLocalized("SLOT_EST_TIME_STRING"), time.Hours, time.Minutes);
    }

    public void UpdateView(int slotNumber, ILoadingVehicle vehicle, ILoadFacility_New loadFacility, JobPart jobPart)
    {
        m_slotNameText.text = string.Format(LocalizationManager.GetLocalized("SLOT_NUMBER_STRING"), slotNumber);

        if (vehicle is AirfieldStaff AFS)
        {
            m_airfieldStaff = AFS;
            m_loadFacility = loadFacility;
            m_jobPart = jobPart;
            
            m_vacantLabel.gameObject.SetActive(false);
            m_slotInfoContainer.SetActive(true);
            
            // Every staff binding adds another handler, so call Unsubscribe before rebinding to
            // avoid repeated refreshes.
            m_airfieldStaff.InfoUpdated += UpdateConditionIndicator;
            UpdateConditionIndicator();

            var space = AFS.staffSettings.spaceOccupied;
            // spaceOccupied picks the container sprite one-based: staff taking 1 space uses the
            // first sprite.
            m_vehicleIconContainer.sprite = m_vehicleContainerSprites[space - 1];
            m_vehicleIconContainer.SetNativeSize();
        
            m_vehicleIcon.sprite = SpriteCache.GetSprite(AFS.staffSettings.smallIconFileName);
        }
        else
        {
            m_vacantLabel.gameObject.SetActive(true);
            m_slotInfoContainer.SetActive(false);
        }
    }
}
