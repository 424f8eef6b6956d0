/*
 * Builds one SubTaskView per task of a group under its own transform and keeps them for teardown;
 * the OR label container is hidden when needORLabel is false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SubTaskGroup : MonoBehaviour {  
    [SerializeField]
    SubTaskView m_subTaskViewPrefab;

    [SerializeField]
    RectTransform m_orContainer;

    public Action<SubTaskGroup> GroupCompletedEvent;

    List<SubTaskView> m_subTasks = new List<SubTaskView>();

    public void Setup(List<Task> subTasks, bool needORLabel) {
        for (int i = 0; i < subTasks.Count; ++i) {
            var subTask = subTasks [i];

            var subTaskView = Instantiate<SubTaskView> (m_subTaskViewPrefab, this.transform);
            subTaskView.Setup (subTask);
            Add (subTaskView);
        }

        if (!needORLabel) {
            m_orContainer.gameObject.SetActive (false);
        }
    }


    void Add (SubTaskView subTask) {
        m_subTasks.Add (subTask);
    }

    void Remove (SubTaskView subTask) {
        m_subTasks.Remove (subTask);
    }

    void Clear () {
        m_subTasks.Clear ();
    }

    /// <summary>
    /// Unsubscribes each view from its task, then clears the list; the view objects are not
    /// destroyed here.
    /// </summary>
    public void PrepareToDestroy () {
        for (int i = 0; i < m_subTasks.Count; i++) {
            m_subTasks [i].PrepareToDestroy ();
        }
        Clear ();
    }
}
