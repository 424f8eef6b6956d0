using System;
using System.Collections.Generic;
using System.Linq;
using Geometry;
using UnityEngine;
using DrateLix.Structures;
using DrateLix.Utilities;
using JsonConstructor = Newtonsoft.Json.JsonConstructorAttribute;

namespace TrafficSystem
{
	/// <summary>
	/// Class containing all information about planned or active trip of a vehicle agent.
	/// </summary>
	public class Trip
	{
		#region Static Methods

		public class Utils
		{
			public static bool IsAvailable(IList<PathPoint.Connection> connectionPoints)
			{
				if (connectionPoints == null)
					return false;

				for (int i = 0; i < connectionPoints.Count; i++)
				{
					var lane = connectionPoints[i].connectionLane;

					// One lane that is neither active nor on an available road makes the whole
					// list unavailable. An empty list counts as available.
					if ((lane.isActive || (lane.road != null && lane.road.isAvailable)) == false)
						return false;
				}

				return true;
			}

			public static float GetTripLength(IList<PathPoint.Connection> connectionPoints)
			{
				if (connectionPoints == null)
					return 0f;

				float length = 0f;

				for (int i = 0; i < connectionPoints.Count; i++)
				{
					var lane = connectionPoints[i].connectionLane;
					// Whole lane lengths are summed, with no partial first or last lane.
					length += lane.destination;
				}

				return length;
			}

			public struct LaneMeshData
			{
				public Geometry.Utils.Range<int> vertices;
				public Lane lane;
				public int laneIndexInRoute;
			}
			public static List<Vector3> GetPathPointFromTrip(Trip trip, out float tripPathLength, ref List<LaneMeshData> laneMeshDatas)
			{
				return GetPathPointFromTrip(trip.route, trip.tripData, out tripPathLength, ref laneMeshDatas);
			}

			public static List<Vector3> GetPathPointFromTrip(IList<Lane> lanes, TripData tripData,
				out float tripPathLength, ref List<LaneMeshData> laneMeshDatas)
			{
				tripPathLength = 0f;
				List<Vector3> points = new List<Vector3>();
				int index = 0;
				bool calculatePartPathLength = laneMeshDatas != null;

				if (calculatePartPathLength)
					laneMeshDatas.Clear();

				for (int i = 0; i < lanes.Count; i++)
				{
					Lane lane = lanes[i];
					if (lane == null) continue;
					
					Vector3[] lanePoints;
					var startOfffset = tripData.lanes[i].start; 
					var lastOffset = tripData.lanes[i].end; 

					// first or last lane is partially used
					if (startOfffset != -1 || lastOffset != -1)
						lanePoints = lane.GetLanePath(startOfffset, lastOffset);
					else
						lanePoints = lane.lanePath;

					// -1 on either side means the whole lane is used from that side. For example,
					// lane length 20, start 5 and end -1 adds 15 to the length.
					tripPathLength += (lastOffset == -1 ? lane.destination : lastOffset) - (startOfffset == -1 ? 0f : startOfffset);

					if (calculatePartPathLength)
					{
						// The first lane adds all its points and later lanes drop their first
						// point, so the range end is the index of the lane's last appended point.
						// For example, a first lane with 5 points gives range 0..4, and a next
						// lane with 4 points gives range 5..7.
						var lanePointCount = lanePoints.Length - (index == 0 ? 1 : 2); // 1 or 2 faces per lane
						laneMeshDatas.Add(new LaneMeshData()
						{
							lane = lane,
							laneIndexInRoute = i,
							vertices = new Geometry.Utils.Range<int>(points.Count, points.Count + lanePointCount),
						});
					}

					// Each later lane's first point would repeat the previous lane's last point,
					// so it is dropped. index counts only non-null lanes, while laneIndexInRoute
					// keeps the position in the full list.
					if (index == 0)
						points.AddRange(lanePoints);
					else
						points.AddRange(lanePoints.Where((v, pointIndex) => pointIndex >= 1));

					index++;
				}

				return points;
			}

			public static List<Vector3> GetPathPointFromTrip(IList<Lane> lanes, float startLaneProgress, float lastLaneDestination, out float tripPathLength)
			{
				tripPathLength = 0f;
				List<Vector3> points = new List<Vector3>();
				
				for (int i = 0; i < lanes.Count; i++)
				{
					Lane lane = lanes[i];
					if (lane == null) continue;
					
					Vector3[] lanePoints;
					float start = -1, end = -1;
					
					if (i == 0)
						start = startLaneProgress;
					
					if (i == lanes.Count - 1)
						end = lastLaneDestination;

					// first or last lane is partially used
					if (start != -1 || end != -1)
						lanePoints = lane.GetLanePath(start, end);
					else
						lanePoints = lane.lanePath;

					tripPathLength += (end == -1 ? lane.destination : end) - (start == -1 ? 0f : start);

					if (i == 0)
						points.AddRange(lanePoints);
					else
						points.AddRange(lanePoints.Where((v, index) => index >= 1));
				}

				return points;

			}
			#endregion
		}
		#region Member Variables

		protected TripData m_tripData = null;
		private Lane[] m_route = null;
		
		#endregion
		#region Properties
		public TripData tripData { get { return m_tripData; } private set { m_tripData = value; } }
		public int routeProgress { get { return m_tripData.routeProgress; } private set { m_tripData.routeProgress = value; } }
		public float laneProgress { get { return m_tripData.laneProgress; } set { m_tripData.laneProgress = value; } }
		public bool started { get { return routeProgress != -1; } }
		public bool nextLaneCaptured { get { return m_tripData.nextLaneCaptured; } }
		public Lane[] route { get { return m_route; } internal set { m_route = value; } }
		
		/// <summary>
		/// True, if the current lane (@routeProgress) is the last lane of the trip.
		/// </summary>
		public bool lastLaneReached => routeProgress + 1 == route.Length;
		
		/// <summary>
		/// True, if the current trip has been finished.
		/// </summary>
		public bool finished { get; private set; }
		
		/// <summary>
		/// True, if the lane pointed by routeProgress is the last lane in the route of the trip.
		/// </summary>
		public bool currentLaneIsLast => routeProgress == route.Length - 1;
		
		/// <summary>
		/// Offset (value from 0 to its destination) of the last lane in the route of the trip.
		/// </summary>
		public float lastLaneDestination { get { return m_tripData.lastLaneDestination; } set
			{
				// This keeps the last span's end equal to lastLaneDestination. The span is stored
				// back into the array after the change.
				m_tripData.lastLaneDestination = value;
				int index = m_tripData.lanes.Length - 1;
				LaneSpan span = m_tripData.lanes[index];
				span.end = value;
			
				m_tripData.lanes[index] = span;
			} }
		public bool stopAtTheEnd { get { return m_tripData.stopAtTheEnd; } set { m_tripData.stopAtTheEnd = value; } }

		public Lane GetNextMovementLane(int aheadCount)
		{
			var index = routeProgress + aheadCount;
			// An index of -1 or at or past the end gives null.
			if (index >= route.Length || index < 0)
				return null;
			
			return route[routeProgress + aheadCount];
		}
		
		/// <summary>
		/// Gives next lane in the route (route[routeProgress + 1]) or null if the trip is at the end.
		/// </summary>
		public Lane nextMovementLane => GetNextMovementLane(1);
		
		/// <summary>
		/// Gives current lane in the route (route[routeProgress]).
		/// </summary>
		public Lane currentMovementLane => route[routeProgress];
		
		/// <summary>
		/// Position at the end of the last lane of the route.
		/// </summary>
		public Vector3? destination
		{
			get
			{
				if (route.Length == 0)
					return null;

				return route[route.Length-1].GetWorldPosition(lastLaneDestination);
			}

			private set { }
		}

		/// <summary>
		/// First lane of the route. Null when route is empty.
		/// </summary>
		public Lane firstLane
		{
			get
			{
				if (route.Length == 0)
					return null;
				return route[0];
			}
		}

		/// <summary>
		/// Last lane of the route. Null when route is empty.
		/// </summary>
		public Lane lastLane
		{
			get
			{
				if (route.Length == 0)
					return null;
				return route[route.Length-1];
			}
		}

		public Vector3 startPoint { get { return m_tripData.startPoint; } set { m_tripData.startPoint = value; } }
		public Vector3 endPoint { get { return m_tripData.endPoint; } set { m_tripData.endPoint = value; } }
		
		/// <summary>
		/// Indicates if the trip is valid.
		/// </summary>
		public bool isValid { get; private set; } = true;
		
		/// <summary>
		/// Indicates if the route of this trip is free to use.
		/// Trip does not need to be valid to return true.
		/// </summary>
		public bool isAvailable => isFullRouteAvailable; 
		
		/// <summary>
		/// Current lane end. If routeProgress is -1 it returns start of the first lane.
		/// </summary>
		public float currentLaneDestination
		{
			get
			{
				// Before the trip starts, index 0 is used. A negative end, the -1 marker, falls
				// back to the full lane length.
				var index = routeProgress < 0 ? 0 : routeProgress;
				float end = m_tripData.lanes[index].end;
				return end >= 0 ? end : route[index].destination;
			}
		}

		public LaneSpan currentLaneSpan => m_tripData.lanes[routeProgress];
		
		/// <summary>
		/// End of the previous lane. If current lane is the first one or if route is empty it returns 0.
		/// </summary>
		public float prevLaneDestination
		{
			get
			{
				if (routeProgress <= 0)
					return 0;

				float end = m_tripData.lanes[routeProgress-1].end;
				return end >= 0 ? end : route[routeProgress].destination;
			}
		}
		
		/// <summary>
		/// End of the next lane.
		/// </summary>
		public float nextLaneDestination
		{
			get
			{
				float end = m_tripData.lanes[routeProgress + 1].end;
				return end >= 0 ? end : route[routeProgress].destination;
			}
		}
		#endregion

		#region Constructors

		public delegate bool FindLaneDelegate(Lane lane);
		public Action<Trip> NextPieceCaptured;
		public Action<Trip> TripFinished;
		
		/// <summary>
		/// Sets construct a new trip instance.
		/// </summary>
		/// <param name="route">Route of the trip.</param>
		public Trip(Lane[] route, int routeProgress = -1, float laneProgress = 0, float lastLaneDestination = -1)
		{
			// routeProgress -1 means not started, and lastLaneDestination -1 means the full last
			// lane.
			Init(route, routeProgress, laneProgress, lastLaneDestination);
		}

		public Trip(LaneSpan[] route, int routeProgress = -1)
		{
			Init(route, routeProgress);
		}
		
		public Trip(IList<PathPoint.Connection> connectionPoints, int routeProgress = -1, float laneProgress = 0)
		{
			var lanes = new Lane[connectionPoints.Count];

			for (int i = 0; i < connectionPoints.Count; i++)
			{
				lanes[i] = connectionPoints[i].connectionLane;
			}

			// The trip ends where the final connection point lies on the last lane, not at that
			// lane's end.
			var endOffset = lanes[lanes.Length - 1].GetDestinationForPoint(connectionPoints[connectionPoints.Count - 1].connectedPoint.position);

			Init(lanes, routeProgress, laneProgress, endOffset);
		}
		
		public Trip(List<Lane.LaneId> laneIds, int progress = -1, float laneProgress = 0, float lastLaneDestination = -1)
		{
			var tsm = DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem;
			Lane[] lanes = tsm.ResolveRoute(laneIds);
			Init(lanes, progress, laneProgress, lastLaneDestination);
		}

		/// <summary>
		/// Initializes instance of trip from save file.
		/// </summary>
		/// <param name="tripData"></param>
		/// <param name="route"></param>
		public Trip(TripData tripData, Lane[] route = null)
		{
			Init(tripData, route);
		}

		public Trip(Trip fromTrip) : this(fromTrip, false)
		{
		}

		/// <summary>
		/// Clone given trip.
		/// </summary>
		/// <param name="fromTrip"></param>
		public Trip(Trip fromTrip, bool reversed)
		{
			if (reversed == false)
			{
				Init(fromTrip.tripData.Clone(), fromTrip.route);
			}
			else
			{
				var cnt = fromTrip.route.Length;
				var route = new Lane[cnt];
				for (int i = 0; i < route.Length; i++)
				{
					route[i] = fromTrip.route[cnt - i - 1];
				}

				// The reversed clone lists the lanes in opposite order and starts at index 0. The
				// old end offset becomes the start offset and the old laneProgress becomes the end
				// offset, passed unchanged. For example, A,B,C with end 12 and progress 3 gives
				// C,B,A, starting on C at 12 and ending on A at 3.
				Init(route, 0, fromTrip.lastLaneDestination, fromTrip.laneProgress);
			}
		}

		#endregion

		#region Trip Methods

		protected virtual void Init(Lane[] route, int routeProgress, float laneProgress, float lastLaneDestination)
		{
			// -1 means the trip runs to the end of the last lane.
			if (lastLaneDestination == -1)
				lastLaneDestination = route[route.Length-1].destination;
			
			m_tripData = new TripData(routeProgress, laneProgress, route, lastLaneDestination);
			this.route = route;
		}

		protected virtual void Init(LaneSpan[] route, int routeProgress)
		{
			m_tripData = new TripData(routeProgress, route);
			this.route = ResolveRoute(tripData);
		}

		protected virtual void Init(TripData tripData, Lane[] route)
		{
			m_tripData = tripData;
			if (route == null)
				this.route = ResolveRoute(tripData);
			else
				this.route = route;
		}

		protected Lane[] ResolveRoute(TripData tripData)
		{
			// Only an unresolved lane at or after routeProgress marks the trip invalid, so lanes
			// already passed may be missing. Each resolved lane is also written into its span.
			isValid = true;
			TrafficSystemManager tsm = DependencyResolver.Get<TrafficSystemManagerSystem>().trafficSystem;
			var lanes = new Lane[tripData.lanes.Length];

			for (int i = 0; i < lanes.Length; i++)
			{
				lanes[i] = tsm.GetLaneWithId(tripData.lanes[i].laneId);
				tripData.lanes[i].lane = lanes[i];
				
				if (i >= tripData.routeProgress && lanes[i] == null)
					isValid = false;
			}

			return lanes;
		}

		public virtual bool AdvanceToNextLane(VehicleAgent agent)
		{
			if (lastLaneReached)
			{
				finished = true;
				return false;
			}

			var nextLane = nextMovementLane;

			// following might occur when trying to advance to an independent lane, with an gap between the lanes
			if (nextLane == null)
			{
				// This skips the null gap and sets routeProgress to one before the next non-null
				// lane, so the increment below lands on that lane. If no non-null lane is left,
				// the trip finishes.
				for (int i = routeProgress + 2; i < route.Length; i++)
				{
					nextLane = route[i];

					if (nextLane != null)
					{
						routeProgress = i - 1;
						break;
					}
				}
				
				if (nextLane == null)
				{
					finished = true;
					return false;
				}
			}

			routeProgress++;
			
			if (nextLane is ManeuverLane ml)
				ml.BlockIntersectedLanes();

			// should never occur
			if (tripData.captured == false && tripData.capturedLanesCount <= 0)
				nextLane.UseForTrip(agent);
			
			// Each step uses up one reserved lane, clamped at 0. nextLaneCaptured stays true while
			// reserved lanes remain ahead.
			tripData.capturedLanesCount = Mathf.Max(tripData.capturedLanesCount - 1, 0);
			tripData.nextLaneCaptured = tripData.capturedLanesCount > 0;
			
			NextPieceCaptured?.Invoke(this);
			nextLane.AddTrafficAgent(agent, -1);

			return true;
		}

		public virtual void Resume(VehicleAgent agent)
		{
			if (agent.parent != null)
			{
				Debug.Log("trying to resume trip for agent with parent");
			}
			// Maneuver lane state is rebuilt on resume: intersected lanes are blocked again and
			// this agent's occupation length is added. The agent goes back in at its saved
			// laneProgress.
			var laneInPath = currentMovementLane;
			if (laneInPath is ManeuverLane ml)
			{
				ml.BlockIntersectedLanes();
				ml.laneOccupation += agent.lengthOfOccupation;
			}

			laneInPath.AddTrafficAgent(agent, tripData.laneProgress, false);
		}

		/// <summary>
		/// Finds hit of given lambda function in the route of the trip.
		/// </summary>
		/// <param name="lambda">Function to find lane in route. Returns true if the given lane matches requirements or false otherwise.</param>
		/// <param name="startLaneIndex">Index of the first lane in route where search should be started. in interval [0, route.Lenght) </param>
		/// <param name="endLaneIndex">Index of the last lane in route where search stops. in interval [startLaneIndex, route.Lenght) </param>
		/// <returns>First hit of given methods or null.</returns>
		private Lane FindLaneInRoute(FindLaneDelegate lambda, int startLaneIndex, int endLaneIndex)
		{
			Lane lane = null;

			startLaneIndex = startLaneIndex < 0 ? 0 : startLaneIndex;
			endLaneIndex = endLaneIndex < m_route.Length ? endLaneIndex :  m_route.Length-1;

			for (int i = startLaneIndex; i <= endLaneIndex; i++)
			{
				lane = route[i];
				if (lambda(lane))
					return lane;
			}

			return null;
		}
		
		private (int, int) GetLanesRange(bool startFromFirstLane)
		{
			return GetLanesRange(startFromFirstLane ? 0 : routeProgress, m_route.Length);
		}

		private (int, int) GetLanesRange(int startLaneIndex, int endLaneIndex)
		{
			startLaneIndex = startLaneIndex < 0 ? 0 : startLaneIndex;
			endLaneIndex = endLaneIndex < m_route.Length ? endLaneIndex :  m_route.Length-1;

			return (startLaneIndex, endLaneIndex);
		}

		/// <summary>
		/// Finds hit of given lambda function in the whole route of the trip.
		/// </summary>
		/// <param name="lambda">Function to find lane in route. Returns true if the given lane matches requirements or false otherwise.</param>
		/// <param name="startFromCurrentLane">True to start search from current lane, false to start from first one</param>
		/// <returns>First hit of given methods or null.</returns>
		public Lane FindLaneInRoute(FindLaneDelegate lambda, bool startFromCurrentLane = false)
		{
			if (lambda == null)
				return null;

			// Before the trip starts, routeProgress -1 is clamped to 0 by the search.
			int startFrom = startFromCurrentLane ? routeProgress : 0;
			return FindLaneInRoute(lambda, startFrom, m_route.Length);
		}

		public Lane FindNextLaneInRoute(FindLaneDelegate lambda, bool startFromCurrentLane)
		{
			if (lambda == null)
				return null;

			int startFrom = startFromCurrentLane ? routeProgress : routeProgress + 1;
			return FindLaneInRoute(lambda, startFrom , m_route.Length);
		}

		public VehicleAgent FindNextVehicleAgent(out float laneStartOffset)
		{
			(var startIndex, var lastIndex) = GetLanesRange(m_tripData.routeProgress + 1, m_route.Length);
			VehicleAgent agent = null;
			laneStartOffset = 0f;

			for (int i = startIndex; i <= lastIndex; i++)
			{
				var lane = m_route[i];
				agent = lane?.lastAgent;
				if (agent != null || lane == null)
					return agent;
				
				laneStartOffset += lane.destination;
			}

			return agent;
		}

		public Trip GetSubTrip(int firstLaneIndex, int lastLaneIndex)
		{
			var newRoute = new Lane[lastLaneIndex - firstLaneIndex + 1];
			Array.Copy(m_route, firstLaneIndex, newRoute, 0, newRoute.Length);
			const int newRouteProgress = 0;
			var newLaneStart = 0f;
			
			// end of the lane
			var lastLaneDest = lastLaneIndex == m_route.Length - 1 ? lastLaneDestination : -1f;
			
			return new Trip(newRoute, newRouteProgress, newLaneStart, lastLaneDest);
		}

		/// <summary>
		/// Used in isRouteAvailable method to determine if lane is available for capture
		/// </summary>
		/// <param name="lane">Lane to check</param>
		/// <returns>True, if lane is available for the trip</returns>
		protected virtual bool isLaneAvailable(Lane lane)
		{
			// An active lane is always accepted. Otherwise its road must exist and be available,
			// and the route must not already be captured.
			return lane.isActive || (lane.road != null && lane.road.isAvailable && !tripData.captured);
		}

		/// <summary>
		/// Returns true, if the next part of route is free to use for a vehicle agent.
		/// </summary>
		public virtual bool isNextRoutePartAvailable
		{
			get
			{
				// index at current lane is routeProgress
				Lane lane = GetNextMovementLane(2);
				return lane != null && isLaneAvailable(lane);
			}
		}

		/// <summary>
		/// Returns true, if the trip is free to use for a vehicle agent.
		/// It takes count about currently captured lane and full route.
		/// </summary>
		public virtual bool isRouteAvailable(bool fromStart)
		{
			if (m_route == null)
				return false;

			var cnt = m_route.Length;
			for (int i = Mathf.Max(fromStart ? 0 : routeProgress, 0); i < cnt; i++)
			{
				if (isLaneAvailable(m_route[i]) == false)
					return false;
			}

			return true;
		}
		
		protected virtual bool isFullRouteAvailable => isRouteAvailable(true);

		/// <summary>
		/// Marks all lanes in trip as used for current agent.
		/// </summary>
		public virtual void CaptureRoute(bool fromStart, TrafficAgent ta)
		{
			if (route == null || tripData.captured)
				return;

			for (int i = Mathf.Max(fromStart ? 0 : routeProgress, 0); i < route.Length; i++)
			{
				var lane = route[i];

				if (lane == null)
					continue;
				
				// Once started, the lane under the agent is not captured again. ReleaseRoute makes
				// the same skip, so capture and release must be called with the same fromStart and
				// started state to keep lane counts matched.
				if (started == false || i != routeProgress)
					lane.UseForTrip(ta);
			}

			tripData.captured = true;
		}

		public virtual void ReleaseRoute(bool fromStart, TrafficAgent ta)
		{
			if (route == null || m_tripData.captured == false)
				return;

			// The clamp is needed because routeProgress is -1 before the trip starts.
			for (int i = Mathf.Max(fromStart ? 0 : routeProgress, 0); i < route.Length; i++)
			{
				var lane = route[i];
				if (lane == null)
					continue;
				if(started == false || i != routeProgress)
					lane.ReleaseAfterTrip(ta);
			}
			
			tripData.captured = false;
		}

		public void CaptureNextMovementLane()
		{
			if (tripData.captured == true)
				return;

			if (tripData.nextLaneCaptured == true)
				return;

			// This reserves the lane two ahead without an agent, but only when it lies on a road.
			var lane = GetNextMovementLane(2);

			if(lane == null || lane.road == null)
				return;
			
			lane.UseForTrip(null);
			tripData.nextLaneCaptured = true;
		}

		public int GetNextLanesToCaptureCount()
		{
			// route was already captured, nothing uncaptured left
			if (tripData.captured == true)
				return 0;

			// next lane is already captured
			if (tripData.nextLaneCaptured == true && (currentMovementLane is ManeuverLane) == false)
				return 0;

			bool reachedCrossRoad = false;

			int start = routeProgress + 1;

			bool captureWholeSequence = true;
			Lane otherDirectionLane = null;

			var lanesToCapture = 0;

			int i = start;
			var roadCnt = 0;

			for (; i < route.Length; i++)
			{
				var lane = route[i];
				if (lane.road == null)
					continue;

				roadCnt++;

				var currentLaneIntersection = lane.road;

				if (currentLaneIntersection.isLaneAvailable(lane) == false)
				{
					captureWholeSequence = false;
					break;
				}

				// The scan stops at a road whose other direction is free, or at the second lane of
				// a pair on the same road. Roads with the other direction in use are remembered as
				// crossroads and the scan passes over them.
				if (currentLaneIntersection.isOtherDirectionUsed == false || otherDirectionLane?.road == lane.road)
				{
					if (reachedCrossRoad)
					{
						// When a crossroad was passed before this stop, the count ends one lane
						// earlier.
						i--;
						break;
					}

					// The last lane, the one before it, or the first road lane met ends the scan
					// with that lane counted. Otherwise the lane two ahead must be independent or
					// free.
					if (i == route.Length - 1 || i + 2 == route.Length || roadCnt == 1)
					{
						lanesToCapture++;
						break;
					}
					else if (i + 2 < route.Length)
					{
						var nextLane = route[i + 2];

						if (nextLane.isIndependent || nextLane.road.isLaneAvailable(nextLane))
						{
							lanesToCapture++;
							break;
						}
						else
						{
							captureWholeSequence = false;
							break;
						}
					}
					else
						break;
				}

				otherDirectionLane = lane;
				reachedCrossRoad = true;
			}

			// This returns 0 when the scan ends without meeting a blocked lane. Otherwise it
			// returns the lanes from the next lane up to the stop. For example, start 3 and a stop
			// at i 5 gives 2. Unlike CaptureNextPiece, it does no vehicle-length test and reserves
			// nothing.
			return captureWholeSequence ? 0 : i - start + lanesToCapture;
		}

		/// <summary>
		/// Marks rest of route (from progress to end) as used for current agent.
		/// </summary>
		public void CaptureNextPiece(TrafficAgent ta)
		{
			if (tripData.captured == true)
				return;

			if (tripData.nextLaneCaptured == true && (currentMovementLane is ManeuverLane) == false)
				return;

			bool reachedCrossRoad = false;

			int start = routeProgress + 1;

			bool captureWholeSequence = true;
			Lane otherDirectionLane = null;

			var lanesToCapture = 0;

			int i = start;
			var roadCnt = 0;

			// ta must be a VehicleAgent. For any other type the cast gives null and reading length
			// throws.
			var length = (ta as VehicleAgent).length;
			
			for (i = start; i < route.Length; i++)
			{
				var lane = route[i];
				if(lane.road == null)
					continue;
				
				roadCnt++;

				var currentLaneIntersection = lane.road;

				if (currentLaneIntersection.isLaneAvailable(lane) == false)
				{
					captureWholeSequence = false;
					break;
				}

				// A road lane shorter than the vehicle is handled like a lane whose other
				// direction is in use: it is remembered and the scan goes on past it instead of
				// stopping there.
				if ((lane.destination >= length && !currentLaneIntersection.isOtherDirectionUsed) || otherDirectionLane?.road == lane.road)
				{
					if (reachedCrossRoad)
					{
						i--;
						break;
					}

					if (i == route.Length - 1 || i + 2 == route.Length || roadCnt == 1)
					{
						lane.UseForTrip(ta);
						tripData.nextLaneCaptured = true;
						lanesToCapture++;
						break;
					}
					else if (i + 2 < route.Length)
					{
						var nextLane = route[i + 2];
						
						if (nextLane.isIndependent || nextLane.road.isLaneAvailable(nextLane))
						{
							lane.UseForTrip(ta);
							tripData.nextLaneCaptured = true;
							
							lanesToCapture++;
							break;
						}
						else
						{
							captureWholeSequence = false;
							break;
						}
					}
					else
					{
						lane.UseForTrip(ta);
						tripData.nextLaneCaptured = true;
						break;
					}
				}

				otherDirectionLane = lane;
				reachedCrossRoad = true;
			}

			if (captureWholeSequence == false || i - start + lanesToCapture == 0)
			{
				tripData.nextLaneCaptured = false;
				return;
			}

			// Lanes from start up to i-1 are reserved in the loop below. When the lane at i was
			// counted, it was already reserved inside the scan, so it is not reserved twice.
			tripData.capturedLanesCount = i - start + lanesToCapture;
			for (int j = start; j < i; j++)
			{
				route[j].UseForTrip(ta);
			}

			tripData.nextLaneCaptured = true;
			NextPieceCaptured?.Invoke(this);
		}

		/// <summary>
		/// Marks all lanes in route as used by trip.
		/// </summary>
		public virtual void RouteIsUsed()
		{
			if (tripData.routeIsUsed)
				return;

			foreach (var lane in route)
			{
				if (lane != null)
					lane.laneUsage++;
			}

			tripData.routeIsUsed = true;
		}

		/// <summary>
		/// Frees route (marks it as not used by trip).
		/// </summary>
		public void FreeRoute()
		{
			if (route == null || !tripData.routeIsUsed)
				return;

			// Only lanes from the current one onward are decremented, while RouteIsUsed
			// incremented every lane. The routeIsUsed flag keeps both methods from repeating.
			for (int i = Mathf.Max(0, routeProgress); i < route.Length; i++)
			{
				var lane = route[i];
				if (lane != null)
					lane.laneUsage--;
			}

			tripData.routeIsUsed = false;
		}

		public float GetDistanceToLane(Lane lane)
		{
			return GetDistanceToLane(Array.IndexOf(m_route, lane));
		}
		
		/// <summary>
		/// Gets approximate distance to another lane including the rest of the current lane length.
		/// </summary>
		/// <param name="laneIndex">Index of the end lane for approximation.</param>
		/// <returns>Distance to the start of given lane. -1 when the index is outside the route.</returns>
		public float GetDistanceToLane(int laneIndex)
		{
			if (laneIndex < 0 || laneIndex >= m_route.Length)
				return -1;

			var currentIndex = System.Math.Max(routeProgress, 0);
			// Distance is the rest of the current lane plus whole lanes up to, but not including,
			// laneIndex, and null lanes add nothing. For example, lane length 30 at progress 10,
			// then lanes of 20 and 15, gives 55 to the lane after them. A target at or before the
			// current lane gives only the rest of the current lane.
			var distance = m_route[currentIndex].destination - laneProgress;
			
			// skip current lane for first lane because it's partially traversed
			for (int i = currentIndex+1; i < laneIndex; i++)
			{
				if (m_route[i] != null)
					distance += m_route[i].destination;
			}

			return distance;
		}

		public (VehicleAgent.DestinationOnLane destination, int index) GetDestinationOnLane(Lane baseLane, float destination)
		{
			if (baseLane != null)
				return GetDestinationOnLane(Array.IndexOf(m_route, baseLane), destination);
			
			return (VehicleAgent.DestinationOnLane.InvalidDestination, -1);
		}
		
		public (VehicleAgent.DestinationOnLane destination, int index) GetDestinationOnLane(int laneIndex, float destination)
		{
			if (laneIndex < 0 || laneIndex >= m_route.Length)
				return (VehicleAgent.DestinationOnLane.InvalidDestination, -1);

			int indexUpdate = 1;
			if (destination < 0)
			{
				indexUpdate = -1;
				laneIndex--;
			}
			
			for (int i = laneIndex; i >= 0 && i < m_route.Length; i += indexUpdate)
			{
				var lane = m_route[i];
				if (lane == null)
					continue;

				if (indexUpdate > 0)
				{
					if ((destination >= 0 && destination < lane.destination))
					{
						return (new VehicleAgent.DestinationOnLane(lane.GetLaneId(), destination, lane.GetWorldPosition(destination)), i);
					}

					// Going forward, each lane's length is taken off until the offset fits. For
					// example, with lanes of length 10 and 20, index 0 and 25 give the second lane
					// at 15.
					destination += lane.destination * -indexUpdate;
					
					if (indexUpdate<0 && destination >= 0 && destination < lane.destination)
					{
						return (new VehicleAgent.DestinationOnLane(lane.GetLaneId(),  destination, lane.GetWorldPosition(destination)), i);
					}
				}
				else
				{
					// Going backward from the lane before laneIndex, each lane's length is added
					// until the offset is non-negative. For example, -5 with a previous lane of 20
					// gives that lane at 15.
					destination += lane.destination * -indexUpdate;

					if ((destination >= 0 && destination < lane.destination))
					{
						return (new VehicleAgent.DestinationOnLane(lane.GetLaneId(), destination, lane.GetWorldPosition(destination)), i);
					}
				}
			}
			
			// When the walk leaves the route, the result falls back to the first lane at offset 0.
			return (new VehicleAgent.DestinationOnLane(m_route[0].GetLaneId(), 0, m_route[0].GetWorldPosition(destination)), 0);
		}

		/// <summary>
		/// Tries to find given lane in the route of the trip.
		/// </summary>
		/// <param name="laneIdToFind">The lane to find.</param>
		/// <returns>The lane if it's in the route or null otherwise.</returns>
		public Lane FindLane(Lane.LaneId laneIdToFind)
		{
			for (int i = 0; i < route.Length; i++)
			{
				var lane = route[i];
				if (laneIdToFind.IsIdOfLane(lane))
					return lane;
			}

			return null;
		}

		/// <summary>
		/// Gets index of lane in route of this trip.
		/// </summary>
		/// <param name="currentLane"></param>
		/// <returns></returns>
		public int IndexOfLane(Lane currentLane)
		{
			return Array.IndexOf(m_route, currentLane);
		}

		public void ReleaseCapturedLanes(TrafficAgent ta)
		{
			if (tripData.capturedLanesCount == 0)
				return;

			var range = ta.occupationRange;
			var startIndex = Mathf.Max(tripData.routeProgress, 0);

			// The range runs from the current lane through capturedLanesCount lanes ahead, clamped
			// to the last lane. For example, progress 4 and count 3 releases lanes 4..7.
			var lastIndex = Mathf.Min(startIndex + tripData.capturedLanesCount,
				m_tripData.lanes.Length - 1);

			for (int i = startIndex; i <= lastIndex; i++)
			{
				var lane = m_route[i];
				
				// Lanes without a road inside the agent's occupation range, counted from the
				// current lane, also free the lanes they blocked.
				if(lane.road == null && i >= startIndex+range.start && i <= startIndex+range.end)
					(lane as ManeuverLane)?.ReleaseIntersectedLanes();
				
				lane.ReleaseAfterTrip(ta);
			}

			tripData.capturedLanesCount = 0;
			tripData.nextLaneCaptured = false;
		}

		/// <summary>
		/// Works as deserialization callback.
		/// Resolves lane references and updates route metrics. 
		/// </summary>
		public void AwakeFromSave()
		{
			tripData.AwakeFromSave(DependencyResolver.Get<TrafficSystemManagerSystem>());
		}

		#endregion

		#region Sub Classes

		/// <summary>
		/// Class containing serializable data of vehicle trip.
		/// </summary>
		[System.Serializable]
		public class TripData
		{
			internal int routeProgress;
			internal float laneProgress;
			internal LaneSpan[] lanes;
			internal float lastLaneDestination;

			internal SerializableVector3 startPoint;
			internal SerializableVector3 endPoint;
			
			internal bool captured;
			internal bool nextLaneCaptured;
			internal int capturedLanesCount;
			internal bool routeIsUsed;
			
			/// <summary>
			/// Forward or backward
			/// </summary>
			public VehicleAgent.MovingDirection movingDirection;
			
			public LaneSpan firstLane
			{
				get
				{
					if (lanes.Length == 0)
						return LaneSpan.Invalid;
					return lanes[0];
				}
			}
			
			public LaneSpan lastLane
			{
				get
				{
					if (lanes.Length == 0)
						return LaneSpan.Invalid;
					return lanes[lanes.Length-1];
				}
			}
			
			internal bool stopAtTheEnd = true;

			// used by json deserialization
			[JsonConstructor]
			private TripData()
			{
			}

			public TripData(int routeProgress, float laneProgress, IList<Lane> lanes, float lastLaneDestination)
			{
				Init(routeProgress, laneProgress, lanes, lastLaneDestination);
			}

			public TripData(int routeProgress, LaneSpan[] lanes)
			{
				Init(routeProgress, lanes);
			}
			
			public TripData(int routeProgress, float laneProgress, List<PathPoint.Connection> connectionPoints)
			{
				var lanes = new Lane[connectionPoints.Count];

				for (int i = 0; i < connectionPoints.Count; i++)
				{
					lanes[i] = connectionPoints[i].connectionLane;
				}

				var lastLaneDestination = lanes[lanes.Length - 1].GetDestinationForPoint(connectionPoints[connectionPoints.Count - 1].connectedPoint.position);

				Init(routeProgress, laneProgress, lanes, lastLaneDestination);
			}

			protected virtual void Init(int routeProgress, LaneSpan[] lanes)
			{
				this.routeProgress = routeProgress;
				this.laneProgress = lanes[0].start;
				this.lanes = lanes;
				this.lastLaneDestination = lanes[lanes.Length-1].end;
			}

			protected virtual void Init(int routeProgress, float laneProgress, IList<Lane> lanes, float lastLaneDestination)
			{
				this.routeProgress = routeProgress;
				this.laneProgress = laneProgress;
				this.lastLaneDestination = lastLaneDestination;
				
				var array = new LaneSpan[lanes.Count];
				for (int i = 0; i < lanes.Count; i++)
				{
					var lane = lanes[i];
					
					// The first span starts at laneProgress and the last ends at
					// lastLaneDestination. Spans in between cover 0..destination, and a
					// single-lane route gets both limits on one span.
					array[i] = new LaneSpan(lanes[i],
						i==0 ? laneProgress : 0,
						i==lanes.Count-1 ? lastLaneDestination : lane.destination);
				}

				Init(routeProgress, array);
			}

			/// <summary>
			/// Works as deserialization callback.
			/// Resolves lane references and updates route metrics. 
			/// </summary>
			public void AwakeFromSave(TrafficSystemManagerSystem tsmd)
			{
				// if it's not supposed to be captured, skip this logic
				if (routeIsUsed == false && captured == false)
					return;
				
				var tsm = tsmd.trafficSystem;
				
				var laneIndex = routeProgress < 0 ? 0 : routeProgress;
				var capturedEnd = laneIndex + capturedLanesCount;
				var cnt = lanes.Length;
				
				for (int i = laneIndex; i < cnt; i++)
				{
					// if lane is null, this is source node, and it shouldn't be occupied, usually
					var lane = lanes[i];
					
					if (lane.laneId.id2 == 0)
						continue;
					
					// lane were not loaded from save file
					if (lane.lane == null)
					{
						lane.lane = tsm.GetLaneWithId(lane.laneId);
						lanes[i] = lane;

						if (lane.lane == null)
							continue;
					}

					// lanes of independent allways have Count = 0
					if (lane.lane.isIndependent == false)
					{
						// With the whole route captured, every lane from the current one gets
						// load. Otherwise only lanes up to laneIndex + capturedLanesCount
						// inclusive get load, so progress 2 and count 3 loads lanes 2..5. Even a
						// count of 0 still loads the current lane.
						if (captured || i <= capturedEnd)
							lane.lane.laneLoad++;
						if (routeIsUsed)
							lane.lane.laneUsage++;
					}
				}
			}

			public TripData Clone()
			{
				// The clone keeps routeProgress but takes laneProgress from the first span's
				// start. Capture and usage flags start false, and the span array is the same
				// instance as the source's.
				return new TripData(routeProgress, lanes)
				{
					startPoint = startPoint,
					endPoint = endPoint,
					movingDirection = movingDirection,
					stopAtTheEnd = stopAtTheEnd
				};
			}
		}
		
		/// <summary>
		/// Class containing serializable data of vehicle trips.
		/// </summary>
		[Serializable]
		public class TripDataCollection
		{
			private TripData[] m_tripDatas;
			private int m_currentIndex;

			public IReadOnlyList<TripData> tripDatas => m_tripDatas;
			/// <summary>
			/// This is null until the first Add.
			/// </summary>
			public TripData lastTripData => m_currentIndex == 0 ? null : m_tripDatas[m_currentIndex - 1];
			
			public TripDataCollection(int count)
			{
				m_tripDatas = new TripData[count];
			}

			public void Add(TripData tripData)
			{
				// Entries fill in order up to the count given at construction.
				m_tripDatas[m_currentIndex++] = tripData;
			}

			public float GetTimeForTrips(VehicleAgent trafficAgent)
			{
				var time = 0f;

				for (int i = 0; i < m_currentIndex; i++)
				{
					var tripData = m_tripDatas[i];
					// Each part is timed from its saved start point to its last lane's end point.
					// The last span's lane must be resolved first.
					time += TrafficSystemManagerSystem.GetTimeForTripPart(trafficAgent, tripData.startPoint, tripData.lastLane.lane.endPoint, tripData, 0, tripData.firstLane.laneId, tripData.lastLane.laneId);
				}

				return time;
			}

			/// <summary>
			/// Works as deserialization callback.
			/// Resolves lane references and updates route metrics. 
			/// </summary>
			public void AwakeFromSave(TrafficSystemManagerSystem tsmd)
			{
				for(int i=0; i< m_currentIndex; i++)
					m_tripDatas[i].AwakeFromSave(tsmd);
			}
		}
		
		#endregion
	}
}
