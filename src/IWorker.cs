/*
 * A worker has an occupied flag, occupation info and a settable Freed callback, while its
 * listeners expose a weight and receive the job type and the freed worker.
 */
using System;

public interface IWorker
{
    bool occupied { get; set; }
    string occupationInfo { get; set; }
    Action<IWorker> Freed { get; set; }
}

public interface IWorkerListener
{
    void WorkerHasFreed(JobType workType, IWorker worker);
    float weight
    {
        get;
    }
}
