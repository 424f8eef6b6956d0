/*
 * Builds a TaxiWay with zero width and a fixed path weight of 7 whose lanes are marked active by
 * every constructor. Releasing any lane marks all lanes active again, after TaxiWay's release
 * logic has run. isLaneAvailable always returns true here.
 */
using Geometry;
using UnityEngine;

namespace TrafficSystem
{
    public class RunWay : TaxiWay
    {
        public override float roadSize => 0;

        public override float pathWeight => 7;

        public RunWay(ulong id, Line roadBaseLine, Lane lane1, Lane lane2)
          : base(id, roadBaseLine, lane1, lane2)
        {
            MakeLanesActive();
        }

        public RunWay(ulong id, Line roadBaseLine, Lane[] lanes)
          : base(id, roadBaseLine, lanes)
        {
            MakeLanesActive();
        }

        public RunWay(ulong id, Line roadBaseLine, Lane lane)
          : base(id, roadBaseLine, lane, null)
        {
            MakeLanesActive();
        }

        private void MakeLanesActive()
        {
            for (var i = 0; i < lanes.Count; i++)
            {
                lanes[i].isActive = true;
            }
        }

        /// <summary>
        /// The base call may deactivate all lanes when the load reaches 0, and the loop that
        /// follows re-activates them.
        /// </summary>
        public override void ReleaseLaneAfterTrip(Lane lane)
        {
            base.ReleaseLaneAfterTrip(lane);
            foreach (Lane lane1 in lanes)
            {
                lane1.isActive = true;
            }
        }

        public override bool isLaneAvailable(Lane lane)
        {
            return true;
        }
    }
}
