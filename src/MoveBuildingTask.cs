/*
 * Task that counts moves of the building type named in info. It registers as a statistics observer
 * and ignores every callback except BuildingMoved, which adds one per matching move. Its
 * recomputed progress reads the stored BuildingMoved metric for that type.
 */
using DrateLix.Utilities;
using static StatisticsManager;
using UnityEngine;

public class MoveBuildingTask : Task, IStatisticObserver
{
    public void BuildingSold(string type)  
    {
    }

    public void BuildingBought(string type) 
    {
    }

    public void BuildingMoved(string type) 
    {
        if (type == settings.info)
        {
            progress++;
        }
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

    protected override void Subscribe() 
    {
        ObserversManager<IStatisticObserver>.Add(this);
    }

    protected override void Unsubscribe() 
    {
        ObserversManager<IStatisticObserver>.Remove(this);
    }

    protected override float GetUpdatedProgress() 
    {
        // Unlike the event path, this reads the accumulated BuildingMoved total for the type
        // rather than counting from zero.
        return DependencyResolver.Get<StatisticsManager>(true).GetMetric(MetricType.BuildingMoved, settings.info);
    }
}
