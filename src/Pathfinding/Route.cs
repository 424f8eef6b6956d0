/*
 * Base for route components that own a list of path nodes and can reach nested routes through
 * connectors registered with AddSubRoute. A scan runs once at startup, in Awake or in Start as
 * ScanOnAwake decides; the base Scan only empties the route, so overrides fill m_nodes afterwards,
 * and OnDestroy empties it again. Nearest-node queries search the own nodes first and then ask
 * each connector's main route, which may in turn search its own sub-routes. Each connector's shape
 * is cached so GetSubRouteConnector can test points in 2D without rebuilding it.
 */
using System;
using System.Collections.Generic;
using Geometry;
using DrateLix.Structures;
using UnityEngine;

namespace Pathfinding
{
    public abstract class Route : GameComponent
    {
        public enum Type
        {
            Unknown,
            Inner,
            Human,
            Roads,
            TrafficSystem,
        }

        /// <summary>
        /// Pairs a connector with a FastShape built once, when the connector is added.
        /// </summary>
        protected struct ConnectorInfo
        {
            public IRouteConnector connector;
            public FastShape shape;

            public ConnectorInfo(IRouteConnector connector, Shape shape)
            {
                this.shape = new FastShape(shape);
                this.connector = connector;
            }
        }

        public Type routeType;

        [SerializeField]
        protected bool m_needGizmo = true;
        protected List<PathNode> m_nodes = new List<PathNode>();
        protected List<IRouteConnector> m_subRouteConnectors = new List<IRouteConnector>();
        protected List<ConnectorInfo> m_cachedShapes = new List<ConnectorInfo>();
        protected TransformInfo transformInfo;

        public abstract PathNode.Mask mask { get; }

        public List<PathNode> nodes
        {
            get
            {
                return m_nodes;
            }
        }

        protected override void Awake()
        {
            base.Awake();
            transformInfo = new TransformInfo(transform);

            // Exactly one of Awake and Start scans, since both consult the same ScanOnAwake.
            if (ScanOnAwake()) {
                Scan();
            }
        }

        protected override void Start()
        {
            base.Start();

            if (!ScanOnAwake()) {
                Scan();
            }
        }

        public virtual void Scan()
        {
            ClearAll();
        }

        public virtual bool ScanOnAwake()
        {
            return true;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            ClearAll();
        }

        public virtual void ClearData()
        {
            m_nodes.Clear();
        }

        public virtual void ClearConnections()
        {
            foreach (PathNode node in m_nodes) {
                node.ClearConnections();
            }
        }

        /// <summary>
        /// Connections go first because ClearConnections walks m_nodes, which ClearData empties.
        /// </summary>
        public virtual void ClearAll()
        {
            ClearConnections();
            ClearData();
        }

        /// <summary>
        /// Hook for subclasses to reject own nodes in nearest-node searches; sub-route results skip
        /// this check here.
        /// </summary>
        public virtual bool IsSuitableNearestNode(PathNode compareNode, PathInfo pathInfo)
        {
            return true;
        }

        public virtual PathNode GetNearestNode(Vector3 goal, PathNode.Mask mask, PathInfo pathInfo)
        {
            List<PathNode> nodes = this.nodes;
            PathNode nearestNode = null;
            float distanceNearestPoint = float.MaxValue;

            for (int i = 0; i < nodes.Count; i++) {
                PathNode compareNode = nodes[i];
                // Every requested bit must be present: a node with mask 5 passes a query for 1,
                // but a node with mask 1 fails a query for 5.
                if ((compareNode.mask & mask) != mask) {
                    continue;
                }

                // Squared distance keeps the ordering without a square root; with <= a later node
                // at equal distance replaces the earlier one.
                float distance = (goal - compareNode.position).sqrMagnitude;

                if (distance <= distanceNearestPoint && IsSuitableNearestNode(compareNode, pathInfo)) {
                    distanceNearestPoint = distance;
                    nearestNode = compareNode;
                }
            }

            // Each sub-route offers only its single best node, which wins if it is no farther than
            // the best so far; null is returned when nothing passes.
            for (int i = 0; i < m_subRouteConnectors.Count; i++) {
                PathNode compareNodeOnSubRoute = m_subRouteConnectors[i].mainRoute.GetNearestNode(goal, mask, pathInfo);

                if (compareNodeOnSubRoute == null || (compareNodeOnSubRoute.mask & mask) != mask) {
                    continue;
                }

                float distance = (goal - (compareNodeOnSubRoute).position).sqrMagnitude;

                if (distance <= distanceNearestPoint) {
                    distanceNearestPoint = distance;
                    nearestNode = compareNodeOnSubRoute;
                }
            }

            return nearestNode;
        }

        /// <summary>
        /// Runs lazily as an iterator. Yields every node tied for the nearest distance, then the
        /// final nearest; e.g. candidates A and B at 4 and C at 9 yield A then B. If nothing
        /// matches, the sequence is one null.
        /// </summary>
        public virtual IEnumerable<PathNode> GetNearestNodes(Vector3 goal, PathNode.Mask mask, PathInfo pathInfo)
        {
            List<PathNode> nodes = this.nodes;
            PathNode nearestNode = null;
            float distanceNearestPoint = float.MaxValue;
            List<PathNode> tiedNodes = new List<PathNode>();

            for (int i = 0; i < nodes.Count; i++) {
                PathNode compareNode = nodes[i];
                if ((compareNode.mask & mask) != mask) {
                    continue;
                }

                float distance = (goal - compareNode.position).sqrMagnitude;

                if (distance <= distanceNearestPoint && IsSuitableNearestNode(compareNode, pathInfo)) {
                    // float.Epsilon is the smallest positive float, so only equal distances count
                    // as ties; a strictly closer node discards earlier ties.
                    if (Mathf.Abs(distance - distanceNearestPoint) <= float.Epsilon) {
                        tiedNodes.Add(nearestNode);
                    } else {
                        tiedNodes.Clear();
                    }

                    distanceNearestPoint = distance;
                    nearestNode = compareNode;
                }
            }

            for (int i = 0; i < m_subRouteConnectors.Count; i++) {
                Route subMainRoute = m_subRouteConnectors[i].mainRoute;
                PathNode compareNodeOnSubRoute = subMainRoute.GetNearestNode(goal, mask, pathInfo);

                if (compareNodeOnSubRoute == null || (compareNodeOnSubRoute.mask & mask) != mask) {
                    continue;
                }

                float distance = (goal - compareNodeOnSubRoute.position).sqrMagnitude;

                if (distance <= distanceNearestPoint) {
                    if (Mathf.Abs(distance - distanceNearestPoint) <= float.Epsilon) {
                        tiedNodes.Add(nearestNode);
                    } else {
                        tiedNodes.Clear();
                    }

                    distanceNearestPoint = distance;
                    nearestNode = compareNodeOnSubRoute;
                }
            }
            foreach (PathNode tiedNode in tiedNodes) {
                yield return tiedNode;
            }
            yield return nearestNode;
        }

        /// <summary>
        /// No duplicate check; the same connector added twice gets two entries, and each
        /// RemoveSubRoute drops one of them.
        /// </summary>
        public virtual void AddSubRoute(IRouteConnector subRoute)
        {
            m_subRouteConnectors.Add(subRoute);
            m_cachedShapes.Add(new ConnectorInfo(subRoute, subRoute.routeShape));
        }

        public virtual void RemoveSubRoute(IRouteConnector subRoute)
        {
            m_subRouteConnectors.Remove(subRoute);
            int index = m_cachedShapes.FindIndex(x => x.connector == subRoute);
            if (index >= 0) {
                m_cachedShapes.RemoveAt(index);
            }
        }

        protected IRouteConnector GetSubRouteConnector(Vector3 position, PathNode.Mask mask)
        {
            List<IRouteConnector> connectors = new List<IRouteConnector>();
            Vector2 position2 = Geometry.Utils.v2Fromv3(position);

            for (int i = 0; i < m_cachedShapes.Count; i++) {
                ConnectorInfo info = m_cachedShapes[i];
                IRouteConnector connector = info.connector;

                // Unlike the nearest-node search, any shared bit suffices here.
                if ((connector.pathNode.mask & mask) == 0) {
                    continue;
                }

                // Containment is tested on the 2D projection of the position.
                if (info.shape.ContainsPoint(position2)) {
                    connectors.Add(connector);
                }
            }

            float minDistance = Single.MaxValue;
            IRouteConnector nearestConnector = null;

            // Of the shapes that contain the point, the connector whose connection position is
            // nearest in 3D wins; strict < keeps the first on a tie, and null means none contained
            // it.
            for (int i = 0; i < connectors.Count; i++) {
                IRouteConnector connector = connectors[i];
                float currDistance = Vector3.Distance(position, connector.connectionPosition);

                if (currDistance < minDistance) {
                    minDistance = currDistance;
                    nearestConnector = connector;
                }
            }

            return nearestConnector;
        }

        /// <summary>
        /// Hands this route and the request to the static Seeker.GetPath.
        /// </summary>
        public virtual List<NodeInfo> GetPath(PathInfo info, Seeker seeker)
        {
            return Seeker.GetPath(seeker, this, info);
        }

        protected virtual Color GetGizmoColor()
        {
            return Color.red;
        }

        protected override void OnDrawGizmos()
        {
            base.OnDrawGizmos();

            if (m_needGizmo) {
                DrawGizmo(false);
            }
        }

        private void DrawGizmo(bool inGame)
        {
            // In the editor the line color is set once on Gizmos and the lambda ignores its color
            // argument; in game InGameHandles gets the color per line.
            Action<Vector3, Vector3, Color> drawLine;
            if (inGame) {
                drawLine = ((p1, p2, color) => InGameHandles.DrawLine(p1, p2, color));
            } else {
                Gizmos.color = GetGizmoColor();
                drawLine = ((p1, p2, color) => Gizmos.DrawLine(p1, p2));
            }

            Color color = GetGizmoColor();

            // One line per stored link, from the node to its neighbor, so a two-way link between
            // two own nodes is drawn twice.
            foreach (PathNode node in m_nodes) {
                foreach (var info in node.nearestNodesInfo) {
                    drawLine(node.position, info.pathNode.position, color);
                }
            }
        }

        public void DrawInGizmos()
        {
            DrawGizmo(true);
        }
    }
}
