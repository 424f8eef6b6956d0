/*
 * Lists the slots of an AirfieldDepotBuildingFacility's facility using pooled GarageSlotItem rows
 * numbered from 1. Each row gets the occupying vehicle, or null, along with the facility and the
 * slot's job part. The right panel is a fixed 255 wide. SubscribeForUpdate does nothing. Rows are
 * unsubscribed on every redraw and again in UnsubscribeFromUpdate.
 */
using System.Collections.Generic;
using DrateLix.Commands;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GarageInfoPanel : MonoBehaviour, ObjectWindow.IActorInfoPanel
{
    [SerializeField] private TextMeshProUGUI m_slotsNumberText  = default;
    [SerializeField] private GarageSlotItem m_slotItemPrefab    = default;

    private AirfieldDepotBuildingFacility                               m_depot = default;
    private List<GarageSlotItem>              m_slots                                         = new List<GarageSlotItem>();

    public ObjectWindow objectWindow { get; set; }

    public bool ShouldShowLeftPanel(out float overridenWidth)
    {
        overridenWidth = -1f;
        return true;
    }

    public float GetRightPanelWidth()
    {
        return 255f;
    }

    public void ShowInfoForActor(Actor actor)
    {
        m_depot = actor as AirfieldDepotBuildingFacility;
        if (m_depot == null)
        {
            Debug.LogError("it is not an airfield depot building");
            return;
        }

        UpdatePanel();
    }

    public void SubscribeForUpdate()
    {
    }

    public void UnsubscribeFromUpdate()
    {
        foreach (GarageSlotItem item in m_slots)
        {
            item.Unsubscribe();
        }
    }

    public void UpdatePanel()
    {
        // Needs a successful ShowInfoForActor, because m_depot is dereferenced without a check.
        m_slotsNumberText.text = string.Format(LocalizationManager.GetLocalized("PARKING_SLOTS_COUNT_STRING"), m_depot.facility.slots.Count);

        // Every pooled row is hidden and unsubscribed before the redraw, so rows beyond the
        // current slot count stay inactive and detached.
        foreach (GarageSlotItem item in m_slots)
        {
            item.gameObject.SetActive(false);
            item.Unsubscribe();
        }

        for(int i = 0; i < m_depot.facility.slots.Count; i++)
        {
            GarageSlotItem  slotItem = null;
            FacilityWithSlots.Slot slot          = m_depot.facility.slots[i];

            if (i >= m_slots.Count)
            {
                slotItem = Instantiate(m_slotItemPrefab);
                // Passing false keeps the prefab's local layout values when the row moves under
                // this panel.
                slotItem.transform.SetParent(this.transform, false);
                m_slots.Add(slotItem);
            }
            else
            {
                slotItem = m_slots[i];
            }

            slotItem.gameObject.SetActive(true);
            // The vehicle is null for a free slot and also when the occupying actor is not an
            // ILoadingVehicle.
            ILoadingVehicle vehicle = slot.busy ? slot.occupiedByActor as ILoadingVehicle : null;
            slotItem.UpdateView(i + 1, vehicle, m_depot.facility, slot.jobPart);
        }
    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
        
    }
}
