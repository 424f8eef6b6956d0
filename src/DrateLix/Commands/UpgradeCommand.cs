/*
 * Replaces a built object with its upgraded version in place and carries its staff over. Execute
 * charges the upgrade price, then moves the object through the construction manager with the
 * upgrade settings id, bracketed by WillBeMoved and WasMoved on the object's editor. For a
 * facility building, it detaches all vehicles from each facility parking before the move. A
 * temporary event handler collects the ids of parkings created during the move. Matching staff are
 * then reattached to those parkings and the rest are fired with their fire bonus. Statistics for
 * the old building are removed and those for the new one added.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;
using DrateLix.Game.Buildings;
using DrateLix.Structures;
using DrateLix.Utilities;
using Staff = DrateLix.Game.Staff;

namespace DrateLix.Commands
{
	[Serializable]
	public class UpgradeCommand : ICommand
	{
		private SerializableVector3 m_position;
		/// <summary>
		/// The snapped position, ray and rotation are replayed into MoveObject as the placement
		/// input.
		/// </summary>
		private SerializableVector3 m_snappedPosition;
		private SerializableVector3 m_origin;
		private SerializableVector3 m_direction;
		private float m_rotation;
		private ulong m_entityId;
		private string m_upgradeSettingsId;
		
		public UpgradeCommand (ulong entityId, Vector3 position, Vector3 snappedPosition, Vector3 origin, Vector3 direction, float rotation, string upgradeSettingsId = null)
		{
			m_entityId = entityId;
			m_position = position;
			m_snappedPosition = snappedPosition;
			m_rotation = rotation;
			m_origin = origin;
			m_direction = direction;
			m_upgradeSettingsId = upgradeSettingsId;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			var updatedId = commandBoard.GetUpdatedEntityId(m_entityId);

			var constructionManager = DependencyResolver.Get<ConstructionManager>();

			var editor = constructionManager.GetObjectEditor(updatedId);
			if (editor != null)
			{
				// Stops with an error when the upgrade settings id is unknown; nothing has been
				// charged yet.
				var settings = constructionManager.GetCommonSettings(m_upgradeSettingsId, out var upgradeSettings);
				if (settings == null)
				{
					Debug.LogError("failed to find info for building");
					return;
				}

				var statisticManager = DependencyResolver.Get<StatisticsManager>();
				statisticManager.BuildingUpgraded(editor.entity.settingsId, m_upgradeSettingsId);

				var finances = DependencyResolver.Get<FinanceManager>();

				// The price is derived from the current and the target settings ids.
				var cost = MoveCommand.GetPrice(editor.entity.settingsId, m_upgradeSettingsId);
				finances.PurchaseObject(cost, upgradeSettings.ratingIncrease, FinanceManager.ExpenceCategory.Construction);

				var newFacilities = new List<ulong>();

				var parkingsManager = DependencyResolver.Get<ParkingsManager>();
				// Collects the ids of parkings created while the object is moved; the handler is
				// removed right after MoveObject.
				void OnNewParking(ulong x) { newFacilities.Add(x); }
				parkingsManager.newParkingUpdateEvent += OnNewParking;

				var facilityToUpgrade = ActorsManager.Get(editor.entity.entityId) as AirfieldFacilitiesBuilding;

				Dictionary<ulong, List<Staff.IVehicle>> vehicles = new Dictionary<ulong, List<Staff.IVehicle>>();
				if (facilityToUpgrade != null)
				{
#region Statistics
					
					RemoveCommand.UpdateStatsForRemovedBuilding(facilityToUpgrade.buildingSettingsCommon);
					
#endregion
					
					foreach (var facility in facilityToUpgrade.facilities)
					{
						var parking = facility.parking;
						// Each vehicle is removed from the parking while looping over a copy, and
						// the copy is kept under the parking id for reattaching after the move.
						var vehs = new List<Staff.IVehicle>(parking.attachedVehicles);
						foreach (var vehicle in vehs)
						{
							var staff = vehicle as Staff.AirfieldStaff;
							parking.RemoveVehicle(staff);
						}
						// Add throws on a repeated parking id, so each facility needs its own
						// parking.
						vehicles.Add(parking.id, vehs);
					}
				}

				// A checkpoint has its stats removed here with the current object's settings, and
				// re-added after the move with the new settings.
				if (ActorsManager.Get(updatedId) is CheckPoint)
				{
					RemoveCommand.UpdateStatsForRemovedBuilding(constructionManager.buildingSettings[editor.entity.settingsId]);
				}

				editor.WillBeMoved();

				var ray = new Ray(m_origin, m_direction);
				var input = new InputManager.WorldInput(m_snappedPosition, ray, true);
				constructionManager.MoveObject(updatedId, input, m_snappedPosition, m_rotation, m_upgradeSettingsId);
				parkingsManager.newParkingUpdateEvent -= OnNewParking;
				var actor = ActorsManager.Get(updatedId);

				if (actor is CheckPoint checkPoint)
				{
					var settingsName = checkPoint.entity.settingsId;
					BuildCommand.UpdateStatsForNewBuilding(constructionManager.buildingSettings[settingsName]);
				}

				facilityToUpgrade = actor as AirfieldFacilitiesBuilding;
				if (facilityToUpgrade != null)
				{
#region Statistics
					BuildCommand.UpdateStatsForNewBuilding(facilityToUpgrade.buildingSettingsCommon);
#endregion
					
					foreach (var newFacilityId in newFacilities)
					{
						// Each new parking is downgraded, then refilled from the vehicles stored
						// under the same id; an id not stored before the move makes the dictionary
						// lookup throw.
						var parking = parkingsManager.GetParkingWithId(newFacilityId) as VirtualParking;
						parking.Downgrade();

						List<Staff.IVehicle> vehsTo = new List<Staff.IVehicle>();
						List<Staff.IVehicle> staffs = new List<Staff.IVehicle>();
						var storedVehicles = vehicles[parking.id];
						foreach (var vehicle in storedVehicles)
						{
							// Vehicles whose settings id is listed among this parking's workers
							// may stay; all others are fired.
							if (parking.settings.workersId.Contains(vehicle.settingsId))
							{
								staffs.Add(vehicle);
							}
							else
							{
								vehsTo.Add(vehicle);
							}
						}


						// Reattaches matching staff up to capacity; e.g. capacity 2 with 3
						// matching staff and 1 other keeps 2 and fires 2.
						while (parking.attachedVehiclesCount < parking.capacity && staffs.Count > 0)
						{
							parking.AddVehicle(staffs[0] as Staff.AirfieldStaff);
							staffs.RemoveAt(0);
						}

						vehsTo.AddRange(staffs);

						var staffManager = DependencyResolver.Get<Staff.AirfieldStaffManager>();
						var statsManager = DependencyResolver.Get<StatisticsManager>();
						var rewardManager = DependencyResolver.Get<Reward.Manager>();
						var contractsManager = DependencyResolver.Get<ContractsManager>();
						var financeManager = DependencyResolver.Get<FinanceManager>();
						
						// Each fired vehicle pays its fire bonus as commercial income, updates
						// staff statistics and applies its destroy rewards before it is fired.
						foreach (var veh in vehsTo)
						{
							var staffSettings = staffManager.staffSettings[veh.settingsId];
							financeManager.AddFunds(staffSettings.fireBonus, FinanceManager.IncomeCategory.Commercial,
								FireAirfieldStaffCommand.GetDescriptionString(staffSettings.name));
							statsManager.FireStaff(veh.settingsId);
							rewardManager.ApplyRewardList(staffSettings.rewardsDestroy);
							staffManager.FireVehicle(veh.entityId, out _, false);
						}

						// Requested once for each new parking, after its staff have been
						// reassigned.
						contractsManager.RequestContractStateUpdate(
							ContractsManager.SignableState.NotAllServices,
							true);
					}
				}

				// Closes the move started by WillBeMoved; reached on every path once the settings
				// check has passed.
				editor.WasMoved();

				return;
			}

			Debug.LogError($"failed moving object. no objectEditor for entityId {m_entityId}");
		}

		public void UpdateData(IBlackBoard commandBoard)
		{
			m_entityId = commandBoard.GetUpdatedEntityId(m_entityId);
		}

		public override string ToString()
		{
			return $"UPGRADE {m_entityId} to {m_upgradeSettingsId}";
		}
	}
}
