/*
 * On/off flag kept in PlayerPrefs, on when never stored. Set saves immediately and notifies
 * UpdateEvent subscribers.
 */
using System;
using UnityEngine;

public class ShowScreenEdgesSettings
{
	private static string m_key = "ScreenEdged_Visibility";

	public static System.Action<bool> UpdateEvent;
	
	public static bool active { get { return PlayerPrefs.GetInt(m_key, 1) == 1; } }

	public static void Set(bool value)
	{
		PlayerPrefs.SetInt(m_key, value ? 1 : 0);
		PlayerPrefs.Save();
		UpdateEvent?.Invoke(value);
	}
}
