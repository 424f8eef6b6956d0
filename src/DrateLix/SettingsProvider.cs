/*
 * Maps config names to loader delegates and caches each loaded result on first request. Init
 * registers one delegate per name. Get calls Parse, which runs that delegate once and stores its
 * result, so later Get calls for the name return the same object. Each delegate builds its path
 * from ConfigFolder when it runs, not when it is registered. Clear and SetConfigFolder drop both
 * the cache and the registrations; SetConfigFolder registers again at once, while after Clear the
 * next Parse does so through Init.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;
using System.Linq;
using UnityEngine.Serialization;

namespace DrateLix
{
    using Config = Settings;
    public static class SettingsProvider
    {
        //Registered
        public static string GlobalSettings { get { return "GlobalSettings"; } }
        public static string TimeSettings { get { return "TimeSettings"; } }
        public static string CheckPointConfig { get { return "CheckPointsCommon"; } }
        public static string MovableUnitsConfig { get { return "MovableUnits"; } }
        public static string PricingConfig { get { return "PricingInfo"; } }
        public static string PaxTypesConfig { get { return "PaxTypes"; } }
        public static string SatisfactionPointConfig { get { return "SatisfactionCheckPoints"; } }
        /// <summary>
        /// Names are used directly as file names under ConfigFolder, so this one keeps its spaces.
        /// </summary>
        public static string AirplaneLandingTakeOffConfig { get { return "Landing and TakeOff"; } }
        public static string FlightConfig { get { return "Flights"; } }
        public static string FlightTemplateConfig { get { return "FlightTemplates"; } }
        public static string TimeSlotsConfig { get { return "TimeSlotSets"; } }
        public static string AirlineConfig { get { return "Airlines"; } }
        public static string AirlineTiersConfig { get { return "AirlinesTiers"; } }
        public static string AirlineTiersFEConfig { get { return "AirlinesTiersFE"; } }
        public static string FleetConfig { get { return "Fleets"; } }
        public static string TaskConfig { get { return "Tasks"; } }
        public static string QuestConfig { get { return "Quests"; } }
        public static string DecorationsCommon { get { return "DecorationsCommon"; } }
        public static string LandPiecesCommon { get { return "LandPiecesCommon"; } }
        public static string AirplaneAccomodation { get { return "AirplaneAccomodation"; } }
        public static string RewardConfig { get { return "Rewards"; } }
        public static string LockedItemsConfig { get { return "LockedItems"; } }
        public static string PaxSpeedConfig { get { return "AgeSettings"; } }
        public static string HistoryEventsConfig { get { return "HistoryEvents"; } }
        public static string TopPanel { get { return "TopPanelUI"; } }
        public static string LineBuilderTypesConfig { get { return "LineBuilderTypes"; } }
        public static string ResourceStoragesConfig { get { return "ResourceStorages"; } }
        public static string ParkingConfig { get { return "FacilityParkingSettings"; } }
        public static string FlightSpawnSettings { get { return "FlightSpawnSettings"; } }
        public static string ResearchSettings { get { return "ResearchSettings"; } }
        public static string DiscountSettings { get { return "DiscountSettings"; } }
        public static string StartSettings { get { return "StartSettings"; } }
        public static string LoadActorSettings { get { return "LoadActorSettings"; } }
        public static string BaseJobSpeed { get { return "BaseJobSpeed"; } }
        public static string LoadBoosts { get { return "LoadBoosts"; } }
        public static string EraSettings { get { return "EraSettings"; } }
        public static string PriceListSettings { get { return "PriceListSettings"; } }
        public static string ResourceContractsSettings { get { return "ResourceContracts"; } }
        public static string ResourceStatusSettings { get { return "ResourceStatus"; } }
        public static string ContractSettings { get { return "ContractSettings"; } }
        public static string PaxTimingSettings { get { return "PaxTimingSettings"; } }
        public static string DestinationSettings { get { return "DestinationSettings"; } }
        /// <summary>
        /// Unlike the properties above, these are compile-time constants.
        /// </summary>
        public const string StaffSettings = "AirfieldStaff";
        public const string AirplaneConfig = "Airplanes";
        public const string BuildingsCommon = "BuildingsCommon";
        public const string ResourceSupplyVehiclesSettings = "ResourceSupplyVehicles";

        /// <summary>
        /// Name to loaded settings object; only Parse adds to it, and at most once per name.
        /// </summary>
        private static Dictionary<string, object> m_parsedSettings = new Dictionary<string, object>();
        /// <summary>
        /// Name to Func&lt;string, object&gt; loader, stored as object and cast back in Parse.
        /// Dictionary.Add throws on a duplicate name, so each name can be registered only once per
        /// Init.
        /// </summary>
        private static Dictionary<string, object> m_registeredSettings = new Dictionary<string, object>();
        /// <summary>
        /// Stops Init from registering twice, which would throw on the duplicate keys.
        /// </summary>
        private static bool m_initialized = false;

        public static string DefaultConfigFolder = "Configs/";
        /// <summary>
        /// GetConfigPath joins this value and the name by plain concatenation, so it needs its
        /// trailing slash; "Configs/" + "Flights" gives "Configs/Flights". Assigning the field
        /// directly changes later loads but, unlike SetConfigFolder, keeps the results already
        /// cached.
        /// </summary>
        public static string ConfigFolder = DefaultConfigFolder;

        static SettingsProvider()
        {
            Init();
        }

        public static void Init()
        {
            if (m_initialized)
                return;
            m_initialized = true;

            // These raw configs are read with MiniJSON into a List<object> and get no typed
            // conversion.
            RegisterJsonSettings(GlobalSettings);
            RegisterJsonSettings(TimeSettings);

            RegisterJsonSettings(HistoryEventsConfig);
            RegisterJsonSettings(AirplaneLandingTakeOffConfig);
            RegisterJsonSettings(PaxSpeedConfig);
            
            // This is the only config loaded through CreateSettingsFromFile; the rest use the
            // dictionary or list factories.
            RegisterSettings<Config.PricingSettings>(PricingConfig);
            RegisterListSettings<FacilitiesManager.FacilityParkingIntermediateSettings>(ParkingConfig);
            RegisterListSettings<IntervalSpawner.Group>(FlightSpawnSettings);
            RegisterDictionarySettings<Reward.Settings>(RewardConfig);
            RegisterDictionarySettings<Research.Settings>(ResearchSettings);
            RegisterDictionarySettings<DiscountSettings>(DiscountSettings);
            RegisterDictionarySettings<GameSetupSettings>(StartSettings);

            RegisterDictionarySettings<Config.CheckPointSettings>(CheckPointConfig);
            RegisterDictionarySettings<Config.BuildingsSettingsCommon>(BuildingsCommon);
            // Shares its settings type with BuildingsCommon but has its own name, file and cache
            // entry.
            RegisterDictionarySettings<Config.BuildingsSettingsCommon>(DecorationsCommon);
            RegisterDictionarySettings<Config.LandPieceSettingsCommon>(LandPiecesCommon);
            RegisterDictionarySettings<Config.TaskSettings>(TaskConfig);
            RegisterDictionarySettings<Config.QuestSettings>(QuestConfig);
            RegisterDictionarySettings<Config.LockedFeaturesSettings>(LockedItemsConfig);
            RegisterDictionarySettings<Config.AirplaneAccommodationSettings>(AirplaneAccomodation);
            RegisterDictionarySettings<FuelStoragesSettings>(ResourceStoragesConfig);
            RegisterDictionarySettings<Config.AirplaneSettings>(AirplaneConfig);
            RegisterDictionarySettings<Config.AirlineSettings>(AirlineConfig);
            RegisterListSettings<Config.AirlineTierSettings>(AirlineTiersConfig);
            RegisterListSettings<Config.AirlineTierFlightEditorSettings>(AirlineTiersFEConfig);
            RegisterDictionarySettings<Config.FlightTemplate>(FlightTemplateConfig);
            RegisterDictionarySettings<Config.MovableUnitsSettings>(MovableUnitsConfig);
            RegisterDictionarySettings<Config.StaffSettings>(StaffSettings);
            RegisterDictionarySettings<Config.SatisfactionPointSettings>(SatisfactionPointConfig);
            RegisterDictionarySettings<Config.PassengerTypeSettings>(PaxTypesConfig);
            RegisterDictionarySettings<Roads.NewRoadBuilderManager.LineBuilderTypeSettings>(LineBuilderTypesConfig);
            RegisterDictionarySettings<TimeSlotsZoneSettings>(TimeSlotsConfig);
            RegisterListSettings<LoadActor.SettingsConfig>(LoadActorSettings);
            RegisterDictionarySettings<LoadActor.BaseSpeedConfig>(BaseJobSpeed);
            RegisterDictionarySettings<LoadActor.BoostConfig>(LoadBoosts);
            RegisterListSettings<Era.Settings>(EraSettings);
            RegisterListSettings<PriceList.Settings>(PriceListSettings);

            RegisterDictionarySettings<SuppliesManagement.ResourceContractSettings>(ResourceContractsSettings);
            RegisterDictionarySettings<SuppliesManagement.ResourceSupplyVehiclesSettings>(ResourceSupplyVehiclesSettings);
            RegisterDictionarySettings<SuppliesManagement.ResourceStatusSettings>(ResourceStatusSettings);
            
            RegisterDictionarySettings<Contract.Settings>(ContractSettings);
            RegisterDictionarySettings<Config.PaxTimingSettings>(PaxTimingSettings);
            RegisterDictionarySettings<Config.DestinationSettings>(DestinationSettings);
            
            RegisterListSettings<UIController.TopPanelItemSettings>(TopPanel);
            
        }

        /// <summary>
        /// Drops the registrations as well as the loaded data. Get still works afterwards, because
        /// Parse calls Init, which registers everything again now that the flag is false.
        /// </summary>
        public static void Clear()
        {
            m_parsedSettings.Clear();
            m_registeredSettings.Clear();
            m_initialized = false;
        }

        private static void RegisterSettings<T>(string configName) where T : Settings.ISettingsTable, new()
        {
            // The delegate's string argument is ignored; the path comes from the captured
            // configName and uses whatever ConfigFolder holds at parse time.
            Func<string, object> func = delegate(string a) { return Settings.Factory.CreateSettingsFromFile<T>(GetConfigPath(configName)); };
            m_registeredSettings.Add(configName, func);
        }

        private static void RegisterJsonSettings(string configName)
        {
            Func<string, object> func = delegate(string a) {
                // MiniJSON returns a dictionary for a JSON object root, so a file whose root is
                // not an array gives null through the as cast.
                return MiniJSON.Json.Deserialize((ResourceLoader.Load(GetConfigPath(configName)) as TextAsset).text) as List<object>;
            };
            m_registeredSettings.Add(configName, func);
        }

        private static void RegisterDictionarySettings<T>(string configName) where T : Settings.ISettings, new()
        {
            Func<string, object> func = delegate(string a) { return Settings.Factory.CreateDictionaryFromFile<T>(GetConfigPath(configName)); };
            m_registeredSettings.Add(configName, func);
        }

        private static void RegisterListSettings<T>(string configName) where T : Settings.ISettings, new()
        {
            Func<string, object> func = delegate(string a) { return Settings.Factory.CreateListFromFile<T>(GetConfigPath(configName)); };
            m_registeredSettings.Add(configName, func);
        }

        /// <summary>
        /// Logs an error and returns null for a null or empty name. Otherwise it loads the config
        /// on first use and casts the result with as. For example,
        /// Get&lt;List&lt;object&gt;&gt;(TimeSettings) returns the MiniJSON list, but the same call
        /// with any other T returns null while the cache still holds the list. An unregistered name
        /// also returns null.
        /// </summary>
        public static T Get<T>(string configName) where T : class
        {
            if (string.IsNullOrEmpty(configName))
            {
                Debug.LogError("config name is empty");
                return null;
            }

            if (!m_parsedSettings.ContainsKey(configName))
                Parse(configName);

            object settings;
            // Leaves settings null when Parse logged an unregistered name and stored nothing.
            m_parsedSettings.TryGetValue(configName, out settings);
            return settings as T;
        }

        /// <summary>
        /// Public, so callers can preload a config; it returns early when the result is already
        /// cached. It calls Init so names are registered again after Clear.
        /// </summary>
        public static void Parse(string configName)
        {
            if (m_parsedSettings.ContainsKey(configName))
                return;

            Init();

            if (!m_registeredSettings.ContainsKey(configName))
            {
                Debug.LogError("couldn't parse " + configName);
                return;
            }

            Func<string, object> convert = m_registeredSettings[configName] as Func<string, object>;
            // A null result is still stored, so later Get calls return null without loading again.
            // If the loader throws, nothing is stored and the next call tries again.
            m_parsedSettings.Add(configName, convert.Invoke(configName));
        }

        public static string GetConfigPath(string configName)
        {
            return ConfigFolder + configName;
        }

        /// <summary>
        /// Returns registered names, whether or not they have been loaded.
        /// </summary>
        public static List<string> GetConfigs()
        {
            return m_registeredSettings.Keys.ToList();
        }

        /// <summary>
        /// Setting the same folder again keeps the cache. Any other value discards every loaded
        /// config and rebuilds the registrations, so the next Get reads from the new folder.
        /// Objects already returned by Get keep their old data.
        /// </summary>
        public static void SetConfigFolder(string configFolder)
        {
            if (ConfigFolder == configFolder)
            {
                return;
            }

            Debug.Log("set up configs " + configFolder);
            ConfigFolder = configFolder;

            //The Settings must be initialized again.
            m_initialized = false;
            m_parsedSettings.Clear();
            m_registeredSettings.Clear();
            Init();
        }
    }
}
