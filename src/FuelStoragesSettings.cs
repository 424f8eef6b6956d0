/*
 * Fills a fuel storage definition from a parsed JSON dictionary: an id, a capacity and a base
 * amount.
 */
using System.Collections.Generic;

public class FuelStoragesSettings : Settings.ISettings
{
    public string settingsId;
    public int capacity;
    public int baseAmount;
    
    public string keyName => "Name";
    
    public void LoadFromJson(Dictionary<string, object> dict)
    {
        // Name is read with the dictionary indexer, which throws KeyNotFoundException when the key
        // is absent.
        settingsId = dict[keyName].ToString();
        
        capacity = Settings.SettingsHelper.GetInt(dict, "Capacity", 999);
        baseAmount = Settings.SettingsHelper.GetInt(dict, "BaseAmount", 0);
    }

    public Dictionary<string, object> SaveToJson()
    {
        return null;
    }
}
