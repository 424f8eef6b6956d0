/*
 * Loads a resource's name and price table from a JSON dictionary. The "Id" entry gives the name,
 * defaulting to "No resource name". Every other key is converted to an integer mapped to a float
 * price, and a key that does not convert makes Convert throw. Saving returns null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Settings;

namespace DrateLix.Game.Buildings
{
    public class ResourceSettings : ISettings
    {
        public string keyName => "Id";

        public string name
        {
            get;
            private set;
        }
        public Dictionary<int, float> m_prices { get; private set; }

        public void LoadFromJson(Dictionary<string, object> dict)
        {
            name = SettingsHelper.GetString(dict, keyName, "No resource name");
            m_prices = new Dictionary<int, float>();
            foreach (var key in dict.Keys)
            {
                if (key == keyName)
                    continue;
                m_prices.Add(Convert.ToInt32(key), Convert.ToSingle(dict[key]));
            }
        }

        public Dictionary<string, object> SaveToJson()
        {
            return default;
        }
    }
}
