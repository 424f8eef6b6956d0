/*
 * Three settings classes for staff units, check points and satisfaction points, each filled from
 * one config dictionary through ISettings.LoadFromJson. StaffSettings reads many keys by direct
 * indexing, so a missing key throws KeyNotFoundException, while optional keys go through
 * SettingsHelper with defaults. Its localized texts are resolved through a LocalizationManager
 * taken from DependencyResolver, keyed by the class type, a field name and the staff name.
 * SatisfactionPointSettings scans every "Need" key into a table from need type to quality value.
 */
using System;
using System.Collections.Generic;
using DrateLix;
using DrateLix.Utilities;
using UnityEngine;
using Settings.Validation.Attributes;
using Random = System.Random;

using System.Linq;
using UnityEngine.Assertions;


namespace Settings
{
[ConfigPath("Airplanes")]
public class StaffSettings : ISettings
{
    #region required settings

    public string name { get; private set; }
    public List<JobType> jobTypes;
    [Resource(typeof(Sprite))] public string iconFileName { get; private set; }
    public string smallIconFileName { get; private set; }
    [LocalizationManager.LocalizedString(null)] public string title { get; private set; }
    [LocalizationManager.LocalizedString(null)] public string shortDescription { get; private set; }
    [LocalizationManager.LocalizedString(null)] public string longDescription { get; private set; }
    [Resource(
        typeof(GameObject),
        "Prefabs/Airfield/Staff/",
        "Prefabs/Humans/Staff/"
    )]
    public string[] prefabs { get; private set; }

    public float cost { get; private set; }
    public float fireBonus { get; private set; }
    public float energyConsumptionMovement;
    public float energyConsumptionOperationCost;
    public float recoveryRate;
    public string moveSettings { get; private set; }
    public float capacity;
    public int spaceOccupied;

    public string[] lockers { get; private set; }
    public string[] rewardsCreate { get; private set; }
    public string[] rewardsDestroy { get; private set; }

    public LoadActor.Settings loadSettings { get; set; }


    // quality value of what is provided
    public int quality;
    // the type(s) of airplane served
    public List<AirplaneSettings.AirplaneType> supportedPlanes;


    public string year { get; private set; }
    #endregion required settings

    #region ISettings implementation

    /// <summary>
    /// Filled from the key that keyName names, so a subclass overriding keyName changes which
    /// dictionary entry identifies the record.
    /// </summary>
    protected string m_keyValue;
    public virtual string keyName => "Name";
    public virtual string keyValue { get { return m_keyValue; } }
    public void LoadFromJson(Dictionary<string, object> dict)
    {
        var localizationManager = DependencyResolver.Get<LocalizationManager>(true);

        // Yields null if the value is not a string.
        m_keyValue = dict[keyName] as string;
        name = dict["Name"] as string;
        jobTypes = SettingsHelper
            .GetStringList(dict, "JobTypes", true)
            .ConvertAll(x => JobType.CreateJobType(x))
            .ToList();
        // Falls back to the "RandomStaffName" text when the row has no Title.
        title = localizationManager.GetLocalizedString(GetType(), "title", name, SettingsHelper.GetString(dict, "Title", "RandomStaffName"));

        // "Lockers": "ArrivalLocker,Locker2,",
        lockers = SettingsHelper.GetStringArray(dict, "Lockers");

        rewardsCreate = SettingsHelper.GetStringArray(dict, "RewardsCreate");
        rewardsDestroy = SettingsHelper.GetStringArray(dict, "RewardsDestroy");


        shortDescription = localizationManager.GetLocalizedString(GetType(), "shortDescription", name, dict["ShortDescription"] as string);
        longDescription = localizationManager.GetLocalizedString(GetType(), "longDescription", name, dict["LongDescription"] as string);
        // "Prefab" must hold a list; each element is stored through ToString.
        var prefab = dict["Prefab"] as List<object>;
        prefabs = new string[prefab.Count];
        for (int i = 0; i < prefab.Count; i++)
        {
            prefabs[i] = prefab[i].ToString();
        }
        moveSettings = SettingsHelper.GetString(dict,"MoveSettings","DefaultTruck");
        // complete fields
        iconFileName = "Textures/UnitIcons/" + (dict["Icon"] as string);
        cost = Convert.ToSingle(dict["HireCost"]);
        fireBonus = Convert.ToSingle(dict["FireBonus"]);



        smallIconFileName = "Textures/NewUnitIcons/" + (dict["SmallIcon"] as string);

        energyConsumptionMovement = Convert.ToSingle(dict[ "EnergyConsumption_mov" ]);
        energyConsumptionOperationCost = Convert.ToSingle(dict["EnergyConsumption_op_cost"]);
        recoveryRate = Convert.ToSingle(dict["Recover\u200Cy\u200CRate"]);
        // Without a Capacity key the field keeps its default of 0.
        if (dict.ContainsKey("Capacity")) capacity = Convert.ToSingle(dict["Capacity"]);
        // Each missing loading or unloading timing defaults to 0.
        var loadSettingsDict = new LoadActor.Settings()
        {
            takeDelay = SettingsHelper.GetFloat(dict, "LoadingDelay", 0),
            takeInterval = SettingsHelper.GetFloat(dict, "LoadingInterval", 0),
            giveDelay = SettingsHelper.GetFloat(dict, "UnloadingDelay", 0),
            giveInterval = SettingsHelper.GetFloat(dict, "UnloadingInterval", 0),
        };
        loadSettings = loadSettingsDict;
        spaceOccupied = 1;

       
        // Without QualityService a random value from 0 to 100 is used, so repeated loads of the
        // same row can differ.
        quality = SettingsHelper.GetInt(dict, "QualityService", Mathf.FloorToInt(UnityEngine.Random.value * 100));

        supportedPlanes = new List<AirplaneSettings.AirplaneType>();
        // The "AirplaneType" key must exist and hold a list; entries that fail to parse are logged
        // and skipped rather than stopping the load.
        foreach (object o in dict["AirplaneType"] as List<object>)
        {
            AirplaneSettings.AirplaneType airplaneLetter;
            if (EnumUtils.TryEnumFromString(o as String, out airplaneLetter))
            {
                supportedPlanes.Add(airplaneLetter);
            }
            else
            {
                Debug.LogError("can't parse airplaneType for " + keyValue);
            }
        }
        object yearObj;
        // Year is optional; it stays null if absent or not a string.
        if (dict.TryGetValue("Year", out yearObj))
        {
            year = yearObj as String;
        }
    }

    public Dictionary<string, object> SaveToJson()
    {
        return null;
    }
    #endregion ISettings implementation
}

/// <summary>
/// Both keys are required; a missing one throws KeyNotFoundException.
/// </summary>
public class CheckPointSettings : ISettings
{
    #region required settings

    public float serviceQuality { get; private set; }
    public float serviceTime { get; private set; }
    #endregion required settings

    #region ISettings implementation
    public string keyName => "BuildingName";
    public void LoadFromJson(Dictionary<string, object> dict)
    {
        serviceQuality = Convert.ToSingle(dict["ServiceQuality"]);
        serviceTime = Convert.ToSingle(dict["ServiceTime"]);
    }

    public Dictionary<string, object> SaveToJson()
    {
        return null;
    }
    #endregion ISettings implementation
}

public class SatisfactionPointSettings : ISettings
{
    #region required settings
    public Dictionary<PassengerNeed.Type, float> needSatisfactionQuality { get; private set; }

    public float moneyProfit { get; private set; }
    public float ratingProfit { get; private set; }
    public float serviceTime { get; private set; }

    public List<PassengerNeed.Type> satisfactionTypes { get; private set; }
    #endregion required settings

    #region ISettings implementation
    public string keyName => "Name";
    public void LoadFromJson(Dictionary<string, object> dict)
    {
        needSatisfactionQuality = new Dictionary<PassengerNeed.Type, float>();
        satisfactionTypes = new List<PassengerNeed.Type>();

        foreach (var entry in dict)
        {
            string key = entry.Key;
            if (String.IsNullOrEmpty(key))
            {
                Debug.LogError("Empty key in satisfaction point config");
                continue;
            }

            // The text after "Need" is parsed as a need type; keys that do not parse are ignored.
            if (key.StartsWith("Need"))
            {
                PassengerNeed.Type typ;
                bool parsed = EnumUtils.TryParse<PassengerNeed.Type>(key.Substring("Need".Length), true, out typ);
                // Converted before the parse result is checked, so a non-numeric value under any
                // "Need" key throws even when the name is unknown.
                float value = Convert.ToSingle(entry.Value);
                // Values within 0.0001 of zero count as no effect, so such a need appears in
                // neither collection.
                if (parsed && Mathf.Abs(value) > 0.0001)
                {
                    needSatisfactionQuality[typ] = value;
                    satisfactionTypes.Add(typ);
                }
            }
        }

        moneyProfit = Convert.ToSingle(dict["Profit"]);
        ratingProfit = Convert.ToSingle(dict["Rating"]);
        serviceTime = Convert.ToSingle(dict["ServiceTime"]);
    }

    public Dictionary<string, object> SaveToJson()
    {
        return null;
    }
    #endregion ISettings implementation
}
}
