/*
 * Counts purchases of the building type named by settings.info through StatisticsManager statistic
 * notifications. A matching purchase adds one and a matching sale takes one away, while moves,
 * upgrades, staff and vehicle events are ignored.
 */
using DrateLix.Utilities;

public class BuyNewBuildingTask : Task, StatisticsManager.IStatisticObserver
{
    public void BuildingSold(string type)
    {
        // The progress > 0 check means that selling more matching buildings than were counted
        // leaves progress at 0 rather than negative.
        if (type == settings.info && progress > 0)
        {
            progress--;
        }
    }

    public void BuildingBought(string type)
    {
        if (type == settings.info)
        {
            progress++;
        }
    }

    public void BuildingMoved(string type)
    {
    }

    public void BuildingUpgraded(string from, string to)
    {
    }

    public void StaffHired(string type)
    {
    }

    public void StaffFired(string type)
    {
    }

    public void VehicleBought(string type)
    {
    }

    public void VehicleSold(string type)
    {
    }
    

    protected override void Subscribe() => ObserversManager<StatisticsManager.IStatisticObserver>.Add(this);


    protected override void Unsubscribe() => ObserversManager<StatisticsManager.IStatisticObserver>.Remove(this);

    protected override float GetUpdatedProgress()
    {
        return 0;
    }
}
