/*
 * Reads one passenger type: required scalar coefficients, accepted luggage lists and one
 * PassengerNeedSettings per need type. Scalars, luggage lists and TypeName go through the indexer,
 * so a missing key throws KeyNotFoundException. Need values come from keys shaped "Need" + type +
 * suffix, and a missing one counts as 0. A need whose values fail to convert is logged and left
 * out of demands, while the other needs still load.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Settings
{
	public class PassengerTypeSettings : ISettings
	{
		public string typeName { get; private set; }
		public Dictionary<PassengerNeed.Type, PassengerNeedSettings> demands { get; private set; }
		public List<string> acceptedLuggageTypes { get; private set; }
		public List<string> acceptedCabinLuggageTypes { get; private set; }
		public float needThreshold { get; private set; }
		public float ratingWeight { get; private set; }
		public float profitCoefficient { get; private set; }
		public int proximityDeadline { get; private set; }
		public int paxExpensesLevel { get; private set; }

		public string keyName { get { return "TypeName"; } }

		public void LoadFromJson(Dictionary<string, object> dict)
		{
			needThreshold = System.Convert.ToSingle(dict["SatisfactionNeedThreshold"]);
			ratingWeight = System.Convert.ToSingle(dict["RatingWeight"]);
			profitCoefficient = System.Convert.ToSingle(dict["ProfitCoefficient"]);
			proximityDeadline = System.Convert.ToInt32(dict["ProximityDeadline"]);
			// The random default is evaluated on every load, even when the key exists;
			// Random.value in [0, 1] times 7.9, floored, gives 0 to 7, so 0.5 becomes 3.95 and
			// then 3.
			paxExpensesLevel = SettingsHelper.GetInt(dict, "ExpensesLevel", Mathf.FloorToInt(Random.value * 7.9f));

			typeName = dict["TypeName"] as string;

			List<object> luggage = dict["Luggage"] as List<object>;
			acceptedLuggageTypes = new List<string>();
			foreach (var item in luggage)
			{
				// Each entry is trimmed and prefixed, so " Small " becomes "LuggageSmall"; an
				// entry that is null or not a string throws NullReferenceException.
				acceptedLuggageTypes.Add("Luggage" + (item as string).Trim());
			}

			List<object> cabinLuggage = dict["CabinLuggage"] as List<object>;
			acceptedCabinLuggageTypes = new List<string>();
			foreach (var item in cabinLuggage)
			{
				acceptedCabinLuggageTypes.Add("Luggage" + (item as string).Trim());
			}

			demands = new Dictionary<PassengerNeed.Type, PassengerNeedSettings>();
			foreach (PassengerNeed.Type type in System.Enum.GetValues(typeof(PassengerNeed.Type)))
			{
				// unknown gets no entry in demands.
				if (type == PassengerNeed.Type.unknown)
					continue;

				// A conversion failure for one need type, such as a FormatException from a
				// non-numeric string, is caught here, so only that type is skipped.
				try
				{
					var min = GetFloatValueForNeed(dict, GetKeyForNeed(type, "Min"));
					var max = GetFloatValueForNeed(dict, GetKeyForNeed(type, "Max"));
					var speed = GetFloatValueForNeed(dict, GetKeyForNeed(type, "Speed"));
					var sensitivity = GetFloatValueForNeed(dict, GetKeyForNeed(type, "Sensitivity"));
					var qualitySensitivity = GetFloatValueForNeed(dict, GetKeyForNeed(type, "QualitySensitivity"));
					var lowestMinimums = GetFloatValueForNeed(dict, GetKeyForNeed(type, "LowestMinimums"));
					PassengerNeedSettings cfg = new PassengerNeedSettings(min, max, speed, sensitivity, qualitySensitivity, lowestMinimums);
					demands[type] = cfg;
				}
				catch (System.Exception ex)
				{
					Debug.LogError("Parse exception: " + ex);
				}
			}

		}

		public Dictionary<string, object> SaveToJson()
		{
			return null;
		}

		/// <summary>
		/// Returns 0 for a missing key, so an absent need field never throws; a value that is
		/// present but cannot convert still throws.
		/// </summary>
		private float GetFloatValueForNeed(Dictionary<string, object> dict, string key)
		{
			var result = 0f;

			if (dict.TryGetValue(key, out object value))
			{
				result = System.Convert.ToSingle(value);
			}

			return result;
		}

		private string GetKeyForNeed(PassengerNeed.Type type, string name)
		{
			string typeName = type.ToString();
			// The first letter is upper-cased, so a value named "abc" with name "Min" gives the
			// key "NeedAbcMin".
			typeName = typeName[0].ToString().ToUpperInvariant() + typeName.Substring(1);

			return "Need" + typeName + name;
		}
	}
}
