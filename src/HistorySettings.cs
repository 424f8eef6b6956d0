/*
 * Turns a configuration list of dictionaries into Event records, one per entry, filling in
 * defaults where keys are missing.
 */
using System.Collections.Generic;
using Settings;

public class HistorySettings
{
    public static HistorySettings CreateFromDict(List<object> jsonInfo)
    {
        HistorySettings settings = new HistorySettings();
        foreach (var item in jsonInfo)
        {
            // A non-dictionary entry becomes null here and is passed on to SettingsHelper as is.
            var itemDict = item as Dictionary<string, object>;
            string[] modes = SettingsHelper.GetStringArray(itemDict, "Mode");
            // Missing values default to year 0, type "Locker" and a fixed data string.
            int year = SettingsHelper.GetInt(itemDict, "Year", 0);
            string type = SettingsHelper.GetString(itemDict, "Type","Locker");
            string data = SettingsHelper.GetString(itemDict, "Data", "Airline.BOAC");
            var eventSettings = new Event(modes, year, type, data);
            settings.eventSettings.Add(eventSettings);
        }
        return settings;
    }

    public List<Event> eventSettings = new List<Event>();
    /// <summary>
    /// Immutable record of one configured event: the modes it applies to, its year, its lock type
    /// and its raw feature data.
    /// </summary>
    public struct Event
    {
        public readonly string[] modes;
        public readonly int year;
        public readonly string type;
        public readonly string data;

        public Event(string[] modes, int year, string type, string data)
        {
            this.modes = modes;
            this.year = year;
            this.type = type;
            this.data = data;
        }

        public override string ToString()
        {
            return $"{modes}{year}{type}{data}";
        }
    }
}
