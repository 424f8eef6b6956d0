/*
 * Keeps the number of staff of the type in settings.info. Activate reads
 * StatisticsManager.StaffCount, then hired and fired notifications add or subtract one; building
 * and vehicle callbacks do nothing.
 */
using DrateLix.Utilities;

public class HireStaffTask : Task, StatisticsManager.IStatisticObserver
{
    public void BuildingBought(string type)
    {
        
    }

    public void BuildingSold(string type)
    {

    }

    public void BuildingMoved(string type)
    {
        
    }

    public void BuildingUpgraded(string from, string to)
    {
        
    }

    public void StaffFired(string type)
    {
        if (type == settings.info)
        {
            progress--;
        }
    }

    public void StaffHired(string type)
    {
        if (type == settings.info)
        {
            progress++;
        }
    }

    public void VehicleBought(string type)
    {
    }

    public void VehicleSold(string type)
    {
    }

    protected override float GetUpdatedProgress()
    {
        return 0;
    }
    
    public override void Activate()
    {
        base.Activate();

        // This replaces whatever base.Activate left in progress with the current staff count, so
        // staff hired earlier count; for example, 3 existing staff plus one hire gives 4.
        progress = DependencyResolver.Get<StatisticsManager>().StaffCount(settings.info);
    }

    protected override void Subscribe() => ObserversManager<StatisticsManager.IStatisticObserver>.Add(this);


    protected override void Unsubscribe() => ObserversManager<StatisticsManager.IStatisticObserver>.Remove(this);
}
