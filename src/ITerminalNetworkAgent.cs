/*
 * Terminal agent data: position, path node mask and a settable group id.
 */
using Pathfinding;
using UnityEngine;

public interface ITerminalNetworkAgent
{
    Vector3 position { get; }

    ulong groupId { get; set; }
    
    PathNode.Mask mask { get; }
}
