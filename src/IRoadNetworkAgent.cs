/*
 * Road agent data: position, search radius, path node mask and a settable group id.
 */
using Pathfinding;
using UnityEngine;

public interface IRoadNetworkAgent
{
    float searchRadius { get; }
    Vector3 position { get; }
    PathNode.Mask roadNetworkMask { get; }
   
    ulong groupId { get; set; }    
}
