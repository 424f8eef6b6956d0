/*
 * Represents a point on a lane, holding its position, a destination value and its outgoing
 * connections to other points, each either on the same lane or through another lane. Each point
 * takes the next uid from a shared static counter. AddConnection skips repeats, and pathNode is
 * meant to be set once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TrafficSystem
{
    public class PathPoint
    {
        /**
         * <summary>Structure that stores a connection from a PathPoint to another one</summary>
         */
        public struct Connection
        {
            public PathPoint connectedPoint;
            public Lane      connectionLane; //if null, the connectedPoint is on the same lane
            public ConnectionType connectionType;

            public Connection(PathPoint connectedPoint, Lane connectionLane, ConnectionType connectionType)
            {
                this.connectedPoint  = connectedPoint;
                this.connectionLane  = connectionLane;
                this.connectionType  = connectionType;
            }

            /// <summary>
            /// Copies a connection but retargets it to a new PathPoint at destinationPoint. The new
            /// point keeps the original target's lane and destination, and it takes a fresh uid.
            /// </summary>
            public Connection(PathPoint.Connection connection, Vector3 destinationPoint)
            {
                connectedPoint = new PathPoint(destinationPoint, connection.connectedPoint.parent, connection.connectedPoint.destination);
                connectionLane = connection.connectionLane;
                connectionType = connection.connectionType;
            }

            /// <summary>
            /// Checks the target position first, using Unity's approximate Vector3 equality. If
            /// that fails and a connection lane exists, it asks that lane whether the point lies on
            /// it.
            /// </summary>
            public bool HasConnectionToPoint(Vector3 point)
            {
                if (connectedPoint.position == point)
                    return true;

                if (connectionLane != null)
                {
                    if (connectionLane.IsPointOnLane(point))
                        return true;
                }

                return false;
            }
        }

        public  Lane                   parent;
        public  List<Connection>       connections;
        public  float                  destination;
        /// <summary>
        /// Shared by all points and never reset here. It is incremented before assignment, so the
        /// first point gets uid 1.
        /// </summary>
        public static ulong            CURRENT_UID = 0;
        public ulong                   uid;
        private TrafficRoute.TSRPathNode m_pathNode;
        public  Vector3                position
        {
            get;
        }
        public TrafficRoute.TSRPathNode pathNode
        {
            get => m_pathNode;
            // A second assignment logs an error but still overwrites the stored node.
            set
            {
                if (m_pathNode != null)
                {
                    Debug.LogError($"Trying to modify PathPoint{position} pathNode property when value is already set");
                }
                m_pathNode = value;
            }
        }

        public PathPoint(Vector3 position, Lane parent, float destination)
        {
            uid = ++CURRENT_UID;
            this.position    = position;
            this.parent      = parent;
            this.destination = destination;
            connections      = new List<Connection>();
        }

        public PathPoint(Vector3 position, Lane parent)
        {
            uid = ++CURRENT_UID; 
            this.position    = position;
            this.parent      = parent;
            // This constructor needs a non-null parent, because it derives the destination from
            // that lane.
            destination      = parent.GetDestinationForPoint(position);
            connections      = new List<Connection>();
        }

        public void AddConnection(PathPoint pathPoint, Lane connectionLane, ConnectionType connectionType)
        {
            if (pathPoint == null)
                return;

            for (int i = 0; i < connections.Count; i ++)
            {
                Connection connection = connections[i];
                // Two null lanes compare equal here. connectionType is not compared, so the type
                // from the first added connection is the one kept.
                if (ReferenceEquals(connection.connectionLane, connectionLane) && connection.connectedPoint.position == pathPoint.position)
                    return;
            }

            connections.Add(new Connection(pathPoint, connectionLane, connectionType));
        }

        /// <summary>
        /// Returns 0 when this point is at the parent lane's destination and the maneuver starts
        /// from that lane (lane1). It returns the maneuver's destination when the point is at 0 on
        /// lane2, and -1 in all other cases.
        /// </summary>
        public float GetDestinationForManeuverLane(ManeuverLane maneuverLane)
        {
            if (ReferenceEquals(maneuverLane.lane1, parent) && destination == parent.destination)
                return 0f;
            if (ReferenceEquals(maneuverLane.lane2, parent) && destination == 0f)
                return maneuverLane.destination;
            return -1f;
        }
    }
}
