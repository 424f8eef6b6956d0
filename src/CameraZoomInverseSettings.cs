/*
 * Stores the zoom-inversion flag in PlayerPrefs as 1 or 0, default off, and raises UpdateEvent
 * after each save.
 */
using UnityEngine;

public class CameraZoomInverseSettings
{
    public static System.Action<bool> UpdateEvent;
    private static string m_key = "CameraZoomInverse";
    public static bool active { get => PlayerPrefs.GetInt(m_key, 0) == 1; }
    public static void Set(bool value)
    {
        PlayerPrefs.SetInt(m_key, value ? 1 : 0);
        PlayerPrefs.Save();

        UpdateEvent?.Invoke(value);
    }
}
