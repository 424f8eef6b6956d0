using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using DrateLix.Game.Staff;
using UnityEngine;
using static FacilitiesManager;

namespace DrateLix.Game.Buildings
{
    /// <summary>
    /// Provides methods for parking
    /// </summary>
    public interface IVehicleParking
    {
        /// <summary>
        /// Parking id
        /// </summary>
        ulong id { get; }

        /// <summary>
        /// Settings id for parking to fabric
        /// </summary>
        string settingsId { get; }

        /// <summary>
        /// Collection of attached vehicles
        /// </summary>
        IEnumerable<IVehicle> attachedVehicles { get; }

        /// <summary>
        /// Method for getting parking place for vehicle
        /// </summary>
        /// <param name="staff"></param>
        /// <returns></returns>
        AirfieldVehiclesParking.IParkingPlace GetParkingPlaceForVehicle(AirfieldStaff staff);

        /// <summary>
        /// Method for adding vehicle to parking
        /// </summary>
        /// <param name="staff"></param>
        void AddVehicle(AirfieldStaff staff);

        /// <summary>
        /// Method for removing vehicle from parking
        /// </summary>
        /// <param name="staff"></param>
        void RemoveVehicle(AirfieldStaff staff);

        /// <summary>
        /// Method for checking vehicle when it's parked properly
        /// </summary>
        /// <param name="staff"></param>
        /// <returns></returns>
        bool IsAtParking(AirfieldStaff staff);

        /// <summary>
        /// Method for checking space for adding vehicle to parking
        /// </summary>
        /// <param name="space"></param>
        /// <returns></returns>
        bool CheckIfCanAdd(int space);

        /// <summary>
        /// Property of space that is not free for adding
        /// </summary>
        int spaceOccupied { get; }

        /// <summary>
        /// Property which determines the real capacity of parking place
        /// [old system]
        /// </summary>
        int capacity { get; }

        /// <summary>
        /// Method for checking that all vehicles are at parking place
        /// </summary>
        /// <returns></returns>
        bool IsAllVehiclesAtParking();

        // New implementation

        /// <summary>
        /// Place vehicle to the physical parking place
        /// </summary>
        /// <param name="vehicle">Target vehicle</param>
        /// <returns></returns>
        bool ParkVehicle(AirfieldStaff vehicle);

        /// <summary>
        /// Vehicle parked event
        /// Raise after vehicle has been parked
        /// </summary>
        Action<AirfieldStaff> vehicleParked { get; set; }

        /// <summary>
        /// Parking place position
        /// </summary>
        Vector3 position { get; }

        /// <summary>
        /// Parking name
        /// </summary>
        new string name { get; }

        /// <summary>
        /// Parking capacity level
        /// </summary>
        int level { get; }

        /// <summary>
        /// Parking settings
        /// </summary>
        ParkingSettings settings { get; }

        /// <summary>
        /// Number of attached vehicles as a count. It is not the same figure as spaceOccupied,
        /// which together with CheckIfCanAdd measures the space taken in the parking rather than
        /// the number of vehicles.
        /// </summary>
        int attachedVehiclesCount { get; }

        /// <summary>
        /// A ReadOnlyCollection blocks Add and Remove through this reference, so callers cannot
        /// attach or detach vehicles here. Changes to the attached set go through AddVehicle and
        /// RemoveVehicle instead.
        /// </summary>
        ReadOnlyCollection<AirfieldStaff> attachedVehiclesList { get; }

        /// <summary>
        /// Same signature as IJobDescriptionProvider.IsSupportingJobType; here it asks whether this
        /// parking takes vehicles for the given job type.
        /// </summary>
        bool IsSupportingJobType(JobType jobType);
    }
}
