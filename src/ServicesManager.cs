/*
 * Maps between single ground-handling service types, the combined service types that group them,
 * and job types, and answers questions about availability, localized names and cost. The static
 * constructor builds the combined-to-service table, with flags and UI strings, through AddInfo. It
 * then derives the linking-group lookup and the reverse service-to-combined map from that table,
 * so the static lookups are filled before first use. The instance constructor stores the
 * FacilitiesManager in a static field and loads the service icons. IsServiceAvailable reads that
 * field, so a ServicesManager must be constructed before availability is checked for services that
 * need a facility. Prices come from a PriceList, and a debug console command is registered as
 * well.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Utilities;
using UnityEngine;

public class ServicesManager : IConsoleCommandProvider {
    /// <summary>
    /// Metadata for each combined service, built by AddInfo: a set of flag bits plus the
    /// localization key for the UI description.
    /// </summary>
    public class StaticInfo {
        /// <summary>
        /// Bit values that AddInfo combines with |= and that the properties below test with a mask.
        /// </summary>
        public enum Flags {
            None = 0,
            NeedShowLoadValue = 1 << 1,
            IsTwoDirectional = 1 << 2,
        }

        public Flags flags;

        public string uiDescription;
        public bool NeedShowLoadValue => (flags & Flags.NeedShowLoadValue) != 0;

        public bool IsTwoDirectional => (flags & Flags.IsTwoDirectional) != 0;
    }

    /// <summary>
    /// This field is static, but only the instance constructor assigns it, so it stays unset until
    /// a ServicesManager has been created.
    /// </summary>
    private static FacilitiesManager m_facilitiesManager;
    /// <summary>
    /// The instance constructor fills this only with the service types whose sprite was found.
    /// </summary>
    private static Dictionary<ServiceType, Sprite> m_serviceIcons = new ();

    /// <summary>
    /// Maps each combined type to its member service types and is filled by AddInfo. A list of
    /// exactly two members marks the service as two-directional.
    /// </summary>
    static Dictionary<CombinedServiceType, List<ServiceType>> m_serviceByCombined = new ();
    /// <summary>
    /// Reverse of m_serviceByCombined. It is derived from that map at the end of the static
    /// constructor.
    /// </summary>
    static Dictionary<ServiceType, CombinedServiceType> m_combinedByService = new ();

    /// <summary>
    /// The key is the value LinkTool.GetHashCode returns for a one-element list holding the
    /// combined type's integer value.
    /// </summary>
    public static Dictionary<int, CombinedServiceType> linkingGroupToService = new();
    public static Dictionary<CombinedServiceType, StaticInfo> staticServiceInfo = new ();

    /// <summary>
    /// Holds 18 single service types; Pushback is not among them. Every entry has a case in
    /// IsServiceTypeInbound, so walking this list through that method never throws.
    /// </summary>
    public static List<ServiceType> serviceTypes = new List<ServiceType>() {   ServiceType.Parking,
                                                                                ServiceType.Hosting,
                                                                                ServiceType.PaxBoarding,
                                                                                ServiceType.PaxDischarging,
                                                                                ServiceType.CargoLoaders,
                                                                                ServiceType.LuggageUNLoad,
                                                                                ServiceType.LuggageLoad,
                                                                                ServiceType.MailUNLoad,
                                                                                ServiceType.MailLoad,
                                                                                ServiceType.CargoUNLoad,
                                                                                ServiceType.CargoLoad,
                                                                                ServiceType.Catering,
                                                                                ServiceType.Fueling,
                                                                                ServiceType.AfterflightCheck,
                                                                                ServiceType.PreflightCheck,
                                                                                ServiceType.WaterCartage,
                                                                                ServiceType.LavatoryDrainage,
                                                                                ServiceType.Cleaning};


    /// <summary>
    /// Returns true for inbound services and false for outbound ones. Pushback, and any value
    /// without a case, throws NotImplementedException instead of returning.
    /// </summary>
    public static bool IsServiceTypeInbound(ServiceType type) {
        switch(type) {
            case ServiceType.Parking:
            case ServiceType.Hosting:
            case ServiceType.CargoLoaders:
                return true;
            case ServiceType.PaxDischarging:
            case ServiceType.LuggageUNLoad:
            case ServiceType.AfterflightCheck:
            case ServiceType.CargoUNLoad:
            case ServiceType.MailUNLoad:
                return true;
            case ServiceType.PaxBoarding:
            case ServiceType.LuggageLoad:
            case ServiceType.Fueling:
            case ServiceType.Catering:
            case ServiceType.PreflightCheck:
            case ServiceType.CargoLoad:
            case ServiceType.MailLoad:
            case ServiceType.LavatoryDrainage:
            case ServiceType.WaterCartage:
            case ServiceType.Cleaning:
                return false;
            case ServiceType.Pushback:
            default:
                throw new NotImplementedException(" this service wasn't completly implemented" + type.ToString());
        }
    }

    /// <summary>
    /// Builds a new list of 11 entries on every call, so callers may change it. Parking and Mail
    /// are registered in the static constructor but are not in this list.
    /// </summary>
    public static List<CombinedServiceType> GetVisibleServicesList() {
        return new()
        {
            CombinedServiceType.PaxHosting,
            CombinedServiceType.LuggageHosting,
            CombinedServiceType.Fuel,
            CombinedServiceType.Paxes,
            CombinedServiceType.Luggage,
            CombinedServiceType.Catering,
            CombinedServiceType.Cargo,
            CombinedServiceType.Water,
            CombinedServiceType.Waste,
            CombinedServiceType.Cleaning,
            CombinedServiceType.FlightCheck,
        };
    }

    /// <summary>
    /// Maps a combined service to the job types that carry it out. Luggage and LuggageHosting yield
    /// two job types each, and a combined type without a case (for example Parking) yields an empty
    /// list.
    /// </summary>
    public static List<JobType> GetJobTypes(CombinedServiceType combinedServiceType) {
        List<JobType> jobTypes = new();
        switch (combinedServiceType) {
            case CombinedServiceType.Paxes:
                jobTypes.Add(JobType.CreateJobType(RegularJobs.TransferPassengers));
                break;

            case CombinedServiceType.PaxHosting:
                jobTypes.Add(JobType.CreateJobType(RegularJobs.HostingPassengers));
                break;

            case CombinedServiceType.Luggage:
                jobTypes.Add(JobType.CreateJobType(RegularJobs.TransferLuggage));
                jobTypes.Add(JobType.CreateJobType(RegularJobs.TransferULD));
                break;

            case CombinedServiceType.Mail:
                jobTypes.Add(JobType.CreateJobType(RegularJobs.TransferMail));
                break;

            case CombinedServiceType.Cargo:
                jobTypes.Add(JobType.CreateJobType(RegularJobs.TransferCargo));
                break;

            case CombinedServiceType.LuggageHosting:
                jobTypes.Add(JobType.CreateJobType(RegularJobs.HostingLuggage));
                jobTypes.Add(JobType.CreateJobType(RegularJobs.HostingULD));
                break;

            case CombinedServiceType.Fuel:
                jobTypes.Add(JobType.CreateJobType(RegularJobs.TransferFuel));
                break;

            case CombinedServiceType.Catering:
                jobTypes.Add(JobType.CreateJobType(RegularJobs.TransferCatering));
                break;

            case CombinedServiceType.FlightCheck:
                jobTypes.Add(JobType.CreateJobType(RegularJobs.RampService));
                break;

            case CombinedServiceType.Water:
                jobTypes.Add(RegularJobs.TransferWater);
                break;

            case CombinedServiceType.Waste:
                jobTypes.Add(RegularJobs.TransferWaste);
                break;

            case CombinedServiceType.Cleaning:
                jobTypes.Add(RegularJobs.CleaningService);
                break;
        }
        return jobTypes;
    }

    /// <summary>
    /// Inverse of GetJobTypes, matched with JobType.IsTheSame. Both members of a pair map back to
    /// one combined type, so TransferULD gives Luggage; a job type that matches nothing gives
    /// Invalid.
    /// </summary>
    public static CombinedServiceType GetCombinedType(JobType jobType) {
        if (JobType.IsTheSame(RegularJobs.TransferPassengers, jobType))
            return CombinedServiceType.Paxes;
        if (JobType.IsTheSame(RegularJobs.HostingPassengers, jobType))
            return CombinedServiceType.PaxHosting;
        if (JobType.IsTheSame(RegularJobs.TransferLuggage, jobType) ||
            JobType.IsTheSame(RegularJobs.TransferULD, jobType))
            return CombinedServiceType.Luggage;
        if (JobType.IsTheSame(RegularJobs.TransferMail, jobType)) return CombinedServiceType.Mail;
        if (JobType.IsTheSame(RegularJobs.TransferCargo, jobType)) return CombinedServiceType.Cargo;
        if (JobType.IsTheSame(RegularJobs.HostingLuggage, jobType) ||
            JobType.IsTheSame(RegularJobs.HostingULD, jobType))
            return CombinedServiceType.LuggageHosting;
        if (JobType.IsTheSame(RegularJobs.TransferFuel, jobType)) return CombinedServiceType.Fuel;
        if (JobType.IsTheSame(RegularJobs.TransferCatering, jobType)) return CombinedServiceType.Catering;
        if (JobType.IsTheSame(RegularJobs.RampService, jobType)) return CombinedServiceType.FlightCheck;
        if (JobType.IsTheSame(RegularJobs.TransferWater, jobType)) return CombinedServiceType.Water;
        if (JobType.IsTheSame(RegularJobs.TransferWaste, jobType)) return CombinedServiceType.Waste;
        if (JobType.IsTheSame(RegularJobs.CleaningService, jobType)) return CombinedServiceType.Cleaning;
        return CombinedServiceType.Invalid;
    }

    /// <summary>
    /// Resolves the FacilitiesManager into the static field that IsServiceAvailable uses, then
    /// tries to load one icon for each ServiceType enum value.
    /// </summary>
    public ServicesManager() {
        m_facilitiesManager = DependencyResolver.Get<FacilitiesManager>(true);

        foreach (ServiceType serviceType in Enum.GetValues(typeof(ServiceType)))
        {
            // The path is built from the enum name, so ServiceType.Fueling loads
            // "Textures/Services/Fueling". If no sprite is found, that type is left out of
            // m_serviceIcons.
            var icon = ResourceLoader.Load<Sprite>("Textures/Services/" + serviceType);

            if (icon != null)
            {
                m_serviceIcons[serviceType] = icon;
            }
        }
    }

    /// <summary>
    /// Uses the dictionary indexer, so a service type whose icon did not load throws
    /// KeyNotFoundException instead of returning null.
    /// </summary>
    public Sprite GetSprite(ServiceType serviceType) {
        return m_serviceIcons[serviceType];
    }

    /// <summary>
    /// Both flag lookups index staticServiceInfo directly, so a combined type that AddInfo never
    /// registered (such as Invalid) throws KeyNotFoundException.
    /// </summary>
    public static bool NeedShowLoadValue(CombinedServiceType combinedServiceType) {
        return staticServiceInfo[combinedServiceType].NeedShowLoadValue;
    }

    public static bool IsTwoDirectional(CombinedServiceType combinedServiceType) {
        return staticServiceInfo[combinedServiceType].IsTwoDirectional;
    }

    /// <summary>
    /// Registers one combined service. Exactly two member services set IsTwoDirectional, and
    /// showLoad sets NeedShowLoadValue. Dictionary.Add throws on a repeated combined type, so each
    /// type can be registered only once.
    /// </summary>
    static void AddInfo(CombinedServiceType type, bool showLoad, string uiString, List<ServiceType> serviceTypes)
    {
        var flags = StaticInfo.Flags.None;
        if (serviceTypes.Count == 2)
            flags |= StaticInfo.Flags.IsTwoDirectional;

        if (showLoad)
            flags |= StaticInfo.Flags.NeedShowLoadValue;

        staticServiceInfo.Add(type, new StaticInfo
        {
            flags = flags,
            uiDescription = uiString,
        });

        m_serviceByCombined.Add(type, serviceTypes);
    }

    /// <summary>
    /// Static field initializers run before this body, so the dictionaries that AddInfo writes to
    /// already exist. The two derived maps are built from m_serviceByCombined only after every
    /// AddInfo call has run.
    /// </summary>
    static ServicesManager()
    {
        AddInfo(CombinedServiceType.Parking,          false, "SERVICE_TYPE_PARKING_UI_STRING",                        new List<ServiceType>() { ServiceType.Parking});
        // Paxes has two members and showLoad set to true, so its flags are IsTwoDirectional |
        // NeedShowLoadValue, which is 4 | 2 = 6.
        AddInfo(CombinedServiceType.Paxes,            true,  "SERVICE_TYPE_BOARDING_DISEMBARKING_UI_STRING",          new List<ServiceType>() { ServiceType.PaxBoarding, ServiceType.PaxDischarging});
        AddInfo(CombinedServiceType.PaxHosting,       false, "SERVICE_TYPE_HOSTING_UI_STRING",                        new List<ServiceType>() { ServiceType.Hosting});
        AddInfo(CombinedServiceType.LuggageHosting,   false, "SERVICE_TYPE_LUGGAGE_HOSTING_UI_STRING",                new List<ServiceType>() { ServiceType.CargoLoaders});
        AddInfo(CombinedServiceType.Fuel,             true,  "SERVICE_TYPE_FUELING_UI_STRING",                        new List<ServiceType>() { ServiceType.Fueling});
        AddInfo(CombinedServiceType.Catering,         true,  "SERVICE_TYPE_CATERING_UI_STRING",                       new List<ServiceType>() { ServiceType.Catering});
        AddInfo(CombinedServiceType.FlightCheck,      true,  "SERVICE_TYPE_FLIGHT_CHECK_UI_STRING",                   new List<ServiceType>() { ServiceType.AfterflightCheck, ServiceType.PreflightCheck});
        AddInfo(CombinedServiceType.Luggage,          true,  "SERVICE_TYPE_LUGGAGE_UI_STRING",                        new List<ServiceType>() { ServiceType.LuggageLoad     ,ServiceType.LuggageUNLoad});
        AddInfo(CombinedServiceType.Mail,             true,  "SERVICE_TYPE_MAIL_UI_STRING",                           new List<ServiceType>() { ServiceType.MailLoad,        ServiceType.MailUNLoad});
        AddInfo(CombinedServiceType.Cargo,            true,  "SERVICE_TYPE_CARGO_UI_STRING",                          new List<ServiceType>() { ServiceType.CargoLoad,       ServiceType.CargoUNLoad});
        AddInfo(CombinedServiceType.Water,            true,  "SERVICE_TYPE_WATER_DISPENCING_UI_STRING",               new List<ServiceType>() { ServiceType.WaterCartage});
        AddInfo(CombinedServiceType.Waste,            true,  "SERVICE_TYPE_WASTE_TREATMENT_UI_STRING",                new List<ServiceType>() { ServiceType.LavatoryDrainage});
        AddInfo(CombinedServiceType.Cleaning,         true,  "SERVICE_TYPE_CLEANING_UI_STRING",                       new List<ServiceType>() { ServiceType.Cleaning});

        // Add throws if two combined types produce the same hash key.
        foreach (var combinedType in m_serviceByCombined.Keys)
        {
            int i = LinkTool.GetHashCode(new List<int>() { (int)combinedType });
            linkingGroupToService.Add(i, combinedType);
        }

        // Uses indexer assignment rather than Add. If a service appeared under two combined types,
        // the later one in enumeration order would be kept.
        foreach (var item in m_serviceByCombined)
        {
            foreach (var service in item.Value)
            {
                m_combinedByService[service] = item.Key;
            }
        }
    }

    /// <summary>
    /// Returns the localized (worker name, facility name, service name). An element is string.Empty
    /// where the service has no worker or no facility, and all three are empty for types without a
    /// case, such as Pushback. Paired load/unload types share the worker and facility and differ
    /// only in the service name.
    /// </summary>
    public static (string, string, string) ServiceLocalizedString(ServiceType type)
    {
        switch (type)
        {
            case ServiceType.Fueling:
                return (
                (LocalizationManager.GetLocalized("FUEL_TRUCK_WORKER_NAME")),
                (LocalizationManager.GetLocalized("FUEL_STATION_FACILITY_NAME")),
                (LocalizationManager.GetLocalized("FUEL_SERVICE_NAME")));

            case ServiceType.Catering:
                return (
                (LocalizationManager.GetLocalized("CATERING_TRUCK_WORKER_NAME")),
                (LocalizationManager.GetLocalized("CATERING_STATION_FACILITY_NAME")),
                (LocalizationManager.GetLocalized("CATERING_SERVICE_NAME")));

            case ServiceType.Hosting:
                return (
                (LocalizationManager.GetLocalized("TRAP_WORKER_NAME")),
                (string.Empty),
                (LocalizationManager.GetLocalized("HOSTING_SERVICE_NAME")));

            case ServiceType.PaxDischarging:
            case ServiceType.PaxBoarding:
                return (
                (LocalizationManager.GetLocalized("BUS_WORKER_NAME")),
                (LocalizationManager.GetLocalized("GATE_FACILITY_NAME")),
                (type == ServiceType.PaxDischarging ? LocalizationManager.GetLocalized("INBOUND_PASSENGER_SERVICE_NAME") :
                LocalizationManager.GetLocalized("OUTBOUND_PASSENGER_SERVICE_NAME")));

            case ServiceType.LuggageUNLoad:
            case ServiceType.LuggageLoad:
                return (
                (LocalizationManager.GetLocalized("CARGO_TUG_WORKER_NAME")),
                (LocalizationManager.GetLocalized("BAGGAGE_RAMP_FACILITY_NAME")),
                (type == ServiceType.LuggageUNLoad ? LocalizationManager.GetLocalized("INBOUND_LUGGAGE_SERVICE_NAME") :
                LocalizationManager.GetLocalized("OUTBOUND_LUGGAGE_SERVICE_NAME")));

            case ServiceType.MailUNLoad:
            case ServiceType.MailLoad:
                return (
                (LocalizationManager.GetLocalized("CARGO_TUG_WORKER_NAME")),
                (LocalizationManager.GetLocalized("MAIL_RAMP_FACILITY_NAME")),
                (type == ServiceType.MailUNLoad ? LocalizationManager.GetLocalized("INBOUND_MAIL_SERVICE_NAME") :
                LocalizationManager.GetLocalized("OUTBOUND_MAIL_SERVICE_NAME")));

            case ServiceType.CargoUNLoad:
            case ServiceType.CargoLoad:
                return (
                (LocalizationManager.GetLocalized("CARGO_TUG_WORKER_NAME")),
                (LocalizationManager.GetLocalized("CARGO_RAMP_FACILITY_NAME")),
                (type == ServiceType.CargoUNLoad ? LocalizationManager.GetLocalized("INBOUND_CARGO_SERVICE_NAME") :
                LocalizationManager.GetLocalized("OUTBOUND_CARGO_SERVICE_NAME")));

            case ServiceType.CargoLoaders:
                return (
                (LocalizationManager.GetLocalized("BELT_LOADER_WORKER_NAME")),
                (string.Empty),
                (LocalizationManager.GetLocalized("CARGO_HOSTING_SERVICE_NAME")));

            case ServiceType.Parking:
                return (
                (string.Empty),
                (string.Empty),
                (LocalizationManager.GetLocalized("AIRLINER_PARKING_SERVICE_NAME")));
            case ServiceType.AfterflightCheck:
            case ServiceType.PreflightCheck:
                return (
                (LocalizationManager.GetLocalized("SERVICE_TRUCK_WORKER_NAME")),
                (LocalizationManager.GetLocalized("FLIGHT_CHECK_STATION_FACILITY_NAME")),
                (type == ServiceType.AfterflightCheck ? LocalizationManager.GetLocalized("AFTERFLIGHT_CHECK_SERVICE_NAME") :
                LocalizationManager.GetLocalized("PREFLIGHT_CHECK_SERVICE_NAME")));

            case ServiceType.WaterCartage:
                return (
                (LocalizationManager.GetLocalized("WATER_TRUCK_WORKER_NAME")),
                (LocalizationManager.GetLocalized("WATER_SUPPLY_STATION_FACILITY_NAME")),
                (LocalizationManager.GetLocalized("WATER_SERVICE_NAME")));

            case ServiceType.LavatoryDrainage:
                return (
                (LocalizationManager.GetLocalized("LAVATORY_TRUCK_WORKER_NAME")),
                (LocalizationManager.GetLocalized("WASTE_TREATMENT_FACILITY_NAME")),
                (LocalizationManager.GetLocalized("WASTE_SERVICE_NAME")));

            case ServiceType.Cleaning:
                return (
                (LocalizationManager.GetLocalized("CLEANING_TRUCK_WORKER_NAME")),
                (LocalizationManager.GetLocalized("CLEANING_SERVICE_FACILITY_NAME")),
                (LocalizationManager.GetLocalized("CLEANING_SERVICE_NAME")));

            default:
                return (
                (string.Empty),
                (string.Empty),
                (string.Empty));
        }
    }

    /// <summary>
    /// Returns (available, text). When the service is available, the text is its localized name;
    /// otherwise it is a localized reason naming the missing worker, the missing facility, or both.
    /// </summary>
    public static Tuple<bool, string> IsServiceAvailable(ServiceType type, Settings.AirplaneSettings.AirplaneType airplaneType) {
        // With this feature toggle set, every check is skipped and the reason text is "Debug".
        if (Global.featureToggles.HasFlag(Global.FeatureToggle.AllServicesAvailable)) {
            return Tuple.Create(true, "Debug");
        }
        bool result = false;
        // Both start as true, so a check that a case skips counts as passed. Parking needs
        // nothing, while Hosting and CargoLoaders need only a worker.
        bool hasWorker = true;
        bool hasFacility = true;

        var (workerLocalized, facilityLocalized, serviceLocalized) = (ServiceLocalizedString(type));

        JobType requestType;

        // A type with no case here (for example Pushback) keeps result false while both flags stay
        // true, which leads to the unknown-reason message below.
        switch (type) {
            case ServiceType.Fueling:
                requestType = JobType.CreateJobType(RegularJobs.TransferFuel);
                hasWorker = HasWorker(requestType, airplaneType);
                hasFacility = m_facilitiesManager.HasFacilityFor(requestType);
                // The service is available only when there is a worker for this airplane type and
                // also a facility for the job.
                result = hasWorker && hasFacility;
                break;

            case ServiceType.Catering:
                requestType = JobType.CreateJobType(RegularJobs.TransferCatering);
                hasWorker = HasWorker(requestType, airplaneType);
                hasFacility = m_facilitiesManager.HasFacilityFor(requestType);
                result = hasWorker && hasFacility;
                break;

            case ServiceType.Hosting:
                hasWorker = HasWorker(JobType.CreateJobType(RegularJobs.HostingPassengers), airplaneType);
                result = hasWorker && hasFacility;
                break;

            case ServiceType.PaxDischarging:
            case ServiceType.PaxBoarding:
                requestType = JobType.CreateJobType(RegularJobs.TransferPassengers);
                hasWorker = HasWorker(requestType, airplaneType);
                hasFacility = m_facilitiesManager.HasFacilityFor(requestType);
                result = hasWorker && hasFacility;
                break;

            case ServiceType.LuggageUNLoad:
            case ServiceType.LuggageLoad:
                requestType = JobType.CreateJobType(RegularJobs.TransferLuggage);
                hasWorker = HasWorker(requestType, airplaneType);
                hasFacility = m_facilitiesManager.HasFacilityFor(requestType);
                result = hasWorker && hasFacility;
                break;

            case ServiceType.MailUNLoad:
            case ServiceType.MailLoad:
                requestType = JobType.CreateJobType(RegularJobs.TransferMail);
                hasWorker = HasWorker(requestType, airplaneType);
                hasFacility = m_facilitiesManager.HasFacilityFor(requestType);
                result = hasWorker && hasFacility;
                break;

            case ServiceType.CargoUNLoad:
            case ServiceType.CargoLoad:
                requestType = JobType.CreateJobType(RegularJobs.TransferCargo);
                hasWorker = HasWorker(requestType, airplaneType);
                hasFacility = m_facilitiesManager.HasFacilityFor(requestType);
                result = hasWorker && hasFacility;
                break;

            case ServiceType.CargoLoaders:
                hasWorker = HasWorker(JobType.CreateJobType(RegularJobs.HostingLuggage), airplaneType);
                result = hasWorker && hasFacility;
                break;

            case ServiceType.Parking:
                result = hasWorker && hasFacility;
                break;

            case ServiceType.AfterflightCheck:
            case ServiceType.PreflightCheck:
                requestType = JobType.CreateJobType(RegularJobs.RampService);
                hasWorker = HasWorker(requestType, airplaneType);
                hasFacility = m_facilitiesManager.HasFacilityFor(requestType);
                result = hasWorker && hasFacility;
                break;

            case ServiceType.WaterCartage:
                requestType = JobType.CreateJobType(RegularJobs.TransferWater);
                hasWorker = HasWorker(requestType, airplaneType);
                hasFacility = m_facilitiesManager.HasFacilityFor(requestType);
                result = hasWorker && hasFacility;
                break;

            case ServiceType.LavatoryDrainage:
                requestType = JobType.CreateJobType(RegularJobs.TransferWaste);
                hasWorker = HasWorker(requestType, airplaneType);
                hasFacility = m_facilitiesManager.HasFacilityFor(requestType);
                result = hasWorker && hasFacility;
                break;

            case ServiceType.Cleaning:
                requestType = JobType.CreateJobType(RegularJobs.CleaningService);
                hasWorker = HasWorker(requestType, airplaneType);
                hasFacility = m_facilitiesManager.HasFacilityFor(requestType);
                result = hasWorker && hasFacility;
                break;
        }

        System.Text.StringBuilder reasonString = new System.Text.StringBuilder();
        if (!result)
        {
            // The worker and facility messages share one format key, with {0} filled by the
            // localized worker or facility name. When both are missing, the facility clause
            // follows after a space; Fueling with neither gives the no-worker text and then the
            // no-facility text.
            if (!hasWorker)
            {
                reasonString.AppendFormat(LocalizationManager.GetLocalized("THERE_IS_NO_WORKER_OR_FACILITY"), workerLocalized);
                if (!hasFacility)
                {
                    reasonString.Append(" ");
                    reasonString.AppendFormat(LocalizationManager.GetLocalized("AND_NO_FACILITY"), facilityLocalized);
                }
            }
            else if (!hasFacility)
            {
                reasonString.AppendFormat(LocalizationManager.GetLocalized("THERE_IS_NO_WORKER_OR_FACILITY"), facilityLocalized);
            } else {
                reasonString.Append(LocalizationManager.GetLocalized("UNKNOWN_REASON_FOR_SERVICE"));
            }
        } else
        {
            reasonString.Append(serviceLocalized);
        }

        return Tuple.Create(result, reasonString.ToString());
    }

    /// <summary>
    /// Only Cargo and Fuel use a priced resource. Their cost is demand times the current resource
    /// price, looked up by the enum member name, so 100 units at 2.5 cost 250. Every other combined
    /// type costs 0.
    /// </summary>
    internal static float GetResourceCost(PriceList priceList, CombinedServiceType type, float demand) {
        string GetResourceName(CombinedServiceType serviceType) {
            if (serviceType == CombinedServiceType.Cargo) return nameof(SuppliesManagement.ResourceType.Cargo);
            if (serviceType == CombinedServiceType.Fuel) return nameof(SuppliesManagement.ResourceType.Fuel);
            return string.Empty;
        }

        var resourceName = GetResourceName(type);

        if (!string.IsNullOrEmpty(resourceName)) {
            return demand * priceList.GetCurrentPrice(PriceList.Category.Resource, resourceName);
        }

        return 0f;
    }

    /// <summary>
    /// Adds a flat delivery price to a per-unit price scaled by unitsCostMultiplier, both priced
    /// for this airplane type. Delivery 50, a unit price of 2, a multiplier of 1.5 and 10 units
    /// give 50 + 3 * 10 = 80.
    /// </summary>
    public static float GetServiceCost(PriceList priceList, CombinedServiceType combinedServiceType, Settings.AirplaneSettings.AirplaneType airplaneType, float units, float unitsCostMultiplier = 1f) {
        float costForService = priceList.GetCurrentPrice(PriceList.Category.ServiceDelivery, combinedServiceType, airplaneType);
        float costPerUnit = priceList.GetCurrentPrice(PriceList.Category.ServicePerUnit, combinedServiceType, airplaneType) * unitsCostMultiplier;

        return costForService + costPerUnit * units;
    }

    /// <summary>
    /// Same calculation, with the PriceList resolved from DependencyResolver.
    /// </summary>
    public static float GetServiceCost(CombinedServiceType combinedServiceType, Settings.AirplaneSettings.AirplaneType airplaneType, float units, float unitsCostMultiplier)
        => GetServiceCost(DependencyResolver.Get<PriceList>(true), combinedServiceType, airplaneType, units, unitsCostMultiplier);

    /// <summary>
    /// Estimates a flight's cost from the number of units the demand settings expect at the given
    /// load, with a unit multiplier of 1.
    /// </summary>
    public static float GetAverageServiceCostForFlight(Settings.ServiceDemand serviceSettings, float load, Settings.AirplaneSettings.AirplaneType airplaneType) {
        return GetServiceCost(serviceSettings.type, airplaneType, serviceSettings.GetAverageRequestedUnits(load), 1f);
    }

    /// <summary>
    /// Returns the list stored in the map itself, so any change the caller makes also changes the
    /// registry. A combined type that was never registered throws KeyNotFoundException.
    /// </summary>
    public static List<ServiceType> GetServicesFromCombined(CombinedServiceType combinedType) {
        return m_serviceByCombined[combinedType];
    }

    /// <summary>
    /// Reduces single services to their combined types without duplicates and keeps the order in
    /// which each first appears. For example, [LuggageLoad, LuggageUNLoad, Fueling] becomes
    /// [Luggage, Fuel].
    /// </summary>
    public static List<CombinedServiceType> GetCombinedFromList(List<ServiceType> serviceList) {
        var combinedList = new List<CombinedServiceType>();
        foreach (var serviceType in serviceList)
        {
            var combined = GetCombined(serviceType);
            if (combinedList.FindIndex(x => x == combined) < 0)
                combinedList.Add(combined);
        }

        return combinedList;
    }

    /// <summary>
    /// For a service that is not in the map, such as Pushback, TryGetValue leaves the enum's
    /// default value, the member equal to 0, and that value is returned.
    /// </summary>
    public static CombinedServiceType GetCombined(ServiceType type)
    {
        m_combinedByService.TryGetValue(type, out CombinedServiceType combinedType);
        return combinedType;
    }

    /// <summary>
    /// Returns true as soon as one executor of the job type lists this airplane type among its
    /// supported planes, and false for an empty executor list. Each executor is read as
    /// AirfieldStaff.
    /// </summary>
    static bool HasWorker(JobType requestType, Settings.AirplaneSettings.AirplaneType type) {
        List<IWorker> workers = DependencyResolver.Get<WorkersManager>(true).GetExecutors(requestType);
        bool foundSupportedWorker = false;
        foreach (var worker in workers) {
            var airFieldStaff = worker as DrateLix.Game.Staff.AirfieldStaff;
            if (airFieldStaff.staffSettings.supportedPlanes.Contains(type)) {
                foundSupportedWorker = true;
                break;
            }
        }
        return foundSupportedWorker;
    }

    /// <summary>
    /// Registers the service_view debug command under the Services group. The PassengersManager is
    /// resolved once here, and both lambdas capture it.
    /// </summary>
    public void AddConsoleCommands(DrateLix.Console.ConsoleInterpreter interpreter, DrateLix.Commands.CommandManager commandManager) {
        interpreter.AddGroup("Services");

        PassengersManager pm = DependencyResolver.Get<PassengersManager>(true);
        interpreter.AddCommand("service_view", (ulong id) => {
            // Opens the debug window for the first debug object recorded under the given id. An
            // unknown id or an empty list does nothing.
            if (pm.m_debugServices.TryGetValue(id, out var debugObjects) == true) {
                if (debugObjects.Count > 0)
                    UIController.ShowDebugWindowFor(debugObjects[0]);
            }
        }, "show service debug window", interpreter.ListCompletion(() => {
            // Completion offers the debug-service ids as strings, read from the dictionary at the
            // time this lambda is invoked.
            return pm.m_debugServices.Keys.ToList().ConvertAll(x => x.ToString());
        }));

        return;
    }
}
