/*
 * Callbacks a queue member receives for new positions, slot moves, queue finish and dismissal.
 */
using UnityEngine;

public interface IQueueDelegate
{
    void SetNewPosition(Vector3 position, Vector3 lookAt);
    bool SetNewPositionInLine( Queue.QueueSlot slot);
    void QueueFinished();
    void DismissedFromQueue();
}
