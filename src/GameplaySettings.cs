/*
 * Fills the gameplay panel's dropdowns and toggles from the static settings classes each time it
 * is enabled, and sends user changes back to those classes' Set methods, which persist and
 * broadcast them. Every control follows the same order: detach the listener, load the options and
 * current value silently, then reattach, so opening the panel never triggers a write. Dropdowns
 * hold strings, so a selected index is turned back into a number through the same option list. A
 * language change also invokes needRestartCallback.
 */
using Classes.Game.UI.PauseMenu.Settings;
using DrateLix.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GameplaySettings : AGameSettings
{
    [SerializeField] private TMP_Dropdown m_languageDropdown;
    [SerializeField] private TMP_Dropdown m_autoSaveIntervalDropdown;
    [SerializeField] private TMP_Dropdown m_maxAutoSavesDropdown;

    [SerializeField] private Toggle m_allowScreenMovementToggle;
    [SerializeField] private Toggle m_showFPSToggle;
    [SerializeField] private Toggle m_invertMouseXToggle;
    [SerializeField] private Toggle m_invertMouseYToggle;
    [SerializeField] private Toggle m_invertZoomToggle;

    protected void OnEnable()
    {
        LocalizationManager lm = DependencyResolver.Get<LocalizationManager>();
        var locals = lm.GetLocalizationNames();

        // The language dropdown is filled only when no object named "ConsoleCanvas" is found.
        // Otherwise it gets no listener and is hidden below.
        bool needToShowLanguageDropdown = GameObject.Find("ConsoleCanvas") == null;
        
        if (needToShowLanguageDropdown)
        {
            m_languageDropdown.onValueChanged.RemoveListener(SetLanguage);
            m_languageDropdown.ClearOptions();
            m_languageDropdown.AddOptions(locals);
            // IndexOf returns -1 if the current localization name is not among the listed names.
            m_languageDropdown.SetValueWithoutNotify(locals.IndexOf(lm.GetCurrentLocalizationName()));
            m_languageDropdown.onValueChanged.AddListener(SetLanguage);
        }

        // The dropdown's parent object is shown or hidden, not the dropdown itself.
        m_languageDropdown.transform.parent.gameObject.SetActive(needToShowLanguageDropdown);

        m_autoSaveIntervalDropdown.onValueChanged.RemoveListener(SetAutoSaveInterval);
        m_autoSaveIntervalDropdown.ClearOptions();
        m_autoSaveIntervalDropdown.AddOptions(AutoSaveIntervalsSettings.autoSaveIntervals);
        // The stored number is turned into text to find its slot; for example, the default 15
        // becomes "15", which is index 3. A value not in the list gives -1.
        m_autoSaveIntervalDropdown.SetValueWithoutNotify(AutoSaveIntervalsSettings.autoSaveIntervals.IndexOf(AutoSaveIntervalsSettings.currentInterval.ToString()));
        m_autoSaveIntervalDropdown.onValueChanged.AddListener(SetAutoSaveInterval);

        m_maxAutoSavesDropdown.onValueChanged.RemoveListener(SetMaxAutoSaves);
        m_maxAutoSavesDropdown.ClearOptions();
        m_maxAutoSavesDropdown.AddOptions(MaxAutoSavesSettings.maxAutoSavesOptions);
        // The default amount of 5 becomes "5", which is index 4 in the options list.
        m_maxAutoSavesDropdown.SetValueWithoutNotify(MaxAutoSavesSettings.maxAutoSavesOptions.IndexOf(MaxAutoSavesSettings.currentAmount.ToString()));
        m_maxAutoSavesDropdown.onValueChanged.AddListener(SetMaxAutoSaves);

        m_showFPSToggle.onValueChanged.RemoveListener(SetFPSVisibility);
        // isOn is assigned while the listener is detached because the assignment fires
        // onValueChanged.
        m_showFPSToggle.isOn = FPSSettings.active;
        m_showFPSToggle.onValueChanged.AddListener(SetFPSVisibility);

        m_allowScreenMovementToggle.onValueChanged.RemoveListener(SetScreenEdgeMovement);
        m_allowScreenMovementToggle.isOn = ScreenEdgeMovementSettings.active;
        m_allowScreenMovementToggle.onValueChanged.AddListener(SetScreenEdgeMovement);

        m_invertMouseXToggle.onValueChanged.RemoveListener(SetMouseXInverse);
        m_invertMouseXToggle.isOn = MouseXInverseSettings.active;
        m_invertMouseXToggle.onValueChanged.AddListener(SetMouseXInverse);
        m_invertMouseYToggle.onValueChanged.RemoveListener(SetMouseYInverse);
        m_invertMouseYToggle.isOn = MouseYInverseSettings.active;
        m_invertMouseYToggle.onValueChanged.AddListener(SetMouseYInverse);
        m_invertZoomToggle.onValueChanged.RemoveListener(SetZoomInverse);
        m_invertZoomToggle.isOn = CameraZoomInverseSettings.active;
        m_invertZoomToggle.onValueChanged.AddListener(SetZoomInverse);
    }

    //Set the language selected in the dropdown
    public void SetLanguage(int languageIndex)
    {
        // The option's text is passed on, not its index, so the dropdown entries must be the names
        // LocalizationManager returned.
        DependencyResolver.Get<LocalizationManager>().SetCurrentLocalization(m_languageDropdown.options[languageIndex].text);
        needRestartCallback?.Invoke();
    }

    public void SetScreenEdgeMovement(bool value)
    {
        ScreenEdgeMovementSettings.Set(value);
    }

    public void SetFPSVisibility(bool value)
    {
        FPSSettings.Set(value);
    }

    public void SetAutoSaveInterval(int intervalIndex)
    {
        // The dropdown index is mapped back through the same list; for example, index 2 gives "10"
        // and then 10.
        AutoSaveIntervalsSettings.Set(System.Convert.ToInt32(AutoSaveIntervalsSettings.autoSaveIntervals[intervalIndex]));
    }

    public void SetMaxAutoSaves(int maxAutoSaves)
    {
        // The parameter is a dropdown index, not a count; for example, index 5 gives "10" and then
        // 10.
        MaxAutoSavesSettings.Set(System.Convert.ToInt32(MaxAutoSavesSettings.maxAutoSavesOptions[maxAutoSaves]));
    }

    public void SetMouseXInverse(bool inverse)
    {
        MouseXInverseSettings.Set(inverse);
    }

    public void SetMouseYInverse(bool inverse)
    {
        MouseYInverseSettings.Set(inverse);
    }

    public void SetZoomInverse(bool inverse)
    {
        CameraZoomInverseSettings.Set(inverse);
    }

    public void ResetControlHelpersPanels()
    {
        // Deletes the suppression flags of the listed helpers so that they appear again.
        InfoHelpersSettings.ResetAll();
    }
}
