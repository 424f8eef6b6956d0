/*
 * Counts vehicles newly bought into a parking facility whose settings id equals settings.info, by
 * listening to AirfieldStaffManager's staffHasBeenRemovedOrPurchased event; Activate only defers
 * to the base class.
 */
using DrateLix.Airliners;
using DrateLix.Utilities;


public class BuyNewVehicleForFacilityTask : Task
{
    protected override float GetUpdatedProgress()
    {
        return 0f;
    }

    public override void Activate()
    {
        base.Activate();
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
        // A null oldParking means the vehicle had no previous place, so it was just bought; moves
        // between facilities and removals do not count, and only the destination parking's id is
        // compared.
        if (oldParking == null && newParking.settingsId == settings.info)
        {
            progress++;
        }
    }
}
