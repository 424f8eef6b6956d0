/*
 * A serializable stretch of one lane, named by lane id with start and end positions. Spans can be
 * built from an id alone or from a lane object, which also caches the lane. Equality looks only at
 * id and bounds.
 */
using UnityEngine;
using System;


namespace TrafficSystem
{
    [System.Serializable]
    public struct LaneSpan
    {
        public Lane.LaneId laneId;
        public float start;
        public float end;
        /// <summary>
        /// Only laneId survives serialization, so this cached lane is null after loading or when
        /// built from an id.
        /// </summary>
        [NonSerialized]
        public Lane lane;

        /// <summary>
        /// Validity rests only on laneId; the -1 bounds match the constructor defaults.
        /// </summary>
        public static LaneSpan Invalid = new LaneSpan(Lane.LaneId.InvalidLane(), -1, -1);
        public bool IsValid() { return laneId.IsValid(); }

        public LaneSpan(Lane.LaneId laneId, float start = -1, float end = -1)
        {
            lane = null;
            this.laneId = laneId;
            this.start = start;
            this.end = end;
        }
        public LaneSpan(Lane lane, float start = -1, float end = -1)
        {
            this.lane = lane;
            this.laneId = lane.GetLaneId();
            this.start = start;
            this.end = end;

        }

        /// <summary>
        /// Covers the whole lane, from 0 up to lane.destination.
        /// </summary>
        public LaneSpan(Lane lane)
        {
            this.lane = lane;
            this.laneId = lane.GetLaneId();
            this.start = 0;
            this.end = lane.destination;
        }

        public static bool operator ==(LaneSpan ls1, LaneSpan ls2)
        {
            // The cached lane is ignored, so an id-built span equals a lane-built one with
            // matching values.
            return (ls1.laneId == ls2.laneId && ls1.start == ls2.start && ls1.end == ls2.end);
        }

        public static bool operator !=(LaneSpan ls1, LaneSpan ls2)
        {
            return !(ls1 == ls2);
        }

        public override string ToString()
        {
            return $"{laneId} start:{start} end:{end}]";
        }
    }
}
