/*
 * Base class for objects that own lanes and agents, with an empty or default body for every
 * virtual member.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrafficSystem
{
    public class TrafficAgentsParent
    {
        public string name;

        /// <summary>
        /// The default yields a single null rather than an empty sequence.
        /// </summary>
        public virtual IEnumerable<Lane> getLanes() { yield return null; }

        public virtual void Simulate(float dt, bool doLogic)
        {
        }

        public virtual void DrawDebugInfo(TrafficSystemManager.DebugDrawSettings drawSettings, float duration = 5, float yOffset = 0) { }

        public virtual object GetData()
        {
            return null;
        }

        /// <summary>
        /// The default reports failure and echoes the input point.
        /// </summary>
        public virtual bool GetNearestPoint(Vector3 worldPoint, out Vector3 nearestPoint)
        {
            nearestPoint = worldPoint;
            return false;
        }
    }
}
