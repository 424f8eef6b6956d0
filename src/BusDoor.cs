/*
 * Door of a bus with left and right entry nodes, used to pick the nearer entry for a position or
 * the exit node for a given side.
 */
using Pathfinding;
using DrateLix.Game.Staff;
using UnityEngine;

public class BusDoor : MonoBehaviour
{
    public PathNodeActor leftEntry;
    public PathNodeActor center;
    public PathNodeActor rightEntry;
    
    public PathNode GetClosestPathNode(Vector3 position)
    {
        return GetClosestActor(position).pathNode;
    }
    
    public Transform GetClosestTransform(Vector3 position)
    {
        return GetClosestActor(position).transform;
    }

    public PathNode GetCorrectExitNode(AirfieldBus.Side side)
    {
        return (side == AirfieldBus.Side.Left ? leftEntry : rightEntry).pathNode;
    }

    /// <summary>
    /// A tie in distance picks the right entry.
    /// </summary>
    private PathNodeActor GetClosestActor(Vector3 position)
    {
        float leftDist = Vector3.Distance(leftEntry.position, position);
        float rightDist = Vector3.Distance(rightEntry.position, position);
        return (leftDist < rightDist) ? leftEntry : rightEntry;
    }
}
