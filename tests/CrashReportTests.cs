/*
 * Tests crash reporting against a local CrashReportServer that keeps its data in a fresh temp
 * folder. One game sets its money, sends a report through Loader's private SendCrash and reads the
 * report's guid from the log. A second, new game loads that guid with load_crash and must reach
 * the sent balance. Another test asks for an unknown guid and expects a message and an unchanged
 * game.
 */
using System;
using System.IO;
using System.Linq;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;

public class CrashReportTests
{
    private static float Money => DependencyResolver.Get<FinanceManager>(false).playerBalance;

    /// <summary>
    /// A new GUID folder for each server keeps every test's reports apart.
    /// </summary>
    private static CrashReportServer NewServer() => new CrashReportServer(Path.Combine(Path.GetTempPath(), "airport-tests", Guid.NewGuid().ToString("N")));

    [Fact]
    public void PostedCrashReportIsPlayedBackByLoadCrashInTheNextRun()
    {
        using var server = NewServer();
        string guid;
        using (var game = new TestGame())
        {
            game.StartGame();
            GameController.CrashServerUrl = server.url;
            StandInPlayer.Type("set_money 4321");
            // The editor's SendCrash button on the Loader; the post takes real time, which frames here do not.
            var loader = UnityEngine.Object.FindObjectOfType<Loader>();
            typeof(Loader).GetMethod("SendCrash", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(loader, null);
            Assert.True(StandInPlayer.RunUntil(() => game.log.Contains("Crash report sent!"), 100000));
            // A line such as "Crash report: guid: abc, ..." splits into words where index 3 is
            // "abc,", and TrimEnd removes the comma.
            guid = game.log.First(line => line.StartsWith("Crash report: guid: ")).Split(' ')[3].TrimEnd(',');
            Assert.Empty(game.errors);
        }

        using (var game = new TestGame())
        {
            game.StartGame();
            GameController.CrashServerUrl = server.url;
            // The new game has its own balance, so a later 4321 can only come from the downloaded
            // report.
            Assert.NotEqual(4321, Money);
            StandInPlayer.Type("load_crash " + guid);
            Assert.Contains("Scenario File Downloaded with name " + guid + ".json", game.log);
            Assert.True(StandInPlayer.RunUntil(() => Money == 4321, 300));
            Assert.Empty(game.errors);
        }
    }

    [Fact]
    public void LoadCrashOfAnUnknownGuidSaysSoAndKeepsTheGame()
    {
        using var server = NewServer();
        using var game = new TestGame();
        game.StartGame();
        GameController.CrashServerUrl = server.url;
        StandInPlayer.Type("set_money 77");
        StandInPlayer.Type("load_crash " + Guid.NewGuid());
        Assert.Contains("Crash for that guid didn't found.", game.log);
        StandInLoop.Run(30);
        // After 30 frames the balance is still the 77 set before, so the failed load left the game
        // alone.
        Assert.Equal(77, Money);
        Assert.Empty(game.errors);
    }
}
