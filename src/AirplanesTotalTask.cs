/*
 * Tracks the highest number of airliners seen, fed by AirplanesManager observer notifications.
 */
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;

public class AirplanesTotalTask : Task, AirplanesManager.IObserver
{
    public void AirplaneCountUpdated(int newAirplaneCount)
    {
        // Keeps a running maximum, so a drop from 7 airliners to 5 leaves progress at 7.
        progress = Mathf.Max(progress, newAirplaneCount);
    }
    
    protected override float GetUpdatedProgress() => DependencyResolver.Get<AirplanesManager>().activeAirliners;
    protected override void Subscribe() => ObserversManager<AirplanesManager.IObserver>.Add(this);

    protected override void Unsubscribe() => ObserversManager<AirplanesManager.IObserver>.Remove(this);
}
