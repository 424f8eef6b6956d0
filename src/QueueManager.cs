/*
 * Keeps the list of live queues, finds one by its saved entity id, and rebuilds every queue's
 * slots and occupants when the terminal changes. Queues add and remove themselves through AddQueue
 * and RemoveQueue.
 */
using System.Collections.Generic;
using Pathfinding;
using DrateLix.Utilities;

public class QueueManager
{
    private List<IQueue> m_queues = new List<IQueue>();

    public void AddQueue(IQueue queue)
    {
        m_queues.Add(queue);
    }

    public void RemoveQueue(IQueue queue)
    {
        m_queues.Remove(queue);
    }

    public Queue GetQueueWithId(ulong id)
    {
        return m_queues.Find((x) =>
        {
            var q = x as Queue;
            // Only Queue instances can match; other IQueue implementations are skipped.
            return q != null && q.m_entity.id == id;
        }) as Queue;
    }

    public void RebuildQueues()
    {
        foreach (var queue in m_queues)
        {
            // Each queue regenerates its slots and re-sends its listeners their positions.
            queue.ResetPositionsAndMoveUsers();
        }
    }

    public void TerminalHasChanged()
    {
        RebuildQueues();
    }
}
