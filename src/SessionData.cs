/*
 * Serializable record of a process id, timeout and requested amount, each set once by the
 * constructor.
 */
using System;

[Serializable]
public class SessionData
{
    public readonly ulong processId;
    public readonly int timeout;
    public readonly int requestedAmount;

    public SessionData(ulong workId, int timeout, int requestedAmount)
    {
        processId = workId;
        this.timeout = timeout;
        this.requestedAmount = requestedAmount;
    }
}
