/*
 * A graph vertex carrying a type, a bit mask of allowed users and a position, plus an adjacency
 * list of RelativeNodeInfo entries with a distance and a mask per link. Links are added one-way
 * with AddConnection or both ways with AddConnections, and each list holds at most one entry per
 * target node. Removal comes in two forms: detaching from a single neighbor on both sides, or
 * detaching from every neighbor before clearing the own list.
 */
using System;
using System.Collections.Generic;
using DrateLix.Structures;
using UnityEngine;

namespace Pathfinding {

    public class PathNode {

        public enum Type {

            Regular,

            GatewayEntry,

            GatewayExit
        }

        /// <summary>
        /// Bits combine, e.g. Passenger | RoadStaff is 5; route queries accept a node only when it
        /// carries every requested bit.
        /// </summary>
        [Flags]
        public enum Mask {

            None = 0,

            Passenger = 1,

            Airliners = 2,

            RoadStaff = 4,

            TerminalStaff = 8,

            AirfieldStaff = 16,

            Walls = 32
        }

        public Type type;

        public Mask mask;

        public SerializableVector3 position;

        public PathNode(Mask mask, SerializableVector3 position, Type type = global::Pathfinding.PathNode.Type.Regular)
        {
            this.type = type;
            this.mask = mask;
            this.position = position;
        }

        public static PathNode Create(Mask mask, Vector3 position, Type type = global::Pathfinding.PathNode.Type.Regular)
        {
            return new PathNode(mask, position, type);
        }

        public List<RelativeNodeInfo> nearestNodesInfo
        {
            get
            {
                return m_nearestNodes;
            }
        }

        /// <summary>
        /// Entries are matched by target node only, so a second add toward the same node keeps the
        /// first distance and mask.
        /// </summary>
        protected void AddNearestNode(RelativeNodeInfo relativeNodeInfo)
        {
            int index = m_nearestNodes.FindIndex(info => info.pathNode == relativeNodeInfo.pathNode);

            if (index == -1) {
                m_nearestNodes.Add(relativeNodeInfo);
            }
        }

        protected void RemoveNearestNode(PathNode pathNode)
        {
            int index = m_nearestNodes.FindIndex(info => info.pathNode == pathNode);

            if (index != -1) {
                m_nearestNodes.RemoveAt(index);
            }
        }

        public void AddConnections(PathNode relativePathNode, Mask mask)
        {
            // The straight-line distance between the two stored positions becomes the weight
            // recorded on both sides.
            var distance = Vector3.Distance(position, relativePathNode.position);
            AddConnections(relativePathNode, distance, mask);
        }

        public void AddConnections(PathNode relativePathNode, float distance, Mask mask)
        {
            AddNearestNode(new RelativeNodeInfo(relativePathNode, distance, mask));
            relativePathNode.AddNearestNode(new RelativeNodeInfo(this, distance, mask));
        }

        /// <summary>
        /// One-way only: the target gets no entry back, and the weight is 0 unless given.
        /// </summary>
        public void AddConnection(PathNode relativePathNode, Mask mask, float distance = 0f)
        {
            AddNearestNode(new RelativeNodeInfo(relativePathNode, distance, mask));
        }

        public void RemoveConnections(PathNode relativePathNode)
        {
            RemoveNearestNode(relativePathNode);
            relativePathNode.RemoveNearestNode(this);
        }

        public void RemoveConnections()
        {
            List<RelativeNodeInfo> nearestNodes = nearestNodesInfo;

            // Walks backwards because each neighbor's RemoveConnections(this) also removes entry i
            // from this very list.
            for (int i = nearestNodes.Count - 1; i >= 0; i--) {
                RelativeNodeInfo info = nearestNodes[i];
                info.pathNode.RemoveConnections(this);
            }

            ClearConnections();
        }

        public void ClearConnections()
        {
            m_nearestNodes.Clear();
        }

        private List<RelativeNodeInfo> m_nearestNodes = new List<RelativeNodeInfo>();

        public override string ToString()
        {
            return string.Format(position.ToString());
        }
    }
}
