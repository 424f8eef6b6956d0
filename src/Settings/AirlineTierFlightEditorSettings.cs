/*
 * Holds the subset of an airline tier that the flight editor works with. Its [Parse] fields are
 * loaded and saved by SettingsHelper, and AirlineTierSettings copies values in with Apply and out
 * with GetFESettings.
 */
using System;
using System.Collections.Generic;
using DrateLix.Utilities;
using UnityEngine;

namespace Settings
{
    [Serializable]
    public class AirlineTierFlightEditorSettings : ISettings
    {
        [Parse]
        public string airlineName;
        [Parse]
        public int number;
        [Parse]
        public int era;
        [Parse]
        public int targetIncome;
        [Parse]
        public RangeInt flightsPerContract = new RangeInt(1, 0);
        public List<AirlineTierSettings.TemplateState> templates = new List<AirlineTierSettings.TemplateState>();

        public string keyName
        {
            get
            {
                return string.Empty;
            }
        }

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
