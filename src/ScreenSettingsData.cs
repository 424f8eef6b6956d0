/*
 * Static store of the screen resolutions and screen-mode labels offered in the settings, plus
 * wrappers that read and change resolution, screen mode and quality level. Setup fills the lists
 * once, Reset makes the next Setup rebuild them, and ForceUpdate rebuilds them at once.
 * resolutionOptions and resolutions share indices.
 */
using System.Collections.Generic;
using UnityEngine;

public class ScreenSettingsData
{
	public static List<string> resolutionOptions = new List<string>();
	public static List<string> screenModeOptions = new List<string>();

	/// <summary>
	/// Null until ForceUpdate first runs, and GetResolutionIndex and SetResolution(int) need it
	/// filled.
	/// </summary>
	public static Resolution[] resolutions;
	
	private static bool m_initialized;

	public static void Reset()
	{
		m_initialized = false;
	}

	public static void Setup()
	{
		if (m_initialized)
		{
			return;
		}

		m_initialized = true;

		ForceUpdate();
	}

	public static void ForceUpdate()
	{
		resolutionOptions.Clear();
		screenModeOptions.Clear();

		resolutions = Screen.resolutions;
		for (int i = 0; i < resolutions.Length; i++)
		{
			// The localized format receives width, height and refresh rate as arguments 0, 1 and
			// 2.
			var resolution = string.Format(
				LocalizationManager.GetLocalized("SCREEN_RESOLUTION_FORMAT_STRING"),
				resolutions[i].width,
				resolutions[i].height,
				resolutions[i].refreshRate);
			resolutionOptions.Add(resolution);
		}

		var screenModes = (FullScreenMode[])System.Enum.GetValues(typeof(FullScreenMode));
		foreach (var screenMode in screenModes)
		{
			screenModeOptions.Add(screenMode.GetUIString());
		}
	}

	public static int GetQuality()
	{
		return QualitySettings.GetQualityLevel();
	}

	public static FullScreenMode GetScreenMode()
	{
		return Screen.fullScreenMode;
	}

	private static Resolution GetResolution()
	{
		// In windowed mode the window's size replaces width and height, while the refresh rate is
		// kept.
		var currentResolution = Screen.currentResolution;
		if (GetScreenMode() == FullScreenMode.Windowed)
		{
			currentResolution.width = Screen.width;
			currentResolution.height = Screen.height;
		}
		return currentResolution;
	}

	public static int GetResolutionIndex()
	{
		// Array.IndexOf compares whole Resolution values, so width, height and refresh rate must
		// all match an entry. Otherwise it returns -1.
		return System.Array.IndexOf(resolutions, GetResolution());
	}

	public static void SetResolution(int resolutionIndex)
	{
		SetResolution(resolutions[resolutionIndex]);
	}

	public static void SetResolution(Resolution resolution)
	{
		Screen.SetResolution(resolution.width, resolution.height, GetScreenMode(), resolution.refreshRate);
	}

	public static void SetScreenMode(FullScreenMode fullScreenMode)
	{
		var resolution = GetResolution();
		Screen.SetResolution(resolution.width, resolution.height, fullScreenMode, resolution.refreshRate);
	}

	public static void SetQuality(int qualityIndex)
	{
		QualitySettings.SetQualityLevel(qualityIndex);
	}
}
