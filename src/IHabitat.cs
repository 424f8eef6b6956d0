/*
 * A home for Staff members. Staff can be added, removed and checked as at home, and occupancy is
 * reported as space used against capacity. It also builds approach and slot-move actions for a
 * staff member.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using DrateLix.Game.Staff;

public interface IHabitat
{
    ulong id { get; }
    IEnumerable<Staff> attachedVehicles { get; }

    FacilitiesManager.ParkingSettings settings { get; set; }
    bool IsSupportingJobType(JobType jobType);
    void Add(Staff staff);
    void Remove(Staff staff);
    bool IsAtHome(Staff staff);
    
    int spaceOccupied { get; }
    int capacity { get; }
    bool isEveryOneHome { get; }

    DrateLix.Game.Actions.Action GetApproachAction(Staff staff, DrateLix.Game.Actions.Action.ActionEntity entity);
    DrateLix.Game.Actions.Action GetMoveToSlotAction(Staff staff, DrateLix.Game.Actions.Action.ActionEntity entity);
    
    /// <summary>
    /// With System imported, this Action is System.Action of Staff, while the two getters above
    /// return DrateLix.Game.Actions.Action.
    /// </summary>
    Action<Staff> parked     { get; set; }

    void PrepareToDestroy();
}
