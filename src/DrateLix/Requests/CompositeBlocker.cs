/*
 * Combines several blockers into one result blocker. The result completes when any member
 * finishes, or once every member has been cancelled or revoked. The constructor keeps only
 * non-null members still in Waiting, hooks OnComplete to each one, and gets either a waiting
 * result or an already completed one from the shared BlockersManager. OnDeserealized hooks the
 * members again after loading, because handlers are not serialized.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.Text;
using System.Runtime.Serialization;

namespace DrateLix.Requests
{
    /// <summary>
    /// This request is completed when at least one blocker is completed
    /// </summary>
    [Serializable]
    public sealed class CompositeBlocker
    {
        public Blocker result;

        public List<Blocker> blockers;

        [NonSerialized] public static BlockersManager m_blockersManager;

        public CompositeBlocker(params Blocker[] blockers)
        {
            var sb = new StringBuilder();
            this.blockers = new List<Blocker>();
            foreach (var blocker in blockers)
            {
                // Finished and Revoked members count as completed, so only members still in
                // Waiting are kept and watched.
                if (blocker != null && !blocker.completed && !blocker.cancelled)
                {
                    this.blockers.Add(blocker);
                    blocker.StatusChangedEvent += OnComplete;
                }

                if (blocker != null && string.IsNullOrEmpty(blocker.info))
                {
                    if (sb.Length > 0)
                    {
                        sb.AppendFormat(" or {0}", blocker.info);
                    }
                    else
                    {
                        sb.Append(" or unknown");
                    }
                }
            }
            
            // When no member qualifies, for example when all are null or already done, the result
            // is created completed, so waiting on it never blocks.
            if (this.blockers.Count > 0)
            {
                result = m_blockersManager.CreateBlocker(sb.ToString());
            }
            else
            {
                result = m_blockersManager.CreateCompletedBlocker();
            }
        }

        /// <summary>
        /// Appends without checking the new blocker's state, extends the result's description with
        /// " or " and its info, and returns this so calls can be chained.
        /// </summary>
        public CompositeBlocker Add(Blocker blocker)
        {
            result.info = result.info + " or " + blocker.info;
            blockers.Add(blocker);
            blocker.StatusChangedEvent += OnComplete;
            return this;
        }

        [OnDeserialized]
        internal void OnDeserealized(StreamingContext context)
        {
            blockers.ForEach((x) => { x.StatusChangedEvent += OnComplete; });
        }

        /// <summary>
        /// Waiting reports are ignored. A Finished report from any member detaches from every
        /// member and completes the result. A Cancelled or Revoked member is only dropped: with
        /// three members of which two are cancelled, the result keeps waiting on the third. When
        /// the last one is dropped, the result is completed, not cancelled.
        /// </summary>
        void OnComplete(Blocker blocker, Blocker.State newState)
        {
            switch (newState)
            {
                case Blocker.State.Finished:
                    Debug.Log("composite finished");
                    blockers.ForEach((x) => { x.StatusChangedEvent -= OnComplete; });
                    m_blockersManager.Complete(result);
                    break;
                case Blocker.State.Cancelled:
                    blocker.StatusChangedEvent -= OnComplete;
                    blockers.Remove(blocker);
                    if (blockers.Count == 0)
                    {
                        m_blockersManager.Complete(result);
                    }

                    break;
                case Blocker.State.Revoked:
                    blocker.StatusChangedEvent -= OnComplete;
                    blockers.Remove(blocker);
                    if (blockers.Count == 0)
                    {
                        m_blockersManager.Complete(result);
                    }

                    break;
            }
        }
    }
}
