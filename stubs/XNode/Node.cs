// Stands in for xNode (XNode): node graphs as ScriptableObjects whose nodes hold named ports that
// connect for real. A node's ports are data (the graph asset's fields, Unity field rules):
//   Node.m_ports: [{ m_fieldName, m_direction ("Input" or "Output"), m_typeName (e.g.
//   "System.Boolean"), userData, m_connections: [{ nodeIndex, fieldName }] }]
// where nodeIndex is the other node's place in the graph's nodes; as in xNode, a connection is
// listed at both of its ends. An input port reads the first connected output port, which asks its
// node's GetValue. NodeGraph.Copy clones the graph and its nodes by Unity's field rules, pointing
// every reference to a node of the graph at that node's copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace XNode
{
    public abstract class Node : ScriptableObject
    {
        [AttributeUsage(AttributeTargets.Class)]
        public class NodeWidthAttribute : Attribute
        {
            public int width;

            public NodeWidthAttribute(int width)
            {
                this.width = width;
            }
        }

        [SerializeField]
        List<NodePort> m_ports = new List<NodePort>();
        [NonSerialized]
        internal NodeGraph m_graph;

        public IEnumerable<NodePort> Outputs => m_ports.Where(p => p.direction == NodePort.IO.Output).Select(Own);

        public NodePort GetInputPort(string fieldName) => GetPort(fieldName, NodePort.IO.Input);

        public NodePort GetOutputPort(string fieldName) => GetPort(fieldName, NodePort.IO.Output);

        /// <summary>
        /// Returns null silently in this stub; xNode's base GetValue also returns null, but first
        /// logs a warning that the node type has no GetValue override.
        /// </summary>
        public virtual object GetValue(NodePort port) => null;

        protected virtual void Init()
        {
        }

        /// <summary>
        /// Only calls Init in this stub; xNode's OnEnable also rebuilds the node's ports from its
        /// fields, while here the ports are only what the serialized m_ports list holds.
        /// </summary>
        protected void OnEnable()
        {
            Init();
        }

        NodePort GetPort(string fieldName, NodePort.IO direction)
        {
            var port = m_ports.Find(p => p.fieldName == fieldName && p.direction == direction);
            return port == null ? null : Own(port);
        }

        NodePort Own(NodePort port)
        {
            port.node = this;
            return port;
        }
    }

    [Serializable]
    public class NodePort
    {
        public enum IO { Input, Output }

        [Serializable]
        public class PortConnection
        {
            public int nodeIndex;
            public string fieldName;
        }

        [SerializeField] string m_fieldName;
        [SerializeField] IO m_direction;
        [SerializeField] string m_typeName;
        [SerializeField] List<PortConnection> m_connections = new List<PortConnection>();
        public int userData;
        [NonSerialized] Type m_valueType;

        public string fieldName => m_fieldName;
        public IO direction => m_direction;
        public Node node { get; internal set; }

        public Type ValueType => m_valueType ??= m_typeName == null ? null
            : Type.GetType(m_typeName) ?? typeof(NodePort).Assembly.GetType(m_typeName);

        public bool IsConnected => m_connections.Count != 0;

        public NodePort Connection
        {
            get
            {
                if (m_connections.Count == 0)
                {
                    return null;
                }
                var other = node.m_graph.nodes[m_connections[0].nodeIndex];
                return m_direction == IO.Input ? other.GetOutputPort(m_connections[0].fieldName) : other.GetInputPort(m_connections[0].fieldName);
            }
        }

        public object GetOutputValue() => m_direction == IO.Output ? node.GetValue(this) : null;

        public object GetInputValue() => Connection?.GetOutputValue();
    }

    public abstract class NodeGraph : ScriptableObject
    {
        public List<Node> nodes = new List<Node>();

        protected void OnEnable()
        {
            foreach (var node in nodes)
            {
                if (node != null)
                {
                    node.m_graph = this;
                }
            }
        }

        public virtual Node AddNode(Type type)
        {
            var node = (Node)CreateInstance(type);
            node.m_graph = this;
            nodes.Add(node);
            return node;
        }

        public virtual NodeGraph Copy()
        {
            var map = new Dictionary<Node, Node>();
            foreach (var node in nodes)
            {
                if (node != null)
                {
                    map[node] = (Node)CreateInstance(node.GetType());
                }
            }
            foreach (var pair in map)
            {
                CopyFields(pair.Key, pair.Value, map);
            }
            var graph = (NodeGraph)CreateInstance(GetType());
            CopyFields(this, graph, map);
            graph.OnEnable();
            return graph;
        }

        static void CopyFields(object from, object to, Dictionary<Node, Node> map)
        {
            for (var t = from.GetType(); t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var type = field.FieldType;
                    if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsNotSerialized && !field.IsInitOnly
                        && type != typeof(object) && !type.IsInterface && !typeof(Delegate).IsAssignableFrom(type))
                    {
                        field.SetValue(to, Clone(field.GetValue(from), map));
                    }
                }
            }
        }

        static object Clone(object value, Dictionary<Node, Node> map)
        {
            var type = value?.GetType();
            if (value is Node node)
            {
                return map.TryGetValue(node, out var copy) ? copy : node;
            }
            if (value == null || value is UnityEngine.Object || value is string || type.IsValueType)
            {
                return value;
            }
            if (value is IList list && (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var result = type.IsArray ? Array.CreateInstance(type.GetElementType(), list.Count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < list.Count; i++)
                {
                    if (type.IsArray)
                    {
                        result[i] = Clone(list[i], map);
                    }
                    else
                    {
                        result.Add(Clone(list[i], map));
                    }
                }
                return result;
            }
            if (!type.IsSerializable)
            {
                return value;
            }
            var clone = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, clone, map);
            return clone;
        }
    }
}
