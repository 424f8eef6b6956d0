/*
 * Reads the game's global balance and start-up values from one settings entry into read-only
 * properties. The constructor fetches the named list from SettingsProvider and hands its first
 * element to Load, which fills the properties in one pass. Keys read by indexer are required,
 * while the SettingsHelper getters fall back to the given defaults. Properties that Load never
 * assigns keep their type defaults.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class GlobalSettingsManager
{
    public int defaultRatingAssesmentCount { get; private set; }

    public float startBalance { get; private set; }
    public int startWorkflow { get; private set; }
    public float startRating { get; private set; }
    public float apronSquareCost { get; private set; }
    public float terminalSquareCost { get; private set; }
    public float apronEdgeCost { get; private set; }
    public float outerWallCost { get; private set; }
    public float innerWallCost { get; private set; }
    public float satisfactionSellDuration { get; private set; }
    public float satisfactionPrintDuration { get; private set; }
    public float officerTimeUntilCheckin { get; private set; }
    public float officerTimeUntilGate { get; private set; }
    public float queueSwitchThreshold { get; private set; }
    public string airportOriginShort { get; private set; }
    public string airportOriginLong { get; private set; }
    public float startTotalRating { get; private set; }
    public int countTotalRating { get; private set; }
    public float startPaxRating { get; private set; }
    public int countPaxRating { get; private set; }
    public float startAirlineRating { get; private set; }
    public int countAirlineRating { get; private set; }
    public float startFlightRating { get; private set; }
    public int countFlightRating { get; private set; }
    public int maxSigningContracts { get; private set; }
    public float timeSpeedRate { get; private set; }
    public bool useNavMeshOnRamp { get; private set; }
    public float timeSlotBasePrice { get; private set; }
    public float timeSlotBaseGrowth { get; private set; }
    public float operationCorrectionInterval { get; private set; }
    public int researchYearDiscount { get; private set; }
    public int researchYearMarkup { get; private set; }
    public int finalYear { get; private set; }
    public int finalEra { get; private set; }
    public string researchBlockerCaption { get; private set; }
    public string agreementWindowTitle { get; private set; }
    public string agreementWindowDescription { get; private set; }
    public int[] historyDaysPerDay { get; private set; }
    public float[] historyYearsPerDay { get; private set; }
    public int defaultHistoryDaysPerDayIndex { get; private set; }
    public int baseMaxFlightNumber { get; private set; }

    /// <summary>
    /// Returns an empty string for every job type; jobType is not consulted.
    /// </summary>
    public string GetMeasurementUnitForJobType(JobType jobType)
    {
        return string.Empty;
    }

    public GlobalSettingsManager(string settings)
    {
        // Only element 0 of the list is used; if it is not a dictionary, the as-cast gives null
        // and Load fails on its first indexer read.
        Load(DrateLix.SettingsProvider.Get<List<object>>(settings)[0] as Dictionary<string, object>);
    }

    private void Load(Dictionary<string, object> dict)
    {
        // Convert.ToSingle accepts whichever boxed numeric type the parsed value holds (int, long,
        // double), where a direct (float) unbox would throw; a missing required key throws
        // KeyNotFoundException.
        startBalance = Convert.ToSingle(dict["StartMoneyBalance"]);
        startRating = Convert.ToSingle(dict["StartRating"]);
        // Falls back to 34 when StartWorkflow is absent, unlike the required keys around it.
        startWorkflow = Settings.SettingsHelper.GetInt(dict, "StartWorkflow", 34);
        apronSquareCost = Convert.ToSingle(dict["ApronSquareCost"]);
        terminalSquareCost = Convert.ToSingle(dict["TerminalSquareCost"]);
        apronEdgeCost = Convert.ToSingle(dict["ApronEdgeCost"]);
        outerWallCost = Convert.ToSingle(dict["OuterWallCost"]);
        innerWallCost = Convert.ToSingle(dict["InnerWallCost"]);
        satisfactionPrintDuration = Convert.ToSingle(dict["SatisfactionPointPrintDuration"]);
        satisfactionSellDuration = Convert.ToSingle(dict["SatisfactionPointSellDuration"]);
        officerTimeUntilCheckin = Convert.ToSingle(dict["OfficerTimeUntilCheckin"]);
        officerTimeUntilGate = Convert.ToSingle(dict["OfficerTimeUntilGate"]);
        queueSwitchThreshold = Convert.ToSingle(dict["QueueSwitchThreshold"]);

        // These two values are fixed here and not read from the dictionary.
        airportOriginLong = "Los Welders";
        airportOriginShort = "RWD";

        timeSpeedRate = Convert.ToSingle(dict["TimeSpeedRate"]);
        useNavMeshOnRamp = Settings.SettingsHelper.GetBool(dict, "UseNavMeshOnRamp", false);

        startTotalRating = Settings.SettingsHelper.GetFloat(dict, "StartTotalRating", 0);
        countTotalRating = Settings.SettingsHelper.GetInt(dict, "CountTotalRating", 0);
        startPaxRating = Settings.SettingsHelper.GetFloat(dict, "StartPaxRating", 0);
        countPaxRating = Settings.SettingsHelper.GetInt(dict, "CountPaxRating", 0);
        startAirlineRating = Settings.SettingsHelper.GetFloat(dict, "StartAirlineRating", 0);
        countAirlineRating = Settings.SettingsHelper.GetInt(dict, "CountAirlineRating", 0);
        startFlightRating = Settings.SettingsHelper.GetFloat(dict, "StartFlightRating", 0);
        countFlightRating = Settings.SettingsHelper.GetInt(dict, "CountFlightRating", 0);

        maxSigningContracts = Settings.SettingsHelper.GetInt(dict, "MaxSigningContracts", 5);

        // These are read as integers and widened to float, so both hold whole-number values; with
        // no key, the base price and the growth each become 1000.
        timeSlotBasePrice = Settings.SettingsHelper.GetInt(dict, "TimeSlotBasePrice", 1000);
        timeSlotBaseGrowth = Settings.SettingsHelper.GetInt(dict, "TimeSlotBaseGrowth", 1000);
        researchYearDiscount = Settings.SettingsHelper.GetInt(dict, "ResearchYearDiscount", 666);
        researchYearMarkup = Settings.SettingsHelper.GetInt(dict, "ResearchYearMarkup", 666);

        // No default is passed, so what an absent key yields depends on SettingsHelper;
        // defaultHistoryDaysPerDayIndex below is not checked against these arrays' lengths here.
        historyDaysPerDay = Settings.SettingsHelper.GetIntArray(dict, "HistoryDaysPerDay");
        historyYearsPerDay = Settings.SettingsHelper.GetFloatArray(dict, "HistoryYearsPerDay");
        defaultHistoryDaysPerDayIndex = Settings.SettingsHelper.GetInt(dict, "DefaultHistoryDaysPerDayIndex", 0);

        baseMaxFlightNumber = Settings.SettingsHelper.GetInt(dict, "BaseMaxFlightNumber", 10);

        finalEra = Settings.SettingsHelper.GetInt(dict, "FinalEra", 4);
        // The key name differs from the property: finalYear comes from ResearchFinalYear and is
        // 2060 when that key is absent.
        finalYear = Settings.SettingsHelper.GetInt(dict, "ResearchFinalYear", 2060);


        // Also read as an integer into a float; the default 0 is used when the key is absent.
        operationCorrectionInterval = Settings.SettingsHelper.GetInt(dict, "OperationCorrectionInterval", 0);

        // Both texts fall back to the literal Coming Soon and are used as read, without any
        // localization lookup.
        agreementWindowTitle = Settings.SettingsHelper.GetString(dict, "AgreementWindowTitle", "Coming Soon");
        agreementWindowDescription = Settings.SettingsHelper.GetString(dict, "AgreementWindowDescription", "Coming Soon");
    }
}
