/*
 * Groups the workers of one job type and offers each free worker to registered listeners. A worker
 * is offered when it is added and again whenever it raises Freed. Listeners are tried in ascending
 * weight until the worker is no longer free.
 */
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods;

public class WorkerGroup
{
    List<IWorker> m_workers = new List<IWorker>();
    System.Collections.Generic.List<IWorkerListener> m_listeners = new System.Collections.Generic.List<IWorkerListener>();
    JobType m_workType;

    public WorkerGroup(JobType workType)
    {
        m_workType = workType;
    }


    public void AddWorker(IWorker worker)
    {
        worker.Freed += NotifyAboutFreeWorker;
        m_workers.Add(worker);

        // A worker that is free when added is offered straight away rather than waiting for its
        // first Freed.
        NotifyAboutFreeWorker(worker);
    }

    void NotifyAboutFreeWorker(IWorker worker)
    {
        // The ordered copy lets listeners be added or removed during notification without
        // disturbing the loop.
        foreach (var listener in m_listeners.OrderBy(l => l.weight).ToList()) {
            if (worker.isFree() == false) {
                break;
            }

            listener.WorkerHasFreed(m_workType, worker);
        }
    }

    public void AddListener(IWorkerListener listener)
    {
        if (!m_listeners.Contains(listener)) {
            m_listeners.Add(listener);
        }
    }

    public List<IWorker> GetExecutors()
    {
        // Returns the internal list itself, not a copy.
        return m_workers;
    }


    public void RemoveWorker(IWorker worker)
    {
        m_workers.Remove(worker);
        worker.Freed -= NotifyAboutFreeWorker;
    }

    public void RemoveListener(IWorkerListener listener)
    {
        m_listeners.Remove(listener);
    }
}
