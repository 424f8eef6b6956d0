/*
 * Declares a depot building with slots and its maintenance job, which restores the maintenance
 * value of staff units parked at the depot. A vehicle gets the full unassigned amount, and each
 * progress step adds that many points through IncreaseMaintenance. Loading ends once maintenance
 * is within one point of the default. The work is a single job-progress action, timed as remaining
 * items divided by the staff's recovery rate. The description provider supports no job type, and
 * its config setup does nothing.
 */
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using System;
using System.Collections.Generic;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Buildings
{
    public class AirfieldDepotBuildingFacility : AirfieldFacilityBuilding<FacilityWithSlots>
    {
        [System.Serializable]
        public class MaintenanceJobDescriptionProvider : IJobDescriptionProvider
        {
            public string jobDescriptionInfo => "Maintenance";

            /// <summary>
            /// Has only a getter, no initializer and no constructor that sets it, so it stays null.
            /// </summary>
            public List<JobType> jobTypes { get; }

            public void SetupWithConfig(ScriptableObject config)
            { }

            public bool IsSupportingJobType(JobType jobType)
            {
                return false;
            }
        }

        public class MaintenanceFacilityJob : IFacilityJob, ActionJobProgress.IDelegate
        {
            public Settings.AirplaneAccommodationSettings airfieldBuildingsSettings;

            public FacilityWithSlots facility { get; set; }

            public int GetAmountForVehicle(ILoadingVehicle vehicle, JobDescription jobDescription, out int addedValue)
            {
                // Ignores capacity: all unassigned units go to the one vehicle. TryToProvideUnits
                // always supplies the full step and never marks it done.
                addedValue = jobDescription.unassigned;
                return jobDescription.unassigned;
            }

            public PreparationResult PrepareToLoad(JobPart part)
            {
                part.vehicle.PrepareToLoad();
                return PreparationResult.Default;
            }

            public PreparationResult PrepareToUnload(JobPart part)
            {
                part.vehicle.PrepareToUnload();
                return PreparationResult.Default;
            }

            public void FinishPart(DrateLix.Game.Staff.JobPart part)
            {
            }

            public void Unload(JobPart part, int startItemIndex, int progressDelta)
            {
                for (int i = 0; i < progressDelta; i++)
                    part.vehicle.UnloadUnit();
            }

            public void Load(JobPart part, int startItemIndex, int progressDelta)
            {
                // The vehicle must be an AirfieldStaff; any other type makes the cast null and the
                // next call throws.
                var aircraft = part.vehicle as AirfieldStaff;
                aircraft.IncreaseMaintenance(progressDelta);
            }

            public bool IsCargoEndLoading(JobPart part)
            {
                var aircraft = part.vehicle as AirfieldStaff;
                // With a default of 100, a maintenance of 99.2 already counts as done, since 99.2
                // + 1 >= 100.
                return aircraft.entity.maintenance + 1f >= AirfieldStaff.DefaultMaintenance;
            }

            public float GetLoadingTime(JobPart part)
            {
                var aircraft = part.vehicle as AirfieldStaff;
                // Example: 30 remaining items at a recovery rate of 10 give a loading time of 3.
                return part.remainingItemsCount / aircraft.staffSettings.recoveryRate;
            }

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
                return ActionJobProgress.Create(this, jobPart);
            }

            public Action LoadWorkAction(ILoadingVehicle vehicle, Action.ActionEntity entity)
            {
                return ActionJobProgress.Create(this, entity as ActionJobProgress.ActionJobProgressEntity);
            }
        }

        [System.Serializable]
        public new class AirfieldDepotBuildingFacilityEntity : AirfieldBuildingEntity
        {
            public AirfieldDepotBuildingFacilityEntity(string settingsId) : base(settingsId)
            { }
        }

        protected override void Start()
        {
            base.Start();
        }

        public override string contentLayoutPrefab => "GarageContentLayout";
    }
}
