/*
 * Keeps a net count of vehicles of the type in settings.info from AirfieldStaffManager purchase
 * and removal events; relocations are ignored.
 */
using DrateLix.Utilities;

public class BuyVehicleTask : Task
{
    protected override float GetUpdatedProgress()
    {
        return 0f;
    }
    
    protected override void Subscribe() =>
        DependencyResolver.Get<DrateLix.Game.Staff.AirfieldStaffManager>().staffHasBeenRemovedOrPurchased +=
            StaffHasBeenRemovedOrPurchased;

    protected override void Unsubscribe() =>
        DependencyResolver.Get<DrateLix.Game.Staff.AirfieldStaffManager>().staffHasBeenRemovedOrPurchased -=
            StaffHasBeenRemovedOrPurchased;

    void StaffHasBeenRemovedOrPurchased(DrateLix.Game.Staff.AirfieldStaff airfieldstaff,
        DrateLix.Game.Buildings.IVehicleParking oldParking, DrateLix.Game.Buildings.IVehicleParking newParking)
    {
        // The match uses the vehicle's own settings id, not the parking's. A null old parking is a
        // purchase (+1) and a null new parking is a removal (-1), so buying two and selling one
        // gives a net +1.
        if (oldParking == null && airfieldstaff.settingsId == settings.info)
        {
            progress++;
        }
        else if (newParking == null && airfieldstaff.settingsId == settings.info)
        {
            progress--;
        }
    }
}
