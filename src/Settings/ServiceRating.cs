/*
 * Holds how strongly an airline weighs one service and that service's quality. Both values come
 * from the "Sensitivity" and "QualitySensitivity" keys built by ServiceDemand.GetKey and default
 * to 0, and AirlineSettings creates one instance for each CombinedServiceType.
 */
using System;
using System.Collections.Generic;

using Random = UnityEngine.Random;

using DrateLix.Structures;
using DrateLix.Utilities;

namespace Settings
{
    [Serializable]
	public class ServiceRating
    {
        public float weight { get; private set; }
        public float qualityImportance { get; private set; }

        public static ServiceRating CreateFromDict(Dictionary<string, object> dict, CombinedServiceType type)
		{
			var result = new ServiceRating()
			{
				weight = SettingsHelper.GetFloat(dict, ServiceDemand.GetKey(type, "Sensitivity"), 0),
				qualityImportance = SettingsHelper.GetFloat(dict, ServiceDemand.GetKey(type, "QualitySensitivity"), 0),
			};

			return result;

		}
    }
}
