/*
 * Builds a map from speed type to rate out of a settings list, with one entry per element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrateLix.Time;

namespace Settings
{
    public class TimeSettings
    {
        public static Dictionary<SpeedType, float> ParseSpeeds(string settings)
        {
            return
                DrateLix.SettingsProvider.Get<List<object>>(settings)
                    .ConvertAll(x => Parse(x as Dictionary<string, object>))
                    .ToDictionary(x => x.Item1, x => x.Item2);
        }

        static (SpeedType, float) Parse(Dictionary<string, object> dict)
        {
            // If the text does not parse, TryParse leaves the enum default, so two such entries
            // collide and ToDictionary throws on the duplicate key.
            Enum.TryParse(dict["SpeedType"].ToString(), out SpeedType speedType);
            var rate = Convert.ToSingle(dict["Rate"]);
            return (speedType, rate);
        }
    }
}
