/*
 * Indexes workers and listeners into one WorkerGroup per JobType, creating a group the first time
 * AddExecutor or AddListener mentions that type. The queries return a group's executors,
 * optionally filtered. NewGame and PrepareToLoadGame clear every group, and the save and load
 * hooks store nothing, so all registrations have to be made again at runtime.
 */
using System.Collections.Generic;
using System.Linq;
using DrateLix.Utilities;

public class WorkersManager : ISaveData
{
    public void AddExecutor(IWorker worker, List<JobType> subscribedRequestsType)
    {
        // A worker subscribed to several job types joins one group per type.
        foreach (var type in subscribedRequestsType)
        {
            if (!m_workerGroup.TryGetValue(type, out var group))
            {
                group = new WorkerGroup(type);
                m_workerGroup.Add(type, group);
            }

            group.AddWorker(worker);
        }
    }

    public void RemoveExecutor(IWorker worker, List<JobType> subscribedRequestsType)
    {
        foreach (var type in subscribedRequestsType)
        {
            if (m_workerGroup.TryGetValue(type, out var group))
            {
                group.RemoveWorker(worker);
            }
            else
            {
                // A missing type is logged, and the loop still goes on to the remaining types.
                UnityEngine.Debug.LogError("trying to delete something that hasn't been added");
            }
        }
    }

    public void AddListener(JobType type, IWorkerListener listener)
    {
        if (!m_workerGroup.TryGetValue(type, out var group))
        {
            group = new WorkerGroup(type);
            m_workerGroup.Add(type, group);
        }

        group.AddListener(listener);
    }

    public void RemoveListener(JobType type, IWorkerListener listener, bool strict = true)
    {
        if (m_workerGroup.TryGetValue(type, out var group))
        {
            group.RemoveListener(listener);
        }
        else
        {
            // With strict set to false, a missing group is ignored without logging.
            if (strict)
                UnityEngine.Debug.LogError("trying to delete something that hasn't been added");
        }
    }

    public List<IWorker> GetAvailableExecutors(JobType jobType, System.Func<IWorker, bool> filter)
    {
        // The same emptyList instance is returned for every job type without a group, so anything
        // added to it appears in later empty results.
        List<IWorker> result = emptyList;

        if (m_workerGroup.TryGetValue(jobType, out var group))
        {
            // Where plus ToList builds a new list on every call. A filter that rejects everyone
            // gives an empty list, not null.
            result = group.GetExecutors().Where(filter).ToList();
        }

        return result;
    }

    public List<IWorker> GetAvailableExecutors(JobType jobType, UnityEngine.GameObject relatedObject = null)
    {
        throw null;
    }

    public List<IWorker> GetExecutors(JobType requestType)
    {
        List<IWorker> result = emptyList;

        if (m_workerGroup.TryGetValue(requestType, out var group))
        {
            result = group.GetExecutors();
        }

        return result;
    }

    public void NewGame(GameSetup gameSetup)
    {
        // A new game drops every group, and with it every worker and listener.
        m_workerGroup.Clear();
    }

    public void SaveGame(SaveData saveData)
    {
    }

    public void PrepareToLoadGame()
    {
        m_workerGroup.Clear();
    }

    public void LoadGame(SaveData saveData)
    {
    }

    public void Loaded(SaveData saveData)
    {
    }

    public void NewGameLoaded(GameSetup gameSetup)
    {
    }

    private Dictionary<JobType, WorkerGroup> m_workerGroup = new Dictionary<JobType, WorkerGroup>();
    private List<IWorker> emptyList = new List<IWorker>();
}
