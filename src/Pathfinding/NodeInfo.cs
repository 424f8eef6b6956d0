/*
 * Serializable, pooled snapshot of a path node, holding position and type plus an optional live
 * PathNode reference that is left out of serialization. Instances come from the static Create
 * methods, which reuse released objects from a thread-safe pool before allocating new ones, and go
 * back to the pool through Release.
 */
using DrateLix.Core;
using DrateLix.Structures;
using UnityEngine;
using System;

namespace Pathfinding
{
    [Serializable]
    public class NodeInfo : IReusableObject
    {
        public SerializableVector3 position;
        public PathNode.Type type;
        [NonSerialized]
        public PathNode pathNode;

        static ThreadSafeReusableObjects m_reusableObjects = new ThreadSafeReusableObjects();

        public static NodeInfo Create(PathNode pathNode)
        {
            // Copies position and type through the pooled factory, then attaches the live node.
            var inst = Create(pathNode.position, pathNode.type);
            inst.pathNode = pathNode;
            return inst;
        }

        public static NodeInfo Create(SerializableVector3 position, PathNode.Type type = PathNode.Type.Regular)
        {
            if (!m_reusableObjects.TryGetObject(out NodeInfo info))
            {
                info = new NodeInfo(position, type);
            }
            else
            {
                info.position = position;
                info.type = type;
            }
            return info;
        }

        private NodeInfo(PathNode pathNode) : this(pathNode.position, pathNode.type)
        {
            this.pathNode = pathNode;
        }

        private NodeInfo(SerializableVector3 position, PathNode.Type type)
        {
            this.position = position;
            this.type = type;
        }

        public override string ToString()
        {
            return position.ToString();
        }

        /// <summary>
        /// Returns this object to the shared pool; Create may hand it out again, so the caller must
        /// not keep using it afterwards.
        /// </summary>
        public void Release()
        {
            m_reusableObjects.Release(this);
        }

        public void Reset()
        {
        }
    }
}
