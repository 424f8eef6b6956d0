/*
 * Describes one airplane model's configuration and a per-airline fleet table, both filled from
 * dictionaries through ISettings. An AirplaneType value combines one propulsion bit from the high
 * nibble with one size bit from the low nibble, so the extension methods can split it by masking.
 * LoadFromJson fills the attributed fields through SettingsHelper, then gathers per-class seat
 * counts from "PaxType" keys, totals them into totalCapacity and derives size;
 * FillConcreteOccupancyFromLoad relies on those values, so loading must come first.
 */
using System;
using System.Collections.Generic;
using DrateLix;
using UnityEngine;
using Settings.Validation.Attributes;
using UnityEngine.Assertions;
using Random = System.Random;

namespace Settings
{
[ConfigPath("Airplanes")]
public class AirplaneSettings : ISettings {
	[System.Flags]
	public enum AirplaneT {
		Prop		= 0x10,
		Turbo		= 0x20,
		Jet			= 0x40,
		Sonic		= 0x80,
		MaskAll		= 0xf0,
	}

	[System.Flags]
	public enum AirplaneSize {
		Light		= 0x1,
		Medium		= 0x2,
		Heavy		= 0x4,
		Super		= 0x8,
		MaskAll		= 0xf
	}

	/// <summary>
	/// Each member ORs a propulsion flag with a size flag; None is 0 and has neither part.
	/// </summary>
	public enum AirplaneType {
		None		= 0x0,
		/// <summary>
		/// 0x10 | 0x1 = 0x11; JetSuper below is 0x40 | 0x8 = 0x48.
		/// </summary>
		PropLight	= (int)AirplaneT.Prop | (int)AirplaneSize.Light,
		PropMedium	= (int)AirplaneT.Prop | (int)AirplaneSize.Medium,
		PropHeavy	= (int)AirplaneT.Prop | (int)AirplaneSize.Heavy,

		TurboLight	= (int)AirplaneT.Turbo | (int)AirplaneSize.Light,
		TurboMedium	= (int)AirplaneT.Turbo | (int)AirplaneSize.Medium,
		TurboHeavy	= (int)AirplaneT.Turbo | (int)AirplaneSize.Heavy,

		JetLight	= (int)AirplaneT.Jet | (int)AirplaneSize.Light,
		JetMedium	= (int)AirplaneT.Jet | (int)AirplaneSize.Medium,
		JetHeavy	= (int)AirplaneT.Jet | (int)AirplaneSize.Heavy,
		JetSuper	= (int)AirplaneT.Jet | (int)AirplaneSize.Super,
	}

	[Parse] public string model;
	[Parse] public string title;
	[Parse][Resource(typeof(GameObject), "Prefabs/Airliners/")] public string prefab;
	[Parse] public bool builtinStairs;
	[Parse] public AirplaneType airplaneType;
	[Parse][Resource(typeof(Sprite))] public string iconName;
	[Parse] public int firstYear;
	[Parse] public int lastYear;

	public AirplaneSize size;
	public int totalCapacity;
	public Dictionary<PaxServiceClass, int> countForServiceType { get; private set; }

	public MovableUnitsSettings movableUnitSettings { get; private set; }

	/// <summary>
	/// Splits load across classes in proportion to seats, rounding each class up and clamping it to
	/// what is still unassigned. Example: capacity 180 with 20 and 160 seats and load 150:
	/// ceil(150·20/180) = 17, then ceil(150·160/180) = 134 is clamped to 133, returning 150.
	/// Dictionary order decides which class absorbs the rounding.
	/// </summary>
	public int FillConcreteOccupancyFromLoad(int load, out Dictionary<PaxServiceClass, int> passengersByClass)
	{
		passengersByClass = new Dictionary<PaxServiceClass, int>();

        int filledSeats = 0;
        foreach (KeyValuePair<PaxServiceClass, int> kvp in countForServiceType) {
            int serviceClassPax = Mathf.CeilToInt((load * kvp.Value) / ((float)totalCapacity));
            if (serviceClassPax > load - filledSeats) {
                serviceClassPax = load - filledSeats;
            }
            passengersByClass[kvp.Key] = serviceClassPax;
            filledSeats += serviceClassPax;
        }
		return filledSeats;
	}

	/// <summary>
	/// Stores the reference as given; it is not part of the JSON data.
	/// </summary>
	public void AddAirfieldSettings(MovableUnitsSettings airfieldSettings)
	{
		movableUnitSettings = airfieldSettings;
	}

	#region ISettings implementation
	public string keyName => "Model";
	public void LoadFromJson(Dictionary<string, object> dict)
	{
		SettingsHelper.LoadFromJson(this, dict);
		countForServiceType = new Dictionary<PaxServiceClass, int>();

		// complete fields
		iconName = "Textures/UnitIcons/" + iconName;

		// Counts are summed here so totalCapacity matches the per-class table exactly.
		int totalCapacityCalculation = 0;

		// Each enum value is probed as "PaxType" plus its name; a missing key leaves that class
		// out of the table entirely.
		foreach (PaxServiceClass paxServiceClass in Enum.GetValues(typeof(PaxServiceClass)))
		{
			var key = "PaxType" + paxServiceClass.ToString();

			if (dict.ContainsKey(key))
			{
				int paxCount = Convert.ToInt32(dict[key]);

				countForServiceType[paxServiceClass] = paxCount;
				totalCapacityCalculation += paxCount;
			}
		}
        
		// Loading continues after the error, leaving totalCapacity at 0.
		if (countForServiceType.Count == 0)
		{
            Debug.LogError("there is no service type specified probably due to wrong names in the spreadsheet");
        }	


		totalCapacity = totalCapacityCalculation;
		// Size comes from the low nibble of airplaneType.
		size = airplaneType.GetAirplaneSize();
	}

	public Dictionary<string, object> SaveToJson()
	{
		var dict = SettingsHelper.SaveToJson(this);

		// Every class is written, with 0 for classes absent from the table.
		foreach (PaxServiceClass paxServiceClass in Enum.GetValues(typeof(PaxServiceClass)))
		{
			var key = "PaxType" + paxServiceClass.ToString();

			int paxCount;
			if (!countForServiceType.TryGetValue(paxServiceClass, out paxCount))
			{
				paxCount = 0;
			}

			dict[key] = paxCount;
		}

		return dict;
	}
	#endregion ISettings implementation
}

/// <summary>
/// Maps each airline name to how many planes of one model it owns.
/// </summary>
public class FleetSettings : ISettings
{
	public string model;
	public Dictionary<string, int> airlines = new Dictionary<string, int>();

	#region ISettings implementation
	public string keyName => "Model";
	public void LoadFromJson(Dictionary<string, object> dict)
	{
		model = SettingsHelper.GetString(dict, "Model", "None");
		// Every key other than "Model" is read as an airline name; entries whose count is 0 are
		// dropped.
		foreach (var pair in dict)
		{
			if (pair.Key == "Model") continue;

			int amount = SettingsHelper.GetInt(dict, pair.Key, 0);

			if (amount == 0) continue;

			airlines.Add(pair.Key, amount);
		}
	}

	public Dictionary<string, object> SaveToJson()
	{
		return null;
	}
	#endregion ISettings implementation
}
}
