/*
 * Counts vehicles moved between parkings into the facility named by settings.info, via
 * AirfieldStaffManager's staffHasBeenRemovedOrPurchased event.
 */
using DrateLix.Utilities;


public class RelocateVehicleToFacilityTask : Task
{
    protected override float GetUpdatedProgress() => 0;

    protected override void Subscribe() =>
        DependencyResolver.Get<DrateLix.Game.Staff.AirfieldStaffManager>().staffHasBeenRemovedOrPurchased +=
            StaffHasBeenRemovedOrPurchased;

    protected override void Unsubscribe() =>
        DependencyResolver.Get<DrateLix.Game.Staff.AirfieldStaffManager>().staffHasBeenRemovedOrPurchased -=
            StaffHasBeenRemovedOrPurchased;

    void StaffHasBeenRemovedOrPurchased(DrateLix.Game.Staff.AirfieldStaff airfieldstaff,
        DrateLix.Game.Buildings.IVehicleParking oldParking, DrateLix.Game.Buildings.IVehicleParking newParking)
    {
        // Both parkings must be non-null, which excludes purchases (no old parking) and removals
        // (no new parking); only the destination is matched.
        if (oldParking != null && newParking != null && newParking.settingsId == settings.info)
        {
            progress++;
        }
    }
}
