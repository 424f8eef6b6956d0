/*
 * Contract for a facility that serves loading vehicles through numbered slots. Slots are reserved
 * for a JobPart and freed by index, jobs are assigned from a JobDescription, and the facility
 * supplies the Actions a vehicle runs to approach, enter a slot, work and exit.
 */
using System.Collections.Generic;

namespace DrateLix.Game.Staff
{
    public interface ILoadFacility_New:ILinkedObject
    {
        string facilityName { get; }

        ulong entityId { get; }

        uint currentLoad { get; }

        int workingSlotsCount { get; }

        uint busySlotsCount { get; }

        /// <summary>
        /// Returns a slot index, the same kind of value FreeSlot takes.
        /// </summary>
        int ReserveSlot(JobPart jobPart);
        void FreeSlot(int index);
        int GetSlotForJobPart(ILoadingVehicle staff);
        BaseSlot GetSlotForJobPart(JobPart jobPart);
        bool IsSupportingJobType(JobType jobType);

        IFacilityJob facilityJob { get; }
        bool IsAborted(ulong flightId);
        void Cancel(JobDescription jobDescription);
        JobPart Assign(ILoadingVehicle vehicle, JobDescription jobDescription);
        List<ILoadingVehicle> AssignTheBest(List<ILoadingVehicle> vehicles, JobDescription jobDescription);

        ActionLoading GetWorkAction(ILoadingVehicle vehicle, JobDescription jobDescription);
        Actions.Action GetApproachAction(ILoadingVehicle staff);
        Actions.Action GetEntryAction(ILoadingVehicle staff, int slot);
        Actions.Action GetExitAction(ILoadingVehicle staff, int slot);

        /// <summary>
        /// Counterparts of the approach, entry and exit actions, keyed by a GlobalEntity rather
        /// than a slot index.
        /// </summary>
        Actions.Action LoadApproachAction(ILoadingVehicle staff, GlobalEntity entity);
        Actions.Action LoadEntryAction(ILoadingVehicle staff, GlobalEntity entity);
        Actions.Action LoadExitAction(ILoadingVehicle staff, GlobalEntity entity);

        void UsedBy(ulong entityId);
        void ReleasedBy(ulong entityId);
    }
}
