/*
 * Shows one parked vehicle's name, occupied space and icon, with a placeholder frame chosen by the
 * space it takes. Clicking opens the vehicle's object window.
 */
using System.Collections.Generic;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class VehicleParkingVehicleView : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI m_vehicleName = default;

    [SerializeField]
    private TextMeshProUGUI m_spaceOccupied = default;

    [SerializeField]
    private Image m_icon = default;

    [SerializeField]
    private Image m_vehicleIconPlaceholder = default;
    
    [SerializeField]
    private List<Sprite> m_sprites = default;

    private IVehicle m_vehicle;

    public void UpdateView(IVehicle vehicle)
    {
        m_vehicle = vehicle;
        m_vehicleName.text = vehicle.name;
        m_spaceOccupied.text = vehicle.spaceOccupied.ToString();
        
        // Space is one-based: a vehicle taking 2 spaces uses the second sprite, and SetNativeSize
        // then sizes the frame to that sprite.
        m_vehicleIconPlaceholder.sprite = m_sprites[vehicle.spaceOccupied - 1];
        
        m_vehicleIconPlaceholder.SetNativeSize();

        m_icon.sprite = SpriteCache.GetSprite(vehicle.iconPath);
    }

    public void OnClick()
    {
        // Uses the vehicle stored by the last UpdateView, cast to IClickableObject.
        DependencyResolver.Get<UIController>(true).windowManager.OpenObjectWindow(m_vehicle as IClickableObject);
    }
}
