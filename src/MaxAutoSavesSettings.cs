/*
 * Stores the maximum number of autosave slots, default 5, and a rotating slot counter that picks
 * which slot the next autosave uses.
 */
using System.Collections.Generic;
using UnityEngine;

public class MaxAutoSavesSettings
{
    public static System.Action<int> UpdateEvent;
    public static List<string> maxAutoSavesOptions = new List<string>() { "1", "2", "3", "4", "5", "10" };
    private static string m_key = "MaxAutoSaves";
    private static string m_currentAutoSaveIndex = "CurrentAutoSaveIndex";

    public static int currentAmount { get => PlayerPrefs.GetInt(m_key, 5); }

    /// <summary>
    /// Returns slot numbers from 1 to currentAmount in a cycle and persists each one. With 5 slots,
    /// a stored 0 gives 1, 4 gives 5, and 5 gives (5 % 5) + 1 = 1.
    /// </summary>
    public static int GetNextAutoSaveIndex()
    {
        int index = PlayerPrefs.GetInt(m_currentAutoSaveIndex, 0);
        index = (index % currentAmount) + 1;

        PlayerPrefs.SetInt(m_currentAutoSaveIndex, index);
        PlayerPrefs.Save();

        return index;
    }

    public static void Set(int maxAutoSaves)
    {
        // When the slot count shrinks, the counter is reset to 0 so that the next call to
        // GetNextAutoSaveIndex returns slot 1.
        if (maxAutoSaves < currentAmount)
        {
            PlayerPrefs.SetInt(m_currentAutoSaveIndex, 0);
        }

        PlayerPrefs.SetInt(m_key, maxAutoSaves);
        PlayerPrefs.Save();

        UpdateEvent?.Invoke(maxAutoSaves);
    }
}
