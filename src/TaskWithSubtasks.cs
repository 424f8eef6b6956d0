/*
 * A composite task whose progress comes from groups of subtasks. The groups are built lazily from
 * settings.taskGroups by looking up each id in QuestManager.tasks, and this task listens to every
 * subtask so that TaskUpdated recounts completion whenever one reports. With one group, the goal
 * is the group's size and progress is its completed count. With several groups, the goal is 1 and
 * progress becomes 1 once any single group is fully complete. Activate, Deactivate and Loaded pass
 * through to every subtask; PrepareToDestroy does so only while active.
 */
using System.Collections.Generic;
using DrateLix.Utilities;
using UnityEngine;


public class TaskWithSubtasks : Task, ITaskListener
{
    List<List<Task>> m_taskGroups;
    public override List<List<Task>> taskGroups
    {
        get
        {
            if (m_taskGroups == null)
            {
                // The groups are cached after the first build, so later changes to
                // settings.taskGroups are not picked up.
                m_taskGroups = GetSubtasks();
            }
            return m_taskGroups;
        }
    }

    private List<List<Task>> GetSubtasks()
    {
        var manager = DependencyResolver.Get<QuestManager>();
        var subtasks = new List<List<Task>>(settings.taskGroups.Count);
        for (var groupIndex = 0; groupIndex < settings.taskGroups.Count; groupIndex++)
        {
            var group = settings.taskGroups[groupIndex];
            var taskGroup = new List<Task>(group.Count);
            for (var i = 0; i < group.Count; i++)
            {
                var taskId = group[i];
                taskGroup.Add(manager.tasks[taskId]);
            }
            subtasks.Add(taskGroup);
        }

        return subtasks;
    }

    public override void Activate()
    {
        // Only a task in state Unknown is initialised here; a task in any other state keeps its
        // stored progress, state and goal.
        if (m_entity.state == State.Unknown)
        {
            m_entity.progress = 0;
            m_entity.state = State.Started;
            //for 1 group == progress increment, for multi-group == completed task groups
            m_entity.goal = taskGroups.Count == 1 ? taskGroups[0].Count : 1;
        }

        // A completed task does not listen to its subtasks, but the loop below still activates the
        // subtasks in every case.
        if (m_entity.state != State.Completed)
        {
            Subscribe();
        }

        for (var groupIndex = 0; groupIndex < taskGroups.Count; groupIndex++)
        {
            var group = taskGroups[groupIndex];
            for (var i = 0; i < group.Count; i++)
            {
                var subtask = group[i];
                subtask.Activate();
            }
        }
    }

    protected override void Subscribe()
    {
        for (var groupIndex = 0; groupIndex < taskGroups.Count; groupIndex++)
        {
            var group = taskGroups[groupIndex];
            for (var i = 0; i < group.Count; i++)
            {
                var subtask = group[i];
                subtask.AddListener(this);
            }
        }
    }

    public override void Deactivate()
    {
        base.Deactivate();

        for (var groupIndex = 0; groupIndex < taskGroups.Count; groupIndex++)
        {
            var group = taskGroups[groupIndex];
            for (var i = 0; i < group.Count; i++)
            {
                var subtask = group[i];
                subtask.Deactivate();
            }
        }
    }

    public override void Loaded()
    {
        base.Loaded();

        for (var groupIndex = 0; groupIndex < taskGroups.Count; groupIndex++)
        {
            var group = taskGroups[groupIndex];
            for (var i = 0; i < group.Count; i++)
            {
                var subtask = group[i];
                subtask.Loaded();
            }
        }
    }

    public override void PrepareToDestroy()
    {
        // Listeners and subtasks are torn down only while this task is active; otherwise nothing
        // happens.
        if (IsActive)
        {
            Unsubscribe();

            for (var groupIndex = 0; groupIndex < taskGroups.Count; groupIndex++)
            {
                var group = taskGroups[groupIndex];
                for (var i = 0; i < group.Count; i++)
                {
                    var subtask = group[i];
                    subtask.PrepareToDestroy();
                }
            }
        }
    }

    protected override void Unsubscribe()
    {
        for (var groupIndex = 0; groupIndex < taskGroups.Count; groupIndex++)
        {
            var group = taskGroups[groupIndex];
            for (var i = 0; i < group.Count; i++)
            {
                var subtask = group[i];
                subtask.RemoveListener(this);
            }
        }
    }

    protected override float GetUpdatedProgress()
    {
        return 0;
    }

    public void TaskUpdated(ITask updatedTask)
    {
        //set goal = gropus list for 1 group == task count | for multi-group == group count
        //update progress = gropus list for 1 group == completed task count | for multi-group == completed group count
        bool allCompleted = false;
        int completedTasks = 0;
        // Groups are scanned in order and the loop stops at the first fully complete group, so
        // completedTasks holds the count of the last group examined.
        for (var groupIndex = 0; !allCompleted && groupIndex < taskGroups.Count; groupIndex++)
        {
            var group = taskGroups[groupIndex];
            completedTasks = 0;
            for (var i = 0; i < group.Count; i++)
            {
                var subtask = group[i];

                if (subtask.IsCompleted)
                {
                    completedTasks++;
                }
            }

            // An empty group also passes this check, because 0 completed equals its count of 0.
            if (completedTasks == group.Count)
            {
                allCompleted = true;
            }
        }

        // For example, one group of 4 with 3 done gives 3. With two groups, if only the second is
        // fully done progress is 1, and if neither is done it is 0.
        progress = taskGroups.Count == 1 ? completedTasks : allCompleted ? 1 : 0;
    }
}
