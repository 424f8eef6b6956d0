/*
 * Moves an existing airfield staff vehicle to another parking. CanBeDone requires the vehicle to
 * be at a parking and the target parking to exist with enough room, using the same space checks as
 * hiring. Execute then calls AirfieldStaffManager.RelocateVehicle. Both ids are remapped through
 * the blackboard before every use.
 */
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using System;
using UnityEngine;

namespace DrateLix.Commands
{
	[System.Serializable]
	public class RelocateAirfieldStaffCommand : ICommand
	{
		private ulong m_vehicleId;
		private ulong m_parkingId;

		public RelocateAirfieldStaffCommand(ulong vehicleId, ulong parkingId = 0)
		{
			m_vehicleId = vehicleId;
			m_parkingId = parkingId;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			ulong parkingId = commandBoard.GetUpdatedEntityId(m_parkingId);
			ulong vehicleId = commandBoard.GetUpdatedEntityId(m_vehicleId);

			// The vehicle id must resolve here, since isAtParking is read from the result without
			// a null check.
			var vehicle = DependencyResolver.Get<AirfieldStaffManager>().Get(vehicleId);

			if (!vehicle.isAtParking)
			{
				reason = new CommandBlocker(2, "Vehicle is not at parking ");
				return false;
			}
			// Parking id 0 yields no parking here, so it is blocked like an unknown id.
			IVehicleParking parking = GetParking(parkingId);

			if (parking != null)
			{
				// Compares the vehicle's size with the parking's free space, which is capacity
				// minus occupied space. For example, size 2 against capacity 5 with 4 occupied is
				// blocked with code 3.
				if (vehicle.spaceOccupied > (parking.capacity - parking.spaceOccupied))
				{
					reason = new CommandBlocker(3, "There is no space for " + vehicle.settingsId);
					return false;
				}
				// A multi-unit vehicle must also pass the parking's CheckIfCanAdd.
				if (vehicle.spaceOccupied > 1 && !parking.CheckIfCanAdd(vehicle.spaceOccupied))
				{
					reason = new CommandBlocker(3, "There is no space for " + vehicle.settingsId);
					return false;
				}
			}
			else
			{
				reason = new CommandBlocker(4, $"Can't find parking with id {parkingId}");
				return false;
			}

			reason = CommandBlocker.NoBlockers;
			return true;
		}

		private static IVehicleParking GetParking(ulong parkingId)
		{
			IVehicleParking vehicleParking;
			ParkingsManager parkingManager = DependencyResolver.Get<ParkingsManager>();
			if (parkingId == 0)
			{
				vehicleParking = null;
			}
			else
			{
				vehicleParking = parkingManager.GetParkingWithId(parkingId);
			}

			return vehicleParking;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			ulong parkingId = commandBoard.GetUpdatedEntityId(m_parkingId);
			ulong vehicleId = commandBoard.GetUpdatedEntityId(m_vehicleId);

			var manager = DependencyResolver.Get<AirfieldStaffManager>();
			AirfieldStaff vehicle = manager.Get(vehicleId);

			// Execute assumes CanBeDone has passed and uses the vehicle and parking without
			// checking them again.
			Debug.Log("Executing relocation vehicle command : " + vehicle.settingsId);

			IVehicleParking parking = GetParking(parkingId);

			manager.RelocateVehicle(vehicle, parking);
		}

		/// <summary>
		/// Stores both remapped ids, so ToString and later calls use the current ones.
		/// </summary>
		public void UpdateData(IBlackBoard commandBoard)
		{
			m_parkingId = commandBoard.GetUpdatedEntityId(m_parkingId);
			m_vehicleId = commandBoard.GetUpdatedEntityId(m_vehicleId);
		}

		public override string ToString()
		{
			return string.Format("RELOCATE {0} to {1}", m_vehicleId, m_parkingId);
		}
	}
}
