/*
 * Keeps the number of buildings of the type in settings.info as progress. Activate reads the
 * current count from StatisticsManager, and bought and sold notifications then adjust it by one
 * each, so the task reflects buildings owned rather than buildings bought.
 */
using DrateLix.Airliners;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;

public class HaveBuildingTask : Task, StatisticsManager.IStatisticObserver
{
    public void BuildingSold(string type)
    {
        if (type == settings.info)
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

    public override void Activate()
    {
        base.Activate();

        // After base.Activate, progress is overwritten with the live count, so buildings placed
        // before activation count toward the goal.
        progress = DependencyResolver.Get<StatisticsManager>().BuildingCount(settings.info);
    }

    protected override void Subscribe() => ObserversManager<StatisticsManager.IStatisticObserver>.Add(this);


    protected override void Unsubscribe() => ObserversManager<StatisticsManager.IStatisticObserver>.Remove(this);

    protected override float GetUpdatedProgress()
    {
        return 0;
    }
}
