/*
 * Exercises scenario recording and playback, console save renaming and removal, cameras, and game
 * speed. Each test starts its own TestGame and drives it with console commands typed through
 * StandInPlayer and frames run by StandInLoop. Results are checked through managers fetched from
 * DependencyResolver, the game's log and its error list.
 */
using System;
using System.IO;
using DrateLix.Commands;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;

public class ScenarioAndCameraTests
{
    /// <summary>
    /// Reads the player's balance from FinanceManager, so tests can check values set by set_money.
    /// </summary>
    private static float Money => DependencyResolver.Get<FinanceManager>(false).playerBalance;

    [Fact]
    public void RecordedScenarioPlaysBackOnGameTimeInANewGame()
    {
        using var game = new TestGame();
        game.StartGame();
        var start = TimeManager.Now;
        StandInPlayer.Type("srec demo");
        DependencyResolver.Get<CommandManager>(false).CheckAndExecute(new TimeManager.SetSpeedCommand(SpeedType.Fast));
        StandInLoop.Run(30);
        StandInPlayer.Type("set_money 4321");
        // Game time from the start of recording to the money change; playback must take at least
        // this long before it changes the money again.
        var delay = TimeManager.Now - start;
        StandInPlayer.Type("sfinish demo");
        Assert.True(File.Exists(SaveDataSystem.GetScenariosFolderPath() + "demo.json"));
        StandInPlayer.Type("slist");
        Assert.Contains("demo", game.log);

        StandInPlayer.Type("newgame");
        // Waits until the new game has reset the balance away from 4321, so the later check proves
        // that playback set it.
        Assert.True(StandInPlayer.RunUntil(() => StandInPlayer.ConsoleReady() && Money != 4321, 300));
        start = TimeManager.Now;
        StandInPlayer.Type("splay demo");
        // Playback restores the recorded Fast speed at once, and once playback ends the speed is
        // Pause.
        Assert.Equal(SpeedType.Fast, TimeManager.speedType);
        Assert.True(StandInPlayer.RunUntil(() => Money == 4321, 300));
        Assert.True(TimeManager.Now - start >= delay);
        Assert.True(StandInPlayer.RunUntil(StandInPlayer.ConsoleReady, 30));
        Assert.Equal(SpeedType.Pause, TimeManager.speedType);

        // An empty scenario file is not played.
        File.WriteAllText(SaveDataSystem.GetScenariosFolderPath() + "empty.json", "");
        // Only a ready console and an empty error list are checked here.
        StandInPlayer.Type("splay empty");
        Assert.True(StandInPlayer.RunUntil(StandInPlayer.ConsoleReady, 30));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void SaveIsRenamedAndRemovedThroughTheConsoleAndCannotThenBeLoaded()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("save first");
        StandInPlayer.Type("rn first second");
        StandInPlayer.Type("ls");
        // ls prints one line per save, ending in ": " and the save's name.
        Assert.Contains(game.log, line => line.EndsWith(": second"));
        Assert.False(File.Exists(SaveDataSystem.GetSavesFolderPath() + "first.dratelix"));
        StandInPlayer.Type("rm second");
        Assert.Empty(Directory.GetFiles(SaveDataSystem.GetSavesFolderPath()));

        StandInPlayer.Type("set_money 77");
        StandInPlayer.Type("load second");
        StandInLoop.Run(30);
        // Loading the removed save logs exactly one error, whose first line is "null saveData",
        // leaves the balance at 77 and asks for no quit.
        Assert.Equal("null saveData", Assert.Single(game.errors).Split('\n')[0]);
        Assert.Equal(77, Money);
        Assert.False(StandInLoop.quitRequested);
    }

    [Fact]
    public void CamerasAreCreatedActivatedAndRemovedAndTheMainCameraGoesToAPoint()
    {
        using var game = new TestGame();
        game.StartGame();
        var cameras = DependencyResolver.Get<CameraManager>(false);
        var main = SHCamera.activeItem;
        StandInPlayer.Type("cam_create second");
        Assert.True(cameras.HasCamera("second"));
        Assert.Same(main, SHCamera.activeItem);
        StandInPlayer.Type("cam_activate second");
        Assert.Equal("second", SHCamera.activeItem.name);
        StandInPlayer.Type("cam_remove second");
        Assert.False(cameras.HasCamera("second"));
        Assert.Same(main, SHCamera.activeItem);

        // Sends the main camera toward a point, runs 90 frames and returns where the active camera
        // ended up.
        Vector3 GoTo(Vector3 point)
        {
            SHCamera.instance.GoTo(point);
            StandInLoop.Run(90);
            return SHCamera.active.transform.position;
        }
        var from = GoTo(new Vector3(100, 0, 50));
        // The camera moves by the same offset as its target: (140,0,20) minus (100,0,50) is
        // (40,0,-30), within one unit.
        Assert.True(Vector3.Distance(new Vector3(40, 0, -30), GoTo(new Vector3(140, 0, 20)) - from) < 1);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void GameTimeAdvancesAtTheSetSpeedAndALockedFastForwardFallsBackToSlow()
    {
        using var game = new TestGame();
        game.StartGame();
        // Runs 300 frames and returns how much game time they took.
        TimeSpan Advance()
        {
            var before = TimeManager.Now;
            StandInLoop.Run(300);
            return TimeManager.Now - before;
        }
        // A new game starts paused, so no game time passes.
        Assert.Equal(TimeSpan.Zero, Advance());
        DependencyResolver.Get<CommandManager>(false).CheckAndExecute(new TimeManager.SetSpeedCommand(SpeedType.Normal));
        var normal = Advance();
        Assert.True(normal > TimeSpan.Zero);
        StandInPlayer.Type("time_scale " + TimeManager.timeScale * 8);
        // Eight times the time scale gives eight times the game time over the same frames, equal
        // to one decimal place.
        Assert.Equal(normal.TotalSeconds * 8, Advance().TotalSeconds, 1);
        var now = TimeManager.Now.ToString();
        StandInPlayer.Type("now");
        Assert.Contains(now, game.log);

        StandInPlayer.Type("ff");
        Assert.Equal(SpeedType.SpeedOfLight, TimeManager.speedType);
        var time = DependencyResolver.Get<TimeManager>(false);
        // Stopping fast forward returns to the Normal speed set earlier.
        time.StopFastForward();
        Assert.Equal(SpeedType.Normal, TimeManager.speedType);
        // With SpeedOfLight locked, ff falls back to Slow instead.
        time.LockSpeed(SpeedType.SpeedOfLight, true);
        StandInPlayer.Type("ff");
        Assert.Equal(SpeedType.Slow, TimeManager.speedType);
        Assert.Empty(game.errors);
    }
}
