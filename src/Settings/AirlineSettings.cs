/*
 * Reads one airline's configuration from a parsed JSON dictionary into public fields, using
 * defaults for keys that are absent. "Name", "Livery" and "Class" are read through the dictionary
 * indexer, so a missing key throws KeyNotFoundException; every other scalar goes through
 * SettingsHelper with a fallback value. The services map gets one ServiceRating for each
 * CombinedServiceType value, read from the same flat dictionary. The description is resolved
 * through the LocalizationManager taken from DependencyResolver, so that manager must be
 * registered before LoadFromJson runs.
 */
using System.Collections.Generic;
using DrateLix.Utilities;

namespace Settings
{
    public class AirlineSettings : ISettings
    {
        public string name;
        public AirlineClass airlineClass;
        public string flightPrefix;
        public string livery;
        [LocalizationManager.LocalizedString]
        public string description;

        public float defaultRating;
        public float minimumRating;

        public float cancelAdjustingRating;
        public int workFlowCost;
        public int signBonus;
        public int resignFee;

        public string flightType;

        public Dictionary<CombinedServiceType, ServiceRating> services;

        public float assesmentWeight;
        public float delayPenalty;
        public float contractCancelPenalty;
        public float contractSignReward;
        public float renegotiationFee;
        public int establishedYear;

        public string keyName { get { return "Name"; } }

        public void LoadFromJson(Dictionary<string, object> dict)
        {
            LocalizationManager localization = DependencyResolver.Get<LocalizationManager>();

            // The indexer throws if "Name" is missing, and `as string` gives null for a non-string
            // value.
            name = dict[keyName] as string;
            // The default prefix is the first character of name, so "Northern" gives "N"; name
            // must be non-empty for this default to work.
            flightPrefix = SettingsHelper.GetString(dict, "FlightPrefix", name.Substring(0, 1));
            livery = dict["Livery"] as string;
            establishedYear = SettingsHelper.GetInt(dict, "EstablishedYear", 1928);

            defaultRating = SettingsHelper.GetFloat(dict, "DefaultRating", 50);
            minimumRating = SettingsHelper.GetFloat(dict, "MinimumRating", 90);
            workFlowCost = SettingsHelper.GetInt(dict, "WorkFlowCost", 0);
            flightType = SettingsHelper.GetString(dict, "Type", string.Empty);
            cancelAdjustingRating = SettingsHelper.GetFloat(dict, "CancelAdjustingRating", 15);

            delayPenalty = SettingsHelper.GetFloat(dict, "DelayPenalty", 1);
            contractCancelPenalty = SettingsHelper.GetFloat(dict, "ContractCancelPenalty", 1);
            contractSignReward = SettingsHelper.GetFloat(dict, "ContractSignReward", 1);
            renegotiationFee = SettingsHelper.GetFloat(dict, "RenegotiationFee", 1);

            // When "Class" does not parse, airlineClass keeps its previous value, which is the
            // enum's default on a new object.
            AirlineClass parsedClass;
            if (EnumUtils.TryParse<AirlineClass>(dict["Class"] as string, true, out parsedClass))
            {
                airlineClass = parsedClass;
            }

            // The map is rebuilt on each load, keyed by every CombinedServiceType value, so
            // lookups by service type need no existence check.
            services = new Dictionary<CombinedServiceType, ServiceRating>();
            foreach (CombinedServiceType type in System.Enum.GetValues(typeof(CombinedServiceType)))
            {
                var demand = ServiceRating.CreateFromDict(dict, type);
                services.Add(type, demand);
            }

            assesmentWeight = SettingsHelper.GetFloat(dict, "AssesmentWeight", 0);

            // The localized lookup uses this type, the field name and the airline name, and passes
            // the raw "Description" text (default "Airline Description").
            description = localization.GetLocalizedString(GetType(), "description", name, SettingsHelper.GetString(dict, "Description", "Airline Description"));
            signBonus = SettingsHelper.GetInt(dict, "SignBonus", 1000);
            resignFee = SettingsHelper.GetInt(dict, "ResignFee", 2000);
        }

        public Dictionary<string, object> SaveToJson()
        {
            return null;
        }
    }
}
