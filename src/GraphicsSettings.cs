/*
 * Builds the graphics settings panel and keeps its controls in step with the engine. OnEnable
 * fills and localizes the dropdowns, shows the stored or current values, and adds one handler per
 * control. OnDisable removes those same handlers. The handlers write to QualitySettings,
 * Application, ScreenSettingsData or the small PlayerPrefs-backed settings classes. The
 * quality-related handlers then call UpdateView so every control reflects the engine again. The
 * VSync and frame-limit handlers call each other through overloads whose bool flag keeps the
 * second call from calling back.
 */
using Classes.Game.UI.PauseMenu.Settings;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GraphicsSettings : AGameSettings
{
	[SerializeField] private TMP_Dropdown m_qualityDropdown;
	[SerializeField] private TMP_Dropdown m_resolutionDropdown;
	[SerializeField] private TMP_Dropdown m_screenModeDropdown;
	[SerializeField] private TMP_Dropdown m_monitorModeDropdown;
	[SerializeField] private TMP_Dropdown m_vsyncDropdown;
	[SerializeField] private TMP_Dropdown m_textureQualityDropdown;
	[SerializeField] private TMP_Dropdown m_antiAliasingDropdown;
	[SerializeField] private TMP_Dropdown m_anisotropicTexturesDropdown;
	[SerializeField] private TMP_Dropdown m_shadowResolutionDropdown;
	[SerializeField] private TMP_Dropdown m_maxFrameRateDropdown;
	[SerializeField] private TMP_Dropdown m_treesDensityDropdown;
	[SerializeField] private Toggle m_showCloudsToggle;
	[SerializeField] private Toggle m_showScreenEdgesSettings;

	/// <summary>
	/// Target frame rates indexed by the fps dropdown, so label i stands for element i. Index 0
	/// holds -1, which Application.targetFrameRate treats as the platform default.
	/// </summary>
	private System.Collections.Generic.List<int> m_maxFrameRateOptions = new System.Collections.Generic.List<int>() { -1, 30, 60, 144, 300 };

	protected void OnEnable()
	{
		// Resolved once per enable and used below to localize the dropdowns whose options are not
		// rebuilt here.
		LocalizationManager dependency = DrateLix.Utilities.DependencyResolver.Get<LocalizationManager>();

		// monitor selection
		Display[] displays = Display.displays;
		{
			// Labels count from 1 while the stored value is 0-based, so the dropdown index equals
			// the display index saved under UnitySelectMonitor.
			var monitorNames = new System.Collections.Generic.List<string>(displays.Length);
			for (int i = 0; i < displays.Length; i++)
			{
				monitorNames.Add(string.Format("display {0}", i + 1));
			}

			m_monitorModeDropdown.ClearOptions();
			m_monitorModeDropdown.AddOptions(monitorNames);
			// The saved monitor is shown without notifying, and the listener is attached only
			// afterwards, so opening the panel neither re-saves it nor raises a restart request.
			m_monitorModeDropdown.SetValueWithoutNotify(PlayerPrefs.GetInt("UnitySelectMonitor", 0));
			m_monitorModeDropdown.onValueChanged.AddListener(SetActiveDisplay);
		}

		// resolution
		// screen mode
		{
			m_resolutionDropdown.onValueChanged.AddListener(SetResolution);
			m_screenModeDropdown.onValueChanged.AddListener(SetScreenMode);
			// Fills the resolution and screen-mode options from ScreenSettingsData. This must come
			// before UpdateView, which selects indices in these lists.
			UpdateResolutionSettings();
		}

		// cloud
		{
			m_showCloudsToggle.isOn = CloudSettings.active;
			m_showCloudsToggle.onValueChanged.AddListener(SetCloudVisibility);
		}

		// screen edges
		{
			m_showScreenEdgesSettings.isOn = ShowScreenEdgesSettings.active;
			// The toggle's parent row is shown only when Screen.width / Screen.height exceeds
			// Global.maxCanvasRatio.
			m_showScreenEdgesSettings.transform.parent.gameObject.SetActive(Screen.width / Screen.height > Global.maxCanvasRatio);
			m_showScreenEdgesSettings.onValueChanged.AddListener(SetShowScreenEdges);
		}
		
		// quality
		{
			// The quality, VSync, texture, anti-aliasing, anisotropic and shadow dropdowns keep
			// the options they already hold. Only their text is localized here, and UpdateView
			// reads their indices as engine values.
			dependency.LocalizeDropdown(m_qualityDropdown);
			m_qualityDropdown.onValueChanged.AddListener(SetQuality);
		}

		// vsync
		{
			dependency.LocalizeDropdown(m_vsyncDropdown);
			m_vsyncDropdown.onValueChanged.AddListener(SetVSync);
		}

		// texture quality
		{
			dependency.LocalizeDropdown(m_textureQualityDropdown);
			m_textureQualityDropdown.onValueChanged.AddListener(SetTextureQuality);
		}

		// anti-aliasing
		{
			dependency.LocalizeDropdown(m_antiAliasingDropdown);
			m_antiAliasingDropdown.onValueChanged.AddListener(SetAntiAliasing);
		}

		// anisotropic textures
		{
			dependency.LocalizeDropdown(m_anisotropicTexturesDropdown);
			m_anisotropicTexturesDropdown.onValueChanged.AddListener(SetAnisotropicTexture);
		}

		// shadow resolution
		{
			dependency.LocalizeDropdown(m_shadowResolutionDropdown);
			m_shadowResolutionDropdown.onValueChanged.AddListener(SetShadowResolution);
		}

		// trees
		{
			// Options are rebuilt from the Density enum in declaration order, so dropdown index n
			// maps back to enum value n in SetTreesDensity. Each label comes from a localization
			// key built from the upper-cased enum name.
			m_treesDensityDropdown.ClearOptions();
			var values = new System.Collections.Generic.List<string>(m_maxFrameRateOptions.Count);
			TreesDensitySettings.Density[] options =
				(TreesDensitySettings.Density[])System.Enum.GetValues(typeof(TreesDensitySettings.Density));
			foreach (TreesDensitySettings.Density reflectionProbesQuality in options)
			{
				values.Add(LocalizationManager.GetLocalized($"SETTINGS_WINDOW_QUALITY_{reflectionProbesQuality.ToString().ToUpper()}_STRING"));
			}
			m_treesDensityDropdown.AddOptions(values);
			m_treesDensityDropdown.onValueChanged.AddListener(SetTreesDensity);
		}
		
		// fps
		{
			// Labels match m_maxFrameRateOptions one to one. With the current five entries they
			// read Default, 30, 60, 144 and Unlimited.
			var values = new System.Collections.Generic.List<string>(m_maxFrameRateOptions.Count);
			values.Add("Default");
			for (int i = 1; i < m_maxFrameRateOptions.Count - 1; i++)
			{
				values.Add(string.Format($"{m_maxFrameRateOptions[i]}"));
			}
			values.Add("Unlimited");
			m_maxFrameRateDropdown.ClearOptions();
			m_maxFrameRateDropdown.AddOptions(values);
			dependency.LocalizeDropdown(m_maxFrameRateDropdown);
			m_maxFrameRateDropdown.onValueChanged.AddListener(SetMaxFpsLimit);
		}

		// Runs last so the controls show the engine state once all their options exist.
		UpdateView();
	}

	protected void OnDisable()
	{
		// Each listener added in OnEnable is removed here. Without this, the next OnEnable would
		// attach a second copy and every change would run twice.
		m_monitorModeDropdown.onValueChanged.RemoveListener(SetActiveDisplay);
		m_resolutionDropdown.onValueChanged.RemoveListener(SetResolution);
		m_screenModeDropdown.onValueChanged.RemoveListener(SetScreenMode);
		m_showCloudsToggle.onValueChanged.RemoveListener(SetCloudVisibility);
		m_showScreenEdgesSettings.onValueChanged.RemoveListener(SetShowScreenEdges);
		m_qualityDropdown.onValueChanged.RemoveListener(SetQuality);
		m_vsyncDropdown.onValueChanged.RemoveListener(SetVSync);
		m_textureQualityDropdown.onValueChanged.RemoveListener(SetTextureQuality);
		m_antiAliasingDropdown.onValueChanged.RemoveListener(SetAntiAliasing);
		m_anisotropicTexturesDropdown.onValueChanged.RemoveListener(SetAnisotropicTexture);
		m_shadowResolutionDropdown.onValueChanged.RemoveListener(SetShadowResolution);
		m_treesDensityDropdown.onValueChanged.RemoveListener(SetTreesDensity);
		m_maxFrameRateDropdown.onValueChanged.RemoveListener(SetMaxFpsLimit);
	}

	/// <summary>
	/// Syncs every control with the engine's current state without firing listeners. Each dropdown
	/// index is taken to equal the int or enum value it shows, except anti-aliasing, whose samples
	/// 0, 2, 4 and 8 stand at indices 0 to 3.
	/// </summary>
	private void UpdateView()
	{
		m_resolutionDropdown.SetValueWithoutNotify(ScreenSettingsData.GetResolutionIndex());
		m_screenModeDropdown.SetValueWithoutNotify((int) ScreenSettingsData.GetScreenMode());
		m_qualityDropdown.SetValueWithoutNotify(ScreenSettingsData.GetQuality());
		m_vsyncDropdown.SetValueWithoutNotify(QualitySettings.vSyncCount);
		m_textureQualityDropdown.SetValueWithoutNotify(QualitySettings.masterTextureLimit);
		// Example: antiAliasing 8 gives log2(8) = 3, so index 3. Values 0 and 1 both give index 0.
		m_antiAliasingDropdown.SetValueWithoutNotify(QualitySettings.antiAliasing < 2 ? 0 : Mathf.RoundToInt(Mathf.Log(QualitySettings.antiAliasing, 2)));
		m_anisotropicTexturesDropdown.SetValueWithoutNotify((int) QualitySettings.anisotropicFiltering);
		m_shadowResolutionDropdown.SetValueWithoutNotify((int) QualitySettings.shadowResolution);
		// FindIndex returns -1 when the current targetFrameRate is not one of the listed values.
		int valueIndex = m_maxFrameRateOptions.FindIndex(x => x == Application.targetFrameRate);
		m_maxFrameRateDropdown.SetValueWithoutNotify(valueIndex);
		m_treesDensityDropdown.SetValueWithoutNotify((int) TreesDensitySettings.density);
	}

	/// <summary>
	/// Called after each single quality change. It switches the quality level to index 3 and
	/// refreshes every control.
	/// </summary>
	private void SetCustomSettings()
	{
		ScreenSettingsData.SetQuality(3);
		UpdateView();
	}

	private void UpdateResolutionSettings()
	{
		m_resolutionDropdown.ClearOptions();
		m_resolutionDropdown.AddOptions(ScreenSettingsData.resolutionOptions);

		m_screenModeDropdown.ClearOptions();
		m_screenModeDropdown.AddOptions(ScreenSettingsData.screenModeOptions);
	}

	/// <summary>
	/// Stores the 0-based display index under UnitySelectMonitor and rebuilds the resolution and
	/// screen-mode options. It then asks the hosting window to show its restart notice through
	/// needRestartCallback, which may be null.
	/// </summary>
	public void SetActiveDisplay(int displayIndex)
	{
		PlayerPrefs.SetInt("UnitySelectMonitor", displayIndex);
		UpdateResolutionSettings();
		needRestartCallback?.Invoke();
	}

	/// <summary>
	/// The index refers to ScreenSettingsData.resolutions, whose order matches the resolution
	/// options.
	/// </summary>
	public void SetResolution(int resolutionIndex)
	{
		ScreenSettingsData.SetResolution(resolutionIndex);
	}

	public void SetScreenMode(int screenModeIndex)
	{
		// The cast relies on the screen-mode options listing FullScreenMode values in enum order.
		ScreenSettingsData.SetScreenMode((FullScreenMode) screenModeIndex);
	}

	public void SetQuality(int qualityIndex)
	{
		// Changing the level rewrites the individual quality settings, so every control is
		// refreshed.
		ScreenSettingsData.SetQuality(qualityIndex);
		UpdateView();
	}

	public void SetVSync(int index)
	{
		SetVSync(index, true);
	}

	/// <summary>
	/// With resetFpsLimit true, any VSync choice resets the frame cap to index 0. It does this
	/// through SetMaxFpsLimit(0, false), whose false flag stops it from touching VSync again and so
	/// breaks the recursion.
	/// </summary>
	public void SetVSync(int index, bool resetFpsLimit = true)
	{
		QualitySettings.vSyncCount = index;
		if (resetFpsLimit)
		{
			SetMaxFpsLimit(0, false);	
		}
		SetCustomSettings();
	}

	public void SetTextureQuality(int index)
	{
		QualitySettings.masterTextureLimit = index;
		SetCustomSettings();
	}

	public void SetAntiAliasing(int index)
	{
		// Inverse of UpdateView's mapping: index 1 gives 2 samples, 2 gives 4 and 3 gives 8, while
		// index 0 switches it off.
		QualitySettings.antiAliasing = index == 0 ? 0 : 1 << index;
		SetCustomSettings();
	}

	public void SetAnisotropicTexture(int index)
	{
		QualitySettings.anisotropicFiltering = (AnisotropicFiltering) index;
		SetCustomSettings();
	}

	public void SetShadowResolution(int index)
	{
		QualitySettings.shadowResolution = (ShadowResolution) index;
		SetCustomSettings();
	}

	public void SetMaxFpsLimit(int index)
	{
		SetMaxFpsLimit(index, true);
	}
	
	/// <summary>
	/// With disableVSync true, picking a cap turns VSync off via SetVSync(0, false), which does not
	/// reset the cap just set. Example: index 2 sets targetFrameRate to 60 and vSyncCount to 0.
	/// </summary>
	public void SetMaxFpsLimit(int index, bool disableVSync)
	{
		Application.targetFrameRate = m_maxFrameRateOptions[index];
		if (disableVSync)
		{
			SetVSync(0, false);
		}
		UpdateView();
	}

	public void SetCloudVisibility(bool value)
	{
		CloudSettings.Set(value);
	}

	/// <summary>
	/// The int is the dropdown index, which equals the enum value because the options were built in
	/// enum order.
	/// </summary>
	public void SetTreesDensity(int value)
	{
		TreesDensitySettings.Set((TreesDensitySettings.Density) value);
	}

	public void SetShowScreenEdges(bool value)
	{
		ShowScreenEdgesSettings.Set(value);
	}
}
