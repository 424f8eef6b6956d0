/*
 * Stores the autosave interval in PlayerPrefs with a default of 15, saves it, and then raises
 * UpdateEvent with the new value.
 */
using System.Collections.Generic;
using UnityEngine;

public class AutoSaveIntervalsSettings
{
    public static System.Action<int> UpdateEvent;
    /// <summary>
    /// The options are strings so that they can fill a dropdown directly. A stored interval outside
    /// this list has no matching entry.
    /// </summary>
    public static List<string> autoSaveIntervals = new List<string>() { "1", "5", "10", "15", "20", "30", "60" };
    private static string m_key = "AutoSaveInterval";
    public static int currentInterval { get => PlayerPrefs.GetInt(m_key, 15); }
    public static void Set(int interval)
    {
        PlayerPrefs.SetInt(m_key, interval);
        PlayerPrefs.Save();

        UpdateEvent?.Invoke(interval);
    }
}
