/*
 * Implements the facility job that draws units from the shared resource pool of a job type and
 * puts them on vehicles. TryToProvideUnits asks the pool how much of a step can be taken and
 * raises a throttled shortage warning when it gets less. Load then takes the units, records their
 * prices on the job, and hands the flight's transferable objects to a baggage tug or to a
 * universal carrier's load actor. Managers are resolved on first use and then kept. Unloading
 * removes units one at a time, and a carrier's actor unloads at the facility first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DrateLix;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using Settings;
using DrateLix.Time;
using DrateLix.Utilities;
using Debug = UnityEngine.Debug;
using Action = DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Buildings
{
    public class ResourceFacilityJob : IFacilityJob, ActionJobProgress.IDelegate
    {
        private ResourceStorageManager m_resourceStorageManager;
        private TransferableObjectsManager m_transferableObjectsManager;
        /// <summary>
        /// The earliest game time after which another shortage warning may be shown. It starts at
        /// the default DateTime, so the first shortage warns.
        /// </summary>
        private DateTime m_nextPossibleNotificationTime;

        public FacilityWithSlots facility { get; set; }

        private ResourceStorageManager resourceStorageManager =>
            m_resourceStorageManager ?? (m_resourceStorageManager = DependencyResolver.Get<ResourceStorageManager>());

        private TransferableObjectsManager transferableObjectsManager =>
            m_transferableObjectsManager ??
            (m_transferableObjectsManager = DependencyResolver.Get<TransferableObjectsManager>());

        public int GetAmountForVehicle(ILoadingVehicle vehicle, JobDescription jobDescription, out int addedValue)
        {
            // Each vehicle takes up to its capacity: capacity 6 with 10 unassigned gives 6.
            int result = Mathf.Min(vehicle.capacity, jobDescription.unassigned);
            addedValue = result;
            return result;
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
            {
                // For a universal carrier, its current load actor, if present, unloads toward the
                // facility before each unit is removed.
                if (part.vehicle is AirfieldUniversalCarrier carrier)
                {
                    var actor = carrier.GetCurrentJobWorker<ILoadActor>();
                    if (actor != null)
                        actor.UnloadActor(facility);
                }

                part.vehicle.UnloadUnit();
            }
        }

        public void Load(JobPart part, int startItemIndex, int progressDelta)
        {
            // Resources are taken from the pool first, and the returned prices are appended to the
            // job's cost multipliers.
            List<float> prices = resourceStorageManager.GetStorageData(part.job.jobType).TakeResources(progressDelta);
            part.job.costMultipliers.AddRange(prices);

            var tug = part.vehicle as AirfieldBaggageTug;
            var universalCarrier = part.vehicle as AirfieldUniversalCarrier;
            var flightLuggages = transferableObjectsManager.GetTransferableObjects(part.flightId, FlightDispatcher.GetBaggageType(part.job.jobType));
            // Objects move only if the flight's list reaches the end of this step. With
            // startItemIndex 4 and progressDelta 3 it needs at least 7 entries, covering indices 4
            // to 6. Otherwise none move, though a carrier still loads units.
            if (flightLuggages != null && flightLuggages.Count >= startItemIndex + progressDelta)
            {
                for (int i = 0; i < progressDelta; i++)
                {
                    TransferableObject luggage = flightLuggages[startItemIndex + i];
                    ObjectLayersManager.SetLayerRecursively(luggage.gameObject, ObjectLayersManager.DefaultLayer);
                    // A tug receives the object itself. Any other vehicle must be a universal
                    // carrier, whose current load actor, if any, takes the object's game object.
                    if (tug != null)
                        tug.AddLuggage(luggage);
                    else
                        universalCarrier.GetCurrentJobWorker<ILoadActor>()?.LoadActor(luggage.gameObject);
                }
            }

            // Only a universal carrier has its unit count raised here; the tug path does not call
            // LoadUnits.
            if (universalCarrier != null)
                universalCarrier.LoadUnits(progressDelta);
        }

        public bool IsCargoEndLoading(JobPart part)
        {
            if (!part.isFinished && !part.isLoaded)
                return part.vehicle.holdingUnits == part.itemsCount;
            return part.vehicle.holdingUnits == 0;
        }

        public float GetLoadingTime(JobPart part)
        {
            return ActionJobProgress.GetLoadingTime(part, facility, DependencyResolver.Get<LoadActor.Manager>());
        }

        public int TryToProvideUnits(JobPart part, int progressDelta, out bool done)
        {
            done = false;
            // Example: a step of 5 with only 3 available returns 3 and warns. Both paths return
            // what the pool allows, and done is never set.
            var remains = resourceStorageManager.GetStorageData(part.job.jobType).GetPossibleResourcesToTake(progressDelta);
            if (remains < progressDelta)
            {
                LackOfFuel(part.job.jobType);
                return remains;
            }
            EnoughFuel();
            return remains;
        }

        public void Cancel(JobDescription jobDescription)
        {
        }

        private void LackOfFuel(JobType jobType)
        {
            if (TimeManager.Now <= m_nextPossibleNotificationTime)
                return;
            // Warnings are limited to one per 30 game minutes for each job instance.
            m_nextPossibleNotificationTime = TimeManager.Now.AddMinutes(30);

            var localization = DependencyResolver.Get<LocalizationManager>();
            string resourceName = SuppliesManagement.ResourceContractManager.GetDisplayResourceString(jobType);
            // Reads the backing field directly. It is already set, because TryToProvideUnits
            // resolved the manager before calling here.
            var isDelivery = m_resourceStorageManager.GetStorageData(jobType).GetNextDeliveryTime(out DateTime nextDelivery);
            NotificationManager.ShowWarning(NotificationData.Type.Economy,
                string.Format(localization.GetLocalizedString("NOT_ENOUGH_SUPPLY_RESOURCE_CAPTION"), resourceName),
                string.Format(localization.GetLocalizedString("NOT_ENOUGH_SUPPLY_RESOURCE_MESSAGE"), resourceName,
                    isDelivery ? nextDelivery.ToShortTimeString() : localization.GetLocalizedString("NOT_AVAILABLE_MSG")));
        }

        private void EnoughFuel()
        {
        }

        public Action GetWorkAction(ILoadingVehicle vehicle, JobPart jobPart, PreparationResult prepData)
        {
            return ActionJobProgress.Create(this, jobPart);
        }

        public Action LoadWorkAction(ILoadingVehicle vehicle, Action.ActionEntity entity)
        {
            return ActionJobProgress.Create(this, entity as ActionJobProgress.ActionJobProgressEntity);
        }
    }
}
