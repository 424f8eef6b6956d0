/*
 * Crowd positions keyed by person id, which can be reserved, looked up and freed.
 */
using UnityEngine;

public interface ICrowd
{
    bool ReservePosition(ulong id);
    bool GetPersonPosition(ulong id, out Vector3 position);
    void FreePosition(ulong id);
}
