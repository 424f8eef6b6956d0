/*
 * Base MonoBehaviour for a set of loading slots that vehicles reserve, look up and free by index,
 * where an index is a slot's position in the sequence that subclasses expose through m_slots. One
 * cached enumerator over that sequence is shared by the search methods, each of which resets it
 * before walking. SlotsUpdated is raised after every reservation and every free, and Save and Load
 * copy slot data in the same order as the sequence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

public abstract class SlotsContainer : MonoBehaviour, ISlotsContainer, ISlotsContainer<BaseSlot>
{
    private IEnumerator<BaseSlot> m_slotsEnumerator;

    public abstract Vector3 GetEntryPoint();
    public abstract Action GetApproachAction(ILoadingVehicle staff);

    public Action<BaseSlot, int, JobPart> SlotsUpdated { get; set; }
    /// <summary>
    /// Created once from m_slots and then reused, so the base version with a null m_slots needs a
    /// subclass override.
    /// </summary>
    public IEnumerator<BaseSlot> slots => m_slotsEnumerator ?? (m_slotsEnumerator = m_slots.GetEnumerator());

    protected virtual IEnumerable<BaseSlot> m_slots => null;

    public virtual uint busySlotsCount => 0;
    public virtual int slotsCount => 0;

    public virtual bool AreSlotsFree()
    {
        return true;
    }

    public virtual bool HasFreeSlots() { return false; }
    public virtual BaseSlot GetSlot(int slotId) { return default; }

    /// <summary>
    /// Takes the first slot that is not busy and returns its index, or -1 when all are busy.
    /// </summary>
    public virtual int ReserveSlot(JobPart jobPart)
    {
        slots.Reset();
        for (int i = 0; slots.MoveNext(); i++)
        {
            BaseSlot slot = slots.Current;
            if (!slot.busy)
            {
                slot.Occupy(jobPart);
                SlotsUpdated?.Invoke(slot, i, jobPart);
                return i;
            }
        }
        return -1;
    }

    public virtual int ReserveSlot(ulong vehicleEntityId)
    {
        slots.Reset();
        for (int i = 0; slots.MoveNext(); i++)
        {
            BaseSlot slot = slots.Current;
            if (!slot.busy)
            {
                slot.Occupy(vehicleEntityId);
                // slot.jobPart is null here, because Occupy by id clears it.
                SlotsUpdated?.Invoke(slot, i, slot.jobPart);
                return i;
            }
        }
        return -1;
    }

    public virtual void FreeSlot(int slotId)
    {
        BaseSlot slot = GetSlot(slotId);
        // Read before Free clears it, so listeners still receive the part that held the slot.
        JobPart jobPart = slot.jobPart;
        slot.Free();
        SlotsUpdated?.Invoke(slot, slotId, jobPart);
    }

    /// <summary>
    /// Returns the first match; an id of 0 matches the first free slot, since free slots hold 0.
    /// </summary>
    public virtual int GetSlotOccupiedBy(ulong vehicleId)
    {
        slots.Reset();
        for (int i = 0; slots.MoveNext(); i++)
        {
            if (slots.Current.occupiedBy == vehicleId)
            {
                return i;
            }
        }
        return -1;
    }

    public virtual int GetSlotForJobPart(ILoadingVehicle staff)
    {
        return GetSlotOccupiedBy(staff.entityId);
    }

    #region Saves

    public void Save(List<BaseSlot.Data> entitySlots)
    {
        entitySlots.Clear();
        foreach (BaseSlot baseSlot in m_slots)
        {
            entitySlots.Add(baseSlot.data);
        }
    }

    /// <summary>
    /// Applies saved data by position: extra saved entries are ignored and slots beyond the saved
    /// count keep their current data.
    /// </summary>
    public void Load(List<BaseSlot.Data> entitySlots)
    {
        int i = 0;
        foreach (BaseSlot baseSlot in m_slots)
        {
            if (i < entitySlots.Count)
            {
                baseSlot.data = entitySlots[i];
            }
            i++;
        }
    }

    #endregion
}
