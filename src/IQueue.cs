/*
 * A queue of people keyed by ulong id. People can reserve a place, arrive, look up their position
 * and free it. The queue can also be reset, cleared and told to release a requested count, and it
 * raises lengthChanged.
 */
using System;
using UnityEngine;

public interface IQueue
{
    void AddListener(IQueueDelegate dlg, ulong Id);
    bool ReservePosition(ulong id);
    void PersonHasArrived(ulong id);

    bool GetPersonPosition(ulong id, out Vector3 position);
    void FreePosition(ulong id);

    void ResetPositionsAndMoveUsers();

    void Clear();

    event Action<int> lengthChanged;

    int ReleaseNext(int toRelease);
}
