/*
 * CreateNew calls NodeInfo.Create for a Regular node at the world origin and discards the result.
 */
using Pathfinding;
using UnityEngine;

public class ReusableActionsTest : MonoBehaviour
{
    public void CreateNew()
    {
        NodeInfo.Create(Vector3.zero, PathNode.Type.Regular);
    }

    public void Collect()
    {
    }
}
