/*
 * Tracks the highest passenger count reported by PassengersManager observer notifications.
 */
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;

public class PaxTotalTask : Task, PassengersManager.IObserver
{
    public void PassengersCountUpdated(int newPassengerCount)
    {
        // Keeps a running maximum, so the count never drops when passengers leave; for example,
        // 120 then 80 keeps 120.
        progress = Mathf.Max(progress, newPassengerCount);
    }
    
    protected override float GetUpdatedProgress() => DependencyResolver.Get<PassengersManager>().objects.Count;

    protected override void Subscribe() => ObserversManager<PassengersManager.IObserver>.Add(this);

    protected override void Unsubscribe() => ObserversManager<PassengersManager.IObserver>.Remove(this);
}
