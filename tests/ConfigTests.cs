/*
 * Parses every config table SettingsProvider registers inside a TestGame, expects no logged
 * errors, and checks the airplane table has at least one entry.
 */
using System.Collections.Generic;
using DrateLix;
using Xunit;

public class ConfigTests
{
    [Fact]
    public void EveryRegisteredTableParsesWithoutAnError()
    {
        using var game = new TestGame();
        foreach (var name in SettingsProvider.GetConfigs())
        {
            SettingsProvider.Parse(name);
        }
        Assert.Empty(game.errors);
        var airplanes = SettingsProvider.Get<Dictionary<string, Settings.AirplaneSettings>>(SettingsProvider.AirplaneConfig);
        Assert.True(airplanes.Count > 0);
    }
}
