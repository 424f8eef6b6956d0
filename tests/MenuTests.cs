/*
 * Drives the game through player-like input, key presses and button clicks reached by reflection,
 * to check the hotkeys, the settings window's tabs, the main menu's new, continue and load flows,
 * and the first-launch agreement. ExitToMenu and OpenSettings both go through Pause, so they need
 * a running game with its pause menu reachable by Escape. Settings and the agreement are checked
 * across runs by copying the PlayerPrefs.json that one TestGame left in its folder into the next
 * TestGame's folder before that game starts.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using DrateLix.Time;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MenuTests
{
    [Fact]
    public void BuildModeHudAndFreeCameraKeysRunTheirActions()
    {
        using var game = new TestGame();
        game.StartGame();
        var ui = DependencyResolver.Get<UIController>(false);
        // Setting normal speed first gives a known speed for build mode to pause and then restore.
        StandInPlayer.Press(KeyCode.Alpha2);
        Assert.Equal(SpeedType.Normal, TimeManager.speedType);

        StandInPlayer.Press(KeyCode.B);
        Assert.True(ui.isBuildMode);
        Assert.Equal(SpeedType.Pause, TimeManager.speedType);
        StandInPlayer.Press(KeyCode.B);
        Assert.False(ui.isBuildMode);
        Assert.Equal(SpeedType.Normal, TimeManager.speedType);

        // F10 flips the UI canvas's enabled flag, so two presses bring the canvas back.
        StandInPlayer.Press(KeyCode.F10);
        Assert.False(ui.GetComponent<Canvas>().enabled);
        StandInPlayer.Press(KeyCode.F10);
        Assert.True(ui.GetComponent<Canvas>().enabled);

        // Free camera mode hides the cursor while it lasts.
        StandInPlayer.Press(KeyCode.F);
        Assert.False(Cursor.visible);
        StandInPlayer.Press(KeyCode.F);
        Assert.True(Cursor.visible);
        StandInLoop.Run(3);
        Assert.False(StandInLoop.quitRequested);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void SettingsWindowOpensOnItsFirstTabAndItsPanelsKeepASettingForTheNextRun()
    {
        // The path is declared outside the first using block so the second run can copy the file
        // after the first game is disposed.
        string prefs;
        using (var game = new TestGame())
        {
            game.StartGame();
            var tabs = OpenSettings();
            // Only the first of the four tabs has its panel active when the window opens.
            Assert.Equal(new[] { true, false, false, false }, tabs.Select(t => t.settings.gameObject.activeSelf));
            foreach (var tab in tabs)
            {
                tab.button.onClick.Invoke();
                // For each click the expected sequence is true only at the clicked tab, so every
                // other panel must be hidden.
                Assert.Equal(tabs.Select(t => t == tab), tabs.Select(t => t.settings.gameObject.activeSelf));
            }
            Assert.NotEmpty(Object.FindObjectsOfType<KeyMappingItemHotKey>());
            // Shown again, the graphics tab lists its frame-rate caps once.
            tabs[0].button.onClick.Invoke();
            // The count is checked after the tab is shown a second time, so options added on each
            // showing would push it past five.
            Assert.Equal(5, Field<TMPro.TMP_Dropdown>(tabs[0].settings, "m_maxFrameRateDropdown").options.Count);
            tabs[2].button.onClick.Invoke();
            // Setting isOn directly stands in for the player's click; the second run expects this
            // value back from the prefs file.
            Field<Toggle>(tabs[2].settings, "m_showFPSToggle").isOn = false;
            Assert.Empty(game.errors);
            prefs = Path.Combine(game.folder, "PlayerPrefs.json");
        }
        // The next run starts with the PlayerPrefs file that this one left.
        using (var next = new TestGame())
        {
            // The copy comes before StartGame so the new run has the file from its start.
            File.Copy(prefs, Path.Combine(next.folder, "PlayerPrefs.json"));
            next.StartGame();
            var tabs = OpenSettings();
            tabs[2].button.onClick.Invoke();
            Assert.False(Field<Toggle>(tabs[2].settings, "m_showFPSToggle").isOn);
        }
    }

    [Fact]
    public void MainMenuShowsItsWindowsStartsASandboxGameContinuesTheLastSaveAndLoadsAChosenOne()
    {
        using var game = new TestGame();
        game.StartGame();
        // This balance marks the first save, so loading it later can be told apart from the
        // sandbox save.
        StandInPlayer.Type("set_money 1234");
        StandInPlayer.Type("save first");

        var menu = ExitToMenu();
        Field<Button>(menu, "m_credits").onClick.Invoke();
        Field<Button>(menu, "m_helpButton").onClick.Invoke();
        Assert.NotNull(Object.FindObjectOfType<CreditsWindow>());
        Assert.NotNull(Object.FindObjectOfType<TutorialWindow>());
        Field<Button>(menu, "m_newGame").onClick.Invoke();
        var setup = Field<GameSetupWindow>(menu, "m_gameSetupWindow");
        Field<Toggle>(setup, "m_sandboxToggle").isOn = true;
        Field<Button>(setup, "m_startButton").onClick.Invoke();
        // The null-conditional keeps the check false while Get returns no FinanceManager during
        // loading; the wait gives up after 600 frames.
        Assert.True(StandInPlayer.RunUntil(() => StandInPlayer.ConsoleReady() && DependencyResolver.Get<FinanceManager>(false)?.isSandbox == true, 600));
        StandInPlayer.Type("save second");

        // Continue loads the last save, the sandbox one.
        Field<Button>(ExitToMenu(), "m_continuePlaying").onClick.Invoke();
        Assert.True(StandInPlayer.RunUntil(() => StandInPlayer.ConsoleReady() && DependencyResolver.Get<FinanceManager>(false)?.isSandbox == true, 600));
        // The name ending in second shows Continue picked the most recent save, not the first one.
        Assert.EndsWith("second.dratelix", GameSceneLoadingData.fileName);

        menu = ExitToMenu();
        Field<Button>(menu, "m_loadGame").onClick.Invoke();
        StandInLoop.Run(1);
        var dialog = Field<OpenFileDialog>(menu, "m_saveFileDialog");
        // Single fails unless exactly one listed file is named first; the item is selected before
        // the select button is pressed.
        dialog.GetComponentsInChildren<FileItemView>().Single(f => f.fileName == "first").OnSelected();
        Field<Button>(dialog, "m_selectButton").onClick.Invoke();
        Assert.True(StandInPlayer.RunUntil(() => StandInPlayer.ConsoleReady() && DependencyResolver.Get<FinanceManager>(false)?.playerBalance == 1234, 600));
        // The chosen save is the one with the 1234 balance and no sandbox.
        Assert.False(DependencyResolver.Get<FinanceManager>(false).isSandbox);
        Assert.Empty(game.errors);
    }

    [Fact]
    public void FirstLaunchShowsTheAgreementWhoseNextKeepsItWhenTickedAndQuitsWhenNot()
    {
        string prefs;
        using (var game = new TestGame())
        {
            var agreement = LaunchToMenu();
            Assert.True(Field<GameObject>(agreement, "m_window").activeSelf);
            Assert.True(Field<GameObject>(agreement, "m_bg").activeSelf);
            Assert.Equal("Welcome", Field<TMPro.TMP_Text>(agreement, "m_title").text);
            Assert.Equal("Build and run your airport.", Field<TMPro.TMP_Text>(agreement, "m_description").text);
            // Ticking the toggle is the acceptance that Next then keeps.
            Field<Toggle>(agreement, "m_toggle").isOn = true;
            Assert.Equal(LocalizationManager.GetLocalized("NEXT_BUTTON_STRING"), Field<TMPro.TMP_Text>(agreement, "m_buttonText").text);
            Field<Button>(agreement, "m_nextButton").onClick.Invoke();
            Assert.False(Field<GameObject>(agreement, "m_window").activeSelf);
            Assert.False(Field<GameObject>(agreement, "m_bg").activeSelf);
            Assert.False(StandInLoop.quitRequested);
            Assert.Empty(game.errors);
            prefs = Path.Combine(game.folder, "PlayerPrefs.json");
        }
        // The next launch keeps the acceptance: no agreement.
        using (var next = new TestGame())
        {
            File.Copy(prefs, Path.Combine(next.folder, "PlayerPrefs.json"));
            // With the copied prefs the agreement window stays inactive on this launch.
            Assert.False(Field<GameObject>(LaunchToMenu(), "m_window").activeSelf);
        }
        // Declined on a first launch, the game quits.
        using (var declined = new TestGame())
        {
            var agreement = LaunchToMenu();
            // Unticked, Next requests a quit and leaves the window shown.
            Field<Toggle>(agreement, "m_toggle").isOn = false;
            Field<Button>(agreement, "m_nextButton").onClick.Invoke();
            Assert.True(StandInLoop.quitRequested);
            Assert.True(Field<GameObject>(agreement, "m_window").activeSelf);
        }
    }

    /// <summary>Launches the game as the player does: the boot scene, then the menu; the menu's agreement.</summary>
    private static AgreementWindow LaunchToMenu()
    {
        StandInPlayer.StartScene(StandInPlayer.BootScene);
        Assert.True(StandInPlayer.RunUntil(() => Object.FindObjectOfType<MainMenu>() != null, 600));
        StandInLoop.Run(3);
        // The result is null when no AgreementWindow exists after the menu appears.
        return Object.FindObjectOfType<AgreementWindow>();
    }

    /// <summary>Opens the pause menu with Escape (the first press closes the on-demand panel).</summary>
    private static PauseMenu Pause()
    {
        // Up to three Escape presses, stopping as soon as a PauseMenu exists; if none appears this
        // returns null and a caller's Field read on it throws.
        for (int i = 0; i < 3 && Object.FindObjectOfType<PauseMenu>() == null; i++)
        {
            StandInPlayer.Press(KeyCode.Escape);
        }
        return Object.FindObjectOfType<PauseMenu>();
    }

    /// <summary>Leaves the game for the main menu by the pause menu's button.</summary>
    private static MainMenu ExitToMenu()
    {
        // The wait for the menu scene is capped at 600 frames, after which the assert fails.
        Field<Button>(Pause(), "m_exitMainMenuButton").onClick.Invoke();
        Assert.True(StandInPlayer.RunUntil(() => Object.FindObjectOfType<MainMenu>() != null, 600));
        StandInLoop.Run(3);
        return Object.FindObjectOfType<MainMenu>();
    }

    /// <summary>Opens the settings window by the pause menu's button; the window's tabs.</summary>
    private static SettingsTabButton[] OpenSettings()
    {
        // Goes through Pause, so this works only while a game is running.
        Field<Button>(Pause(), "m_showOptionButton").onClick.Invoke();
        StandInLoop.Run(2);
        return Field<SettingsTabButton[]>(Object.FindObjectOfType<SettingsWindow>(), "m_tabButtons");
    }

    /// <summary>
    /// Only instance fields declared on the target's own type that are not public are found; a
    /// missing name makes GetField return null and the GetValue call throws.
    /// </summary>
    private static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
}
