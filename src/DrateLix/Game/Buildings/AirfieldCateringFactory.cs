/*
 * Declares a catering facility building and its job, which moves catering units between vehicles
 * and airliners parked in the facility's slots. The job caps each vehicle's share at its capacity
 * and draws from no stock. A part counts as done when the vehicle holds all its items before
 * loading finishes, or is empty afterwards. On an airliner slot the work is wrapped as attach,
 * progress and detach actions. On other slots it is the progress action alone. Hatch animations
 * open in PrepareToUnload and close in FinishPart, and LoadWorkAction rebuilds the same action
 * shapes from saved entities.
 */
using System.Collections.Generic;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using UnityEngine;

namespace DrateLix.Game.Buildings
{
    public class AirfieldCateringFactory : AirfieldFacilityBuilding
    {
        [System.Serializable]
        public new class AirfieldCateringFactoryEntity : AirfieldBuildingEntity
        {
            public AirfieldCateringFactoryEntity(string settingsId) : base(settingsId)
            {
            }
        }

        public class CateringFacilityJob : IFacilityJob, ActionJobProgress.IDelegate
        {
            public FacilityWithSlots facility { get; set; }

            public int GetAmountForVehicle(ILoadingVehicle vehicle, JobDescription jobDescription, out int addedValue)
            {
                // Example: a vehicle of capacity 4 with 10 unassigned takes 4; with 3 unassigned
                // it takes 3.
                var result = Mathf.Min(vehicle.capacity, jobDescription.unassigned);
                addedValue = result;
                return result;
            }

            public PreparationResult PrepareToLoad(JobPart part)
            {
                part.vehicle.PrepareToLoad();
                return PreparationResult.Default;
            }

            private void PlaySlotAnimation(JobPart part, bool open)
            {
                // Looks up the slot the vehicle occupies. The animation plays only when that slot
                // is an airliner parking slot; for any other slot nothing happens.
                var slotOccupiedBy = facility.slotsContainer.GetSlotOccupiedBy(part.vehicle.entityId);
                var slot = facility.slotsContainer.GetSlot(slotOccupiedBy) as AirlinerParkingSlotsContainer.AirlinerParkingSlot;
                if (slot != null)
                    slot.airliner.sectionsController.PlayAnimationFor(slot.hatch, part.job.jobType, open);
            }

            public PreparationResult PrepareToUnload(JobPart part)
            {
                PlaySlotAnimation(part, true);
                part.vehicle.PrepareToUnload();
                return PreparationResult.Default;
            }

            public void FinishPart(JobPart part)
            {
                PlaySlotAnimation(part, false);
            }

            public void Unload(JobPart part, int startItemIndex, int progressDelta)
            {
                for (var i = 0; i < progressDelta; i++)
                    part.vehicle.UnloadUnit();
            }

            public void Load(JobPart part, int startItemIndex, int progressDelta) { part.vehicle.LoadUnits(progressDelta); }

            public bool IsCargoEndLoading(JobPart part)
            {
                // While the part is neither finished nor loaded, loading ends when the vehicle
                // holds exactly the part's item count, such as 5 of 5. After that it ends when the
                // vehicle is empty.
                if (!part.isFinished && !part.isLoaded)
                    return part.vehicle.holdingUnits == part.itemsCount;
                return part.vehicle.holdingUnits == 0;
            }

            public float GetLoadingTime(JobPart part) { return ActionJobProgress.GetLoadingTime(part, facility, DependencyResolver.Get<LoadActor.Manager>()); }

            public int TryToProvideUnits(JobPart part, int progressDelta, out bool done)
            {
                done = false;
                return progressDelta;
            }

            public void Cancel(JobDescription jobDescription)
            {
            }

            public Action GetWorkAction(ILoadingVehicle vehicle, JobPart jobPart, PreparationResult preparationData)
            {
                var slot = facility.GetSlotForJobPart(jobPart);
                Action jobAction = ActionJobProgress.Create(this, jobPart);
                var airlinerSlot = slot as AirlinerParkingSlotsContainer.AirlinerParkingSlot;
                if (airlinerSlot == null)
                    return jobAction;
                // On an airliner slot the vehicle must implement IAttachingUnit. A failed cast
                // leaves facilityVehicle null and the next call throws.
                var facilityVehicle = vehicle as IAttachingUnit;
                var attachAction = facilityVehicle.CreateAttachAction(airlinerSlot.airliner, airlinerSlot.hatch);
                var detachAction = facilityVehicle.CreateDetachAction(airlinerSlot.airliner, airlinerSlot.hatch);
                // Both actions are flagged to skip attaching. The checked casts let actions of
                // other types pass through unchanged.
                var attach = attachAction as ActionAttaching;
                if (attach != null)
                    attach.entity.skipAttaching = true;
                var detach = detachAction as ActionAttaching;
                if (detach != null)
                    detach.entity.skipAttaching = true;
                return new ActionList<ILoadingVehicle>(vehicle, new List<Action> { attachAction, jobAction, detachAction });
            }

            public Action LoadWorkAction(ILoadingVehicle vehicle, Action.ActionEntity entity)
            {
                // Restores by entity type and passes this method in to rebuild each list item, so
                // nested attach and progress entries come back too. Unknown entity types yield
                // null.
                if (entity is ActionList<ILoadingVehicle>.ActionListEntity loadListEntity)
                    return new ActionList<ILoadingVehicle>(vehicle, loadListEntity, LoadWorkAction);
                if (entity is ActionAttaching.ActionAttachingEntity attachEntity)
                    return ActionAttaching.Create((IAttachingUnit)vehicle, attachEntity);
                if (entity is ActionJobProgress.ActionJobProgressEntity jobEntity)
                    return ActionJobProgress.Create(this, jobEntity);
                return null;
            }
        }
    }
}
