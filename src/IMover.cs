/*
 * A moving entity that receives movement start, finish, stop and distance callbacks, and supplies
 * its speed, path mask, entity and transform.
 */
using UnityEngine;
using Pathfinding;

public interface IMover
{
    void MovementHasStarted();
    void MovementHasFinished();
    void MovementHasStopped();
    void HasBeenMoved(float distance);
    float speed { get; }
    PathNode.Mask mask { get; }

    GlobalEntity GetEntity();
    Transform GetTransform();
}
