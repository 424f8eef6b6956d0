/*
 * Shows one task's caption, completion checkbox, progress count and an optional tutorial button.
 * It redraws whenever the task reports an update through the listener interface.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using DrateLix;
using DrateLix.Utilities;

public class SubTaskView : MonoBehaviour, ITaskListener {
    [SerializeField]
    Button m_tutorialButton;

    [SerializeField]
    TextMeshProUGUI m_caption;

    [SerializeField]
    TaskCheckBox m_сheckbox;

    [SerializeField]
    TextMeshProUGUI m_progressLabel;

    public ITask task;

    void Awake () {
        m_tutorialButton.onClick.AddListener (OnTutorialButton);
    }

    /// <summary>
    /// Opens the tutorial window at the task's link; Setup shows the button only when that link is
    /// non-empty.
    /// </summary>
    void OnTutorialButton() {
        UIController uiController = DependencyResolver.Get<UIController>(true);
        TutorialWindow tutorialWindow = uiController.windowManager.OpenWindow<TutorialWindow>( "TutorialWindow" );
        tutorialWindow.GotoLabel(task.tutorialLink);
    }

    /// <summary>
    /// The old task must be unsubscribed before UpdateView replaces the task field, because
    /// Unsubscribe acts on that field.
    /// </summary>
    public void Setup (Task subTask) {
        if (task != null) {
            Unsubscribe ();
        }

        m_tutorialButton.gameObject.SetActive(!string.IsNullOrEmpty(subTask.tutorialLink));
        UpdateView (subTask);

        Subscribe ();
    }

    void UpdateView (ITask task) {
        this.task = task;

        m_caption.text = task.description;

        // Toggles only the strikethrough flag and keeps the other font styles.
        if (task.IsCompleted) {
            m_caption.fontStyle |= FontStyles.Strikethrough;
        } else {
            m_caption.fontStyle &= ~FontStyles.Strikethrough;
        }

        m_сheckbox.active = task.IsCompleted;

        // Progress past the goal is shown capped, so 7 of 5 reads 5/5.
        var progress = Mathf.Min (task.progress, task.totalProgress);
        m_progressLabel.text = string.Format ("{0}/{1}", Mathf.RoundToInt (progress), task.totalProgress);
    }

    void Subscribe () {
        task.AddListener (this);
    }

    void Unsubscribe () {
        task.RemoveListener (this);
    }

    public void TaskUpdated (ITask task) {
        UpdateView (task);
    }

    public void PrepareToDestroy () {
        Unsubscribe ();
    }
}
