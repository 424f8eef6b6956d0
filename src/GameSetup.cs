/*
 * Holds the parameters a new game starts from, with defaults set by field initializers and a
 * random seed taken from the clock when constructed.
 */
using DrateLix;
using DrateLix.Core;
using System;

[Serializable]
public class GameSetup
{
    public int randomSeed;

    public string mode = "Normal";
    public const string NormalMode = "Normal";
    public const string TutorialMode = "Tutorial";
    public const string SandboxMode = "Sandbox";

    public DateTime startDate = Global.Epoch;
    public int startMoney = 10000;
    public float startRating = 50;
    public int startWorkflow = 25;

    public float speedRate = 5;
    public float yearsPerDay = 2;
    public bool unlockedResearches;
    
    public GameSetup()
    {
        randomSeed = DrateLix.Core.Random.GetTimeSeed();
    }

    public static GameSetup CreateTutorial()
    {
        // The tutorial takes its start values from the global settings, rounds the balance to the
        // nearest int, and picks yearsPerDay from historyYearsPerDay at the default index.
        var gs = new GlobalSettingsManager(SettingsProvider.GlobalSettings);
        return new GameSetup()
        {
            mode = TutorialMode,
            startMoney = UnityEngine.Mathf.RoundToInt(gs.startBalance),
            startRating = gs.startRating,
            startWorkflow = gs.startWorkflow,
            yearsPerDay = gs.historyYearsPerDay[gs.defaultHistoryDaysPerDayIndex]
        };
    }

    public static GameSetup CreateDefault(object randomizerData)
    {
        // Returns a setup with all field defaults and a new time-based seed.
        return new GameSetup();
    }
}
