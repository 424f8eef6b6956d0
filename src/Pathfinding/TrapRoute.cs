/*
 * A passenger route, also active in edit mode, that turns a serialized ordered list of node actors
 * into a chain, linking each consecutive pair both ways. firstPoint and lastPoint expose the
 * chain's ends after a scan, and clearing also resets every listed actor.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace Pathfinding
{
    [ExecuteInEditMode]
    public class TrapRoute : Route
    {
        [SerializeField]
        private List<PathNodeActor> m_nodeActors;

        public List<PathNodeActor> nodeActors
        {
            get
            {
                return m_nodeActors;
            }
        }

        public Vector3 firstPoint
        {
            get
            {
                // Vector3.zero when no nodes are stored, which looks the same as an end at the
                // origin.
                if (m_nodes.Count > 0) {
                    return m_nodes.First().position;
                }

                return Vector3.zero;
            }
        }

        public Vector3 lastPoint
        {
            get
            {
                if (m_nodes.Count > 0) {
                    return m_nodes.Last().position;
                }

                return Vector3.zero;
            }
        }

        public override PathNode.Mask mask
        {
            get
            {
                return PathNode.Mask.Passenger;
            }
        }

        public override void ClearConnections()
        {
            base.ClearConnections();

            foreach (var node in m_nodeActors) {
                node.Reset();
            }
        }

        public override void Scan()
        {
            base.Scan();

            Stopwatch stopwatch = Stopwatch.StartNew();

            // An empty list leaves the route with no nodes.
            if (m_nodeActors.Count > 0) {
                PathNodeActor firstPoint = m_nodeActors[0];
                m_nodes.Add(firstPoint.pathNode);

                for (int i = 1; i < m_nodeActors.Count; i++) {
                    PathNodeActor secondPoint = m_nodeActors[i];
                    m_nodes.Add(secondPoint.pathNode);
                    // The link takes the later node's mask; for actors A, B, C, A–B carries B's
                    // mask and B–C carries C's.
                    firstPoint.pathNode.AddConnections(secondPoint.pathNode, secondPoint.pathNode.mask);
                    firstPoint = secondPoint;
                }
            }

            stopwatch.Stop();
        }
    }
}
