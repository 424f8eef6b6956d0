/*
 * A lane that every constructor leaves inactive, and that turns itself green during simulation
 * once its last agent has an available route.
 */
using Geometry;
using UnityEngine;

namespace TrafficSystem
{
    public class ReversibleLane : Lane
    {
        public override float arrowHeadLength => 10f;

        public ReversibleLane(Vector3 p0, Vector3 p1) : base(p0, p1)
        {
            isActive = false;
        }

        public ReversibleLane(Vector3 p0, Vector3 p1, LaneData laneData) : base(p0, p1, laneData)
        {
            isActive = false;
            this.laneData = laneData;
        }

        //Creates a copy of a reversiblelane and assigns a new road to the copy
        public ReversibleLane(ReversibleLane reversibleLane, Road parentRoad) : base(reversibleLane, parentRoad)
        {
            isActive = false;
        }

        /// <summary>
        /// This only ever sets green to true, and it checks the last agent in m_agents before the
        /// base simulation step runs.
        /// </summary>
        public override void Simulate(float dt, bool doLogic)
        {
            var n = m_agents.Count;
            if (!green && n > 0 && m_agents[n - 1].isRouteAvailable)
            {
                green = true;
            }

            base.Simulate(dt, doLogic);
        }
    }
}
