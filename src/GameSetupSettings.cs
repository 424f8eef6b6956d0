/*
 * Settings record whose [Parse] fields SettingsHelper fills from a JSON dictionary; it is only
 * loaded, since SaveToJson returns null.
 */
using Newtonsoft.Json;
using Settings;
using System.Collections.Generic;
using UnityEngine;

public class GameSetupSettings : ISettings
{
    [Parse]
    public string eraName;
    [Parse]
    public int minMoney;
    [Parse]
    public int maxMoney;
    [Parse]
    public int moneySteps;
    [Parse]
    public bool enabled;

    public string keyName => "EraName";

    public void LoadFromJson(Dictionary<string, object> dict)
    {
        SettingsHelper.LoadFromJson<GameSetupSettings>(this, dict);
    }

    public Dictionary<string, object> SaveToJson()
    {
        return null;
    }
}
