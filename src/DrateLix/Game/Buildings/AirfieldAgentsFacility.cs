/*
 * Holds the job logic for ramp-agent service. AgentWorkSpots exposes a route's spot array by index
 * and by count. AgentsFacilityJob answers the facility-job and job-progress callbacks. It hands
 * every unassigned unit to one vehicle, never runs short of units, and treats cargo as finished at
 * once. The first work request ends the loading phase with no action. Later requests build a
 * ramp-service action over the agent spots set through SetupWithAgentSpots, so that call must come
 * before any action is created or restored.
 */
using System;
using UnityEngine;
using DrateLix;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using Action = DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Buildings
{
    [Serializable]
    public class AgentWorkSpots
    {
        public RampAgentRoute route;
        public int rampAgentIndexInTeam;
        [HideInInspector] public int workingSpotsCount;

        /// <summary>
        /// Indexes straight into the route's spot array, so i must lie in 0 to Count - 1. Both
        /// members need route to be assigned.
        /// </summary>
        public RampAgentSpot this[int i] => route.spots[i];
        public int Count => route.spots.Length;
    }

    public class AgentsFacilityJob : IFacilityJob, ActionJobProgress.IDelegate
    {
        private IAgentSpotsProvider m_agentSpots;

        public FacilityWithSlots facility { get; set; }

        /// <summary>
        /// Ignores vehicle capacity: with 7 units unassigned, the one vehicle takes all 7.
        /// </summary>
        public int GetAmountForVehicle(ILoadingVehicle vehicle, JobDescription jobDescription, out int addedValue)
        {
            addedValue = jobDescription.unassigned;
            return jobDescription.unassigned;
        }

        public PreparationResult PrepareToLoad(JobPart part)
        {
            part.vehicle.PrepareToUnload();
            return PreparationResult.Default;
        }

        public PreparationResult PrepareToUnload(JobPart part)
        {
            part.vehicle.PrepareToLoad();
            return PreparationResult.Default;
        }

        public void Unload(JobPart part, int startItemIndex, int progressDelta)
        {
            part.vehicle.LoadUnits(progressDelta);
        }

        public void Load(JobPart part, int startItemIndex, int progressDelta)
        {
            for (int i = 0; i < progressDelta; i++) 
                part.vehicle.UnloadUnit();
        }

        public bool IsCargoEndLoading(JobPart part)
        {
            return true;
        }

        public float GetLoadingTime(JobPart part)
        {
            return ActionJobProgress.GetLoadingTime(part, facility, DependencyResolver.Get<LoadActor.Manager>());
        }

        public int TryToProvideUnits(JobPart part, int progressDelta, out bool done)
        {
            done = false;
            return progressDelta;
        }

        public void Cancel(JobDescription jobDescription)
        {
        }

        public Action GetWorkAction(ILoadingVehicle vehicle, JobPart jobPart, PreparationResult preparation)
        {
            // Before loading, the whole part is progressed in one step and marked loaded.
            // Returning null means no action runs for this phase.
            if (!jobPart.isLoaded)
            {
                jobPart.Progress(jobPart.itemsCount);
                jobPart.Loaded();
                return null;
            }

            return ActionRampService.Create(vehicle, m_agentSpots, GetLoadingTime(jobPart), jobPart);
        }

        public Action LoadWorkAction(ILoadingVehicle vehicle, Action.ActionEntity entity)
        {
            return ActionRampService.Create(vehicle, m_agentSpots, entity as ActionRampService.ActionRampServiceEntity);
        }

        public void SetupWithAgentSpots(IAgentSpotsProvider agentSpots)
        {
            m_agentSpots = agentSpots;
        }

        public void FinishPart(DrateLix.Game.Staff.JobPart part)
        {
        }
    }
}
