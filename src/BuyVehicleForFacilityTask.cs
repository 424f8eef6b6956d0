/*
 * Counts vehicles parked at the facility type named by settings.info. Activation seeds the count
 * from staff already present, and each later purchase into such a facility adds one.
 */
using DrateLix.Utilities;


public class BuyVehicleForFacilityTask : Task
{
    protected override float GetUpdatedProgress()
    {
        return 0f;
    }

    public override void Activate()
    {
        base.Activate();
        
        // After base.Activate, each vehicle already assigned to a matching parking adds one, so
        // existing vehicles count toward the goal alongside later purchases.
        var objects = DrateLix.Utilities.DependencyResolver.Get<DrateLix.Game.Staff.AirfieldStaffManager>().objects;
        foreach (var staff in objects)
        {
            if (staff.parking.settingsId == settings.info)
            {
                progress++;
            }
        }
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
        // Only purchases add, because they arrive with no old parking; relocations and removals
        // leave progress unchanged.
        if (oldParking == null && newParking.settingsId == settings.info)
        {
            progress++;
        }
    }
}
