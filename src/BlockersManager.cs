/*
 * Issues blockers with increasing ids and keeps the pending ones in a table keyed by id. It
 * resolves them to Finished, Cancelled or Revoked, notifying through StatusChangedEvent and
 * dropping them from the table. The constructor stores itself in static fields on four blocker
 * classes, so the most recently constructed manager is the one those classes reach. Saving
 * captures the id counter and the table, and loading puts both back.
 */
using System;
using System.Collections.Generic;
using DrateLix.Requests;

public class BlockersManager : ISavable
{
    [Serializable]
    private class BlockerManagerEntity : GlobalEntity
    {
        private Dictionary<ulong, Blocker> m_blockers;
        private ulong m_lastBlockerId;

        public BlockerManagerEntity(BlockersManager target)
        {
            m_lastBlockerId = target.m_lastBlockerId;
            // Holds a reference to the manager's live dictionary, not a snapshot of it.
            m_blockers = target.m_blockersById;
        }

        public void ApplyTo(BlockersManager target)
        {
            target.m_lastBlockerId = m_lastBlockerId;
            target.m_blockersById = new Dictionary<ulong, Blocker>();
            // Adopts the saved dictionary only when its runtime type is exactly Dictionary<ulong,
            // Blocker>. Otherwise the manager starts with an empty table.
            if (m_blockers.GetType() == typeof(Dictionary<ulong, Blocker>))
            {
                target.m_blockersById = m_blockers;
                return;
            }
            target.m_blockersById = new Dictionary<ulong, Blocker>();
        }
    }

    private ulong m_lastBlockerId;

    private Dictionary<ulong, Blocker> m_blockersById = new Dictionary<ulong, Blocker>();

    public BlockersManager(string savableName = "BlockersManager")
    {
        this.savableName = savableName;
        CounterBlocker.m_blockersManager = this;
        CompositeBlocker.m_blockersManager = this;
        Blocker.m_blockersManager = this;
        TimeBlocker.m_blockersManager = this;
    }

    public bool Contains(Blocker blocker)
    {
        return m_blockersById.ContainsKey(blocker.id);
    }

    public void Complete(Blocker blocker)
    {
        ChangeState(blocker, Blocker.State.Finished);
    }

    public void Cancel(Blocker blocker)
    {
        ChangeState(blocker, Blocker.State.Cancelled);
    }

    public void Revoke(Blocker blocker)
    {
        ChangeState(blocker, Blocker.State.Revoked);
    }

    public void CompleteById(ulong blockerId)
    {
        FindAndChangeState(blockerId, Blocker.State.Finished);
    }

    public void CancelById(ulong blockerId)
    {
        FindAndChangeState(blockerId, Blocker.State.Cancelled);
    }

    public void RevokeById(ulong blockerId)
    {
        FindAndChangeState(blockerId, Blocker.State.Revoked);
    }

    /// <summary>
    /// An id that is not pending is ignored silently.
    /// </summary>
    private void FindAndChangeState(ulong blockerId, Blocker.State newState)
    {
        if (m_blockersById.TryGetValue(blockerId, out var blocker))
        {
            ChangeState(blocker, newState);
        }
    }

    private void ChangeState(Blocker blocker, Blocker.State newState)
    {
        // The state is set before the event, so handlers see the new state. The blocker is removed
        // after the event, so Contains still finds it during handlers.
        blocker.state = newState;
        blocker.StatusChangedEvent?.Invoke(blocker, newState);
        m_blockersById.Remove(blocker.id);
    }

    public Blocker CreateBlocker(string info = "")
    {
        var blocker = Blocker.HiddenCreate();
        blocker.info = info;
        // Pre-increment means the first blocker gets id 1 while the counter starts at 0, and ids
        // are never reused within a session.
        ++m_lastBlockerId;
        blocker.id = m_lastBlockerId;
        m_blockersById.Add(blocker.id, blocker);
        return blocker;
    }

    /// <summary>
    /// This blocker takes no id from the counter and is never added to the table, so the by-id
    /// methods and Contains will not find it.
    /// </summary>
    public Blocker CreateCompletedBlocker()
    {
        var blocker = Blocker.HiddenCreate();
        blocker.state = Blocker.State.Finished;
        return blocker;
    }

    public void RemoveById(ulong blockerId)
    {
        m_blockersById.Remove(blockerId);
    }

    public bool TryGet(ulong entityId, out Blocker blocker)
    {
        return m_blockersById.TryGetValue(entityId, out blocker);
    }

    public Blocker Get(ulong entityId)
    {
        // Throws KeyNotFoundException for an id that is not pending.
        return m_blockersById[entityId];
    }

    #region ISavable
    public string savableName { get; }

    public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;

    public void Create()
    {
        // Only the table is emptied. The id counter keeps its value.
        m_blockersById.Clear();
    }

    /// <summary>
    /// Replaces the counter and the table with the saved ones.
    /// </summary>
    public void Load(GlobalEntity savedEntity)
    {
        (savedEntity as BlockerManagerEntity).ApplyTo(this);
    }
    public void Loaded(GlobalEntity savedEntity)
    {
    }

    public GlobalEntity Save()
    {
        return new BlockerManagerEntity(this);
    }
    #endregion
}
