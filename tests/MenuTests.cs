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
        StandInPlayer.Press(KeyCode.Alpha2);
        Assert.Equal(SpeedType.Normal, TimeManager.speedType);

        StandInPlayer.Press(KeyCode.B);
        Assert.True(ui.isBuildMode);
        Assert.Equal(SpeedType.Pause, TimeManager.speedType);
        StandInPlayer.Press(KeyCode.B);
        Assert.False(ui.isBuildMode);
        Assert.Equal(SpeedType.Normal, TimeManager.speedType);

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
        string prefs;
        using (var game = new TestGame())
        {
            game.StartGame();
            var tabs = OpenSettings();
            Assert.Equal(new[] { true, false, false, false }, tabs.Select(t => t.settings.gameObject.activeSelf));
            foreach (var tab in tabs)
            {
                tab.button.onClick.Invoke();
                Assert.Equal(tabs.Select(t => t == tab), tabs.Select(t => t.settings.gameObject.activeSelf));
            }
            Assert.NotEmpty(Object.FindObjectsOfType<KeyMappingItemHotKey>());
            tabs[2].button.onClick.Invoke();
            Field<Toggle>(tabs[2].settings, "m_showFPSToggle").isOn = false;
            Assert.Empty(game.errors);
            prefs = Path.Combine(game.folder, "PlayerPrefs.json");
        }
        // The next run starts with the PlayerPrefs file that this one left.
        using (var next = new TestGame())
        {
            File.Copy(prefs, Path.Combine(next.folder, "PlayerPrefs.json"));
            next.StartGame();
            var tabs = OpenSettings();
            tabs[2].button.onClick.Invoke();
            Assert.False(Field<Toggle>(tabs[2].settings, "m_showFPSToggle").isOn);
        }
    }

    /// <summary>Opens the pause menu with Escape and the settings window with its button; the window's tabs.</summary>
    private static SettingsTabButton[] OpenSettings()
    {
        for (int i = 0; i < 3 && Object.FindObjectOfType<PauseMenu>() == null; i++)
        {
            StandInPlayer.Press(KeyCode.Escape);
        }
        Field<Button>(Object.FindObjectOfType<PauseMenu>(), "m_showOptionButton").onClick.Invoke();
        StandInLoop.Run(2);
        return Field<SettingsTabButton[]>(Object.FindObjectOfType<SettingsWindow>(), "m_tabButtons");
    }

    private static T Field<T>(object target, string name) => (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
}
