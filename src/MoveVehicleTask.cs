/*
 * Task that counts relocations of staff whose settings id equals info. It listens to the staff
 * manager's removed-or-purchased event and counts only calls where both the old and the new
 * parking are set.
 */
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using static StatisticsManager;

public class MoveVehicleTask : Task
{
    protected override float GetUpdatedProgress()
    {
        // Returns zero because only the event handler changes progress.
        return 0;
    }

    protected override void Subscribe()
    {
        DependencyResolver.Get<AirfieldStaffManager>(true).staffHasBeenRemovedOrPurchased += StaffHasBeenRemovedOrPurchased;
    }

    protected override void Unsubscribe()
    {
        DependencyResolver.Get<AirfieldStaffManager>(true).staffHasBeenRemovedOrPurchased -= StaffHasBeenRemovedOrPurchased;
    }

    private void StaffHasBeenRemovedOrPurchased(AirfieldStaff airfieldstaff, DrateLix.Game.Buildings.IVehicleParking oldParking, DrateLix.Game.Buildings.IVehicleParking newParking)
    {
        if (oldParking != null && newParking != null && airfieldstaff.settingsId == settings.info)
        {
            progress++;
        }
    }
}
