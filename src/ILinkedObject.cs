/*
 * A linkable object: its id, shape, positions, tracking icon group, road network agent, an ignore
 * flag and its linking group numbers.
 */
using System.Collections.Generic;
using UnityEngine;

public interface ILinkedObject
{
    ulong id { get; }
    Shape shape { get; }

    Vector3 linkedLineStartPosition { get; }
    Vector3 position { get; }
    TrackingIconGroup trackingIconGroup { get; }
    IRoadNetworkActorAgent roadNetworkAgent { get; }
    bool ignoreLinking { get; }
    List<int> linkingGroups { get; }    
}
