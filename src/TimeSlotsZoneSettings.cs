/*
 * Loads a time-slot zone definition from a dictionary parsed from JSON. Fixed keys give the name,
 * start time, duration and base ops and landed limits. Every other key becomes a named effect
 * holding one integer bonus per time slot. SaveToJson returns null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using Settings;
using Newtonsoft.Json;

public class TimeSlotsZoneSettings : ISettings {

    /// <summary>
    /// 24 * 60 = 1440.
    /// </summary>
    public const int kMinutesInDay = 24 * 60;
    public string name { get; private set; }
    public int startTime { get; private set; }
    public int duration { get; private set; }

    public int baseOps { get; private set; }
    public int baseLanded { get; private set; }

    /// <summary>
    /// effect name : [time slot 1 bonus, time slot 2 bonus ]
    /// </summary>
    public Dictionary<string, int[]> operationalEffects { get; private set; }

    /// <summary>
    /// Matches the key LoadFromJson reads the name from.
    /// </summary>
    public string keyName {
        get { return "Name"; }
    }
    /// <summary>
    /// The five fixed keys are read with the indexer, so a missing one throws KeyNotFoundException.
    /// </summary>
    public void LoadFromJson(Dictionary<string, object> dict) {
        name = dict["Name"] as string;

        startTime = Convert.ToInt32(dict["StartTime"]);
        duration = Convert.ToInt32(dict["Duration"]);

        baseOps = Convert.ToInt32(dict["MaxOps"]);
        baseLanded = Convert.ToInt32(dict["MaxLanded"]);

        var reserverdNames = new HashSet<string>(new string[] { "Name", "StartTime", "Duration", "MaxOps", "MaxLanded" });
        var operationalEffects = new Dictionary<string, int[]>();
        foreach (var pair in dict) {

            if (!reserverdNames.Contains(pair.Key)) {
                // A value that is not a List<object> makes the as-cast null, and ConvertAll then
                // throws.
                var list = (pair.Value as List<object>).ConvertAll(x => Convert.ToInt32(x));
                operationalEffects.Add(pair.Key, list.ToArray());
            }
        }

        // Assigned only after the loop, so a throw inside it leaves the earlier effects in place.
        this.operationalEffects = operationalEffects;
    }
    public Dictionary<string, object> SaveToJson() {
        return null;
    }

    public override string ToString() {
        return "timeSet " + name + " start:" + startTime.ToString() + " end:" + duration.ToString() + " base:" + baseOps.ToString();
    }
}
