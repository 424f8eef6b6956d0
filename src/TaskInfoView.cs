/*
 * Displays one task's description, long description and progress. It listens to the task so each
 * TaskUpdated call refreshes the progress bar, the counter text and the done or in-progress icon.
 * Setup can be called again to switch tasks.
 */
using System;
using DrateLix.Utilities;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class TaskInfoView : MonoBehaviour, ITaskListener
{
    [SerializeField] private TextMeshProUGUI m_description;
    [SerializeField] private TextMeshProUGUI m_longDescription;
    [SerializeField] private Image m_progress;
    [SerializeField] private TextMeshProUGUI m_progressLabel;
    [SerializeField] private Image m_doneIcon;
    [SerializeField] private Image m_background;
    [SerializeField] private Sprite m_inProgress;
    [SerializeField] private Sprite m_done;

    private ITask m_task;

    public void Setup(ITask task, bool hasBackground)
    {
        // Detaches from the previous task first, so it stops updating this view.
        if (m_task != null)
        {
            Unsubscribe();
        }

        m_task = task;
        Subscribe();

        m_description.text = task.description;
        m_longDescription.text = task.longDescription;
        // The background image is optional; when none is assigned, the flag is ignored.
        if (m_background != null) m_background.enabled = hasBackground;
        UpdateProgress();
    }

    private void Subscribe()
    {
        m_task.AddListener(this);
    }

    private void Unsubscribe()
    {
        m_task?.RemoveListener(this);
    }

    public void TaskUpdated(ITask task)
    {
        UpdateProgress();
    }

    void UpdateProgress()
    {
        m_doneIcon.sprite = m_task.IsCompleted ? m_done : m_inProgress;
        // Progress is capped at the total. For example, 7 of 5 shows as 5/5 with a full bar.
        var cur = Math.Min(m_task.progress, m_task.totalProgress);
        m_progress.fillAmount = (float)cur / m_task.totalProgress;
        m_progressLabel.text = $"{Mathf.RoundToInt(cur)}/{m_task.totalProgress}";
    }

    private void OnDisable()
    {
        // Stops receiving task updates while the view is disabled.
        Unsubscribe();
    }
}
