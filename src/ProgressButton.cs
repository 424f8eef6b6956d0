/*
 * Drives a progress-bar button. SetupState either fills an image and formats a label from a
 * progress and total pair, or shows a localized no-progress state, and keeps the tooltip text in
 * step either way. Clicks reach whatever listeners were added through AddListener.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

public class ProgressButton : MonoBehaviour
{
    [SerializeField] private Button m_openResearchButton;
    [SerializeField] private Image m_progress;
    [SerializeField] private TMP_Text m_progressText;
    [SerializeField] private Color m_progressColor = Color.white;
    [SerializeField] private Color m_noProgressColor = Color.white;
    [SerializeField] private ButtonTooltipDescription m_description;

    [SerializeField] [Tooltip("use K,M postfix ")]
    private bool m_usePostfix;

    [SerializeField] [Tooltip("{0} progress {1} total {2} percentage")]
    private string m_format = "{2}%";

    string m_defaultMessage;
    /// <summary>
    /// Localizes the tooltip's enabledDescription the first time it is read and returns that stored
    /// result on every later call.
    /// </summary>
    string defaultMessage => m_defaultMessage ?? (m_defaultMessage = LocalizationManager.GetLocalized(m_description.enabledDescription));

    public void AddListener(UnityAction onResearchClicked)
    {
        m_openResearchButton.onClick.AddListener(onResearchClicked);
    }

    public void SetupState(float? progress, float? total, string helper = null)
    {
        // Reading the property here captures the tooltip's initial enabledDescription before the
        // assignments below overwrite it. Without this, the cache could be filled from text that
        // this method had already written.
        _ = defaultMessage;
        if (progress.HasValue && total.HasValue)
        {
            m_progress.color = m_progressColor;
            // A zero total gives 0 instead of dividing. For example, progress 50 and total 200
            // give 0.25, a quarter-filled bar, and the default format then shows 25%.
            float percentage = total.Value == 0 ? 0 : progress.Value / total.Value;
            m_progress.fillAmount = percentage;
            string progressText = m_usePostfix ? StringFormatHelper.ToKMB(progress.Value) : progress.Value.ToString();
            string totalText = m_usePostfix ? StringFormatHelper.ToKMB(total.Value) : total.Value.ToString();
            m_progressText.text = string.Format(m_format, progressText, totalText, percentage * 100);
            // A supplied helper replaces the tooltip for this call only; passing null brings back
            // the cached default.
            m_description.enabledDescription = helper ?? defaultMessage;
            m_description.disabledDescription = helper ?? defaultMessage;
        }
        else
        {
            m_progress.fillAmount = 1f;
            m_progressText.text = LocalizationManager.GetLocalized("NONE_PROGRESS_TEXT");
            m_progress.color = m_noProgressColor;
            m_description.enabledDescription = defaultMessage;
            m_description.disabledDescription = defaultMessage;
        }
    }

    public void SetupNightTime()
    {
        m_progressText.text = LocalizationManager.GetLocalized("NewCanvas_NightHelper_Title_Text");
    }
}
