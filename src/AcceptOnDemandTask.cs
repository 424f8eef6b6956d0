/*
 * Counts on-demand contracts the player accepts. The task registers itself as a demand listener
 * with ContractsManager, and of all the listener callbacks only contract removal changes progress.
 */
using System;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;
using static ContractsManager;

public class AcceptOnDemandTask : Task, IOnDemandContracts
{

    public void AddContract(Settings.FlightSettings contract, DateTime disappear)
    {
    }

    public void RemoveAll()
    {
    }

    public void RemoveContract(Settings.FlightSettings contract, RemovalReason reason)
    {
        // Only the Accepted reason adds one; contracts removed for any other reason leave progress
        // unchanged.
        if (reason == RemovalReason.Accepted)
        {
            progress++;
        }
    }

    public void UpdateInfo()
    {
    }

    protected override float GetUpdatedProgress() => 0;

    protected override void Subscribe() => DependencyResolver.Get<ContractsManager>().AddDemandListener(this);

    protected override void Unsubscribe() => DependencyResolver.Get<ContractsManager>().RemoveDemandListener(this);
}
