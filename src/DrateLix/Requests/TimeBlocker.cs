using System;
using System.Runtime.Serialization;
using DrateLix.Time;
using UnityEngine;

namespace DrateLix.Requests
{
    /// <summary>
    /// A blocker that completes when game time reaches a given moment. m_blockersManager must be
    /// set before any instance is built.
    /// </summary>
    [Serializable]
    public sealed class TimeBlocker
    {
        public Blocker result;
        private System.DateTime time;
        [NonSerialized] private TimeEvent timeEvent;
        [NonSerialized] public static BlockersManager m_blockersManager;

        public TimeBlocker(System.DateTime time, string description = null)
        {
            this.time = time;
            // Without a description, the blocker is labelled with the short date of its deadline.
            string blockerInfo = description ?? time.ToShortDateString();
            this.result = m_blockersManager.CreateBlocker(blockerInfo);
            CreateTimeEvent();
        }

        public void Revoke()
        {
            // Only the timer is removed. The blocker keeps its current state.
            TimeManager.RemoveTimeEvent(timeEvent);
        }

        void OnTimer(TimeEvent timeEvent)
        {
            m_blockersManager.Complete(result);
        }

        /// <summary>
        /// The time event is not saved, so it is registered again after loading while the blocker
        /// still waits. Without this, a loaded blocker would never complete.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserealized(StreamingContext context)
        {
            if (result.state == Blocker.State.Waiting)
                CreateTimeEvent();
        }

        void CreateTimeEvent()
        {
            timeEvent = new TimeEvent(time, null, OnTimer);
            TimeManager.AddTimeEvent(timeEvent);
        }
    }
}
