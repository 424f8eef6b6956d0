/*
 * Keeps the airfield building actors: it builds them from settings-driven entities, indexes them
 * by exact runtime type, and connects them to construction placement and finance billing. A
 * purchase goes BuyBuilding → CreateAirfieldByEntityType, which makes the entity by reflection,
 * places it from a stencil transform and hands it to the base CreateAndRegister. The CreateObject
 * and AddToList overrides instantiate the prefab, name the entity, register it with
 * ConstructionManager and add it to the type index; RemoveFromList undoes the index entry and
 * raises buildingRemovedDelegate. As a constructor, active buildings become placement obstacles;
 * as a service provider, their maintenance is billed in proportion to the period.
 */
using DrateLix.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using DG.Tweening;

namespace DrateLix.Game.Buildings
{
    public class AirfieldBuildingsManager : BaseActorManager<AirfieldBuilding, AirfieldBuilding.AirfieldBuildingEntity>, IConstructor,
    FinanceManager.IServiceProvider
    {
        /// <summary>
        /// Loaded from SettingsProvider in the constructor; the common settings passed in are
        /// indexed by an entity's settingsId for titles and names.
        /// </summary>
        protected Dictionary<string, Settings.AirplaneAccommodationSettings> m_buildingsSettings;
        private Dictionary<string, Settings.BuildingsSettingsCommon> m_commonSettings;
        private Dictionary<string, FuelStoragesSettings> m_fuelStoragesSettings;
        public Dictionary<string, Settings.AirplaneAccommodationSettings> buildingsSettings => m_buildingsSettings;
        public Dictionary<string, Settings.BuildingsSettingsCommon> commonSettings => m_commonSettings;
        public Dictionary<string, FuelStoragesSettings> fuelStoragesSettings => m_fuelStoragesSettings;

        public Action<AirfieldBuilding> buildingPurchasedDelegate;
        public Action<AirfieldBuilding> buildingRemovedDelegate;

        /// <summary>
        /// Keyed by exact runtime type, so a subclass instance sits under its own key, not its
        /// base's. Lists stay in the dictionary when they empty; only Clear drops them.
        /// </summary>
        Dictionary<Type, List<AirfieldBuilding>> m_airfieldBuildingsByType = new Dictionary<Type, List<AirfieldBuilding>>();

        /// <summary>
        /// Settings are loaded before the manager registers itself with ConstructionManager, so it
        /// is complete once construction can call back into it.
        /// </summary>
        public AirfieldBuildingsManager(Dictionary<string, Settings.BuildingsSettingsCommon> settings) : base()
        {
            m_buildingsSettings = SettingsProvider.Get<Dictionary<string, Settings.AirplaneAccommodationSettings>>(SettingsProvider.AirplaneAccomodation);
            
            m_fuelStoragesSettings = SettingsProvider.Get<Dictionary<string, FuelStoragesSettings>>(SettingsProvider.ResourceStoragesConfig);
            m_commonSettings = settings;
            DependencyResolver.Get<ConstructionManager>(true).RegisterConstructor(this);
        }

        public string GetAirfieldBuildingName(AirfieldBuilding.AirfieldBuildingEntity entity, string number)
        {
            // Example: title "Hangar" and number "3" give "Hangar 3". An empty number gives
            // "Hangar " and TrimEnd reduces it to "Hangar". An unknown settingsId throws
            // KeyNotFoundException.
            return (m_commonSettings[entity.settingsId].title + ' ' + number).TrimEnd();
        }

        AirfieldBuilding CreateAirfieldByEntityType(Type entityType, string settingsId, Transform stencilTransform)
        {
            // The entity type needs a public constructor taking one string. If the created object
            // is not an AirfieldBuildingEntity, 'as' yields null and the next line throws.
            var entity = Activator.CreateInstance(entityType, new object[] { settingsId }) as AirfieldBuilding.AirfieldBuildingEntity;

            // The entity takes its placement from the stencil before creation; CreateObject later
            // applies the entity to the new instance's transform.
            entity.UpdateEntity(stencilTransform);

            return CreateAndRegister(entity);
        }

        protected override AirfieldBuilding CreateObject(AirfieldBuilding.AirfieldBuildingEntity entity)
        {
            var airfieldBuilding = GameObject.Instantiate(GetPrefab(entity), ObjectsContainer.GetAirfieldBuildingsContainer());
            // Entities that already carry a name keep it; only unnamed ones draw a new sequence
            // number from ActorsCountManager for their settings id.
            if (entity.name == null)
            {
                var sequenceNumber = DependencyResolver.Get<ActorsCountManager>(true).GetNewFormatedNumber(entity.settingsId);
                entity.name = GetAirfieldBuildingName(entity, sequenceNumber);
            }

            // The GameObject is named from the non-localized title, falling back to an empty
            // string when that is null.
            airfieldBuilding.name = m_commonSettings[entity.settingsId].nonLocalizedTitle ?? "";
            entity.ApplyToTransform(airfieldBuilding.transform);
            airfieldBuilding.entity = entity;
            airfieldBuilding.gameObject.SetActive(true);

            // The instance gets its entity, position and common settings here, before
            // ConstructionManager registration.
            SetupAirfieldBuildingsModel(airfieldBuilding);
            var gameObjectInfo = airfieldBuilding.GetComponent<GameObjectInfo>();
            // Only prefabs carrying a GameObjectInfo are registered with ConstructionManager;
            // others are created but not registered there.
            if (gameObjectInfo)
            {
                DependencyResolver.Get<ConstructionManager>(true).RegisterObject(gameObjectInfo);
            }

            return airfieldBuilding;
        }        

        public void SetupAirfieldBuildingsModel(AirfieldBuilding building)
        {
            // Reads ConstructionManager's settings table, not this class's m_commonSettings; a
            // missing id throws KeyNotFoundException.
            var commonSettings = DependencyResolver.Get<ConstructionManager>(true).buildingSettings[building.entity.settingsId];
            building.buildingSettingsCommon = commonSettings;
        }

        AirfieldBuilding GetPrefab(AirfieldBuilding.AirfieldBuildingEntity entity)
        {
            return DependencyResolver.Get<ConstructionManager>(true).ActorPrefabBySettingsId<AirfieldBuilding>(entity.settingsId, entity);
        }
        protected override void AddToList(AirfieldBuilding airfieldBuilding)
        {
            base.AddToList(airfieldBuilding);

            // Example: an AirlinerParking is filed under typeof(AirlinerParking). A lookup for its
            // base type through GetAirfieldBuildings will not find it.
            var type = airfieldBuilding.GetType();
            if (!m_airfieldBuildingsByType.ContainsKey(type))
            {
                m_airfieldBuildingsByType.Add(type, new List<AirfieldBuilding>());
            }
            m_airfieldBuildingsByType[type].Add(airfieldBuilding);
        }
        protected override void RemoveFromList(AirfieldBuilding airfieldBuilding)
        {
            base.RemoveFromList(airfieldBuilding);

            // The key exists because AddToList created it. Remove quietly does nothing if the
            // building is not in the list. The delegate fires only after both lists are updated.
            m_airfieldBuildingsByType[airfieldBuilding.GetType()].Remove(airfieldBuilding);

            buildingRemovedDelegate?.Invoke(airfieldBuilding);
        }

        protected override void Clear()
        {
            base.Clear();
            m_airfieldBuildingsByType.Clear();
        }

        protected override void SaveEntities(SaveData saveData, List<AirfieldBuilding.AirfieldBuildingEntity> entities) => saveData.airfieldBuildings = entities;

        protected override List<AirfieldBuilding.AirfieldBuildingEntity> GetSavedEntities(SaveData saveData) => saveData.airfieldBuildings;

        /// <summary>
        /// Gets a list of all AirfieldBuilding objects which current type is provided type. Does not include subtypes.
        /// </summary>
        public List<AirfieldBuilding> GetAirfieldBuildings(Type type)
        {
            // Returns the live internal list, not a copy, so callers see later additions and
            // removals. It is null when no building of that exact type was ever added, and empty
            // once all have been removed.
            if(m_airfieldBuildingsByType.ContainsKey(type))
                return m_airfieldBuildingsByType[type];
            return null;
        }
        /// <summary>
        /// Gets a list of all AirfieldBuilding objects which current type is provided type. Does not include subtypes.
        /// </summary>
        public List<T> GetAirfieldBuildings<T>() where T: AirfieldBuilding
        {
            List<AirfieldBuilding> buildings;
            // Unlike the Type overload, a missing key yields an empty list. ConvertAll builds a
            // new list, and each cast succeeds because the key is exactly T.
            if (!m_airfieldBuildingsByType.TryGetValue(typeof(T), out buildings))
                return new List<T>();

            return buildings.ConvertAll(x=> x as T);
        }

        /// <summary>
        /// Gets a list of all AirfieldBuilding objects which current type is provided type. Does include subtypes.
        /// </summary>
        public List<AirfieldBuilding> GetAllOfTypeAirfieldBuildings(Type type)
        {
            List<AirfieldBuilding> buildings = new List<AirfieldBuilding>();
            foreach (var kvp in m_airfieldBuildingsByType)
            {
                // Matches the type itself and any subclass. The result is a fresh list built in
                // dictionary enumeration order.
                if (kvp.Key.IsSubclassOf(type) || kvp.Key == type)
                    buildings.AddRange(kvp.Value);
            }
            return buildings;
        }

        public AirfieldBuilding BuyBuilding(Type buildingEntityType, string settingsId, Transform stencylTransform)
        {
            // The GetComponent round-trip returns the first AirfieldBuilding component on the
            // created GameObject. The purchase delegate fires only after creation and registration
            // have finished.
            AirfieldBuilding airfieldBuilding = CreateAirfieldByEntityType(buildingEntityType, settingsId, stencylTransform).gameObject.
                GetComponent<AirfieldBuilding>();

            buildingPurchasedDelegate?.Invoke(airfieldBuilding);

            return airfieldBuilding;
        }

        #region IConstructor
        public bool SupportsDestination(GameObjectInfo.PlacementDestination destinations)
        {
            // A bitmask test: true if any flag of the ground-and-apron mask is set in
            // destinations.
            return (destinations & GameObjectInfo.PlacementDestination.groundAndApron) != 0;
        }
        public List<IConstructionTarget> TargetsForDestinations(GameObjectInfo.PlacementDestination destinations)
        {
            return new List<IConstructionTarget>();
        }
        public List<IConstructionTarget> SnappingTargetsForDestinations(GameObjectInfo.PlacementDestination destinations)
        {
            return null;
        }

        public List<IShapedObject> ObstaclesForDestination(GameObjectInfo.PlacementDestination destinations, Type destinationManagerType, ref List<IShapedObject> obstacles)
        {
            // The caller's list is reused through ref, or created here when null. The returned
            // list is the same instance the ref now points to.
            if (obstacles == null)
            {
                obstacles = new List<IShapedObject>();
            }

            if ((destinations & GameObjectInfo.PlacementDestination.groundAndApron) != 0 ||
                (destinations & GameObjectInfo.PlacementDestination.runwayExit) != 0 ||
                (destinations & GameObjectInfo.PlacementDestination.terminal) != 0)
            {
                // do for groundAndApron, runwayExits and terminals
                for (int i = 0; i < m_objects.Count; i++)
                {
                    AirfieldBuilding obj = m_objects[i];
                    // Inactive buildings never block placement.
                    if (obj.gameObject.activeSelf)
                    {
                        GameObjectInfo goInfo = obj.GetComponent<GameObjectInfo>();
                        if (goInfo == null)
                        {
                            continue;
                        }
                        // For runwayExit or terminal requests, every active building with a
                        // GameObjectInfo counts, whatever its own destination. For a
                        // ground-and-apron-only request, a building counts only if its
                        // placementDestination shares a flag. Example: destinations = terminal
                        // adds all such buildings.
                        if ((goInfo.placementDestination & destinations) != 0 ||
                          (destinations & GameObjectInfo.PlacementDestination.runwayExit) != 0 ||
                            (destinations & GameObjectInfo.PlacementDestination.terminal) != 0)
                            obstacles.Add(obj.GetComponent<IShapedObject>());

                    }
                }
            }
            return obstacles;
        }

        public void DisplaySpacingAreasPlacementDestination(GameObjectInfo.PlacementDestination destinations) { }

        public void ClearSpacingAreas() { }
        #endregion

        #region Facilities

        /// <summary>
        /// Appends without clearing target. Each tuple pairs a facility with its index inside its
        /// own building's facilities list.
        /// </summary>
        public void FetchFacilitiesForBuildingsWithId(List<(FacilityWithSlots, int)> target, string settingsId)
        {
            foreach (var building in m_objects)
            {
                if (building.entity.settingsId == settingsId)
                {
                    AppendFacilitiesToTheList(target, building);
                }
            }
        }

        public void FetchFacilities(List<(FacilityWithSlots, int)> target)
        {
            foreach (var building in m_objects)
            {
                AppendFacilitiesToTheList(target, building);
            }
        }

        void AppendFacilitiesToTheList(List<(FacilityWithSlots, int)> targetList, AirfieldBuilding building)
        {
            // Only AirfieldFacilitiesBuilding and AirlinerParking contribute facilities; other
            // building types add nothing.
            if(building is AirfieldFacilitiesBuilding manyFacilitiesBuilding)
            {
                for (int i = 0; i < manyFacilitiesBuilding.facilities.Count; i++)
                {
                    var _facility = manyFacilitiesBuilding.facilities[i];
                    targetList.Add((_facility, i));
                }
            }
            else if(building is AirlinerParking parking)
            {
                for (int i = 0; i < parking.facilities.Count; i++)
                {
                    var _facility = parking.facilities[i];
                    targetList.Add((_facility, i));
                }
            }
        }
        #endregion

        #region IServiceProvider
        public string ProviderName => "Airfield Buildings";

        public float WithdrawalPeriod => 3600f;
        public float BillingPeriod => 600f;

        public IEnumerable<FinanceManager.ExpenceCategory> expenceCategories
        {
            get
            {
                // Buildings is the only expense category this provider reports.
                yield return FinanceManager.ExpenceCategory.Buildings;
            }
        }

        /// <summary>
        /// Returns null rather than an empty sequence.
        /// </summary>
        public IEnumerable<FinanceManager.IncomeCategory> incomeCategories => null;

        public bool withdrawAtNightTime => false;

        public float GetCostOfProvidedServices(FinanceManager.ExpenceCategory expenceCategory, float period)
        {
            // Every other category costs 0.
            if (expenceCategory == FinanceManager.ExpenceCategory.Buildings)
                return CostOfProvidedServicesForPeriod(period);
            return 0f;
        }
        public float CostOfProvidedServicesForPeriod(float period)
        {
            // Each building adds the maintenance for its settings id, so two buildings with one id
            // count twice.
            var maintenanceHandler = DependencyResolver.Get<CheckPointsManager>(true);
            float maintenance = 0f;
            foreach (var building in m_objects)
            {
                maintenance += maintenanceHandler.GetMaintenance(building.entity.settingsId);
            }

            // Maintenance is a rate per 3600 period units. Example: buildings with maintenance 30
            // and 90 over a period of 600 give (600 / 3600) * 120 = 20.
            return (period / 3600f) * maintenance;
        }
        #endregion
    }
}
