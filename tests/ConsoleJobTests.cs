/*
 * Drives a started TestGame through console text typed by StandInPlayer and checks the results: a
 * quest line won by earning money, and a repaid loan that stays repaid through a recorded replay
 * and a save and load. The two script tests instead start a separate dotnet process through
 * PlayTestScript. That process gets its script, log and data paths inside the TestGame's folder,
 * and the test compares the dated lines of the log it writes. Only the first two tests also
 * require that the game logged no errors.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using DrateLix.Commands;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;

public class ConsoleJobTests
{
    [Fact]
    public void QuestLineIsWonOnceTheMoneyIsEarnedAndTheGameGoesOn()
    {
        using var game = new TestGame();
        game.StartGame();
        // The quest line's other tasks are completed from the console, so the win below depends on
        // the money alone.
        StandInPlayer.Type("complete_task T_BuildCheckIn");
        StandInPlayer.Type("complete_task T_BuildGate");
        StandInPlayer.Type("complete_task T_SignAeroPost");
        var windows = DependencyResolver.Get<UIController>(false).windowManager;
        // "Earn 200,000" counts from the balance at the task's start.
        StandInPlayer.Type("add_money 199000");
        // At 199,000 the goal of 200,000 is still 1,000 short, so no win window may be open yet.
        Assert.Null(windows.GetSpecialWindowWithName("WinWindow"));
        StandInPlayer.Type("add_money 1000");
        // The extra 1,000 brings the total to exactly 200,000; 60 frames give the game time to
        // notice the finished task and open the WinWindow.
        StandInLoop.Run(60);
        Assert.NotNull(windows.GetSpecialWindowWithName("WinWindow"));
        // Winning shows the window but must not end the session.
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void LoanRepaidInAPlayedScenarioStaysRepaidAfterSaveAndLoad()
    {
        using var game = new TestGame();
        game.StartGame();
        var loans = DependencyResolver.Get<LoansManager>(false);
        var commands = DependencyResolver.Get<CommandManager>(false);
        StandInPlayer.Type("srec loan");
        var loan = new Loan { initialLoanSize = loans.GetLoanMinValue(), interest = loans.GetInterestForNewLoan(), initialDaysAmount = loans.GetMaxLoanPeriodInDays() };
        loan.daysLeft = loan.initialDaysAmount;
        // The loan is signed and then repaid at once, so after the replay no loan should be left.
        commands.CheckAndExecute(new SignLoanCommand(loan));
        commands.CheckAndExecute(new RepayLoanCommand(loan));
        StandInPlayer.Type("sfinish loan");

        // The played commands carry copies of the loan.
        StandInPlayer.Type("splay loan");
        // Waits up to 300 for the console to be ready again, which means the replay has finished.
        Assert.True(StandInPlayer.RunUntil(StandInPlayer.ConsoleReady, 300));
        StandInPlayer.Type("save loans");
        StandInPlayer.Type("load loans");
        StandInLoop.Run(5);
        // The manager is fetched again after the load rather than reusing loans; zero loans means
        // the replayed repayment survived the save.
        Assert.Equal(0, DependencyResolver.Get<LoansManager>(false).GetLoansCount());
        Assert.Empty(game.errors);
    }

    [Fact]
    public void TestScriptWaitsUntilTheTimeInTheNewDebugGame()
    {
        using var game = new TestGame();
        // Each now logs the game time, so the two dated lines are the start time and the time
        // reached after waituntil, two hours later.
        var log = PlayTestScript(game, "now\nstart_test wait 5\nwaituntil 10:00 Normal\nnow\nend_test\n");
        Assert.Equal(new[] { "01/01/1916 08:00:00", "01/01/1916 10:00:00" }, log.Where(line => line.StartsWith("01/01/")));
    }

    [Fact]
    public void TestScriptLoadTestPlaysEverySaveBeforeTheNextLine()
    {
        using var game = new TestGame();
        var log = PlayTestScript(game, "start_test lt 5\nsave_test lt 20 10 60\nload_test lt 20 10 60\nnow\nend_test\n");
        // The save of 08:10 is the last one played, for its 10 minutes, before "now" runs.
        Assert.Equal(new[] { "01/01/1916 08:20:10" }, log.SkipWhile(line => !line.Contains("TESTING:period1")).Where(line => line.StartsWith("01/01/")));
    }

    /// <summary>Runs the player in the game's test-script mode on the script given and returns its test log.</summary>
    private static string[] PlayTestScript(TestGame game, string script)
    {
        var path = Path.Combine(game.folder, "script.txt");
        File.WriteAllText(path, script);
        var log = Path.Combine(game.folder, "log.txt");
        // The assembly holding StandInPlayer is run with dotnet as the player; ArgumentList
        // escapes each argument, so paths with spaces pass intact.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        foreach (var arg in new[] { typeof(StandInPlayer).Assembly.Location, "-testScript", path, "-testLogFile", log, "-failsFile", Path.Combine(game.folder, "fails.txt"), "-customAppPath", game.folder, "-persistentDataPath", game.folder })
        {
            start.ArgumentList.Add(arg);
        }
        using var player = Process.Start(start);
        // Reading all of standard output first keeps the child from blocking on a full pipe;
        // WaitForExit then allows up to 120,000 ms, two minutes.
        player.StandardOutput.ReadToEnd();
        Assert.True(player.WaitForExit(120000));
        // The player writes this file because it was given -testLogFile.
        return File.ReadAllLines(log);
    }
}
