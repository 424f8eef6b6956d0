/*
 * Represents a fixed point with a radius that links a road to the junctions at both ends of
 * another road's base line. ConnectRoad registers this point as an external connection on both
 * junctions and subscribes to their polygon-change events. DisconnectRoad reverses both steps for
 * the same road. When a junction's polygon changes, the handler asks the junctions at the ends of
 * the connected exit road to refresh their external connections.
 */
using System;
using UnityEngine;

namespace TrafficSystem
{
	public class ConnectionPoint
	{
		private TrafficSystemManagerSystem m_tsms;
		private readonly Road m_connectedRoad;
		private readonly Vector3 m_position;
		private readonly float m_radius;

		public string name;

		public UnityEngine.Object userData;

		public Road connectedRoad { get { return m_connectedRoad; } }
		public Vector3 position { get { return m_position; } }
		public float radius { get { return m_radius; } }

		public bool IsRoadOutbound { get; }

		public ConnectionPoint(TrafficSystemManagerSystem trafficSystemManagerSystem, Road connectedRoad, Vector3 position, float radius, bool isRoadOutbound)
		{
			m_tsms = trafficSystemManagerSystem;
			m_connectedRoad = connectedRoad;
			m_position = position;
			m_radius = radius;
			IsRoadOutbound = isRoadOutbound;
		}

		public bool LaysOnRoad(Road road)
		{
			// Roads whose type masks share no bit never match, wherever they lie. Only when they
			// share a bit is the point's containment tested.
			if ((m_connectedRoad.typeMask & road.typeMask) == 0)
				return false;

			return road.ContainsPoint(m_position);
		}

		public void ConnectRoad(Road road)
		{
			Junction startConnectable = m_tsms.GetJunctionAtPoint(road.roadBaseLine.p0);
			Junction junction = m_tsms.GetJunctionAtPoint(road.roadBaseLine.p1);

			startConnectable.AddExternalConnection(this, road);
			junction.AddExternalConnection(this, road);

			// Each ConnectRoad call adds one subscription per junction, and DisconnectRoad removes
			// them.
			startConnectable.polygonHasBeenChanged += PolygonHasBeenChanged;
			junction.polygonHasBeenChanged += PolygonHasBeenChanged;
		}

		public void DisconnectRoad(Road road)
		{
			Junction startConnectable = m_tsms.GetJunctionAtPoint(road.roadBaseLine.p0);
			Junction junction = m_tsms.GetJunctionAtPoint(road.roadBaseLine.p1);

			// A missing junction is logged and skipped, so the other end is still disconnected.
			if (startConnectable == null)
				Debug.LogError($"{nameof(ConnectionPoint)}.{nameof(DisconnectRoad)} - road start junction is null, this should never happens");
			else
			{
				startConnectable.RemoveExternalConnection(this);
				startConnectable.polygonHasBeenChanged -= PolygonHasBeenChanged;
			}

			if (junction == null)
				Debug.LogError($"{nameof(ConnectionPoint)}.{nameof(DisconnectRoad)} - road end junction is null, this should never happens");
			else
			{
				junction.RemoveExternalConnection(this);
				junction.polygonHasBeenChanged -= PolygonHasBeenChanged;
			}
		}

		private void PolygonHasBeenChanged(Junction junction)
		{
			var connection = junction.GetExternalConnection(this);

			// Only a valid connection has an exit road to follow. The junctions at that road's
			// ends may be absent, so they are called with null-conditional access.
			if(connection.isValid)
			{
				var startConnectedJunction = m_tsms.GetJunctionAtPoint(connection.connectedRoad.junctionExitRoad.roadBaseLine.p0);
				var endConnectedJunction = m_tsms.GetJunctionAtPoint(connection.connectedRoad.junctionExitRoad.roadBaseLine.p1);

				startConnectedJunction?.UpdateExternalConnections(this);
				endConnectedJunction?.UpdateExternalConnections(this);
			}
		}

		private void ConnectionRoadHasBeenClipped(Road road)
		{
			Junction startConnectable = m_tsms.GetJunctionAtPoint(road.roadBaseLine.p0);
			Junction junction = m_tsms.GetJunctionAtPoint(road.roadBaseLine.p1);

			startConnectable.UpdateExternalConnections(this);
			junction.UpdateExternalConnections(this);
		}

		public bool IntersectsWithJunction(Junction junction)
		{
			return false;
		}

		/// <summary>
		/// A null name prints as an empty string before the position.
		/// </summary>
		public override string ToString() { return $"{name ?? ""} ({m_position})"; }
	}
}
