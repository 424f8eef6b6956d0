/*
 * Lists the parkings a vehicle can move to and closes once one is chosen. Show stores the vehicle
 * and callback, activates the panel and reloads the list. Each visible row is bound through
 * UpdateParkingItem, and a row's relocation hides the panel and calls the stored callback.
 */
using DrateLix.Game.Staff;
using System;
using System.Collections.Generic;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;

public class RelocateVehiclePanel : MonoBehaviour
{
    [SerializeField] ParkingItem m_parkingItem;
    [SerializeField] ScrollRect m_infoScrollView;

    SmartScrollList<ParkingItem> m_infoScroll;
    AirfieldStaff m_vehicle;
    List<IVehicleParking> m_parkings;

    Action m_changed;

    void Awake()
    {
        m_infoScroll = new SmartScrollList<ParkingItem>(m_infoScrollView, m_parkingItem, UpdateParkingItem, SmartScrollList<ParkingItem>.Setup.Vertical);
    }

    void UpdateParkingItem(int index, ParkingItem item)
    {
        var parking = m_parkings[index];
        item.Show(parking, m_vehicle, Changed);
    }

    void Changed(ParkingItem obj)
    {
        Hide();
        m_changed?.Invoke();
    }

    void UpdateData()
    {
        m_parkings = DependencyResolver.Get<AirfieldStaffManager>().GetParkingsForVehicle(m_vehicle);
        // The list is replaced before the count is set, so rows drawn by UpdateVisibleItems read
        // the new parkings.
        m_infoScroll.SetCount(m_parkings.Count);
        m_infoScroll.UpdateVisibleItems();
    }


    public void Show(AirfieldStrategyStaff vehicle, Action changed)
    {
        m_vehicle = vehicle;
        gameObject.SetActive(true);
        m_changed = changed;
        UpdateData();
    }

    public void Hide()
    {
        gameObject.SetActive(false);
    }
}
