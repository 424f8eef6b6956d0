/*
 * Passenger checkpoint holding its route, entry and exit nodes and throughput; per-minute capacity
 * is the hourly figure divided by 60, so 120 per hour gives 2.
 */
using Pathfinding;
using System;
using UnityEngine;

public class CheckPointPassengerBase : CheckPoint
{
    [Serializable]
    public class CheckPointPassengerBaseEntity : CheckPointEntity
    {
        public CheckPointPassengerBaseEntity(string prefabName) : base(prefabName) { }
    }


    public Route route;
    public PathNodeActor entryNode;
    public PathNodeActor exitNode;

    [SerializeField]
    protected float capacityPerHour = 0;

    public virtual float currentCapacityPerHour { get { return capacityPerHour; } set { capacityPerHour = value; } }
    public float currentCapacityPerMinute { get { return currentCapacityPerHour / 60.0f; } }
}
