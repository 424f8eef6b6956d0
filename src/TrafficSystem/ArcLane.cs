/*
 * Models a traffic lane that follows a circular arc between a start and an end point and measures
 * positions along it by arc length. Both constructors build the circle and then call Init, which
 * sets the lane length. Position, direction and distance queries use that length to convert
 * between a distance along the lane and a fraction of the arc. The nested serializable struct
 * stores the endpoints, circle data and lane data, and its CreateLane rebuilds the lane through
 * the private constructor.
 */
using DrateLix.Structures;
using System;
using UnityEngine;

using static ExtensionMethods.DrateLixExtensions;

namespace TrafficSystem
{
	public class ArcLane : Lane
	{
		private UnityEngine.Vector3[] m_trajectory;

		private Lane.LaneId m_laneId;

		private Circle m_circle;
		public Circle circle => m_circle;
		public override LaneId GetLaneId()
		{
			return m_laneId;
		}

		public override FullLaneDataProvider fullLaneData => new ArcLane.FullLaneData(
			startPoint: startPoint,
			endPoint: endPoint,
			circleData: m_circle.data,
			laneData: this.laneData
		);

		public ArcLane(Vector3 p0, Vector3 p1, Vector3 circleCenter, Circle.Direction circleDirection, float radius) : base(p0, p1)
		{
			m_circle = new Circle(circleCenter.ToV2(), circleDirection, radius);
			
			m_laneId = new Lane.LaneId(laneId, 0);
			// Init must run after m_circle is set, because it measures the arc on the circle.
			Init();
		}

		private ArcLane(ArcLane.FullLaneData fullLaneData) : base((UnityEngine.Vector3)fullLaneData.startPoint, (UnityEngine.Vector3)fullLaneData.endPoint)
		{
			m_circle = new Circle(fullLaneData.circleData);
			// Copies the saved lane data onto the base class before Init runs.
			base.laneData = fullLaneData.laneData;

			m_laneId = new Lane.LaneId(laneId, 0);
			Init();
		}



		private void Init()
		{
			laneColor = Color.blue;
			// destination is the arc length between the endpoints, and queries divide by it: on an
			// arc 10 long, position 5 becomes fraction 0.5.
			destination = m_circle.ArcLength(startPoint.ToV2(), endPoint.ToV2());
		}

		public override void DrawDebugInfo(TrafficSystemManager.DebugDrawSettings drawSettings, float duration = 5f, float yOffset = 0f)
		{
			// A null settings object applies no filter, so the lane is drawn.
			if (drawSettings != null && !drawSettings.ShouldDrawLane(this))
				return;

			var path = lanePath;
			int i = 1;
			// Every segment except the last is drawn as a plain line. The loop leaves i at the
			// last index, so the final segment is drawn as an arrow showing the travel direction.
			for (; i < path.Length - 1; i++)
			{
				UnityEngine.Debug.DrawLine(path[i - 1], path[i], laneColor, duration, false);
			}

			DrawArrow.Solid(path[i - 1], path[i] - path[i - 1], color: laneColor, arrowHeadLength: 0.75f, arrowHeadAngle: 20.0f);
		}


		public override UnityEngine.Vector3 GetLaneDirection(float positionOnLane)
		{
			return m_circle.DirectionOnCircle(startPoint.ToV2(), endPoint.ToV2(), positionOnLane / destination).ToV3();
		}


		public override Vector3 GetWorldPosition(float positionOnLane)
		{
			return m_circle.PositionOnCircle(startPoint.ToV2(), endPoint.ToV2(), positionOnLane / destination).ToV3();
		}

		public override Vector3[] lanePath
		{
			get
			{
				// generated lazily and cached for future use
				return m_trajectory ?? (m_trajectory = m_circle.GenerateArc(startPoint.ToV2(), endPoint.ToV2()));
			}
		}


		public override Vector3[] GetLanePath(float startDestination, float endDestination)
		{
			// A negative destination selects the lane's own endpoint instead of a computed
			// position, so passing -1 for both returns the full arc.
			Vector2 startPosition = (startDestination >= 0f ? GetWorldPosition(startDestination) : startPoint).ToV2();
			Vector2 endPosition = (endDestination >= 0f ? GetWorldPosition(endDestination) : endPoint).ToV2();

			return m_circle.GenerateArc(startPosition, endPosition);
		}

		public override float GetDestinationForPoint(Vector3 pointOnLane, bool clamp, out bool positionIsOnLane)
		{
			// The circle's scalar is scaled by the arc length, and the 0.002 tolerance decides
			// positionIsOnLane. With clamp on a lane 10 long, a result of 12 becomes 10 and a
			// negative result becomes 0.
			float result = m_circle.ScalarPositionForPoint(startPoint.ToV2(), endPoint.ToV2(), pointOnLane.ToV2(), out positionIsOnLane, 0.002f) * destination;
			return clamp ? Mathf.Clamp(result, 0f, destination) : result;
		}

		public override bool NearestPointOnLane(Vector3 worldPoint, out Vector3 pointOnLane)
		{
			return base.NearestPointOnLane(worldPoint, out pointOnLane);
		}

		public override bool IsPointOnLane(Vector3 pointOnLane)
		{
			return m_circle.IsPointOnCircle(startPoint.ToV2(), endPoint.ToV2(), pointOnLane.ToV2(), 0.002f);
		}

		[Serializable]
		private struct FullLaneData : FullLaneDataProvider
		{
			public Lane.LaneData laneData;
			public SerializableVector3 startPoint;
			public SerializableVector3 endPoint;
			public Circle.Data circleData;


			public FullLaneData(Vector3 startPoint, Vector3 endPoint, Circle.Data circleData, Lane.LaneData laneData)
			{
				this.startPoint = startPoint;
				this.endPoint = endPoint;
				this.circleData = circleData;
				this.laneData = laneData;
			}

			public Lane CreateLane()
			{
				return new ArcLane(this);
			}

			public Lane.LaneData GetLaneData()
			{
				return this.laneData;
			}
		}
	}
}
