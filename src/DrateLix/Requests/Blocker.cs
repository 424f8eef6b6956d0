/*
 * A single waitable condition with an id, priority, description and a State. A new blocker starts
 * in Waiting, the enum's default, and can move to Finished, Cancelled or Revoked. HiddenCreate is
 * the only way to build one, and Complete, Cancel and Revoke all go through the static
 * BlockersManager, which must be assigned before any of them is called. StatusChangedEvent is not
 * serialized, so listeners must subscribe again after loading.
 */
using UnityEngine;

namespace DrateLix.Requests
{
    [System.Serializable]
    public sealed class Blocker
    {
        public delegate void BlockerStatusChangedDelegate(Blocker blocker, State newState);
        [System.NonSerialized] public BlockerStatusChangedDelegate StatusChangedEvent;
        public ulong id;
        public int priority;
        public State state;
        public string info;

        [System.NonSerialized] public static BlockersManager m_blockersManager;

        private Blocker()
        {
        }

        public static Blocker HiddenCreate()
        {
            return new Blocker();
        }

        public void Complete()
        {
            m_blockersManager.Complete(this);
        }
        
        public void Cancel()
        {
            m_blockersManager.Cancel(this);
        }

        public void Revoke()
        {
            m_blockersManager.Revoke(this);
        }

        public enum State
        {
            Waiting,
            Finished,
            Cancelled,
            Revoked
        }

        /// <summary>
        /// Revoked counts as completed, so anything waiting on a revoked blocker treats it as done
        /// rather than cancelled.
        /// </summary>
        public bool completed
        {
            get { return state == State.Finished || state == State.Revoked; }
        }
        
        public bool cancelled
        {
            get { return state == State.Cancelled; }
        }

        public override string ToString()
        {
            return $"{info} state = {state} completed = {completed}";
        }
    }
}
