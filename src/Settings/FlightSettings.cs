/*
 * Builds the runtime parameters of a single flight from configuration data. ContractGenerator
 * fills a FlightSettings from a contract's settings, its FlightTemplate, a PaxTimingSettings
 * looked up by id, the negotiated settings and the optional airline settings. Template objects
 * such as services, passenger settings and prefab lists are assigned by reference, so flights
 * built from one template share them. PaxFlightSettings maps each passenger service class to
 * passenger prefab names. The timing properties of FlightSettings forward to PaxTimingSettings,
 * which SettingsHelper loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Random = UnityEngine.Random;

using DrateLix.Structures;
using DrateLix.Utilities;

using DrateLix.Game.Buildings;


namespace Settings
{
    [Serializable]
	public class PaxFlightSettings
	{
		/// <summary>
		/// Both constructors with data fill it with one entry for every PaxServiceClass value.
		/// </summary>
		public Dictionary<PaxServiceClass, List<string>> paxTypesForClass;

		public PaxFlightSettings()
		{
			paxTypesForClass = new Dictionary<PaxServiceClass, List<string>>();
		}

		/// <summary>
		/// Every class gets a one-element list holding the same prefab, so "P" gives ["P"] for each
		/// class.
		/// </summary>
		public PaxFlightSettings(string prefabName) : this()
		{
			foreach (PaxServiceClass classs in Enum.GetValues(typeof(PaxServiceClass)))
			{
				paxTypesForClass.Add(classs, new List<string>() { prefabName });
			}
		}

		public static PaxFlightSettings CreateFromDict(Dictionary<string, object> dict)
		{
			// The initializer replaces the dictionary the default constructor already made with
			// another empty one, so the result is the same.
			var result = new PaxFlightSettings() { paxTypesForClass = new Dictionary<PaxServiceClass, List<string>>() };

			foreach (PaxServiceClass classs in Enum.GetValues(typeof(PaxServiceClass)))
			{
				// The key is "PaxType" followed by the enum member's name. A missing key throws
				// KeyNotFoundException, and a value that is not a list leaves paxesList null, so
				// the Count below throws.
				List<object> paxesList = dict["PaxType" + classs.ToString()] as List<object>;
				List<string> paxes = new List<string>();

				for (int i = 0; i < paxesList.Count; i++)
				{
					// Entries that are not strings are stored as null.
					paxes.Add(paxesList[i] as string);
				}
		
				result.paxTypesForClass[classs] = paxes;
			}

			return result;
		}
	}

	[Serializable]
	public class FlightSettings
	{
		public string flightId { get; protected set; }
        public string flightName { get; protected set; }
		public string airlineName { get; protected set; }
		public string registrationNumber { get; protected set; }

		public string destination { get; protected set; }
		public string destinationShort { get; protected set; }

		public ScheduleType scheduleType { get; protected set; }

		public int minStartTime { get; protected set; }
		public int maxStartTime { get; protected set; }

		public int waitDuration { get; protected set; }

        /// <summary>
        /// scheduleType is treated as a bit set, and each property tests one bit, so a flight can
        /// be OnDemand and Signable at once.
        /// </summary>
        public bool isSelfScheduled { get { return (scheduleType & ScheduleType.FixedRamp) != 0; } }
        public bool onDemand { get { return (scheduleType & ScheduleType.OnDemand) != 0; } }
        public bool isSignable { get { return (scheduleType & ScheduleType.Signable) != 0; } }

        // flight model
        public string airplaneModel { get; set; } // AirplaneSettings.AirplaneModel type, 737-800
		public string flightType { get; protected set; } // generic flight type, 'big airliner'
		public PaxFlightSettings inboundPaxSettings { get; protected set; }
		public PaxFlightSettings outboundPaxSettings { get; protected set; }

		public Dictionary<CombinedServiceType, ServiceDemand> services { get; protected set; }
		public List<CombinedServiceType> desiredServices { get; private set; }

        // income
        public int landingFee { get; private set; }

		public float assesmentWeight { get; protected set; }

		public DrateLix.Structures.Range flightLoad { get; protected set; }

		public int turnAroundTime { get; protected set; }
		public float delayPenalty { get; protected set; }

		public int basePenalty { get; protected set; }
		/// <summary>
		/// These three public fields are set to 0 by ContractGenerator.Reconstruct.
		/// </summary>
		public float cancelPenaltyRate;
		public float unscheduledPenalty;
		public float averageHandlingReward;

		public AirlinerParking.ConnectionType rampConnection { get; protected set; }
		public int airplaneDoorsRequiredCount { get; protected set; }
		public int airplaneHatchesRequiredCount { get; protected set; }
		public int airplaneCateringDoorsRequiredCount { get; protected set; }

		public int spawningDeadline { get; protected set; }

		public List<string> cargoPrefabs { get; protected set; }
		public List<string> mailPrefabs { get; protected set; }

		/// <summary>
		/// Must be assigned before any of the timing properties below is read; each one reads a
		/// field of this object and throws NullReferenceException while it is null.
		/// </summary>
		public PaxTimingSettings paxTimingSettings;

		public int startShift 
		{ 
			get
			{
				return paxTimingSettings.startShift;
			}
		}

		public int paxSpawnDuration
		{
			get
			{
				return paxTimingSettings.paxSpawnDuration;
			}
		}

		public int startToCheckinShift
		{
			get
			{
				return paxTimingSettings.startToCheckinShift;
			}
		}

		public int checkinDuration 
		{ 
			get
			{
				return paxTimingSettings.checkinDuration;
			}
		}

		public int checkinToGateCallShift
		{
			get
			{
				return paxTimingSettings.checkinToGateCallShift;
			}
		}

		public int gateDuration
		{
			get
			{
				return paxTimingSettings.gateDuration;
			}
		}

        /// <summary>
        /// Reads the current landing-fee price for an airplane type from the PriceList in
        /// DependencyResolver; this is separate from the landingFee property, which Reconstruct
        /// copies from the negotiated settings.
        /// </summary>
        public static float GetLandingFee(AirplaneSettings.AirplaneType airplaneType)
        {
            return DependencyResolver.Get<PriceList>().GetCurrentPrice(PriceList.Category.LandingFee, airplaneType);
        }

        /// <summary>
        /// Returns how many airplane sections a job needs: doors for passengers, hatches for
        /// luggage, catering doors for catering, and 0 for any other job type.
        /// </summary>
        public int GetRequestedSectionsCount(JobType jobType)
        {
            if (jobType == RegularJobs.HostingPassengers)
            {
                return airplaneDoorsRequiredCount;
            }

            if (jobType == RegularJobs.HostingLuggage)
            {
                return airplaneHatchesRequiredCount;
            }

            if (jobType == RegularJobs.TransferCatering)
            {
                return airplaneCateringDoorsRequiredCount;
            }

            return 0;
        }

        /// <summary>
        /// Builds FlightSettings for contracts from lookup tables supplied once at construction:
        /// templates by id, pax timings by id and airline settings by company name.
        /// </summary>
        public class ContractGenerator
        {
            private readonly Dictionary<string, Contract> m_contracts;
            private readonly Dictionary<string, FlightTemplate> m_templates;
            private readonly Dictionary<string, PaxTimingSettings> m_timeSettings;
            private readonly Dictionary<string, AirlineSettings> m_airlinesSettings;

            private readonly Dictionary<string, AirlineSettings> m_airlineSettings;

            public ContractGenerator(
                List<Contract> contracts,
                Dictionary<string, FlightTemplate> templates,
                Dictionary<string, PaxTimingSettings> timeSettings,
                Dictionary<string, AirlineSettings> airlinesSettings)
            {
                // ToDictionary throws ArgumentException when two contracts share an id.
                m_contracts = contracts.ToDictionary(x => x.settings.id);
                m_templates = templates;
                m_timeSettings = timeSettings;
                m_airlinesSettings = airlinesSettings;
            }

            /// <summary>
            /// Maps text to a number from 1 to divider - 1 for an even divider: quotient is divider
            /// / 2 and the hash remainder lies between -(quotient - 1) and quotient - 1. With
            /// divider 100, quotient is 50 and the result is 1 to 99. A divider below 2 makes
            /// quotient 0 and throws DivideByZeroException.
            /// </summary>
            public int GetPositiveReminder(string text, int divider)
            {
                var quotient = divider / 2;

                return quotient + text.GetHashCode() % quotient;
            }

            /// <summary>
            /// Reconstruct's return value is not checked, so when the contract has no negotiated
            /// settings the returned object keeps all its default values.
            /// </summary>
            public FlightSettings CreateFlightSettings(Contract contract, int number)
            {
                var result = new FlightSettings();

                Reconstruct(result, contract, number);

                return result;
            }

			/// <summary>
			/// The template lookup runs before the null check, so an unknown templateId throws
			/// KeyNotFoundException even for a contract without negotiated settings. When
			/// negotiatedSettings is null, result is left untouched and false is returned.
			/// </summary>
			public bool Reconstruct(FlightSettings result, Contract contract, int number)
            {
                var contractSettings = contract.settings;
                var templateId = contractSettings.templateId;

                FlightTemplate template = m_templates[templateId];

                NegotiatedSettings nSettings = contract.negotiatedSettings;
                if (nSettings == null)
                {
                    return false;
                }

                Reconstruct(result, contractSettings, template, nSettings, number);

                return true;
            }

            /// <summary>
            /// Copies all fields into result. When no AirlineSettings matches companyName,
            /// airlineSettings stays null and assesmentWeight keeps its previous value.
            /// </summary>
            public void Reconstruct(FlightSettings result, Contract.Settings contractSettings, FlightTemplate template, NegotiatedSettings negotiatedSettings, int number)
            {
                AirlineSettings airlineSettings;
                m_airlinesSettings.TryGetValue(contractSettings.companyName, out airlineSettings);

                // number indexes flightSequences, so it must be within that list's range;
                // flightName is given the same value as flightId.
                result.flightId = contractSettings.flightSequences[number].flightId;
                result.flightName = contractSettings.flightSequences[number].flightId;
                result.airlineName = contractSettings.companyName;

                // general
                result.destination = contractSettings.flightSequences[number].destination;
                result.destinationShort = contractSettings.flightSequences[number].destinationShort;

                result.scheduleType = contractSettings.scheduleType;

                result.minStartTime = contractSettings.flightSequences[number].startTime.min;
                result.maxStartTime = contractSettings.flightSequences[number].startTime.max;

                // Fixed values that neither the contract nor the template can change: waitDuration
                // 60, remote ramp connection and spawningDeadline 120.
                result.waitDuration = 60;

                result.rampConnection = AirlinerParking.ConnectionType.remote;
                result.spawningDeadline =  120;

                result.delayPenalty = contractSettings.delayPenalty;

                // flight model
                result.airplaneModel = template.airplaneModel;
                result.flightType = template.flightType;
                // These objects are assigned, not copied, so a change to one flight's services or
                // passenger settings reaches every flight built from the same template.
                result.inboundPaxSettings = template.inboundPaxSettings;
                result.outboundPaxSettings = template.outboundPaxSettings;

                result.services = template.services;
                result.flightLoad = template.flightLoad;

                result.airplaneDoorsRequiredCount = template.airplaneDoorsRequiredCount;
                result.airplaneHatchesRequiredCount = template.airplaneHatchesRequiredCount;
                result.airplaneCateringDoorsRequiredCount = template.airplaneCateringDoorsRequiredCount;

                result.cargoPrefabs = template.cargoPrefabs;
                result.mailPrefabs = template.mailPrefabs;

                // template.paxTimingSettings is an id; an id missing from the timing table throws
                // KeyNotFoundException.
                result.paxTimingSettings = m_timeSettings[template.paxTimingSettings];

                // might be overriden
                result.basePenalty = negotiatedSettings.basePenalty;
                result.turnAroundTime = negotiatedSettings.turnAroundTime;
                // landingFee has a private setter, and this nested class can set it because it is
                // declared inside FlightSettings.
                result.landingFee = negotiatedSettings.landingFee;
                result.desiredServices = negotiatedSettings.desiredServices;

				result.averageHandlingReward = 0;

                if (airlineSettings != null)
                {
                    result.assesmentWeight = airlineSettings.assesmentWeight;
                }
                // Combines the model hash, mapped to 1 to 99, with the flight id hash, mapped to 1
                // to 999, so results look like "37 - 512".
                result.registrationNumber = string.Format("{0} - {1}",
                    GetPositiveReminder(template.airplaneModel, 100),
                    GetPositiveReminder(contractSettings.flightSequences[number].flightId, 1000));

                // These are reset to 0 on each call, so a reused result object does not keep
                // earlier penalty values.
                result.cancelPenaltyRate = 0;
                result.unscheduledPenalty = 0;
            }
        }
    }

    /// <summary>
    /// Holds the passenger timing steps of a flight, looked up by the "Id" key and loaded and saved
    /// by SettingsHelper.
    /// </summary>
    [Serializable]
	public class PaxTimingSettings : ISettings
	{
		[Parse]
		public string id;

		[Parse]
		public int startShift;
		[Parse]
		public int paxSpawnDuration;

		[Parse]
		public int startToCheckinShift;
		[Parse]
		public int checkinDuration;
		[Parse]
		public int checkinToGateCallShift;
		/// <summary>
		/// gateDuration and luggageDuration start at 20 before any load.
		/// </summary>
		[Parse]
		public int gateDuration = 20;
		[Parse]
		public int luggageDuration = 20;

        public string keyName { get { return "Id"; } }

		/// <summary>
		/// Scales every step by stepDuration and leaves id null; with stepDuration 10, startShift
		/// is 90, checkinDuration is 20 and every other step is 10.
		/// </summary>
		public static PaxTimingSettings CreateDebug(int stepDuration)
		{
			return new PaxTimingSettings
            {
                startShift = 9 * stepDuration,
                paxSpawnDuration = stepDuration,
                startToCheckinShift = stepDuration,
                checkinDuration = 2 * stepDuration,
                checkinToGateCallShift = stepDuration,
                gateDuration = stepDuration,
                luggageDuration = stepDuration
            };
		}

		public void LoadFromJson(Dictionary<string, object> dict)
        {
            SettingsHelper.LoadFromJson(this, dict);
        }

        public Dictionary<string, object> SaveToJson()
        {
            return SettingsHelper.SaveToJson(this);
        }
    }
}
