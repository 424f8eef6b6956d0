/*
 * Start-up tests: a new game's starting balance and era and their change by console command, the
 * boot scene preloading into the main menu whose tutorial button starts a game, booting with an
 * extra texture to preload, a console save and load, and the player run as a separate dotnet
 * process in test-script mode, checked through the fails file it writes.
 */
using System.Diagnostics;
using System.IO;
using DrateLix.Utilities;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void GameSceneStartsANewGameThatTypedCommandsChange()
    {
        using var game = new TestGame();
        game.StartGame();
        var finance = DependencyResolver.Get<FinanceManager>(false);
        // A fresh game's balance is expected to match GameSetup's default startMoney.
        Assert.Equal(new GameSetup().startMoney, finance.playerBalance);
        Assert.Equal(0, DependencyResolver.Get<Era.Manager>(false).currentEra);

        StandInPlayer.Type("set_money 5000");
        Assert.Equal(5000, finance.playerBalance);
        Assert.False(StandInLoop.quitRequested);
    }

    [Fact]
    public void BootScenePreloadsIntoTheMenuWhoseTutorialButtonStartsAGame()
    {
        using var game = new TestGame();
        StandInPlayer.StartScene(StandInPlayer.BootScene);
        Assert.True(StandInPlayer.RunUntil(() => Object.FindObjectOfType<MainMenu>() != null, 600));
        StandInLoop.Run(3);

        // The button is a private field read by reflection, so renaming m_tutorialButton breaks
        // this test only when it runs, not when it compiles.
        var tutorial = (UnityEngine.UI.Button)typeof(MainMenu).GetField("m_tutorialButton", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Object.FindObjectOfType<MainMenu>());
        tutorial.onClick.Invoke();
        // FinanceManager is null until the game scene's managers exist; the lifted comparison with
        // null is false, so the wait goes on until then.
        Assert.True(StandInPlayer.RunUntil(() => StandInPlayer.ConsoleReady() && DependencyResolver.Get<FinanceManager>(false)?.playerBalance > 0, 600));
        Assert.Equal(StandInPlayer.GameScene, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
        // A game started by the tutorial takes its balance from GlobalSettingsManager.startBalance
        // rather than GameSetup.
        Assert.Equal(DependencyResolver.Get<GlobalSettingsManager>(false).startBalance, DependencyResolver.Get<FinanceManager>(false).playerBalance);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void BootSceneWithATextureToPreloadStillOpensTheMenu()
    {
        using var game = new TestGame();
        // The handler adds a 1x1 texture to the preload list of each scene loaded while it is
        // subscribed; ?. skips scenes with no LoadingScreenGroupTextures.
        UnityEngine.Events.UnityAction<UnityEngine.SceneManagement.Scene, UnityEngine.SceneManagement.LoadSceneMode> texture = (scene, mode) => Object.FindObjectOfType<LoadingScreenGroupTextures>()?.preloadList.Add(new Texture2D(1, 1, TextureFormat.RGBA32, false));
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += texture;
        StandInPlayer.StartScene(StandInPlayer.BootScene);
        // The handler is removed straight after StartScene, so only loads that happen inside that
        // call get the texture.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded -= texture;
        Assert.True(StandInPlayer.RunUntil(() => Object.FindObjectOfType<MainMenu>() != null, 600));
    }

    [Fact]
    public void SavedGameLoadsBackThroughTheConsole()
    {
        using var game = new TestGame();
        game.StartGame();
        StandInPlayer.Type("set_money 1234");
        StandInPlayer.Type("save first");
        StandInPlayer.Type("set_money 1");
        StandInPlayer.Type("load first");
        // Loading can take several frames, so the balance is polled until it returns to the saved
        // 1234 rather than the 1 set afterwards.
        Assert.True(StandInPlayer.RunUntil(() => DependencyResolver.Get<FinanceManager>(false)?.playerBalance == 1234, 300));
        Assert.Empty(game.errors);
    }

    [Fact]
    public void TestScriptModeWritesTheFailsFileOnlyForAFailingMetric()
    {
        using var game = new TestGame();
        string Run(string script)
        {
            var scriptFile = Path.Combine(game.folder, "script.txt");
            File.WriteAllText(scriptFile, script);
            var fails = Path.Combine(game.folder, "fails.txt");
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardInput = true };
            foreach (var arg in new[] { typeof(StandInPlayer).Assembly.Location, "-testScript", scriptFile, "-testLogFile", Path.Combine(game.folder, "log.txt"), "-failsFile", fails, "-customAppPath", game.folder, "-persistentDataPath", game.folder })
            {
                start.ArgumentList.Add(arg);
            }
            using var player = Process.Start(start);
            // Closing stdin and reading stdout to the end before WaitForExit keeps the child from
            // blocking on a full output pipe.
            player.StandardInput.Close();
            player.StandardOutput.ReadToEnd();
            Assert.True(player.WaitForExit(120000));
            // The log file must exist whether or not the script failed, which shows that the
            // script actually ran.
            Assert.True(File.Exists(Path.Combine(game.folder, "log.txt")));
            return File.Exists(fails) ? File.ReadAllText(fails).Trim() : null;
        }

        Assert.Null(Run(File.ReadAllText(Path.Combine(StandInPlayer.root, "tests/scripts/example.txt"))));
        // Its one metric, FlightsArrived more than 0, is expected to fail in a run this short, so
        // the fails file holds the test's name.
        Assert.Equal("money", Run("start_test money 5\nversion\nmetric_more FlightsArrived 0\nend_test\n"));
    }
}
