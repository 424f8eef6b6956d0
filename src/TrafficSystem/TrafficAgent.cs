/*
 * Data holder for an agent in the traffic system. parent points to the road or lane that holds it
 * and is set by Road.AddTrafficAgent.
 */
using System;
using UnityEngine;

namespace TrafficSystem
{
    public class TrafficAgent
    {
        public ulong actorId;
        public TrafficAgentsParent parent;
        public Vector3 direction;
        public int priorityRank;

        public string agentName { get; set; }
        public Vector3 worldPosition { get; set; }
        public virtual ulong supportedTypeMask { get; protected set; }
        public OccupationRange occupationRange => m_occupationRange;
        /// <summary>
        /// The reference is readonly, but start and end are public fields that can be changed in
        /// place.
        /// </summary>
        protected readonly OccupationRange m_occupationRange = new OccupationRange(0, 0);

        public virtual void Update() {}

        [Serializable]
        public class OccupationRange
        {
            public int start;
            public int end;

            public OccupationRange(int start, int end)
            {
                this.start = start;
                this.end = end;
            }
        }
    }
}
