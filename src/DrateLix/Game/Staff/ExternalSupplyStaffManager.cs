/*
 * Manages vehicles that bring outside supplies, stored in saveData.externalSupplyStaff and kept
 * under their own container. Its vehicles never register as workers, and those running a
 * SupplyStrategy get a livery matching their supplier. Vehicles are created through SpawnVehicle
 * and found again by delivery part through the strategy they run.
 */
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Generic;
using Classes.Game.Actors.Airliners;
using DrateLix.Game.Buildings;
using DrateLix.Commands;
using DrateLix.Console;
using UnityEngine;
using DrateLix.Utilities;
using DrateLix.Time;

namespace DrateLix.Game.Staff
{
    public class ExternalSupplyStaffManager : StaffManager<AirfieldStaff, AirfieldStaff.AirfieldStaffEntity>
    {
        private static readonly string ServiceProviderName = "ExternalSupplyStaffManager";

        public override bool withdrawAtNightTime
        {
            get
            {
                return false;
            }
        }

        public ExternalSupplyStaffManager() : base(endCheckHour0: 0)
        {
        }

        protected override void SaveEntities(SaveData saveData, List<AirfieldStaff.AirfieldStaffEntity> entities)
        {
            saveData.externalSupplyStaff = entities;
        }

        protected override List<AirfieldStaff.AirfieldStaffEntity> GetSavedEntities(SaveData saveData)
        {
            return saveData.externalSupplyStaff;
        }

        public override AirfieldStaff CreateAndRegister(AirfieldStaff.AirfieldStaffEntity entity)
        {
            // isAvailableAsWorker is cleared on each strategy staff this manager creates.
            var staff = base.CreateAndRegister(entity);
            if (staff is AirfieldStrategyStaff aStaff)
            {
                aStaff.isAvailableAsWorker = false;
                // The supplier name is applied when the strategy is already a SupplyStrategy at
                // registration.
                if (aStaff.strategy is SupplyStrategy supplyStrategy)
                {
                    SetupStaffLivery(aStaff, supplyStrategy.supplierName);
                }
            }

            return staff;
        }

        private void SetupStaffLivery(AirfieldStaff staff, string supplierName)
        {
            // A null supplier name or a missing StaffLiveries component leaves the prefab's
            // materials untouched.
            if (supplierName == null)
                return;
            StaffLiveries liveries = staff.GetComponent<StaffLiveries>();
            if (liveries == null)
                return;
            var cache = DependencyResolver.Get<AirlinerLiveriesCache>();
            // The material comes from the airliner livery cache, keyed by the base livery material
            // and the supplier's texture.
            var material = cache.GetAirlinerLivery(liveries.liveryMaterial, liveries.GetLiveryTexture(supplierName));
            if (material != null)
            {
                // The same material is set on every listed renderer.
                foreach (MeshRenderer meshRenderer in liveries.renderers)
                {
                    meshRenderer.material = material;
                }
            }
            else
            {
                Debug.LogWarning("Can not find " + supplierName + " livery for " + staff.name + ". Check configs and prefabs. Probably Airliners does not have current livery");
            }
        }


        public AirfieldStaff SpawnVehicle(Settings.StaffSettings staffSettings, string supplierName)
        {
            var entity = CreateRandomEntity(staffSettings);
            var staff = CreateAndRegister(entity) as AirfieldStrategyStaff;
            // Returns null if the created object is not strategy staff; in that case no livery is
            // applied.
            if(staff == null)
            {
                return null;
            }
            // Applies the livery for the given supplier name, independent of any strategy.
            SetupStaffLivery(staff, supplierName);

            return staff;
        }

        public AirfieldStaff GetVehicleForDeliveryPart(ResourceStorageManager.DeliveryPart deliveryPart)
        {
            // Returns the first vehicle whose SupplyStrategy holds this delivery part, or null
            // when none does.
            foreach(var staff in objects)
            {
                if(staff is AirfieldStrategyStaff aStaff)
                {
                    if(aStaff.strategy is SupplyStrategy supplyStrategy && supplyStrategy.deliveryPart == deliveryPart)
                    {
                        return staff;
                    }
                }                
            }
            return null;
        }

        public override void DestroyAndRemove(AirfieldStaff obj, bool quiet = false)
        {
            // The quiet argument is ignored and always passed as false.
            base.DestroyAndRemove(obj, quiet: false);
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
            return ObjectsContainer.GetExternalSupplyStaffContainer();
        }


        protected override IEnumerable<FinanceManager.IncomeCategory> GetIncomeCategories()
        {
            return null;
        }

        protected override IEnumerable<FinanceManager.ExpenceCategory> GetExpenceCategories()
        {
            yield return FinanceManager.ExpenceCategory.Vehicles;
        }

    }
}
