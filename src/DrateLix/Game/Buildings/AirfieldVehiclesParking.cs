/*
 * Keeps a vehicle parking made of slots paired into rows, and decides where each airfield staff
 * vehicle parks. Awake turns the serialized index pairs into rows. A row whose two indices match
 * holds one slot; otherwise a vehicle taking two spaces fills both slots of one row. Each slot
 * stores only the id of the vehicle in it, with zero meaning free, and that per-slot id is what
 * saving and loading carry. AddVehicle picks a place, which may first move a one-slot vehicle to
 * empty a whole row, and RemoveVehicle frees whichever slot or row holds the vehicle.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using JetBrains.Annotations;
using DrateLix.Builders;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;

namespace DrateLix.Game.Buildings
{
    public class AirfieldVehiclesParking : AirfieldBuilding, IVehicleParking
    {
        /// <summary>
        /// One parking space bound to a road; its label is shown while the space is free and hidden
        /// while a vehicle holds it.
        /// </summary>
        [Serializable]
        public class ParkingSlot : IParkingPlace
        {
            public GameObject freeLabel = null!;
            public TrafficSystemRoad road = null!;

            /// <summary>
            /// Entity id of the vehicle in this slot; zero marks the slot as free.
            /// </summary>
            public ulong occupiedByVehicle;

            /// <summary>
            /// Row this slot belongs to, set by the ParkingRow constructor when Awake builds the
            /// rows.
            /// </summary>
            public ParkingRow parent { get; set; } = null!;

            public bool isFree => occupiedByVehicle == 0;
            /// <summary>
            /// Point on the slot's road nearest to its label, so vehicles stop on the road rather
            /// than at the label itself.
            /// </summary>
            public Vector3 parkingPosition
            {
                get
                {
                    this.road.road.NearestPointOnRoad(this.freeLabel.transform.position, out var point);
                    return point;
                }
            }

            public Lane parkingLane => this.road.road.LaneWithRoadDirection();
            /// <summary>
            /// On a two-way road vehicles leave by the lane running against the road direction; on
            /// a one-way road they leave by the lane they parked on.
            /// </summary>
            public Lane exitLane => this.road.twoWayTraffic ? this.road.road.LaneWithNonRoadDirection() : this.parkingLane;

            public void Take(AirfieldStaff staff)
            {
                this.occupiedByVehicle = staff.entity.id;
                this.freeLabel.SetActive(false);
            }

            /// <summary>
            /// Moves the vehicle recorded in another slot into this one and frees the source slot,
            /// so afterwards only this slot holds the id. Used when packing vehicles to clear a
            /// whole row.
            /// </summary>
            public void TakeFrom(ParkingSlot slot)
            {
                this.occupiedByVehicle = slot.occupiedByVehicle;
                this.freeLabel.SetActive(false);
                slot.Free();
            }

            public void Free()
            {
                this.occupiedByVehicle = 0;
                this.freeLabel.SetActive(true);
            }

            /// <summary>
            /// Returns this slot only if it holds the given vehicle, which lets ParkingRow.Contains
            /// tell a one-slot vehicle from a two-slot one.
            /// </summary>
            public IParkingPlace? Contains(AirfieldStaff staff)
            {
                return this.occupiedByVehicle != staff.entity.id ? null : this;
            }

            [Serializable]
            public struct SaveData
            {
                public ulong occupiedByVehicle;

                public SaveData(ulong occupiedByVehicle)
                {
                    this.occupiedByVehicle = occupiedByVehicle;
                }
            }

            /// <summary>
            /// Only the occupant id is saved; setting it also shows or hides the label to match, so
            /// a restored slot looks right without calling Take or Free.
            /// </summary>
            public SaveData saveData
            {
                get => new SaveData(this.occupiedByVehicle);
                set
                {
                    this.occupiedByVehicle = value.occupiedByVehicle;
                    this.freeLabel.SetActive(this.isFree);
                }
            }
        }

        /// <summary>
        /// Pair of indices into m_parkingSlots making one row; equal indices give a row with a
        /// single slot.
        /// </summary>
        [Serializable]
        private struct BindedSlots
        {
            public int first, second;
            public BindedSlots(int first, int second)
            {
                this.first = first;
                this.second = second;
            }
        }

        /// <summary>
        /// Two slots treated as one place for vehicles that take two spaces. When both fields refer
        /// to the same slot, the row has one slot and every check below sees that slot twice.
        /// </summary>
        public class ParkingRow : IParkingPlace
        {
            public ParkingSlot slot1;
            public ParkingSlot slot2;

            public ParkingRow(ParkingSlot slot1, ParkingSlot slot2)
            {
                this.slot1 = slot1;
                this.slot2 = slot2;
                this.slot1.parent = this;
                this.slot2.parent = this;
            }

            public bool isFree => this.slot1.isFree && this.slot2.isFree;
            public bool hasFreeSlot => this.slot1.isFree || this.slot2.isFree;

            /// <summary>
            /// Prefers slot1; null when neither slot is free.
            /// </summary>
            public ParkingSlot? freeSlot => this.slot1.isFree ? this.slot1 : this.slot2.isFree ? this.slot2 : null;

            /// <summary>
            /// The slot freeSlot did not pick: slot2 when slot1 is free, otherwise slot1. It is a
            /// busy slot unless both slots are free, in which case it gives the free slot2.
            /// </summary>
            public ParkingSlot busySlot => this.freeSlot != this.slot1 ? this.slot1 : this.slot2;
            /// <summary>
            /// Midpoint between the two labels, moved to the position of the junction found there
            /// if there is one; for a one-slot row the midpoint is the label itself.
            /// </summary>
            public Vector3 parkingPosition
            {
                get
                {
                    var position = Vector3.Lerp(this.slot1.freeLabel.transform.position, this.slot2.freeLabel.transform.position, 0.5f);
                    return DependencyResolver.Get<TrafficSystemManagerSystem>(true).GetJunctionForPoint(position)?.junctionPosition ?? position;
                }
            }

            /// <summary>
            /// A one-slot row parks on its slot's lane. A two-slot row parks on the connection lane
            /// of the junction at parkingPosition that starts from slot1's parking lane, and gives
            /// null when no such connection exists.
            /// </summary>
            public Lane parkingLane
            {
                get
                {
                    if (this.slot1 == this.slot2)
                    {
                        return this.slot1.parkingLane;
                    }
                    var junction = DependencyResolver.Get<TrafficSystemManagerSystem>(true).GetJunctionForPoint(this.parkingPosition);
                    for (int i = 0; i < junction.laneConnections.Count; i++)
                    {
                        var connection = junction.laneConnections[i];
                        if(connection.lane1 == this.slot1.parkingLane)
                        {
                            return connection.connectionLane;
                        }
                    }
                    return null;
                }
            }
            public Lane exitLane => this.parkingLane;

            /// <summary>
            /// Writes the same vehicle id into both slots; that shared id is how Contains later
            /// recognises a two-slot vehicle.
            /// </summary>
            public void Take(AirfieldStaff staff)
            {
                this.slot1.Take(staff);
                this.slot2.Take(staff);
            }

            public void Free()
            {
                this.slot1.Free();
                this.slot2.Free();
            }

            /// <summary>
            /// Returns the row when the vehicle is in both slots, the single slot when it is in
            /// one, and null when it is in neither. For a one-slot row both checks hit the same
            /// slot, so the row itself is returned.
            /// </summary>
            public IParkingPlace? Contains(AirfieldStaff staff)
            {
                var contained1 = this.slot1.Contains(staff);
                var contained2 = this.slot2.Contains(staff);

                if (contained1 == null && contained2 == null)
                {
                    return null;
                }

                if (contained1 != null && contained2 != null)
                {
                    return this;
                }
                return contained1 == null ? contained2 : contained1;
            }
        }

        /// <summary>
        /// Saved state: one SaveData per slot in m_parkingSlots order, plus the ids of the vehicles
        /// attached here.
        /// </summary>
        [Serializable]
        public class AirfieldVehiclesParkingEntity : AirfieldBuildingEntity
        {
            public ParkingSlot.SaveData[] parkingSlots = null!;
            public List<ulong> vehiclesIds = new List<ulong>();
            public AirfieldVehiclesParkingEntity(string settingsId) : base(settingsId)
            {
            }
        }

        [SerializeField] private List<BindedSlots> m_bindedSlots = null!;
        [SerializeField] private List<ParkingSlot> m_parkingSlots = null!;

        /// <summary>
        /// Rebuilt from m_bindedSlots in Awake, so any serialized value is replaced before use.
        /// </summary>
        [SerializeField] private ParkingRow[] m_parkingRows = null!;

        /// <summary>
        /// Vehicles attached here, kept in step with entity.vehiclesIds by AddVehicle and
        /// RemoveVehicle.
        /// </summary>
        private List<AirfieldStaff> m_vehicles = new List<AirfieldStaff>();
        public Action<AirfieldStaff>? vehicleParked { get; set; } = null;
        public override string contentLayoutPrefab => "VehicleParkingContentLayout";

        /// <summary>
        /// Counts occupied slots, not vehicles, so a vehicle filling a two-slot row counts twice.
        /// With 6 slots of which 2 are free, the result is 6 - 2 = 4.
        /// </summary>
        public int usedCapacity
        {
            get
            {
                var capacity = 0;
                for (int i = 0; i < this.m_parkingSlots.Count; i++)
                {
                    if (this.m_parkingSlots[i].isFree)
                    {
                        capacity++;
                    }
                }
                return this.capacity - capacity;
            }
        }
        public int capacity => this.m_parkingSlots.Count;

        /// <summary>
        /// True only when some row of two distinct slots is entirely free, which is the room a
        /// two-space vehicle needs without moving anyone; one-slot rows never count.
        /// </summary>
        public bool CheckIfCanAdd(int space)
        {
            foreach (ParkingRow row in m_parkingRows)
            {
                if(row.slot1 != row.slot2 && row.isFree)
                {
                    return true;
                }
            }
            return false;
        }

        public AirfieldVehiclesParkingEntity entity => GetEntity<AirfieldVehiclesParkingEntity>();

        /// <summary>
        /// Every index in m_bindedSlots must be valid for m_parkingSlots when this runs, since each
        /// pair indexes straight into that list.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            this.m_parkingRows = new ParkingRow[this.m_bindedSlots.Count];
            for (int i = 0; i < this.m_bindedSlots.Count; i++)
            {
                var bindedSlot = this.m_bindedSlots[i];
                this.m_parkingRows[i] = new ParkingRow(this.m_parkingSlots[bindedSlot.first], this.m_parkingSlots[bindedSlot.second]);
            }
        }

        /// <summary>
        /// Known to ParkingsManager by its id, as the hire and relocate commands and the vehicles' loading look parkings up.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            DependencyResolver.Get<ParkingsManager>().Register(this);
        }

        protected override void PrepareToDestroy()
        {
            base.PrepareToDestroy();
            DependencyResolver.Get<ParkingsManager>().Unregister(this);
        }

        /// <summary>
        /// Restores the vehicle list from the saved ids through AirfieldStaffManager, then each
        /// slot from the saved array by index; the array must match the slot list in length and
        /// order.
        /// </summary>
        protected override void InitAfterLoading()
        {
            base.InitAfterLoading();

            var staffManager = DependencyResolver.Get<AirfieldStaffManager>(true);
            foreach (var id in entity.vehiclesIds)
            {
                m_vehicles.Add(staffManager.Get(id));
            }

            for (int i = 0; i < this.m_parkingSlots.Count; i++)
            {
                var slot = this.m_parkingSlots[i];
                slot.saveData = entity.parkingSlots[i];
            }
        }

        /// <summary>
        /// Snapshots every slot's occupant id in slot order, the same order InitAfterLoading reads
        /// back.
        /// </summary>
        public override void PrepareToSave()
        {
            base.PrepareToSave();

            entity.parkingSlots = new ParkingSlot.SaveData[this.m_parkingSlots.Count];
            for (int i = 0; i < this.m_parkingSlots.Count; i++)
            {
                entity.parkingSlots[i] = this.m_parkingSlots[i].saveData;
            }
        }

        /// <summary>
        /// Records the vehicle, claims a place, and snaps the vehicle there facing along the
        /// place's parking lane as GetLaneDirection(0) gives it. Finding the place may also move
        /// another vehicle and switch this vehicle's traffic agent to a new lane.
        /// </summary>
        public void AddVehicle(AirfieldStaff staff)
        {
            this.m_vehicles.Add(staff);
            entity.vehiclesIds.Add(staff.entity.id);
            var place = FindParkingPlaceForVehicle(staff);

            place.Take(staff);
            staff.parking = this;
            staff.transform.position = place.parkingPosition;

            staff.transform.rotation = Quaternion.LookRotation(place.parkingLane.GetLaneDirection(0));
        }

        /// <summary>
        /// Frees the slot or the whole row holding the vehicle before dropping it from the list and
        /// the saved ids.
        /// </summary>
        public void RemoveVehicle(AirfieldStaff staff)
        {
            this.GetParkingPlaceForVehicle(staff).Free();
            this.m_vehicles.Remove(staff);
            entity.vehiclesIds.Remove(staff.entity.id);
        }
        public string settingsId => settings.settingsId;

        /// <summary>
        /// A vehicle counts as parked when its agent's current lane lies on one of this building's
        /// TrafficController roads, or, for a lane with no road, when it is one of the lanes of
        /// this building's junctions.
        /// </summary>
        public bool IsAtParking(AirfieldStaff staff)
        {
            var atParking = false;
            var agent = staff.trafficAgent;

            var parking = GetComponent<TrafficController>();

            Lane parkingLane = agent.currentMovementLane;

            if (parkingLane.road != null)
            {
                foreach (var road in parking.roads)
                {
                    if (road.road == parkingLane.road)
                    {
                        atParking = true;
                        break;
                    }
                }

                return atParking;
            }

            foreach (var junction in parking.junctions)
            {
                foreach (var lane in junction.junction.getLanes())
                {
                    if (lane == parkingLane)
                    {
                        atParking = true;
                        break;
                    }
                }
            }

            return atParking;
        }

        /// <summary>
        /// The scan remembers the first two rows with any free slot and the first row of two
        /// distinct slots that is entirely free. A one-space vehicle takes the free slot of the
        /// first of those rows, and its agent moves to that slot's exit lane. A larger vehicle
        /// takes an entirely free row. If there is none, it expects two partly free rows and moves
        /// the parked vehicle of the second row into the first row's free slot to empty the second.
        /// </summary>
        private IParkingPlace FindParkingPlaceForVehicle(AirfieldStaff staff)
        {
            ParkingRow? freeRow1 = null;
            ParkingRow? freeRow2 = null;

            ParkingRow? halfFreeRow = null;

            for (int i = 0; i < this.m_parkingRows.Length; i++)
            {
                if(this.m_parkingRows[i].hasFreeSlot)
                {
                    if(freeRow1 == null)
                    {
                        freeRow1 = this.m_parkingRows[i];
                    }
                    else if(freeRow2 == null)
                    {
                        freeRow2 = this.m_parkingRows[i];
                    }
                }
                if(this.m_parkingRows[i].isFree && this.m_parkingRows[i].slot1 != this.m_parkingRows[i].slot2 && halfFreeRow == null)
                {
                    halfFreeRow = this.m_parkingRows[i];
                }
            }
            if (staff.staffSettings.spaceOccupied == 1)
            {
                var slot = freeRow1.freeSlot;
                var lane = slot.exitLane;
                lane.NearestPointOnLane(slot.parkingPosition, out var point);
                staff.trafficAgent.ChangeAgentCurrentLane(lane);
                return freeRow1.freeSlot;
            }

            // Packing example: row A has slot1 busy and slot2 free, and row B the same. A's free
            // slot is slot2 and B's busySlot is slot1, so B's vehicle moves into A.slot2 and row B
            // is left empty for the new vehicle.
            if (halfFreeRow == null)
            {
                var slot1 = freeRow1.freeSlot;
                var slot2 = freeRow2.busySlot;
                slot1.TakeFrom(slot2);
                // The moved vehicle is looked up by the id now in slot1 and told its place
                // changed.
                DependencyResolver.Get<AirfieldStaffManager>(true).Get(slot1.occupiedByVehicle).ParkingPlaceChanged(slot1);
                halfFreeRow = freeRow2;
            }

            // Two-space vehicles are sent onto the row's parking lane, which for a two-slot row is
            // the junction connection lane.
            staff.trafficAgent.ChangeAgentCurrentLane(halfFreeRow.parkingLane);

            return halfFreeRow;
        }

        /// <summary>
        /// Returns a slot for a one-space vehicle, the row for a vehicle holding both of its slots,
        /// or null when the vehicle holds no place here.
        /// </summary>
        public IParkingPlace GetParkingPlaceForVehicle(AirfieldStaff staff)
        {
            for (int i = 0; i < this.m_parkingRows.Length; i++)
            {
                var place = this.m_parkingRows[i].Contains(staff);
                if(place != null)
                {
                    return place;
                }
            }
            return null;
        }

        /// <summary>
        /// With no filter this returns the live internal list, so changing the result changes the
        /// parking's own list. With a filter it returns a new list of the vehicles whose
        /// staffSettings.name equals the given value.
        /// </summary>
        public List<AirfieldStaff> GetAll(string? settingsId = null)
        {
            if (settingsId == null)
                return this.m_vehicles;
            var list = new List<AirfieldStaff>();
            foreach (var staff in this.m_vehicles)
            {
                if(staff.staffSettings.name == settingsId)
                {
                    list.Add(staff);
                }
            }
            return list;
        }

        /// <summary>
        /// Stops at once when no slot is taken; otherwise enters Stopping while vehicles remain.
        /// </summary>
        public override void StopWorking()
        {
            state = usedCapacity == 0 ? State.Stopped : State.Stopping;
        }

        public ILinkedObject GetLinkedObject()
        {
            return this.GetComponent<ILinkedObject>();
        }

        public Vector3 position => this.transform.position;

        public int level { get; }

        public FacilitiesManager.ParkingSettings settings { get; }

        public bool IsSupportingJobType(JobType jobType)
        {
            return false;
        }

        /// <summary>
        /// Yields the attached vehicles one by one as IVehicle, reading the list lazily as the
        /// caller enumerates.
        /// </summary>
        public IEnumerable<IVehicle> attachedVehicles
        {
            get { for (int i = 0; i < this.m_vehicles.Count; i++)
            {
                IVehicle vehicle = this.m_vehicles[i];
                yield return vehicle;
            }
            }
        }

        /// <summary>
        /// Counted in slots, the same as usedCapacity.
        /// </summary>
        public int spaceOccupied => usedCapacity;

        /// <summary>
        /// For a vehicle that already holds a place here, moves its agent to the place's exit lane
        /// and raises vehicleParked. Returns false, doing nothing, when it holds no place.
        /// </summary>
        public bool ParkVehicle(AirfieldStaff staff)
        {
            var place = GetParkingPlaceForVehicle(staff);
            if (place == null)
            {
                return false;
            }
            staff.trafficAgent.ChangeAgentCurrentLane(place.exitLane);
            vehicleParked?.Invoke(staff);
            return true;
        }

        /// <summary>
        /// True for an empty parking, since no vehicle is there to fail the check.
        /// </summary>
        public bool IsAllVehiclesAtParking()
        {
            foreach (var v in this.m_vehicles)
            {
                if (!IsAtParking(v))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Midpoint of the first embedded line, so at least one line is expected.
        /// </summary>
        public Vector3 linkedLineStartPosition
        {
            get
            {
                var embeddedLinesController = this.GetComponent<EmbeddedLinesController>();
                var line = embeddedLinesController.embeddedLines[0];

                return Vector3.Lerp(line.lineStart.position, line.lineEnd.position, 0.5f);
            }
        }

        /// <summary>
        /// Common surface for a single slot and a whole row, so placing, freeing and lookup work
        /// the same way for one-space and two-space vehicles.
        /// </summary>
        public interface IParkingPlace
        {
            Vector3 parkingPosition { get; }
            Lane parkingLane { get; }
            Lane exitLane { get; }

            void Take(AirfieldStaff staff);
            void Free();
            IParkingPlace? Contains(AirfieldStaff staff);
        }

        public ReadOnlyCollection<AirfieldStaff> attachedVehiclesList { get; }

        public int attachedVehiclesCount { get; }

        /// <summary>
        /// Explicit interface member returning the Unity object name.
        /// </summary>
        string IVehicleParking.name => base.name;
    }
}
