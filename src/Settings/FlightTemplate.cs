/*
 * Holds one flight template read from a JSON dictionary. LoadFromJson first lets SettingsHelper
 * fill the members marked [Parse], then builds the values the generic parse does not: passenger
 * settings, the load range, one ServiceDemand per service type, and fixed cargo and mail prefab
 * lists. IsSuitableFor and ContainsTag answer lookups through sets that are built from eras and
 * tags on first use.
 */
using Settings;
using DrateLix.Structures;
using System.Collections.Generic;
using System.Linq;

namespace Settings
{
    public class FlightTemplate : ISettings
    {
        #region Serializable fields        
        [Parse]
        public string id;
        [Parse, Settings.Validation.Attributes.Reference(typeof(AirplaneSettings)) ]
        public string airplaneModel;
        [Parse]
        public string flightType;
        [Parse]
        public int ROF;
        [Parse]
        public int tierLevelMin;
        [Parse]
        public int tierLevelMax;
        /// <summary>
        /// Not marked [Parse]; LoadFromJson builds it from the LoadMin and LoadMax keys.
        /// </summary>
        public Range flightLoad; 
        [Parse]
        public List<CombinedServiceType> requiredServices; 
        [Parse]
        public List<CombinedServiceType> optionalServices;
        [Parse]
        public int[] turnAroundTimes;
        [Parse]
        public string paxTimingSettings;
        [Parse]
        public int[] basePenalties;
        [Parse]
        public int baseReward;
        /// <summary>
        /// These two bounds are read by the generic parse. approximateIncome below averages them.
        /// </summary>
        [Parse]
        public int approximateIncomeMin;
        [Parse]
        public int approximateIncomeMax;
        #endregion

        #region Serializable properties
        [Parse]
        public int  airplaneDoorsRequiredCount { get; private set; }
        [Parse]
        public int  airplaneHatchesRequiredCount { get; private set; }
        [Parse]
        public int  airplaneCateringDoorsRequiredCount { get; private set; }
        [Parse]
        public List<string> cargoPrefabs { get; private set; }
        [Parse]
        public List<string> mailPrefabs { get; private set; }
        [Parse]
        public List<string> tags { get; private set; }
        [Parse]
        public List<int> eras { get; private set; }
        #endregion

        #region Non-serializable data
        /// <summary>
        /// Integer average that truncates: 100 and 151 give 125.
        /// </summary>
        public int approximateIncome { get { return (approximateIncomeMin + approximateIncomeMax) / 2; } }

        public PaxFlightSettings inboundPaxSettings { get; private set; }
        public PaxFlightSettings outboundPaxSettings { get; private set; }
        public Dictionary<CombinedServiceType, ServiceDemand> services { get; private set; }

        /// <summary>
        /// Filled once from eras on the first IsSuitableFor call, so eras must not be null then,
        /// and later changes to eras are not picked up. An empty eras list makes every era
        /// suitable.
        /// </summary>
        HashSet<int> eraSet;        
        public bool IsSuitableFor(int era)
        {
            if (eraSet == null)
            {
                eraSet = new HashSet<int>();
                foreach (var e in eras) eraSet.Add(e);
            }
            return eraSet.Count == 0 || eraSet.Contains(era);
        }

        HashSet<string> tagsSet;
        /// <summary>
        /// Same lazy pattern over tags: an empty tag list matches any lookup.
        /// </summary>
        public bool ContainsTag(string lookFor)
        {
            if (tagsSet == null)
            {
                tagsSet = new HashSet<string>();
                foreach (var tag in tags)
                    tagsSet.Add(tag);
            }
            return tagsSet.Count == 0 || tagsSet.Contains(lookFor);
        }
        #endregion

        #region ISettings
        public string keyName => "Id";

        /// <summary>
        /// Order matters: the generic parse runs first, so the assignments below overwrite whatever
        /// it set for these members.
        /// </summary>
        public void LoadFromJson(Dictionary<string, object> dict)
        {
            SettingsHelper.LoadFromJson<FlightTemplate>(this, dict);
                        
            // Outbound is assigned the same value as inbound.
            inboundPaxSettings = PaxFlightSettings.CreateFromDict(dict);
            outboundPaxSettings = inboundPaxSettings;

            // Both bounds default to 30 when their keys are absent.
            var minLoad = SettingsHelper.GetFloat(dict, "LoadMin", 30);
            var maxLoad = SettingsHelper.GetFloat(dict, "LoadMax", 30);
            flightLoad = new Range(minLoad, maxLoad);

            services = new Dictionary<CombinedServiceType, ServiceDemand>();
            // Every CombinedServiceType value gets an entry built from the same dictionary, so
            // services can be indexed by any of them after loading.
            foreach (CombinedServiceType service in System.Enum.GetValues(typeof(CombinedServiceType))) {
                var demand = ServiceDemand.CreateFromDict(dict, service);
                services.Add(service, demand);
            }
            // These fixed lists replace any cargoPrefabs and mailPrefabs values that the parse
            // set.
            cargoPrefabs = new List<string>() { "LuggageBox1", "LuggageBox2" };
            mailPrefabs = new List<string>() { "MailSacks" };
        }

        public Dictionary<string, object> SaveToJson()
        {
            return SettingsHelper.SaveToJson<FlightTemplate>(this);
        }
        #endregion
    } // class FlightTemplate
} // namespace Settings
