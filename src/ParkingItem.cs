/*
 * Displays one row of a parking list used to relocate an airfield vehicle. Show binds the row to a
 * parking, a vehicle and a change callback. The Relocate and GoTo button handlers then use that
 * stored state to send a relocation command or to pan the camera.
 */
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using DrateLix.Commands;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ParkingItem : MonoBehaviour, IScrollItem
{
    [SerializeField] Image m_facilityIcon;
    [SerializeField] Button m_goto;
    [SerializeField] TMP_Text m_name;

    IVehicleParking m_parking;
    AirfieldStaff m_vehicle;

    System.Action<ParkingItem> m_changed;

    public void Show(IVehicleParking parking, AirfieldStaff vehicle, System.Action<ParkingItem> changed)
    {
        // The icon comes from the facility that owns this parking, found through facilityByParking
        // and that facility's building settings id.
        var sprite = ObjectInfoPanelDataCreator.GetItemIcon(
            DependencyResolver.Get<FacilitiesManager>().facilityByParking[parking].buildingSettingsId, true);

        m_facilityIcon.sprite = sprite;
        m_parking = parking;
        m_vehicle = vehicle;
        m_name.text = LocalizationManager.GetLocalized("RELOCATE_TO_PARKING_STRING") + parking.name;
        m_changed = changed;
    }

    public void Relocate()
    {
        SoundManager.mainAudio.PlaySound("Play_WindowOpen");

        var command = new RelocateAirfieldStaffCommand(m_vehicle.id, m_parking.id);
        DependencyResolver.Get<CommandManager>().CheckAndExecute(command);
        // The callback fires right after the command is handed to CheckAndExecute, whatever that
        // call decided.
        m_changed?.Invoke(this);
    }

    public void GoTo()
    {
        SoundManager.mainAudio.PlaySound("Play_CameraPan");
        DependencyResolver.Get<SHCamera>().GoTo(m_parking.position);
    }

    public void WillBeHidden()
    {
    }
}
