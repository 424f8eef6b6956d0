/*
 * Shows an agreement window on launches where the PlayerPrefs key is absent and fills its title
 * and description from the global settings. The next button saves the key and hides the window if
 * the toggle is on, and quits the application otherwise. ToggleValueChanged relabels that button
 * between next and exit.
 */
using DrateLix;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.SceneManagement;

/// <summary>
/// Shows the agreement window until it has been accepted on the first launch of the game
/// </summary>
public class AgreementWindow : MonoBehaviour
{
    /// <summary>
    /// Only the key's presence is checked in Awake; the stored value is never read.
    /// </summary>
    public static readonly string key = "Agreement";

    [SerializeField] private TMP_Text m_title;
    [SerializeField] private TMP_Text m_description;
    [SerializeField] private TMP_Text m_buttonText;
    [SerializeField] private Toggle m_toggle;
    [SerializeField] private Button m_nextButton;
    [SerializeField] private GameObject m_window;
    [SerializeField] private GameObject m_bg;
    
    private void Awake()
    {
        // If the agreement was accepted, this returns before the listener is added, so OnNext
        // cannot run on later launches.
        if ( PlayerPrefs.HasKey(key) )
            return;
        
        m_window.SetActive(true);
        m_bg.SetActive(true);

        m_nextButton.onClick.AddListener(OnNext);

        var globalSettingsManager = new GlobalSettingsManager(SettingsProvider.GlobalSettings);

        m_title.text = globalSettingsManager.agreementWindowTitle;
        m_description.text = globalSettingsManager.agreementWindowDescription;
    }

    private void OnDestroy()
    {
        m_nextButton.onClick.RemoveListener(OnNext);
    }

    private void OnNext()
    {
        if (m_toggle.isOn)
        {
            // This runs only inside the isOn branch, so the stored value is always 1.
            PlayerPrefs.SetInt(key, m_toggle.isOn ? 1 : 0);
            PlayerPrefs.Save();
            
            m_window.SetActive(false);
            m_bg.SetActive(false);
        }
        else
        {
            Application.Quit();
        }
    }

    public void ToggleValueChanged(bool value)
    {
        m_buttonText.text = value ? LocalizationManager.GetLocalized("NEXT_BUTTON_STRING") : LocalizationManager.GetLocalized("EXIT_BUTTON_STRING");
    }
}
