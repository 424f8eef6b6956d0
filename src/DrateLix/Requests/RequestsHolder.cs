/*
 * Tracks requests against a parent object that are not met yet, each represented by a blocker from
 * the BlockersManager. AddRequest checks a request at once and registers it under its blocker's id
 * only if the check fails. UpdateRequests rechecks every pending request in insertion order and
 * completes the blockers of those now met. Revoking a blocker removes its request through
 * OnBlockerStateChanged. Save and Load pass both collections through RequestHolderEntity, and
 * loading hooks the handler again on each blocker the manager still has.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using UnityEngine;
using Random = System.Random;

namespace DrateLix.Requests
{
    public class RequestsHolder<T> : ISavable
    {
        public ISavableBehaviorPolicy behaviorPolicy => ISavableBehaviorPolicy.Default;

        public string savableName => GetType().FullName;
        
        readonly BlockersManager m_blockersManager;
        readonly T m_parent;

        /// <summary>
        /// Both collections hold the same ids: the dictionary maps an id to its request, and the
        /// list keeps insertion order. UpdateRequests looks up each listed id in the dictionary, so
        /// an id in m_order with no request there throws KeyNotFoundException.
        /// </summary>
        Dictionary<ulong, IBlockerRequest<T>> m_requests = new Dictionary<ulong, IBlockerRequest<T>>();
        List<ulong> m_order = new List<ulong>();

        public RequestsHolder(T parent, BlockersManager blockersManager)
        {
            m_parent = parent;
            m_blockersManager = blockersManager;
        }

        /// <summary>
        ///  Adds a blockerRequest to check.
        /// </summary>
        /// <returns>Trur if request was already completed, false otherwise</returns>
        public bool AddRequest(IBlockerRequest<T> request, out Blocker blocker)
        {
            // When the request is already met, the result is true and blocker is null, so callers
            // must check the return value before using blocker.
            if (request.Check(m_parent))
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
        /// Also reached from OnBlockerStateChanged on revoke. The handler is detached before
        /// RemoveById deletes the blocker from the manager.
        /// </summary>
        public void RemoveRequest(ulong blockerId)
        {
            m_requests.Remove(blockerId);
            m_order.Remove(blockerId);
            m_blockersManager.Get(blockerId).StatusChangedEvent -= OnBlockerStateChanged;
            m_blockersManager.RemoveById(blockerId);
        }

        public void UpdateRequests()
        {
            // i advances only when a request stays, because RemoveAt shifts the next id into slot
            // i. Example: with ids [5, 6, 7] and only 6 met, i goes to 1, 6 is removed leaving [5,
            // 7], and i stays at 1 so 7 is checked next.
            int i = 0;
            while (i < m_order.Count)
            {
                var blockerId = m_order[i];
                var request = m_requests[blockerId];
                if (request.Check(m_parent))
                {
                    m_order.RemoveAt(i);
                    m_requests.Remove(blockerId);
                    // If the manager no longer has the blocker, the request is simply dropped.
                    // Otherwise the handler is detached before Complete, so the completion does
                    // not come back into OnBlockerStateChanged.
                    if (m_blockersManager.TryGet(blockerId, out var blocker))
                    {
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
            // Only a revoke removes the request; other state changes leave it pending.
            if (newState == Blocker.State.Revoked)
            {
                RemoveRequest(blocker.id);
            }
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
            return new RequestHolderEntity(this);
        }

        public void Load(GlobalEntity savedEntity)
        {
            (savedEntity as RequestHolderEntity).Apply(this);
        }

        public void Loaded(GlobalEntity savedEntity)
        {
        }

        /// <summary>
        /// The entity holds references to the holder's own dictionary and list, not copies, so it
        /// saves whatever they contain at serialization time.
        /// </summary>
        [Serializable]
        public class RequestHolderEntity : GlobalEntity
        {
            readonly Dictionary<ulong, IBlockerRequest<T>> m_requests;
            readonly List<ulong> m_order;

            public RequestHolderEntity(RequestsHolder<T> parent)
            {
                m_requests = parent.m_requests;
                m_order = parent.m_order;
            }

            public void Apply(RequestsHolder<T> parent)
            {
                parent.m_requests = m_requests;
                parent.m_order = m_order;
                foreach (var v in parent.m_requests)
                {
                    // The handler is attached again only for ids the manager still knows; other
                    // requests stay in the collections with no handler.
                    if (parent.m_blockersManager.TryGet(v.Key, out var block))
                    {
                        block.StatusChangedEvent += parent.OnBlockerStateChanged;
                    }
                }
            }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // One line per pending request, in the dictionary's enumeration order.
            foreach (var request in m_requests.Values)
            {
                sb.AppendLine(request.ToString());
            }

            return sb.ToString();
        }
    }
}
