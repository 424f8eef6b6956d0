/*
 * Position of a spot at a bus that can be reserved and released, and notifies a listener on every
 * change.
 */
using System;
using DrateLix.Game.Staff;
using DrateLix.Structures;
using UnityEngine;

[Serializable]
public class BusVirtualSpot
{
    public delegate void StateChangedDelegate(BusVirtualSpot spot, bool reserved);

    /// <summary>
    /// Not serialized, so listeners have to subscribe again after the spot is deserialized.
    /// </summary>
    [NonSerialized]
    public StateChangedDelegate StateChangedEvent;

    public SerializableVector3 position;
    private bool m_reserved;

    public bool reserved => m_reserved;

    public BusVirtualSpot(Vector3 position)
    {
        this.position = position;
    }

    /// <summary>
    /// Raises the event even when the spot was already reserved.
    /// </summary>
    public void Reserve()
    {
        m_reserved = true;
        StateChangedEvent?.Invoke(this, m_reserved);
    }

    public void Release()
    {
        m_reserved = false;
        StateChangedEvent?.Invoke(this, m_reserved);
    }
}
