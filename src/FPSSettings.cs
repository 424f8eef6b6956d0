/*
 * Stores the FPS visibility flag in PlayerPrefs as 1 or 0, default on, and raises UpdateEvent
 * after saving.
 */
using UnityEngine;

public class FPSSettings
{
    public static System.Action<bool> UpdateEvent;
    private static string m_key = "FPS_Visibility";
    public static bool active { get => PlayerPrefs.GetInt(m_key, 1) == 1; }
    public static void Set(bool value)
    {
        PlayerPrefs.SetInt(m_key, value ? 1 : 0);
        PlayerPrefs.Save();

        UpdateEvent?.Invoke(value);
    }
}
