/*
 * A scene component that lazily builds one PathNode from its own mask, type and transform position
 * on first access and then reuses that same object. Reset keeps the node but empties its links and
 * moves it to the current transform position, so routes holding it see the change.
 */
using System.Collections.Generic;
using DrateLix.Structures;
using UnityEngine;

namespace Pathfinding
{
    public class PathNodeActor : GameComponent
    {
        public PathNode.Type type;
        [EnumFlag("Allowed Objects")]
        public PathNode.Mask mask;

        /// <summary>
        /// Neighbors set in the editor; RouteBus links this actor to each of them when it scans.
        /// </summary>
        [SerializeField]
        private List<PathNodeActor> m_nearestPathNodes;

        private PathNode m_pathNode;

        public List<PathNodeActor> nearestPathNodes
        {
            get
            {
                return m_nearestPathNodes;
            }
        }

        public PathNode pathNode
        {
            get
            {
                InitPathNode();
                return m_pathNode;
            }
        }

        public Vector3 position
        {
            get
            {
                return pathNode.position;
            }
        }

        protected virtual PathNode Create()
        {
            return PathNode.Create(mask, transform.position, type);
        }

        public void InitPathNode()
        {
            if (m_pathNode == null) {
                m_pathNode = Create();
            }
        }

        public void Reset()
        {
            // Does nothing before the node exists.
            if (m_pathNode != null) {
                m_pathNode.ClearConnections();
                m_pathNode.position = transform.position;
            }
        }

        private void OnDrawGizmosSelected()
        {
        }
    }
}
