/*
 * Road subtype whose public constructors fix typeMask to 4, which is why Clone can rebuild it
 * through the (id, line, lane1, lane2) constructor. The private constructor accepts any mask.
 */
using Geometry;
using UnityEngine;

namespace TrafficSystem
{
    public class StaffRoad : Road
    {
        private StaffRoad(ulong id, ulong typeMask, Line roadBaseLine, Lane lane1, Lane lane2)
            : base(id, typeMask, roadBaseLine, lane1, lane2)
        {
        }

        public StaffRoad(ulong id, Line roadBaseLine, Lane lane1, Lane lane2)
            : base(id, 4UL, roadBaseLine, lane1, lane2)
        {
        }

        public StaffRoad(ulong id, Line roadBaseLine, Lane[] lanes)
            : base(id, 4UL, roadBaseLine, lanes)
        {
        }

        public StaffRoad(ulong id, Line roadBaseLine, Lane lane)
            : base(id, 4UL, roadBaseLine, lane, null)
        {
        }
    }
}
