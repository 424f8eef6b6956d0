/*
 * Holds one destination record whose [Parse] fields are loaded and saved by SettingsHelper;
 * keyName returns "ShortName", the JSON key this class reports through ISettings.
 */
using System.Collections.Generic;
using DrateLix.Utilities;

namespace Settings
{
    public class DestinationSettings : ISettings
    {
        [Parse]
        public string fullName;
        [Parse]
        public string shortName;
        [Parse]
        public int ROF;
        [Parse]
        public int startYear;
        [Parse]
        public int lastYear;

        public string keyName { get { return "ShortName"; } }

        public void LoadFromJson(Dictionary<string, object> dict)
        {
            SettingsHelper.LoadFromJson(this, dict);
        }

        public Dictionary<string, object> SaveToJson()
        {
            return SettingsHelper.SaveToJson(this);
        }
    }
}
