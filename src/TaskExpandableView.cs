/*
 * Expanded task panel with the long description and the task's sub-task groups. Calling Setup
 * again adds another set of groups, while UpdateView only refreshes the text.
 */
using UnityEngine;
using TMPro;

public class TaskExpandableView : MonoBehaviour {


    [SerializeField]
    TextMeshProUGUI m_description;

    [SerializeField]
    SubTasksView m_subTasksView;


    public void UpdateView(ITask task) {
        m_description.text = task.longDescription;
    }

    public void Setup (ITask task) {
        UpdateView (task);
        m_subTasksView.Setup( task );
    }

    public void PrepareToDestroy () {
    }
}
