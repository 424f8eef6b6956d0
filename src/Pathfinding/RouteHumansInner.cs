/*
 * Builds a passenger-only chain route from this object's children. Scan adds one node per child in
 * sibling order and links each node to the next. firstPoint and lastPoint give the chain's ends,
 * or Vector3.zero when there are no nodes.
 */
using System.Linq;
using UnityEngine;

namespace Pathfinding
{
    /// <summary>
    /// ExecuteInEditMode makes Unity run this component's callbacks in the editor as well as in
    /// play mode.
    /// </summary>
    [ExecuteInEditMode]
    public class RouteHumansInner : Route
    {
        public Vector3 firstPoint { get { return m_nodes.Count > 0 ? m_nodes.First().position : Vector3.zero; } }
        public Vector3 lastPoint { get { return m_nodes.Count > 0 ? m_nodes.Last().position : Vector3.zero; } }

        public override PathNode.Mask mask { get { return PathNode.Mask.Passenger; } }

        public override void Scan()
        {
            base.Scan();
            if (transform.childCount > 0)
            {
                var lastPoint = PathNode.Create(mask, transform.GetChild(0).position, PathNode.Type.Regular);
                m_nodes.Add(lastPoint);
                for (var i = 1; i < transform.childCount; i++)
                {
                    var nextPoint = PathNode.Create(mask, transform.GetChild(i).position, PathNode.Type.Regular);
                    m_nodes.Add(nextPoint);
                    lastPoint.AddConnections(nextPoint, mask);
                    lastPoint = nextPoint;
                }
            }
        }
    }
}
