/*
 * Counts progress toward a total and completes a blocker once the count reaches that total. Count
 * starts a round by setting the total, resetting the amount and creating the result.
 * IcreaseCounter, SetTotal and ForceFinishCounting complete and clear the result once amount is at
 * least total, and after that increments are ignored until Count is called again. If the result is
 * revoked from outside, OnStatusChanged clears the counter.
 */
using System;
using System.Runtime.Serialization;
using UnityEngine;

namespace DrateLix.Requests
{
    [Serializable]
    public sealed class CounterBlocker
    {
        public Blocker result;
        public int amount;
        public int total;

        public static BlockersManager m_blockersManager;

        /// <summary>
        /// True while a round with a positive total is running; Invalidate sets total back to 0.
        /// </summary>
        public bool IsValid()
        {
            return total > 0;
        }

        public void Count(int total)
        {
            if (result != null)
            {
                Debug.LogError("old blocker wasn't released");
            }

            this.total = total;
            this.amount = 0;
            // A total of zero needs no counting, so the result is created already completed and no
            // handler is attached.
            if (total != 0)
            {
                result = m_blockersManager.CreateBlocker($"counter to {total} blocker");
                result.StatusChangedEvent += OnStatusChanged;
            }
            else
            {
                result = m_blockersManager.CreateCompletedBlocker();
            }
        }

        public void IcreaseCounter(int byAmount = 1)
        {
            if (result == null)
            {
                return;
            }

            // Example: after Count(3), three calls of IcreaseCounter() raise amount to 1, 2 and 3.
            // The third call meets 3 >= 3 and completes the result, leaving amount at 3 and total
            // at 0.
            amount += byAmount;
            if (amount >= total)
            {
                // Detaching before Complete keeps the counter from hearing about a blocker it is
                // about to drop.
                result.StatusChangedEvent -= OnStatusChanged;
                m_blockersManager.Complete(result);
                Invalidate();
            }
        }

        void OnStatusChanged(Blocker blocker, Blocker.State newState)
        {
            if (newState == Blocker.State.Revoked)
            {
                blocker.StatusChangedEvent -= OnStatusChanged;
                Invalidate();
            }
        }

        void Invalidate()
        {
            result = null;
            total = 0;
        }

        [OnDeserialized]
        internal void OnDeserealized(StreamingContext context)
        {
            // Handlers are not serialized, so an active result is hooked again after loading.
            if (result != null)
            {
                result.StatusChangedEvent += OnStatusChanged;
            }
        }

        public override string ToString()
        {
            return $"{(result != null ? "Active" : "Inactive")} {amount} / {total} ";
        }

        /// <summary>
        /// Lowers total to the current amount, so SetTotal's check passes and an active result
        /// completes at once.
        /// </summary>
        public void ForceFinishCounting()
        {
            SetTotal(amount);
        }

        /// <summary>
        /// Changes the target without resetting amount: raising it keeps the round waiting, and
        /// lowering it to amount or below completes the result immediately.
        /// </summary>
        public void SetTotal(int newTotal)
        {
            total = newTotal;
            if (result != null && amount >= total)
            {
                result.StatusChangedEvent -= OnStatusChanged;
                m_blockersManager.Complete(result);
                Invalidate();
            }
        }
    }
}
