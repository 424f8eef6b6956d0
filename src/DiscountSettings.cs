/*
 * Settings record for one discount: the Parse-marked fields are read and written through
 * SettingsHelper, and ToString pads id, category and size into fixed-width columns of 35, 11 and 3
 * characters for aligned listings.
 */
using System.Collections.Generic;
using Settings;

public class DiscountSettings : ISettings
{
    [Parse]
    public string id;
    [Parse]
    public int size;
    [Parse]
    public PriceList.Category category;
    [Parse]
    public string[] affectedItems;

    public string keyName => "Id";

    public void LoadFromJson(Dictionary<string, object> dict) =>
        SettingsHelper.LoadFromJson(this, dict);

    public Dictionary<string, object> SaveToJson() =>
        SettingsHelper.SaveToJson(this);

    public override string ToString() =>
        $"{id,-35} {category,-11} {size,3} ";
}
