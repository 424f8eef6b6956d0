/*
 * Provides vehicle parking with no physical bays: a list of slots, each holding only a vehicle id,
 * plus lane points where parked vehicles are placed, either one common point or one per job type.
 * Capacity follows the slot count in the level's settings data, and each added vehicle takes the
 * first free slot. Saving copies slots and vehicle ids into a VirtualParkingEntity. Loading
 * restores the slots in Load and resolves vehicles through the staff manager later in Loaded.
 * SetSettings must run after Create or Load, because it reads the entity's level. A no-vehicles
 * tracking icon is kept in step with the vehicle list.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using DrateLix;
using DrateLix.Game;
using DrateLix.Game.Actions;
using DrateLix.Game.Staff;
using DrateLix.Game.Buildings;
using DrateLix.Utilities;


namespace DrateLix.Game.Buildings {
	public class VirtualParking : MonoBehaviour, IVehicleParking, ISavable, IEditableObject
	{
		private static Vector3 DefaultPosition = new Vector3(10000, 10000, 10000);


		/// <summary>
		/// Slot positions are not stored; each lookup asks the parent for the point that applies to
		/// the held vehicle id. The parent reference is not serialized, so SetUp must be called
		/// after deserialization, as VirtualParkingEntity.Load does.
		/// </summary>
		[Serializable]
		public class VirtualParkingSlot : AirfieldVehiclesParking.IParkingPlace
		{
			public Vector3 parkingPosition => m_parent.GetParkingPosition(m_vehicleId).position;
			public TrafficSystem.Lane parkingLane => m_parent.GetParkingPosition(m_vehicleId).lane;

			public TrafficSystem.Lane exitLane => m_parent.GetExitPosition(m_vehicleId).lane;

			[NonSerialized]
			private VirtualParking m_parent;
			private ulong m_vehicleId;

			public void SetUp(VirtualParking parent)
			{
				m_parent = parent;
			}

			/// <summary>
			/// Returns this slot when it holds the staff's id and null otherwise, so the parking
			/// finds a vehicle's slot by scanning all slots.
			/// </summary>
			public AirfieldVehiclesParking.IParkingPlace Contains(AirfieldStaff staff)
			{
				if (m_vehicleId != staff.GetEntityId())
				{
					return null;
				}
				return this;
			}

			/// <summary>
			/// A slot is free when its id is invalid; Free writes the invalid id back.
			/// </summary>
			public bool isFree => !GlobalEntity.IsValidId(m_vehicleId);

			public void Free()
			{
				m_vehicleId = GlobalEntity.InvalidId;
			}

			public void Take(AirfieldStaff staff)
			{
				m_vehicleId = staff.GetEntityId();
			}
		}

		[Serializable]
		private class SlotPositionWithJobType
		{
			public JobTypeProperty jobType;
			public FacilityWithSlots.PointOnLane position;
		}

		[Serializable]
		public class VirtualParkingEntity : GlobalEntity
		{
			public int level;
			public VirtualParkingSlot[] parkingSlots;
			public List<ulong> vehiclesIds = new List<ulong>();

			public void Save(VirtualParking parking)
			{
				// Ids are rebuilt from the live vehicle list on every save, so they match the list
				// at save time.
				parkingSlots = parking.m_parkingSlots.ToArray();
				vehiclesIds = parking.m_vehicles.ConvertAll(x => x.GetEntityId());
			}

			public void Load(VirtualParking parking)
			{
				// Slots are copied into a new list and reattached to this parking before any
				// position lookup can reach them.
				parking.m_parkingSlots = new List<VirtualParkingSlot>(parkingSlots);
				foreach (var slot in parking.m_parkingSlots)
				{
					slot.SetUp(parking);
				}
			}

			public void Loaded(VirtualParking parking)
			{
				// Runs after Load. Each saved id is resolved through the staff manager, and an id
				// with no staff, or whose staff holds no slot, is dropped from the list.
				var staffManager = DependencyResolver.Get<AirfieldStaffManager>(true);
				parking.m_vehicles = new List<AirfieldStaff>(vehiclesIds.Count);
				for (int i = 0; i < vehiclesIds.Count; i++)
				{
					var staff = staffManager.Get(vehiclesIds[i]);
					if (staff == null)
						continue;
					if (parking.GetParkingPlaceForVehicle(staff) == null)
						continue;
					parking.m_vehicles.Add(staff);
					staff.parking = parking;
				}
				parking.UpdateNoVehicles();
			}
		}

		string IVehicleParking.name => name;
		#region Serializable fields
		[SerializeField]
		protected int m_number = 0;
		[SerializeField]
		private bool m_useSlotPositionPerJobType;
		[SerializeField]
		private List<SlotPositionWithJobType> m_slotPositions;
		[SerializeField]
		private FacilityWithSlots.PointOnLane m_slotPosition;
		[SerializeField]
		private bool m_useExitPosition;
		[SerializeField]
		private FacilityWithSlots.PointOnLane m_exitPosition;

		// not serializable
		private string m_noVehicles = "Prefabs/UI/TrackingIcons/NoVehicles";
		#endregion
		#region Saved fields
		private VirtualParkingEntity m_entity;
		private List<VirtualParkingSlot> m_parkingSlots = new List<VirtualParkingSlot>();
		#endregion
		#region Init fields

		public FacilityWithSlots.PointOnLane parkingPosition => m_slotPosition;
		/// <summary>
		/// Falls back to the parking point when no separate exit is enabled.
		/// </summary>
		public FacilityWithSlots.PointOnLane exitPosition => m_useExitPosition ? m_exitPosition : m_slotPosition;

		private int m_level;

		private FacilitiesManager.ParkingSettings m_settings;
		public bool? m_hasPossibleWorkers;
		#endregion
		#region Not saved fields
		private System.Func<JobType, bool> m_filter;
		private FacilityWithSlots m_linkedFacility;
		private List<AirfieldStaff> m_vehicles = new List<AirfieldStaff>();
		private TrackingIconGroup m_trackingIconGroup;
		#endregion

		#region Properties
		public int number { get { return m_number; } set { m_number = value; } } 
		public bool useExitPosition { get { return m_useExitPosition; } set { m_useExitPosition = value; } }
		#endregion
		#region Events
		public Action<AirfieldStaff> vehicleParked { get; set; }
		#endregion
		#region Object implementation

		public Vector3 position => gameObject.transform.position;

		public string settingsId => settings.settingsId;
		public bool hasPossibleWorkers
		{
			// An unset value reads as false here, while UpdateNoVehicles treats unset as true and
			// shows the icon.
			get => m_hasPossibleWorkers ?? false;
			set
			{
				m_hasPossibleWorkers = value;
				UpdateNoVehicles();
			}
		}

		public string savableName => $"VirtualParking_{m_number}";

		#endregion

		public void Create()
		{
			m_entity = new VirtualParkingEntity();

			DependencyResolver.Get<ParkingsManager>(true).Register(this);
		}

		public GlobalEntity Save()
		{
			m_entity.Save(this);
			return m_entity;
		}

		public void Loaded(GlobalEntity savedEntity)
		{
			// The savedEntity argument is not read; the entity stored by Load is used, so Load
			// must come first.
			m_entity.Loaded(this);
		}

		public void Load(GlobalEntity savedEntity)
		{
			m_entity = savedEntity as VirtualParkingEntity;
			m_entity.Load(this);

			DependencyResolver.Get<ParkingsManager>(true).Register(this);
		}

		public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;
		#region Parking implementation
		/// <summary>
		/// Counts taken slots: 4 slots with 1 free give 3.
		/// </summary>
		public int usedCapacity => capacity - m_parkingSlots.Aggregate(0, (a, x) => a + (x.isFree ? 1 : 0));
		public int capacity => m_parkingSlots.Count;

		/// <summary>
		/// The requested space is not used; the result is true when at least one slot is free.
		/// </summary>
		public bool CheckIfCanAdd(int space) => m_parkingSlots.Aggregate(false, (a, x) => a || x.isFree);

		/// <summary>
		/// Grows by appending slots that are already set up and shrinks by dropping free slots
		/// first, then from the end. A dropped taken slot takes its vehicle off the list.
		/// </summary>
		public void SetCapacity(int newCapacity)
		{
			int delta = newCapacity - m_parkingSlots.Count;

			if (delta > 0)
			{
				for (int i = 0; i < delta; i++)
				{
					var slot = new VirtualParkingSlot();
					slot.SetUp(this);
					m_parkingSlots.Add(slot);
				}
			}
			else if (delta < 0)
			{
				for (int i = 0; i < -delta; i++)
				{
					// Example: shrinking [taken, free, taken] to 1 first removes the free middle
					// slot. With no free slot left, it then removes the last slot, and that slot's
					// vehicle goes with it.
					int index = m_parkingSlots.FindLastIndex(x => x.isFree);
					if (index < 0)
						index = m_parkingSlots.Count - 1;
					var dropped = m_parkingSlots[index];
					m_parkingSlots.RemoveAt(index);
					// FindAll returns a separate list, so removing from m_vehicles inside this
					// loop is allowed. The id is also dropped from the entity's list.
					foreach (var staff in m_vehicles.FindAll(v => dropped.Contains(v) != null))
					{
						m_vehicles.Remove(staff);
						m_entity.vehiclesIds.Remove(staff.entity.id);
					}
				}
				// Only shrinking refreshes the icon, since growing leaves the vehicle list
				// unchanged.
				UpdateNoVehicles();
			}
		}

		public bool IsAllVehiclesAtParking()
		{
			foreach (var vehicle in m_vehicles)
			{
				if (!IsAtParking(vehicle))
				{
					return false;
				}
			}
			return true;
		}

		public bool ParkVehicle(AirfieldStaff staff)
		{
			var parkingPlace = GetParkingPlaceForVehicle(staff);
			if (parkingPlace == null)
			{
				return false;
			}
			staff.trafficAgent.ChangeAgentCurrentLane(parkingPlace.exitLane);
			vehicleParked?.Invoke(staff);
			return true;
		}

		private void UpdateNoVehicles()
		{
			if (m_vehicles.Count == 0)
			{
				// The icon is shown only when there are no vehicles and workers are unset or true;
				// every other case removes it. Without an icon group, nothing happens.
				if ((m_hasPossibleWorkers == null || m_hasPossibleWorkers.Value) )
				{
					m_trackingIconGroup?.Add(m_noVehicles);
					return;
				}
			}

			m_trackingIconGroup?.Remove(m_noVehicles);
		}

		public void AddVehicle(AirfieldStaff staff)
		{
			// The vehicle is listed before any slot position is read, because per-job-type lookups
			// find it in m_vehicles by id.
			m_vehicles.Add(staff);


			// With per-job-type positions, the vehicle's job types must match an entry; otherwise
			// pos is null and the next line throws.
			var pos = m_useSlotPositionPerJobType ? GetParkingPositionForJobType(staff.staffSettings.jobTypes) : exitPosition;
			
			staff.trafficAgent.position = pos.destination;
			staff.trafficAgent.ChangeAgentCurrentLane(pos.lane);

			// Takes the first free slot. Callers must make sure one exists, as CheckIfCanAdd
			// reports, since a null slot fails at Take.
			var parkingPlace = FindParkingPlaceForVehicle(staff);
			parkingPlace.Take(staff);
			staff.parking = this;
			staff.trafficAgent.worldPosition = parkingPlace.parkingPosition;
			staff.transform.position = parkingPlace.parkingPosition;
			// Faces the vehicle along its slot's parking lane, with the direction taken at the
			// lane start.
			staff.transform.rotation = Quaternion.LookRotation(parkingPlace.parkingLane.GetLaneDirection(0f));
			UpdateNoVehicles();
		}

		public void RemoveVehicle(AirfieldStaff staff)
		{
			// A vehicle whose slot was dropped holds none here, so the lookup may be null.
			GetParkingPlaceForVehicle(staff)?.Free();
			m_vehicles.Remove(staff);
			// Keeps the entity's id list in step with m_vehicles between saves.
			m_entity.vehiclesIds.Remove(staff.entity.id);

			UpdateNoVehicles();
		}

		public bool IsAtParking(AirfieldStaff staff)
		{
			var parkingPlace = GetParkingPlaceForVehicle(staff);
			if (parkingPlace == null)
			{
				return false;
			}
			// A vehicle counts as parked when it is on its slot's parking or exit lane and has no
			// trip or a finished one.
			return (parkingPlace.parkingLane == staff.trafficAgent.currentMovementLane || parkingPlace.exitLane == staff.trafficAgent.currentMovementLane) && (staff.trafficAgent.trip == null || staff.trafficAgent.trip.finished);
		}

		private AirfieldVehiclesParking.IParkingPlace FindParkingPlaceForVehicle(AirfieldStaff staff)
		{
			return m_parkingSlots.Find((x) => x.isFree);
		}

		public AirfieldVehiclesParking.IParkingPlace GetParkingPlaceForVehicle(AirfieldStaff staff)
		{
			for (int i = 0; i < m_parkingSlots.Count; i++)
			{
				var place = m_parkingSlots[i].Contains(staff);
				if (place != null)
				{
					return place;
				}
			}
			return null;
		}

		public List<AirfieldStaff> GetAll(string settingsId = null)
		{
			if (settingsId == null)
			{
				// Without a filter, the live list itself is returned, not a copy. With a filter, a
				// new list holds the vehicles whose settings name equals settingsId.
				return m_vehicles;
			}
			List<AirfieldStaff> list = new List<AirfieldStaff>();
			foreach (var v in m_vehicles)
			{
				if (v.staffSettings.name == settingsId)
				{
					list.Add(v);
				}
			}
			return list;
		}

		public IEnumerable<IVehicle> attachedVehicles { 
			get {
				for (int i = 0; i < m_vehicles.Count; i++)
				{
					IVehicle vehicle = m_vehicles[i];
					yield return vehicle;
				}
			}
		}
		public int attachedVehiclesCount => m_vehicles.Count;
		public ReadOnlyCollection<AirfieldStaff> attachedVehiclesList => m_vehicles.AsReadOnly();
		public int spaceOccupied => usedCapacity;
		#endregion
		#region IFacilitySettingsData implementation
		public int level => m_entity.level;
		public FacilitiesManager.ParkingSettings settings => m_settings;
		#endregion

		public ulong id => m_entity.id;

		public void SetSettings(FacilityWithSlots linkedFacility, TrackingIconGroup trackingIconGroup, FacilitiesManager.ParkingSettings parkingSettings, Func<JobType, bool> filter)
		{
			m_linkedFacility = linkedFacility;
			m_trackingIconGroup = trackingIconGroup;
			m_settings = parkingSettings;
			m_filter = filter;
		
			// Item1 of the level data is the slot count.
			SetCapacity(m_settings.GetData(m_entity.level).Item1);

			UpdateNoVehicles();
		}

		public void Downgrade()
		{
			// Drops straight to level 0 rather than one step down; the shrink may remove vehicles
			// as SetCapacity describes.
			m_entity.level = 0;
			SetCapacity(m_settings.GetData(m_entity.level).Item1);
		}

		public void Upgrade()
		{
			m_entity.level++;
			SetCapacity(m_settings.GetData(m_entity.level).Item1);
		}

		public bool IsSupportingJobType(JobType jobType)
		{
			// With no filter set, every job type is accepted.
			return m_filter?.Invoke(jobType) ?? true;
		}

		#region Editing implementation
		public void BeginEditing()
		{
			foreach (var vehicle in m_vehicles)
			{
				vehicle.gameObject.SetActive(false);
			}
		}

		public void EndEditing()
		{
			foreach (var vehicle in m_vehicles)
			{
				vehicle.gameObject.SetActive(true);
			}
		}

		public void WillBeDestroyed()
		{
			// Walks from the end so that an entry removed at the current index does not shift
			// entries not yet visited. Vehicles hidden by BeginEditing are made active again
			// before firing.
			for (int i = m_vehicles.Count - 1; i >= 0; i--)
			{
				var staff = m_vehicles[i];
				staff.gameObject.SetActive(true);
				DrateLix.Commands.FireAirfieldStaffCommand.FireWithoutLogging(staff.entityId);
			}
		}

		public void Destroyed()
		{

		}

		public void WillBeMoved()
		{
		}

		public void WasMoved()
		{
			foreach (var vehicle in m_vehicles)
			{
				// Every listed vehicle must hold a slot, or the null place throws here. Each
				// vehicle is snapped to its slot's point and parking lane.
				var parkingPlace = GetParkingPlaceForVehicle(vehicle);
				vehicle.trafficAgent.worldPosition = parkingPlace.parkingPosition;
				vehicle.transform.position = parkingPlace.parkingPosition;
				vehicle.trafficAgent.ChangeAgentCurrentLane(parkingPlace.parkingLane);
			}
		}

		public void SetupWithRoad(TrafficSystem.TrafficSystemRoad road)
		{
			// Only the common parking and exit points get the road; per-job-type positions keep
			// their own source.
			m_slotPosition.source = road;
			m_exitPosition.source = road;
		}
		#endregion

		public FacilityWithSlots.PointOnLane GetParkingPositionForJobType(IList<JobType> jobTypes)
		{
			foreach (var slotPosition in m_slotPositions)
			{
				if (jobTypes.Contains(slotPosition.jobType.jobType))
				{
					return slotPosition.position;
				}
			}
			return null;
		}

		public FacilityWithSlots.PointOnLane GetParkingPosition(ulong vehicleId)
		{
			if (!m_useSlotPositionPerJobType)
			{
				return parkingPosition;
			}

			// The vehicle must be in m_vehicles; with per-job-type positions, an unknown id fails
			// at the next line.
			var staff = m_vehicles.Find(s => s.entityId == vehicleId);
			return GetParkingPositionForJobType(staff.staffSettings.jobTypes);
		}
		public FacilityWithSlots.PointOnLane GetExitPosition(ulong vehicleId)
		{
			if (!m_useSlotPositionPerJobType)
			{
				return exitPosition;
			}

			// An enabled exit point takes precedence over per-job-type positions for exits.
			if (m_useExitPosition)
			{
				return exitPosition;
			}

			var staff = m_vehicles.Find(s => s.entityId == vehicleId);
			return GetParkingPositionForJobType(staff.staffSettings.jobTypes);
		}
	}
}
