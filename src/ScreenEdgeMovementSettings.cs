/*
 * Stores whether screen-edge camera movement is on in PlayerPrefs as 1 or 0, default on, and
 * raises UpdateEvent after saving.
 */
using Settings;
using UnityEngine;

public class ScreenEdgeMovementSettings
{
    public static System.Action<bool> UpdateEvent;
    private static string m_key = "ScreenEdgeMovement";
    public static bool active { get => PlayerPrefs.GetInt(m_key, 1) == 1; }
    public static void Set(bool value)
    {
        PlayerPrefs.SetInt(m_key, value ? 1 : 0);
        PlayerPrefs.Save();

        UpdateEvent?.Invoke(value);
    }
}
