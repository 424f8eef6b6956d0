/*
 * Holds one airline contract and its data-driven terms. Contract.Settings is loaded from and saved
 * to JSON dictionaries, storing its flight list as parallel arrays and its schedule flags as name
 * strings. Create builds a contract from Settings; ApplySettings must then attach the airline,
 * template and airplane data, since the fee properties, UpdateCachedInfo, Sign and the handling
 * calculations all read them. Sign turns a proposed contract into a signed one and stores
 * negotiated terms, and UpdateCachedInfo pushes the computed average handling reward into the
 * matching FlightSettings entries.
 */
using Settings;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Contract with an airline, its settings and negotiated terms
/// </summary>
[Serializable]
public class Contract : GlobalEntity
{
    /// <summary>
    /// Create starts every contract in tierBlocked, and Sign moves only proposed to signed.
    /// </summary>
    public enum State
    {
        tierBlocked,
        proposed, // negotiating
        signed,
        archived
    }

    public State state;
    /// <summary>
    /// Only ApplySettings sets this.
    /// </summary>
    public AirplaneSettings.AirplaneType airplaneType { get; private set; }
    public string contractId;
    public float averageHandlingReward
    {
        get;
        private set;
    }

    /// <summary>
    /// Renegotiation cost
    /// </summary>
    public float renegotiationFee => airlineSettings.renegotiationFee * template.baseReward;

    /// <summary>
    /// Each fee is an airline-wide ratio scaled by the template's base reward, so a ratio of 0.5
    /// with a base reward of 1000 gives 500; airlineSettings and template must be set first.
    /// </summary>
    public float contractSignReward => airlineSettings.contractSignReward * template.baseReward;
    public float contractCancelPenalty => airlineSettings.contractCancelPenalty * template.baseReward;

    public class Settings : ISettings
    {
        /// <summary>
        /// This counter is shared by all Settings instances; CreateDefault uses the current value
        /// as a flight id suffix and then increments it.
        /// </summary>
        public static ulong uniqueFlightId = 100500;
        [Parse]
        public string id;
        [Parse]
        public string name;
        [Parse]
        public string companyName;
        [Parse]
        public string templateId;
        [Parse]
        public int tierNumber;

        public ScheduleType scheduleType;
        [Parse]
        public int spawningDeadline;
        [Parse]
        public int maxFlightNumber;

        [Parse]
        public int[] basePenalties;
        [Parse]
        public float delayPenalty; // per 1 minute

        [Parse]
        public int startYear;
        [Parse]
        public int endYear;

        public int approximateIncome;

        public float weight;

        public List<FlightSequence> flightSequences;

        #region ISettings

        /// <summary>
        /// scheduleType is a flag set, so one contract can be fixed-ramp, on-demand and signable
        /// together.
        /// </summary>
        public bool isSelfScheduled => scheduleType.HasFlag(ScheduleType.FixedRamp);
        public bool onDemand => scheduleType.HasFlag(ScheduleType.OnDemand);
        public bool isSignable => scheduleType.HasFlag(ScheduleType.Signable);

        public string keyName => "Id";

        #endregion

        #region ISettings

        /// <summary>
        /// The range is half-open: unlocked from startYear up to, but not including, endYear.
        /// </summary>
        public bool IsUnlockedIn(int year) => year >= startYear && year < endYear;

        /// <summary>
        /// SettingsHelper fills the [Parse] fields first, and the flight sequences are then rebuilt
        /// from five parallel lists.
        /// </summary>
        public void LoadFromJson(Dictionary<string, object> dict)
        {
            SettingsHelper.LoadFromJson(this, dict);

            List<string> flightIds = SettingsHelper.GetStringList(dict, "FlightIds", true);
            List<string> destinations = SettingsHelper.GetStringList(dict, "Destinations", true);
            List<string> destinationsShort = SettingsHelper.GetStringList(dict, "DestinationsShort", true);
            List<int> minStartTimes = SettingsHelper.GetIntList(dict, "MinStartTimes");
            List<int> maxStartTimes = SettingsHelper.GetIntList(dict, "MaxStartTimes");


            // The parsed flags are OR-ed into the current value rather than replacing it.
            var types = SettingsHelper.GetEnumArray<ScheduleType>(dict, "ScheduleType");
            foreach (var type in types)
                scheduleType |= type;

            // The count comes from FlightIds, so the other four lists need at least that many
            // entries and index i of each describes the same flight.
            flightSequences = new List<FlightSequence>(flightIds.Count);
            for (int i = 0; i < flightIds.Count; i++)
            {
                flightSequences.Add(new FlightSequence
                {
                    flightId = flightIds[i],
                    destination = destinations[i],
                    destinationShort = destinationsShort[i],
                    startTime = new DrateLix.Structures.IntRange(minStartTimes[i], maxStartTimes[i]),
                });
            }
        }

        public Dictionary<string, object> SaveToJson()
        {
            // The layout mirrors LoadFromJson: one entry per flight in each parallel list, and the
            // flags written back as names.
            var result = SettingsHelper.SaveToJson(this);
            
            List<string> flightIds = new List<string>();
            result.Add("FlightIds", flightIds);
            List<string> Destinations = new List<string>();
            result.Add("Destinations", Destinations);
            List<string> DestinationsShort = new List<string>();
            result.Add("DestinationsShort", DestinationsShort);
            List<int> minStartTimes = new List<int>();
            result.Add("MinStartTimes", minStartTimes);
            List<int> maxStartTimes = new List<int>();
            result.Add("MaxStartTimes", maxStartTimes);

            foreach (var flightSequence in flightSequences)
            {
                flightIds.Add(flightSequence.flightId);
                Destinations.Add(flightSequence.destination);
                DestinationsShort.Add(flightSequence.destinationShort);
                minStartTimes.Add(flightSequence.startTime.min);
                maxStartTimes.Add(flightSequence.startTime.max);
            }

            List<string> scheduleTypes = new List<string>();
            result.Add("ScheduleType", scheduleTypes);
            // Every enum member whose flag is present is written out by name, so a combined value
            // round-trips as several names.
            foreach (ScheduleType type in Enum.GetValues(typeof(ScheduleType)))
                if (scheduleType.HasFlag(type))
                    scheduleTypes.Add(type.ToString());
            return result;
        }

        #endregion

        /// <summary>
        /// Builds the default terms from the middle entry of the template's turnaround times and of
        /// basePenalties, plus the landing fee for the airplane type.
        /// </summary>
        public NegotiatedSettings GetDefaultNegotiation(List<CombinedServiceType> requiredServices, AirplaneSettings.AirplaneType airplaneType, FlightTemplate template)
        {
            // Mathf.RoundToInt rounds halves to even, so a length of 7 gives index 4 (from 3.5)
            // and a length of 5 gives index 2 (from 2.5).
            int ta_i = Mathf.RoundToInt((template.turnAroundTimes.Length / 2f));
            int bp_i = Mathf.RoundToInt(basePenalties.Length / 2f);

            return new NegotiatedSettings(
                template.turnAroundTimes[ta_i],
                basePenalties[bp_i],
                Mathf.RoundToInt(FlightSettings.GetLandingFee(airplaneType)),
                requiredServices);
        }

        public override string ToString()
        {
            string str = id + " " + name + " " + companyName + " " + templateId;
            for (int sequenceIndex = 0; sequenceIndex < flightSequences.Count; sequenceIndex++)
            {
                FlightSequence flight = flightSequences[sequenceIndex];
                str += " " + flight.flightId + " ";
            }
            return str;
        }

        /// <summary>
        /// Builds a minimal on-demand setting that is unlocked for 15 years from startYear, with
        /// one placeholder flight whose id is companyName followed by the shared counter.
        /// </summary>
        public static Settings CreateDefault(string id, string companyName, string templateId, int startYear)
        {
            Contract.Settings settings = new Contract.Settings
            {
                id = id,
                name = "name_" + id,
                companyName = companyName,
                templateId = templateId,
                tierNumber = 0,

                scheduleType = ScheduleType.OnDemand,
                spawningDeadline = 1,
                maxFlightNumber = 10,

                basePenalties = new int[7],

                delayPenalty = 0f,

                startYear = startYear,
                endYear = startYear + 15,

                approximateIncome = 0
            };

            settings.flightSequences = new List<FlightSequence>();
            // The placeholder flight's startTime keeps its default value.
            settings.flightSequences.Add(new FlightSequence
            {
                flightId = companyName + uniqueFlightId++,
                destination = "None",
                destinationShort = "None"
            });

            return settings;
        }
    }

    public class FlightSequence
    {
        public string flightId; // altId for contract flights
        public string destination;
        public string destinationShort;
        public DrateLix.Structures.IntRange startTime;
    }

    internal bool isSignedOrScheduled => state == State.signed;

    private bool m_willBeCancelled;
    
    public bool willBeCancelled
    {
        get => m_willBeCancelled;
        set => m_willBeCancelled = value;
    }

    /// <summary>
    /// These references are not serialized, so ApplySettings must be called again after loading.
    /// </summary>
    [NonSerialized]
    public Settings settings;
    [NonSerialized]
    public AirlineSettings airlineSettings;
    [NonSerialized]
    public FlightTemplate template;

    public NegotiatedSettings negotiatedSettings;

    /// <summary>
    /// Only the id, state and settings are set here; the airline, template and airplane data come
    /// later from ApplySettings.
    /// </summary>
    public static Contract Create(Settings settings)
    {
        return new Contract
        {
            contractId = settings.id,
            state = State.tierBlocked,
            settings = settings
        };
    }

    /// <summary>
    /// Must run before the fee properties, UpdateCachedInfo, Sign or GetDefaultNegotiation, because
    /// all of them read template and airlineSettings.
    /// </summary>
    public void ApplySettings(AirlineSettings airlineSettings, FlightTemplate template, AirplaneSettings airplaneSettings)
    {
        this.airplaneType = airplaneSettings.airplaneType;
        this.airlineSettings = airlineSettings;
        this.template = template;
    }

    /// <summary>
    /// Recalculates average handling income and passes it to the contract flights
    /// </summary>
    public void UpdateCachedInfo()
    {
        var allServices = new List<CombinedServiceType>(template.requiredServices);
        allServices.AddRange(template.optionalServices);
        float load = template.flightLoad.average;
        // The estimate uses both required and optional services at the template's average load.
        averageHandlingReward = CalculateAverageHandling(airplaneType, allServices, load, template, DrateLix.Utilities.DependencyResolver.Get<PriceList>(true));

        Dictionary<string, FlightSettings> flightSettings = DrateLix.Utilities.DependencyResolver.Get<DrateLix.Game.FlightsDataManager>(true).flightSettings;
        // Flights with no entry under their flightId in the flights data manager are skipped
        // without error.
        foreach (FlightSequence flightSequence in settings.flightSequences)
        {
            if (flightSettings.TryGetValue(flightSequence.flightId, out FlightSettings flight))
                flight.averageHandlingReward = averageHandlingReward;
        }
    }

    /// <summary>
    /// Returns averge handling income
    /// </summary>
    public static float CalculateAverageHandling(AirplaneSettings.AirplaneType airplaneType, List<CombinedServiceType> requiredServices, float load, FlightTemplate template, PriceList priceList)
    {
        // The total starts from the landing fee for the airplane type, then adds the cost of each
        // listed service.
        var averageHandling = priceList.GetCurrentPrice(PriceList.Category.LandingFee, airplaneType);
        Action<CombinedServiceType> addService = type =>
        {
            var serviceDemand = template.services[type];
            // For example, a load of 100, a loadRate of 0.5 and an average base demand of 10 give
            // a demand of 60 for pricing.
            float demand = load * serviceDemand.loadRate + serviceDemand.demand.average;
            float price = ServicesManager.GetServiceCost(priceList, type, airplaneType, demand);
            if (ServicesManager.IsTwoDirectional(type))
                averageHandling += price * 2f;
            else
                averageHandling += price;
        };
        requiredServices.ForEach(addService);

        // Parking is always added after the list, so it is counted again if the list also contains
        // it.
        addService(CombinedServiceType.Parking);
        return averageHandling;
    }

    public static (int, int) CalculateMinMaxHandling(AirplaneSettings.AirplaneType airplaneType, FlightTemplate template, PriceList priceList)
    {
        float min, max;

        // Unlike the average, these bounds subtract resource costs and do not add parking
        // separately.
        var landingFee = priceList.GetCurrentPrice(PriceList.Category.LandingFee, airplaneType);
        min = landingFee;
        max = landingFee;

        var load = template.flightLoad;
        Action<CombinedServiceType> addService = type =>
        {
            var serviceDemand = template.services[type];
            float minDemand = load.min * serviceDemand.loadRate + serviceDemand.demand.min;
            float maxDemand = load.max * serviceDemand.loadRate + serviceDemand.demand.max;
            float minPrice = ServicesManager.GetServiceCost(priceList, type, airplaneType, minDemand);
            float maxPrice = ServicesManager.GetServiceCost(priceList, type, airplaneType, maxDemand);
            float minResource = ServicesManager.GetResourceCost(priceList, type, minDemand);
            float maxResource = ServicesManager.GetResourceCost(priceList, type, maxDemand);

            // Each service adds its price net of resource cost, once for each direction it runs
            // in.
            minPrice -= minResource;
            maxPrice -= maxResource;
            if (ServicesManager.IsTwoDirectional(type))
            {
                min += minPrice * 2f;
                max += maxPrice * 2f;
            }
            else
            {
                min += minPrice;
                max += maxPrice;
            }
        };
        template.requiredServices.ForEach(addService);
        template.optionalServices.ForEach(addService);

        // Both bounds are floored, so a range of 12.9 to 40.2 becomes (12, 40).
        return (Mathf.FloorToInt(min), Mathf.FloorToInt(max));
    }

    public int[] turnAroundTimes => template.turnAroundTimes;

    /// <summary>
    /// Placeholder for game. Default value = turnAroundTimes[turnAroundTimes.Length / 2]
    /// </summary>
    public int turnAroundTime => template.turnAroundTimes[Mathf.FloorToInt(template.turnAroundTimes.Length / 2f)];

    /// <summary>
    /// Sign a proposed contract, using the default negotiation if none is given
    /// </summary>
    public bool Sign(NegotiatedSettings negotiation)
    {
        bool result = false;
        // Any state other than proposed leaves the contract unchanged and returns false.
        switch (state)
        {
            case State.proposed:
                state = State.signed;
                if (negotiation == null)
                {
                    // This is an exact equality test, so a value combining OnDemand with other
                    // flags takes the required-services branch.
                    if (settings.scheduleType == ScheduleType.OnDemand)
                    {
                        var allServices = new List<CombinedServiceType>(template.requiredServices);
                        allServices.AddRange(template.optionalServices);
                        negotiation = settings.GetDefaultNegotiation(allServices, airplaneType, template);
                        // On-demand defaults include the optional services and have no turnaround
                        // time.
                        negotiation.turnAroundTime = 0;
                    }
                    else
                        negotiation = settings.GetDefaultNegotiation(template.requiredServices, airplaneType, template);
                }
                negotiatedSettings = negotiation;
                result = true;
                break;
            default:
                break;
        }
        return result;
    }

    /// <summary>
    /// Uses only the required services, which matches the default for contracts that are not purely
    /// on-demand.
    /// </summary>
    public NegotiatedSettings GetDefaultNegotiation()
    {
        return settings.GetDefaultNegotiation(template.requiredServices, airplaneType, template);
    }
}
