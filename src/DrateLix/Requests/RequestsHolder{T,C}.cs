/*
 * Does the same pending-request bookkeeping as RequestsHolder<T>, but every check also receives a
 * context value of type C, given to AddRequest and to each UpdateRequests call. Requests are keyed
 * by blocker id, and a list keeps their insertion order. A met request leaves both collections and
 * its blocker is completed. FindAndRemoveRequest removes requests of a given type that match a
 * predicate and completes their blockers as if they were met. Load only restores the two
 * collections.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DrateLix.Requests
{
    public class RequestsHolder<T, C> : ISavable
    {
        public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;
        public string savableName => GetType().FullName;
        readonly BlockersManager m_blockersManager;
        readonly T m_parent;

        /// <summary>
        /// Both collections hold the same ids: the dictionary for lookup and the list for check
        /// order. UpdateRequests and FindAndRemoveRequest look up each listed id in the dictionary.
        /// </summary>
        Dictionary<ulong, IBlockerRequest<T, C>> m_requests = new Dictionary<ulong, IBlockerRequest<T, C>>();
        List<ulong> m_order = new List<ulong>();

        public RequestsHolder(T parent, BlockersManager blockersManager)
        {
            m_parent = parent;
            m_blockersManager = blockersManager;
        }

        /// <summary>
        /// Adds a blockerRequest to check.
        /// </summary>
        /// <returns>Trur if request was already completed, false otherwise</returns>
        public bool AddRequest(IBlockerRequest<T, C> request, C context, out Blocker blocker)
        {
            // The context is used only for this first check and is not stored; later checks use
            // the context passed to UpdateRequests.
            if (request.Check(m_parent, context))
            {
                blocker = null;
                return true;
            }
            else
            {
                blocker = m_blockersManager.CreateBlocker(request.GetBlockerDescription());
                blocker.StatusChangedEvent += OnBlockerStateChanged;
                // Dictionary.Add throws ArgumentException if this blocker id is already
                // registered.
                m_requests.Add(blocker.id, request);
                m_order.Add(blocker.id);
                return false;
            }
        }

        /// <summary>
        /// Removes the id from both collections, then deletes the blocker from the manager.
        /// </summary>
        public void RemoveRequest(ulong blockerId)
        {
            m_requests.Remove(blockerId);
            m_order.Remove(blockerId);
            m_blockersManager.RemoveById(blockerId);
        }

        public void UpdateRequests(C context)
        {
            // i advances only when a request stays, because RemoveAt shifts the next id into slot
            // i. Every check receives the same context value.
            int i = 0;
            while (i < m_order.Count)
            {
                var blockerId = m_order[i];
                var request = m_requests[blockerId];
                if (request.Check(m_parent, context))
                {
                    m_order.RemoveAt(i);
                    m_requests.Remove(blockerId);
                    if (m_blockersManager.TryGet(blockerId, out Blocker blocker))
                    {
                        // The handler is detached before Complete, so completing here does not
                        // reach OnBlockerStateChanged.
                        blocker.StatusChangedEvent -= OnBlockerStateChanged;
                        m_blockersManager.Complete(blocker);
                    }
                }
                else
                {
                    ++i;
                }
            }
        }

        void OnBlockerStateChanged(Blocker blocker, Blocker.State newState)
        {
            // Reacts to every reported state, not only Revoked, so finishing, cancelling or
            // revoking the blocker from outside drops its request.
            RemoveRequest(blocker.id);
        }

        /// <summary>
        /// Clears all pending requests to start from an empty state.
        /// </summary>
        public void Create()
        {
            m_order.Clear();
            m_requests.Clear();
        }

        public GlobalEntity Save()
        {
            return new RequestsHolderEntity(this);
        }

        public void Load(GlobalEntity savedEntity)
        {
            (savedEntity as RequestsHolderEntity).Apply(this);
        }

        public void Loaded(GlobalEntity savedEntity)
        {
        }

        [Serializable]
        public class RequestsHolderEntity : GlobalEntity
        {
            readonly Dictionary<ulong, IBlockerRequest<T, C>> m_requests;
            readonly List<ulong> m_order;

            /// <summary>
            /// Keeps references to the holder's own collections, not copies, so saving captures
            /// their contents at serialization time.
            /// </summary>
            public RequestsHolderEntity(RequestsHolder<T, C> parent)
            {
                m_requests = parent.m_requests;
                m_order = parent.m_order;
            }

            public void Apply(RequestsHolder<T, C> parent)
            {
                // Only the two collections are restored here.
                parent.m_requests = m_requests;
                parent.m_order = m_order;
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var request in m_requests.Values)
            {
                sb.AppendLine(request.ToString());
            }

            return sb.ToString();
        }

        /// <summary>
        /// T1 is constrained to IBlockerRequest&lt;T, ulong&gt;, and each stored request is tested
        /// with a type check before the predicate runs, so requests of other types are skipped.
        /// Example: with ids [4, 8, 9] where 8 matches, offset stays at 1 after 8 is removed, so 9
        /// is tested next.
        /// </summary>
        public void FindAndRemoveRequest<T1>(Func<T1, bool> predicate) where T1 : IBlockerRequest<T, ulong>
        {
            int offset = 0;
            while (offset < m_order.Count)
            {
                var blockerId = m_order[offset];
                var request = m_requests[blockerId];
                if (request is T1)
                {
                    T1 castedRequest = (T1) request;
                    if (predicate.Invoke(castedRequest))
                    {
                        m_order.RemoveAt(offset);
                        m_requests.Remove(blockerId);
                        // A matched request is removed even when its blocker is gone; in that case
                        // only a warning is logged.
                        if (m_blockersManager.TryGet(blockerId, out Blocker blocker))
                        {
                            blocker.StatusChangedEvent -= OnBlockerStateChanged;
                            m_blockersManager.Complete(blocker);
                        }
                        else
                        {
                            Debug.LogWarning($"missing a blocker");
                        }
                        continue;
                    }
                }

                offset++;
            }
        }
    }
}
