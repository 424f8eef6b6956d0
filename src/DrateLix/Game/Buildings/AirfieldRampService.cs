/*
 * Implements a ramp-service facility and the facility job that drives ramp service on a vehicle.
 * The job gives a vehicle the whole unassigned amount and turns facility-side load and unload
 * steps into the opposite vehicle calls. Work runs in two stages: the first GetWorkAction call
 * completes the part and returns no action, and later calls build an ActionRampService.
 * SetupWithAgentSpots must run before any action is created, because actions receive the stored
 * spots provider.
 */
using UnityEngine;
using System;
using DrateLix;
using DrateLix.Builders;
using DrateLix.Game.Staff;
using DrateLix.Game.Actions;
using DrateLix.Utilities;
using Action = DrateLix.Game.Actions.Action;

namespace DrateLix.Game.Buildings {
	public class AirfieldRampService : AirfieldFacilityBuilding
	{
		public Vector3 linkedLineStartPosition
		{
			get
			{
				// Needs an EmbeddedLinesController with at least one line. The midpoint of that
				// line's start and end is returned, so (0,0,0) and (4,0,2) give (2,0,1).
				var line = GetComponent<EmbeddedLinesController>().embeddedLines[0];
				return Vector3.Lerp(line.lineStart.position, line.lineEnd.position, 0.5f);
			}
		}
		public Vector3 position => transform.position;

		[Serializable]
		public new class AirfieldRampServiceEntity : AirfieldFacilityBuildingEntity
		{
			public AirfieldRampServiceEntity(string settingsId) : base(settingsId)
			{
			}
		}

		public class RampServiceFacilityJob : IFacilityJob
		{
			private IAgentSpotsProvider m_agentSpots;

			public FacilityWithSlots facility { get; set; }

			public int GetAmountForVehicle(ILoadingVehicle vehicle, JobDescription jobDescription, out int addedValue)
			{
				// All unassigned units go to one vehicle: with 5 unassigned, both the result and
				// addedValue are 5.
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

			public void FinishPart(JobPart part)
			{
			}

			public void Unload(JobPart part, int startItemIndex, int progressDelta)
			{
				// Facility unloading is applied as loading onto the vehicle, with all
				// progressDelta units in one call. Load below removes units from the vehicle one
				// call per unit.
				part.vehicle.LoadUnits(progressDelta);
			}

			public void Load(JobPart part, int startItemIndex, int progressDelta)
			{
				for (int i = 0; i < progressDelta; i++)
				{
					part.vehicle.UnloadUnit();
				}
			}

			public bool IsCargoEndLoading(JobPart part)
			{
				return true;
			}

			public float GetLoadingTime(JobPart part)
			{
				return ActionJobProgress.GetLoadingTime(part, facility, DependencyResolver.Get<LoadActor.Manager>(true));
			}

			public int TryToProvideUnits(JobPart part, int progressDelta, out bool done)
			{
				// Never reports done, and always grants the requested delta in full.
				done = false;
				return progressDelta;
			}

			public void UnloadUnit(ILoadingVehicle vehicle)
			{
				vehicle.UnloadUnit();
			}

			public void Cancel(JobDescription jobDescription)
			{
			}

			public Action GetWorkAction(ILoadingVehicle vehicle, JobPart jobPart, PreparationResult prepData)
			{
				// A part not yet loaded is advanced straight to its full item count and marked
				// loaded, with no action to run. Only an already loaded part gets a timed
				// ramp-service action.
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
				return ActionRampService.Create(vehicle, m_agentSpots, (ActionRampService.ActionRampServiceEntity)entity);
			}

			public void SetupWithAgentSpots(IAgentSpotsProvider agentSpots)
			{
				m_agentSpots = agentSpots;
			}
		}
	}
}
