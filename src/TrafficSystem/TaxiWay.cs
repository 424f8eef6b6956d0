/*
 * Builds a zero-width road with typeMask 2 on which only one lane is in use at a time. A lane is
 * taken for a trip only while no other lane is active, and all lanes go inactive once the released
 * lane's load reaches zero.
 */
using System;
using Geometry;
using UnityEngine;

namespace TrafficSystem
{
    public class TaxiWay : Road
    {
        public override float roadSize => 0;
        /// <summary>
        /// True only when no lane is active; a road with no lanes counts as available.
        /// </summary>
        public override bool isAvailable
        {
            get
            {
                for (int i = 0,  len = m_lanes.Count; i < len; i++)
                {
                    if (m_lanes[i].isActive)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        /// <summary>
        /// True only when every lane has laneUsage above 0; with no lanes it stays true.
        /// </summary>
        public override bool isOtherDirectionUsed
        {
            get
            {
                bool sum = true;
                for (int i = 0; i < lanes.Count; i++)
                {
                    sum = sum && lanes[i].laneUsage  > 0;
                }
                return sum;
            }
        }
        /// <summary>
        /// The lane passed in may itself be active; only another active lane makes it unavailable.
        /// </summary>
        public override bool isLaneAvailable(Lane lane)
        {
            for (int i = 0; i < lanes.Count; i++)
            {
                if (lanes[i].isActive)
                {
                    if (lanes[i] != lane)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private TaxiWay(ulong id, ulong typeMask, Line roadBaseLine, Lane lane1, Lane lane2)
            : base(id, typeMask, roadBaseLine, lane1, lane2)
        {
        }

        public TaxiWay(ulong id, Line roadBaseLine, Lane lane1, Lane lane2)
            : base(id, 2UL, roadBaseLine, lane1, lane2)
        {
        }

        public TaxiWay(ulong id, Line roadBaseLine, Lane[] lanes)
            : base(id, 2UL, roadBaseLine, lanes)
        {
        }

        public TaxiWay(ulong id, Line roadBaseLine, Lane lane)
            : base(id, 2UL, roadBaseLine, lane, null)
        {
        }

        /// <summary>
        /// A lane not on this road is only logged before continuing. When another lane is active,
        /// the method returns early and laneLoad is not incremented.
        /// </summary>
        public override void UseLaneForTrip(Lane lane)
        {
            if (!lanes.Contains(lane))
            {
                Debug.LogError("This can't be possible");
            }
            for (int i = 0; i < lanes.Count; i++)
            {
                var currentLane = lanes[i];
                if (lane != currentLane && currentLane.isActive)
                    return;
            }
            
            base.UseLaneForTrip(lane);
        }
        /// <summary>
        /// The base call decrements laneLoad; once it is 0 or below, every lane is marked inactive.
        /// </summary>
        public override void ReleaseLaneAfterTrip(Lane lane)
        {
            base.ReleaseLaneAfterTrip(lane);
            if (lane.laneLoad > 0)
                return;
            foreach (var l in lanes)
            {
                l.isActive = false;
            }
        }
    }
}
