/*
 * Contract for a mover that carries units: it exposes its capacity and the units it holds,
 * brackets each load and unload with prepare and finish calls, and keeps plain and current
 * LoadActor settings beside its traffic agent.
 */
using DrateLix.Requests;
using UnityEngine;

namespace DrateLix.Game.Staff
{
    public interface ILoadingVehicle:IMover
    {
        ulong entityId { get; }

        int capacity { get; }

        int holdingUnits { get; }

        LoadActor.Settings plainSettings { get; set; }
        LoadActor.Settings currentSettings { get; set; }

        TrafficSystem.VehicleAgent trafficAgent { get; }

        Vector3 GetPosition();

        void PrepareToLoad();

        void LoadUnits(int amount);

        void FinishLoad();

        void PrepareToUnload();

        void UnloadUnit();

        void FinishUnload();

        void PrepareToWork(JobType t);

        void EndWork();

        Blocker CreateCountBlocker(int x);
    }
}
