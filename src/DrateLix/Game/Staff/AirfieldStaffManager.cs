/*
 * Manages the airfield's own vehicles, which are stored in saveData.airfieldStaff and charged to
 * the Vehicles expense category. Purchases, relocations and firings all move a vehicle between
 * IVehicleParking objects and then raise staffHasBeenRemovedOrPurchased with the old and new
 * parking, where null means none. Searches for parkings or free vehicles go through
 * AirfieldBuildingsManager and FacilitiesManager, fetched from DependencyResolver on each call.
 * Console commands vinfo, vshow and vlist look vehicles up by object name for debugging.
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Game.Buildings;
using DrateLix.Commands;
using DrateLix.Console;
using UnityEngine;
using DrateLix.Utilities;
using DrateLix.Time;

namespace DrateLix.Game.Staff
{
    public class AirfieldStaffManager : StaffManager<AirfieldStaff, AirfieldStaff.AirfieldStaffEntity>, IConsoleCommandProvider
    {
        private static readonly string ServiceProviderName = "AirfieldStaffManager";

        public AirfieldStaffManager() : base(endCheckHour0: 0)
        {
        }

        protected override void SaveEntities(SaveData saveData, List<AirfieldStaff.AirfieldStaffEntity> entities)
        {
            saveData.airfieldStaff = entities;
        }

        protected override List<AirfieldStaff.AirfieldStaffEntity> GetSavedEntities(SaveData saveData)
        {
            return saveData.airfieldStaff;
        }

        /// <summary>
        /// Keeps a setting only if its key is available under the "Vehicle" lock category and it
        /// shares at least one job type with the request. For example, a request for [A] matches a
        /// setting with job types [A, B], but not one with only [B].
        /// </summary>
        public List<Settings.StaffSettings> GetStaffSettingsByJobTypes(List<JobType> requestedTypes)
        {
            var list = new List<Settings.StaffSettings>();
            var lockManager = DependencyResolver.Get<LockManager>();
            foreach (var staffSetting in m_staffSettings)
            {
                if (lockManager.IsItemAvailable("Vehicle", staffSetting.Key) && requestedTypes.Intersect(staffSetting.Value.jobTypes).Count() > 0)
                {
                    list.Add(staffSetting.Value);
                }
            }
            return list;
        }


        /// <summary>
        /// oldParking is null for a purchase and newParking is null for a firing; a relocation
        /// passes both.
        /// </summary>
        public delegate void StaffHasBeenRemovedOrPurchased(AirfieldStaff airfieldStaff, IVehicleParking oldParking, IVehicleParking newParking);

        public StaffHasBeenRemovedOrPurchased staffHasBeenRemovedOrPurchased;

       

        /// <summary>
        /// Fires each id in turn through FireWithoutLogging; an empty list does nothing.
        /// </summary>
        public void LostHabitat(List<UInt64> ids)
        {
            foreach(var id in ids)
            {
                Commands.FireAirfieldStaffCommand.FireWithoutLogging(id);
            }
        }

        /// <summary>
        /// A depot qualifies when its free capacity covers the vehicle's space. For example,
        /// capacity 10 with 7 used leaves 3, so a vehicle occupying 3 fits but one occupying 4 does
        /// not.
        /// </summary>
        public List<AirfieldVehiclesParking> GetDepotsThatCanTake(Settings.StaffSettings staffSettings)
        {
            var depots = new List<AirfieldVehiclesParking>();
            var buildings = DependencyResolver.Get<AirfieldBuildingsManager>().GetAirfieldBuildings(typeof(AirfieldVehiclesParking));
            if (buildings == null)
                return depots;
            for (int i = 0; i < buildings.Count; i++)
            {
                if (buildings[i] is AirfieldVehiclesParking vehiclesParking && vehiclesParking != null &&
                    staffSettings.spaceOccupied <= vehiclesParking.capacity - vehiclesParking.usedCapacity)
                {
                    depots.Add(vehiclesParking);
                }
            }
            return depots;
        }

        public AirfieldStaff BuyVehicle(Settings.StaffSettings staffSettings, DrateLix.Game.Buildings.IVehicleParking parking)
        {
            // A null parking returns null before any entity is created, so nothing is registered
            // or charged.
            if (parking == null)
            {
                return null;
            }
            AirfieldStaff.AirfieldStaffEntity entity = CreateRandomEntity(staffSettings);
            var staff = CreateAndRegister(entity);
            parking.AddVehicle(staff);

            // Loading vehicles start with currentSettings boosted from their plainSettings by the
            // load actor manager.
            if (staff is ILoadingVehicle tractor)
            {
                tractor.currentSettings = m_loadActorManager.BoostSettings(tractor.plainSettings);
            }

            SoundManager.mainAudio.PlaySound("Play_Buy_Item");
            // Subscribers see the purchase as a move from no parking to the new one.
            staffHasBeenRemovedOrPurchased?.Invoke(staff, null, parking);

            return staff;
        }

        public void RelocateVehicle(AirfieldStaff staff, IVehicleParking newParking)
        {
            // The vehicle is removed from its current parking before being added to the new one,
            // so it is never held by both.
            var oldParking = staff.parking;
            oldParking.RemoveVehicle(staff);
            newParking.AddVehicle(staff);
            staffHasBeenRemovedOrPurchased?.Invoke(staff, oldParking, newParking);
        }

        public override void DestroyAndRemove(AirfieldStaff obj, bool quiet = false)
        {
            // The quiet argument is ignored and always passed as false.
            base.DestroyAndRemove(obj, quiet: false);
        }

        /// <summary>
        /// The vehicle stays in the manager; only its parking link is cut when removeFromParking is
        /// true. The result is always true.
        /// </summary>
        public bool FireVehicle(UInt64 entityId, out AirfieldStaff firedStaff, bool removeFromParking = true)
        {
            firedStaff = Get(entityId);
            firedStaff.TryToFire();
            var parking = firedStaff.parking;
            if(removeFromParking)
                parking.RemoveVehicle(firedStaff);
            staffHasBeenRemovedOrPurchased?.Invoke(firedStaff, parking, null);
            return true;
        }


        /// <summary>
        /// In pretend mode the action is empty, so the call only reports whether an unoccupied
        /// vehicle with this settings id exists. Otherwise that first vehicle is removed from its
        /// depot and destroyed.
        /// </summary>
        public bool FireAnyVehicle(string settingsId, bool pretend = false)
        {
            if (pretend)
            {
                return RunForTheFirstVehicle(settingsId, (staff, depot) => { });
            }
            else
            {
                return RunForTheFirstVehicle(settingsId, (staff, depot) =>
                {
                    depot.RemoveVehicle(staff);
                    DestroyAndRemove(staff);
                });
            }
            
        }

        public float GetOperationCost(AirfieldStaff airfieldStaff)
        {
            return GetSalary(airfieldStaff.entity.settingsId);
        }

        /// <summary>
        /// Visits depots in the order the buildings manager returns them and runs act on the first
        /// vehicle with the settings id that is not occupied. Both loops stop after that, so act
        /// runs at most once; the result tells whether it ran.
        /// </summary>
        protected bool RunForTheFirstVehicle(string settingsId, Action<AirfieldStaff, AirfieldVehiclesParking> act)
        {
            bool r = false;
            var buildings = DependencyResolver.Get<AirfieldBuildingsManager>().GetAirfieldBuildings(typeof(AirfieldVehiclesParking));
            if (buildings == null)
                return r;
            foreach (var building in buildings)
            {
                if (building is AirfieldVehiclesParking vehiclesParking && vehiclesParking != null)
                {
                    List<AirfieldStaff> allWithSettings = vehiclesParking.GetAll(settingsId);
                    for (int i = 0; i < allWithSettings.Count; i++)
                    {
                        AirfieldStaff staff = allWithSettings[i];

                        if (!staff.occupied)
                        {
                            act(staff, vehiclesParking);
                            r = true;
                            break;
                        }
                    }
                    if (r)
                        break;
                }
            }

            return r;
        }

        /// <summary>
        /// Matches by entity id over each depot's GetAll(null) list. Unlike RunForTheFirstVehicle,
        /// the outer loop keeps scanning the remaining depots after a match.
        /// </summary>
        public bool FindVehicleWithDepot(UInt64 entityId, Action<AirfieldStaff, AirfieldVehiclesParking> act)
        {
            bool r = false;
            var buildings = DependencyResolver.Get<AirfieldBuildingsManager>().GetAirfieldBuildings(typeof(AirfieldVehiclesParking));
            if (buildings == null)
                return r;
            foreach (var building in buildings)
            {
                if (building is AirfieldVehiclesParking vehiclesParking && vehiclesParking != null)
                {
                    List<AirfieldStaff> allWithSettings = vehiclesParking.GetAll(null);
                    for (int i = 0; i < allWithSettings.Count; i++)
                    {
                        AirfieldStaff staff = allWithSettings[i];

                        if (staff.entity.id == entityId)
                        {
                            act(staff, vehiclesParking);
                            r = true;
                            break;
                        }
                    }
                }
            }
            return r;
        }


        protected override string GetServiceProviderName()
        {
            return ServiceProviderName;
        }

        protected override string GetSettingsPath()
        {
            return "AirfieldStaff";
        }

        protected override string GetPrefabPath()
        {
            return "Prefabs/Airfield/Staff/";
        }

        protected override Transform GetStaffContainer()
        {
            return ObjectsContainer.GetAirfieldStaffContainer();
        }

        protected override IEnumerable<FinanceManager.IncomeCategory> GetIncomeCategories()
        {
            return null;
        }

        public override bool withdrawAtNightTime
        {
            get
            {
                return false;
            }
        }

        protected override IEnumerable<FinanceManager.ExpenceCategory> GetExpenceCategories()
        {
            yield return FinanceManager.ExpenceCategory.Vehicles;
        }

        
        /// <summary>
        /// Collects parkings of slot facilities that serve the vehicle's job types, excluding the
        /// vehicle's current parking and any without enough free space. For example, capacity 6
        /// with 4 occupied accepts a vehicle of size 2. A vehicle larger than one space must also
        /// pass CheckIfCanAdd.
        /// </summary>
        public List<IVehicleParking> GetParkingsForVehicle(AirfieldStaff vehicle)
        {
            var requestTypes = vehicle.staffSettings.jobTypes;
            var parkings = new List<IVehicleParking>();
            var facilities = DependencyResolver.Get<FacilitiesManager>().GetFacilities(requestTypes);
            foreach (var loadFacility in facilities)
            {
                var facility = loadFacility as FacilityWithSlots;
                if (facility != null && facility.parking != null && vehicle.parking != facility.parking &&
                    vehicle.spaceOccupied <= facility.parking.capacity - facility.parking.spaceOccupied)
                {
                    if (vehicle.spaceOccupied > 1)
                    {
                        if (!facility.parking.CheckIfCanAdd(vehicle.spaceOccupied))
                            continue;
                    }
                    parkings.Add(facility.parking);
                }
            }
            return parkings;
        }

        #region Console Commands

        public void AddConsoleCommands(ConsoleInterpreter interpreter, CommandManager commandManager)
        {
            // Looks the vehicle up by object name and logs its entity id with its ToString text,
            // which for strategy staff includes the strategy. Tab completion lists the current
            // vehicle names.
            interpreter.AddCommand("vinfo", (string name) =>
            {
                var vehicle = m_objects.Find(x => x.name == name);

                if (vehicle == null)
                {
                    Debug.Log(name + " isn't found");
                    return;
                }

                Debug.Log($"id: {vehicle.GetEntityId()} : {vehicle}");

            }, "show all vehicles", interpreter.ListCompletion(() =>
            {
                return m_objects.ConvertAll(x => x.name);
            }));

            interpreter.AddCommand("vshow", (string name) =>
            {
                var vehicle = m_objects.Find(x => x.name == name);

                if (vehicle == null)
                {
                    Debug.Log(name + " isn't found");
                    return;
                }

                // Same name lookup as vinfo, but opens the debug window for the vehicle instead of
                // logging.
                UIController.ShowDebugWindowFor(vehicle);

            }, "show all vehicles", interpreter.ListCompletion(() =>
            {
                return m_objects.ConvertAll(x => x.name);
            }));


            interpreter.AddCommand("vlist", () =>
            {
                // Logs the external supply vehicles first, then the airfield's own, so both
                // managers can be inspected from one command.
                var externalSupplyManager = DependencyResolver.Get<SuppliesManagement.ResourceContractManager>().supplyStaffManager;
                Debug.Log("External");
                foreach (var vehicle in externalSupplyManager.objects)
                    Debug.Log($"{vehicle}");

                Debug.Log("Airfield");
                foreach (var vehicle in m_objects)
                    Debug.Log($"{vehicle}");


            }, "show all vehicles");
        }

        #endregion

    }
}
