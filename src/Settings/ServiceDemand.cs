/*
 * Describes how much of one service a flight asks for: a base amount taken from the demand range,
 * plus loadRate times the flight's load. CreateFromDict reads every field from flat keys built by
 * GetKey, with 0 as the default for each, and ServiceRating builds its keys with the same GetKey.
 */
using System;
using System.Collections.Generic;

using Random = UnityEngine.Random;

using DrateLix.Structures;
using DrateLix.Utilities;

namespace Settings
{
    [Serializable]
	public class ServiceDemand
    {
        public CombinedServiceType type { get; private set; }
        public DrateLix.Structures.Range demand;
		public float loadRate { get; private set; }

		public int level { get; private set; }

		public float GetAverageRequestedUnits(float load)
		{
			return demand.average + loadRate * load;
		}

        public int GetDemand(int load)
		{
			// Adds the load share to the range average and floors the sum; with load 100, loadRate
			// 0.5 and an average of 3, the result is 53.
			return UnityEngine.Mathf.FloorToInt(load * loadRate + demand.average);
		}

		public int GetDemand(float load, float demandLoad)
		{
            // Mathf.Lerp clamps demandLoad to [0, 1]; with min 2, max 6, demandLoad 0.5, load 10
            // and loadRate 0.3, the result is floor(3 + 4) = 7.
            return UnityEngine.Mathf.FloorToInt(load * loadRate + UnityEngine.Mathf.Lerp(demand.min, demand.max, demandLoad));
		}

        public static ServiceDemand CreateFromDict(Dictionary<string, object> dict, CombinedServiceType type)
		{
			var result = new ServiceDemand()
			{
				type = type,
				loadRate = SettingsHelper.GetFloat(dict, GetKey(type, "LoadRate"), 0),
				level = SettingsHelper.GetInt(dict, GetKey(type, "Level"), 0),
			};

			// The range bounds are read as integers with default 0 and widened to float, so when
			// both keys are absent the range is 0 to 0.
			float min = SettingsHelper.GetInt(dict, GetKey(type, "DemandMin"), 0);
			float max = SettingsHelper.GetInt(dict, GetKey(type, "DemandMax"), 0);
			result.demand = new DrateLix.Structures.Range(min, max);

			return result;
		}

		/// <summary>
		/// Upper-cases the enum name's first letter and appends the postfix, so a value named "abc"
		/// with "Level" gives "AbcLevel".
		/// </summary>
		public static string GetKey(CombinedServiceType type, string postfix)
		{
			string keyType = type.ToString();
			keyType = keyType[0].ToString().ToUpperInvariant() + keyType.Substring(1);
			return keyType + postfix;
		}
	}
}
