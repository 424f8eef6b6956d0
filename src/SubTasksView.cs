/*
 * Lays out a task's sub-task groups, one SubTaskGroup per group.
 */
using System.Collections.Generic;
using UnityEngine;

public class SubTasksView : MonoBehaviour {
    public enum Type {
        Regular,
        Optional
    }

    [HideInInspector]
    public Type type;

    [SerializeField]
    SubTaskGroup m_subTaskGroupPrefab;

    List<SubTaskGroup> m_groups = new List<SubTaskGroup> ();

    void Awake () {
    }

    /// <summary>
    /// Casts to Task to reach its groups and activates the object only when there is at least one
    /// group. Every group but the last shows the OR label, so three groups put labels on the first
    /// two.
    /// </summary>
    public void Setup (ITask iTask) {
        var task = iTask as Task;

        if (task.taskGroups.Count > 0) {
            gameObject.SetActive (true);

            for (int i = 0; i < task.taskGroups.Count; i++) {
                var taskGroup = task.taskGroups [i];

                var subTaskGroup = Instantiate<SubTaskGroup> (m_subTaskGroupPrefab, this.transform);
                subTaskGroup.Setup (taskGroup, i < task.taskGroups.Count - 1);
                m_groups.Add (subTaskGroup);
            }
        }
    }

    /// <summary>
    /// Lets each group unsubscribe its views from their tasks.
    /// </summary>
    public void PrepareToDestroy () {
        for (int i = 0; i < m_groups.Count; i++) {
            m_groups [i].PrepareToDestroy ();
        }
    }

}
