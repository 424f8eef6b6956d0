/*
 * A passenger route scanned in Start: every PathNodeActor on this object or its children is added
 * and linked both ways to the actors it lists; clearing also resets them.
 */
namespace Pathfinding
{
    public class RouteBus : Route
    {
        public override PathNode.Mask mask
        {
            get
            {
                return PathNode.Mask.Passenger;
            }
        }

        public override bool ScanOnAwake()
        {
            return false;
        }

        public override void Scan()
        {
            base.Scan();

            PathNodeActor[] nodeActors = GetComponentsInChildren<PathNodeActor>();

            foreach (var nodeActor in nodeActors) {
                m_nodes.Add(nodeActor.pathNode);

                foreach (var nearestNodeActor in nodeActor.nearestPathNodes) {
                    // The link carries the neighbor's mask; when both actors list each other, the
                    // reverse add is dropped as a duplicate, so the one scanned first decides the
                    // mask.
                    nodeActor.pathNode.AddConnections(nearestNodeActor.pathNode, nearestNodeActor.mask);
                }
            }
        }

        public override void ClearConnections()
        {
            base.ClearConnections();

            PathNodeActor[] nodeActors = GetComponentsInChildren<PathNodeActor>();

            foreach (var nodeActor in nodeActors) {
                nodeActor.Reset();
            }
        }
    }
}
