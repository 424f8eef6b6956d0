/*
 * A* path search over PathNode graphs with pooled, reusable searcher objects. Static helpers
 * either use a Seeker the caller owns or borrow one from the pool and release it afterwards. Every
 * search goes through CheckConnection, which fills the per-search tables. The reconstruct methods
 * then walk m_cameFrom back from the target, so they must run before the next search clears it.
 * Route-based overloads first snap the request positions to the route's nearest nodes.
 */
using System.Collections.Generic;
using System.Linq;
using DrateLix.Core;
using UnityEngine;

namespace Pathfinding
{
    public class Seeker : IReusableObject
    {
        /// <summary>
        /// Nodes already expanded; they are never reopened.
        /// </summary>
        private HashSet<PathNode> m_closed = new HashSet<PathNode>();
        /// <summary>
        /// Open list kept sorted by descending fScore, so the best candidate is always at the end
        /// and can be popped without shifting.
        /// </summary>
        private List<PathNodeScores> m_opened = new List<PathNodeScores>();
        /// <summary>
        /// Maps each node to its open-list entry, so membership checks need no list scan.
        /// </summary>
        private Dictionary<PathNode, PathNodeScores> m_openedCheck = new Dictionary<PathNode, PathNodeScores>();
        /// <summary>
        /// Predecessor of each reached node on its best known path; the start node has no entry.
        /// </summary>
        private Dictionary<PathNode, PathNode> m_cameFrom = new Dictionary<PathNode, PathNode>();
        /// <summary>
        /// Estimated total cost per node; at the target the heuristic is zero, so this equals the
        /// path cost.
        /// </summary>
        private Dictionary<PathNode, float> m_fScore = new Dictionary<PathNode, float>();
        private PathNodeScoreComparer m_comparer = new PathNodeScoreComparer();

        static ReusableObjects m_reusableObjects = new ReusableObjects(false);

        /// <summary>
        /// Reuses a released Seeker when the pool has one, otherwise allocates a new one.
        /// </summary>
        public static Seeker Create()
        {
            if (!m_reusableObjects.TryGetObject(out Seeker seeker))
            {
                seeker = new Seeker();
            }

            return seeker;
        }

        public void Reset()
        {
            Clear();
        }

        public void Release()
        {
            m_reusableObjects.Release(this);
        }

        private Seeker()
        {
        }

        /// <summary>
        /// Borrows a pooled seeker for one reachability check and returns it to the pool.
        /// </summary>
        public static bool CheckConnectionBetweenPoints(Route route, PathInfo info, float maxDistance)
        {
            var seeker = Create();
            var result = seeker.CheckConnectionBetweenPointsPrivate(route, info, maxDistance);
            seeker.Release();
            return result;
        }

        /// <summary>
        /// Returns true at once when the two positions are within maxDistance. Otherwise the
        /// nearest nodes must be connected and each must lie within maxDistance of its position.
        /// For example, with maxDistance 2, positions 5 apart whose nearest nodes are 1 and 3 away
        /// fail even when connected.
        /// </summary>
        private bool CheckConnectionBetweenPointsPrivate(Route route, PathInfo info, float maxDistance)
        {
            if (Vector3.Distance(info.fromPosition, info.toPosition) <= maxDistance)
                return true;

            var fromNode = route.GetNearestNode(info.fromPosition, info.mask, info);
            var toNode = route.GetNearestNode(info.toPosition, info.mask, info);

            if (!CheckConnection(fromNode, toNode, info.mask))
                return false;

            var sqrToDistance = Vector3.Distance(toNode.position, info.toPosition);
            var sqrFromDistance = Vector3.Distance(fromNode.position, info.fromPosition);

            return sqrToDistance <= maxDistance && sqrFromDistance <= maxDistance;
        }

        /// <summary>
        /// Runs A* from fromNode and reports whether targetNode can be reached using only links
        /// whose mask contains every bit of mask, skipping links of infinite weight. The tables are
        /// cleared first and left filled for reconstruction.
        /// </summary>
        private bool CheckConnection(PathNode fromNode, PathNode targetNode, PathNode.Mask mask)
        {
            Clear();

            if (fromNode == null || targetNode == null)
            {
                return false;
            }

            var found = false;

            // The start entry has g 0 and f equal to the straight-line distance to the target.
            var firstGScore = GetHeuristicPathLength(fromNode.position, targetNode.position);
            m_fScore[fromNode] = firstGScore;
            var firstScores = new PathNodeScores(fromNode, 0, firstGScore);

            m_opened.Add(firstScores);
            m_openedCheck.Add(fromNode, firstScores);

            while (m_opened.Count > 0)
            {
                int ind = m_opened.Count - 1;
                PathNodeScores current = m_opened[ind];

                // The target is tested when it reaches the end of the list, so it stays in the
                // open list when found.
                if (current.node.Equals(targetNode))
                {
                    found = true;
                    break;
                }

                m_opened.RemoveAt(ind);
                m_openedCheck.Remove(current.node);
                m_closed.Add(current.node);

                for (var i = 0; i < current.node.nearestNodesInfo.Count; i++)
                {
                    RelativeNodeInfo relNodeInfo = current.node.nearestNodesInfo[i];

                    if (!m_closed.Contains(relNodeInfo.pathNode) && !float.IsInfinity(relNodeInfo.weight))
                    {
                        var tentativeGCost = current.gScore + relNodeInfo.weight;
                        var accMask = relNodeInfo.mask & mask;

                        // A link qualifies only when it carries all requested bits; for example, a
                        // request for Airliners passes a link of Airliners|RoadStaff but not a
                        // RoadStaff-only link.
                        if (accMask == mask)
                        {
                            m_openedCheck.TryGetValue(relNodeInfo.pathNode, out PathNodeScores scores);

                            // A node seen for the first time gets a fresh entry. A known node is
                            // updated only when the new cost is strictly lower, and its old entry
                            // is removed so it can be reinserted in order.
                            if (scores == null)
                            {
                                scores = new PathNodeScores(relNodeInfo.pathNode, 0, 0);
                                m_openedCheck.Add(relNodeInfo.pathNode, scores);
                            }
                            else
                            if (tentativeGCost >= scores.gScore)
                            {
                                continue;
                            }
                            else
                            {
                                m_opened.Remove(scores);
                            }

                            m_cameFrom[relNodeInfo.pathNode] = current.node;

                            var node = relNodeInfo.pathNode;
                            var newGScore = tentativeGCost;
                            var newFScore = tentativeGCost + GetHeuristicPathLength(relNodeInfo.pathNode.position, targetNode.position);

                            m_fScore[node] = newFScore;
                            scores.gScore = newGScore;
                            scores.fScore = newFScore;

                            // BinarySearch returns the complement of the insertion point when no
                            // equal fScore exists; either way the insert keeps the list sorted.
                            var newInd = m_opened.BinarySearch(scores, m_comparer);
                            if (newInd < 0)
                            {
                                newInd = ~newInd;
                            }

                            m_opened.Insert(newInd, scores);
                        }
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Uses the caller's seeker without releasing it.
        /// </summary>
        public static List<NodeInfo> GetPath(Seeker seeker, Route route, PathInfo info)
        {
            return seeker.GetNodeInfosPrivate(route, info);
        }

        public static List<NodeInfo> GetPath(Route route, PathInfo info)
        {
            var seeker = Create();
            var result = seeker.GetNodeInfosPrivate(route, info);
            seeker.Release();
            return result;
        }

        public static List<NodeInfo> GetPath(Seeker seeker, PathNode fromNode, PathNode targetNode, PathNode.Mask mask, out float score)
        {
            var path = seeker.GetNodeInfosPrivate(fromNode, targetNode, mask);
            // Reads the target's fScore, which is the found path cost, before the seeker is
            // reused; a failed search reports float.MaxValue.
            score = path != null && path.Count > 0 ? seeker.m_fScore[targetNode] : float.MaxValue;
            return path;
        }

        /// <summary>
        /// Borrows a pooled seeker and releases it once the path and its score have been read.
        /// </summary>
        public static List<NodeInfo> GetPath(PathNode fromNode, PathNode targetNode, PathNode.Mask mask, out float score)
        {
            var seeker = Create();
            var path = GetPath(seeker, fromNode, targetNode, mask, out score);
            seeker.Release();
            return path;
        }

        public static List<NodeInfo> GetPath(Seeker seeker, PathNode fromNode, PathNode targetNode, PathNode.Mask mask)
        {
            return seeker.GetNodeInfosPrivate(fromNode, targetNode, mask);
        }

        public static List<NodeInfo> GetPath(PathNode fromNode, PathNode targetNode, PathNode.Mask mask)
        {
            var seeker = Create();
            var path = seeker.GetNodeInfosPrivate(fromNode, targetNode, mask);
            seeker.Release();
            return path;
        }

        public static List<PathNode> GetPathNodes(PathNode fromNode, PathNode targetNode, PathNode.Mask mask)
        {
            var seeker = Create();
            var path = seeker.GetPathNodesPrivate(fromNode, targetNode, mask);
            seeker.Release();
            return path;
        }

        public static List<PathNode> GetPathNodes(Seeker seeker, PathNode fromNode, PathNode targetNode, PathNode.Mask mask, out float score)
        {
            var path = seeker.GetPathNodesPrivate(fromNode, targetNode, mask);
            score = path != null && path.Count > 0 ? seeker.m_fScore[targetNode] : float.MaxValue;
            return path;
        }

        public static List<PathNode> GetPathNodes(PathNode fromNode, PathNode targetNode, PathNode.Mask mask, out float score)
        {
            var seeker = Create();
            var nodes = GetPathNodes(seeker, fromNode, targetNode, mask, out score);
            seeker.Release();
            return nodes;
        }

        private List<PathNode> GetPathNodesPrivate(PathNode fromNode, PathNode targetNode, PathNode.Mask mask)
        {
            var check = CheckConnection(fromNode, targetNode, mask);
            if (check)
            {
                return ReconstructPathNodes(targetNode);
            }
            else
            {
                return null;
            }
        }

        private List<NodeInfo> GetNodeInfosPrivate(PathNode fromNode, PathNode targetNode, PathNode.Mask mask)
        {
            var check = CheckConnection(fromNode, targetNode, mask);
            if (check)
            {
                return ReconstructPathInfo(targetNode);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Snaps both positions to the route's nearest nodes; with needFullPathToPoint, an extra
        /// pooled NodeInfo at the exact target is appended unless the last node is already there.
        /// </summary>
        private List<NodeInfo> GetNodeInfosPrivate(Route route, PathInfo info)
        {
            var fromNode = route.GetNearestNode(info.fromPosition, info.mask, info);
            var toNode = route.GetNearestNode(info.toPosition, info.mask, info);

            var check = CheckConnection(fromNode, toNode, info.mask);
            if (check)
            {
                var path = ReconstructPathInfo(toNode);
                if (info.needFullPathToPoint && !path.Last().position.Equals(info.toPosition))
                {
                    path.Add(NodeInfo.Create(info.toPosition, PathNode.Type.Regular));
                }
                return path;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Same as above, but also returns the path cost, taken from the m_fScore left by the
        /// search that GetPathNodesPrivate ran.
        /// </summary>
        private List<NodeInfo> GetNodeInfosPrivate(Route route, PathInfo info, out float score)
        {
            var fromNode = route.GetNearestNode(info.fromPosition, info.mask, info);
            var toNode = route.GetNearestNode(info.toPosition, info.mask, info);
            var path = GetPathNodesPrivate(fromNode, toNode, info.mask);

            if (path != null && path.Count > 0)
            {
                score = path != null && path.Count > 0 ? m_fScore[toNode] : float.MaxValue;
                var result = ReconstructPathInfo(toNode);
                if (info.needFullPathToPoint && !result.Last().position.Equals(info.toPosition))
                {
                    result.Add(NodeInfo.Create(info.toPosition, PathNode.Type.Regular));
                }
                return result;
            }
            else
            {
                score = float.MaxValue;
                return null;
            }
        }

        /// <summary>
        /// Walks predecessors back from the target to the start and reverses the list, giving
        /// start-to-target order; a target with no predecessor yields just itself.
        /// </summary>
        private List<PathNode> ReconstructPathNodes(PathNode current)
        {
            if (current == null)
                return null;

            List<PathNode> path = new List<PathNode> { current };
            while (m_cameFrom.ContainsKey(current))
            {
                current = m_cameFrom[current];
                path.Add(current);
            }

            path.Reverse();
            return path;
        }

        /// <summary>
        /// Same walk as ReconstructPathNodes, but wraps each node in a pooled NodeInfo.
        /// </summary>
        private List<NodeInfo> ReconstructPathInfo(PathNode current)
        {
            if (current == null)
                return null;

            List<NodeInfo> path = new List<NodeInfo> { NodeInfo.Create(current) };
            while (m_cameFrom.ContainsKey(current))
            {
                current = m_cameFrom[current];
                path.Add(NodeInfo.Create(current));
            }
            path.Reverse();
            return path;
        }

        /// <summary>
        /// Straight-line distance, used both as the heuristic and as the start fScore.
        /// </summary>
        public float GetHeuristicPathLength(Vector3 from, Vector3 to)
        {
            return Vector3.Magnitude(from - to);
        }

        private void Clear()
        {
            m_closed.Clear();
            m_opened.Clear();
            // Setting Capacity on the emptied list allocates room for 2048 entries, shrinking it
            // back if an earlier search made it larger.
            m_opened.Capacity = 2048;
            m_openedCheck.Clear();
            m_cameFrom.Clear();
            m_fScore.Clear();
        }

        /// <summary>
        /// Open-list entry compared by reference, so Remove needs the exact instance held in
        /// m_openedCheck.
        /// </summary>
        private class PathNodeScores
        {
            public PathNode node;
            public float gScore;
            public float fScore;

            public PathNodeScores(PathNode node, float gScore, float fScore)
            {
                this.node = node;
                this.gScore = gScore;
                this.fScore = fScore;
            }
        }

        private class PathNodeScoreComparer : IComparer<PathNodeScores>
        {
            public int Compare(PathNodeScores x, PathNodeScores y)
            {
                // The arguments are swapped, which gives descending order by fScore.
                return y.fScore.CompareTo(x.fScore);
            }
        }
    }
}
