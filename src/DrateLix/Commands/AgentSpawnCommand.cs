/*
 * Spawns a traffic agent along a trip. The trip is either handed in ready-made or routed between
 * two targets when the command runs. A ready-made trip is kept only as its trip data in serialized
 * form, so a replayed command rebuilds the Trip from that data; the target-based form routes a
 * fresh path through the traffic system instead. CanBeDone only checks that a prefab and one of
 * these two trip sources exist. Execute then spawns the agent and, for an airliner, attaches its
 * airplane settings.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using Pathfinding;
using DrateLix.Airliners;
using DrateLix.Game;
using DrateLix.Structures;
using DrateLix.Time;
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DrateLix.Commands
{
	[Serializable]
	public class AgentSpawnCommand : ICommand
	{
		public string agentName { get; set; }

		/// <summary>
		/// Not serialized: after loading, only m_tripData survives, and Execute rebuilds the Trip
		/// from it.
		/// </summary>
		[NonSerialized]
		private Trip m_trip;

		private TrafficSystem.Trip.TripData m_tripData;
		private string m_agentPrefab;
		private string m_agentSettingsId;
		private AgentSpawnTool.TargetInfo m_startTargetInfo;
		private AgentSpawnTool.TargetInfo m_endTargetInfo;
		/// <summary>
		/// Zero by default; only the target-based constructor sets it, and it goes to the path
		/// request as the road mask.
		/// </summary>
		private PathNode.Mask m_roadMask = 0;

		[JsonConstructor]
		private AgentSpawnCommand()
		{
		}

		public AgentSpawnCommand(string agentPrefab, string agentSettingsId, Trip trip)
		{
			m_agentPrefab = agentPrefab;
			m_agentSettingsId = agentSettingsId;
			m_trip = trip;
			m_tripData = m_trip.tripData;

			// Marks both targets invalid, so this command is judged by its trip data alone.
			m_startTargetInfo = AgentSpawnTool.TargetInfo.Invalid;
			m_endTargetInfo = AgentSpawnTool.TargetInfo.Invalid;
		}

		public AgentSpawnCommand(string agentPrefab,
				string agentSettingsId,
				AgentSpawnTool.TargetInfo startTargetInfo,
				AgentSpawnTool.TargetInfo endTargetInfo,
				PathNode.Mask roadMask)
		{
			m_agentPrefab = agentPrefab;
			m_agentSettingsId = agentSettingsId;
			m_startTargetInfo = startTargetInfo;
			m_endTargetInfo = endTargetInfo;
			m_roadMask = roadMask;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = CommandBlocker.NoBlockers;
			// Passes when trip data exists, or when both targets are valid; e.g. with no trip data
			// and only the start valid, it fails. No blocker reason is set on failure.
			var isTripExists = m_tripData != null || (m_startTargetInfo.isValid && m_endTargetInfo.isValid);
			if (m_agentPrefab == null || !isTripExists)
				return false;

			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			var trafficSystem = DependencyResolver.Get<TrafficSystemManagerSystem>();

			// Three cases: a live trip that has data is reused as is; data without a live trip, as
			// after deserialization, is rebuilt; no data means a path is routed between the
			// targets.
			if (m_trip == null && m_tripData != null)
			{
				m_trip = new Trip(m_tripData, null);
			}
			else if (m_tripData == null)
			{
				// Refreshes the target actors' ids through the blackboard before their positions
				// are read for the path.
				m_startTargetInfo.m_actorQuery?.Update(u => commandBoard.GetUpdatedEntityId(u));

				m_endTargetInfo.m_actorQuery?.Update(u => commandBoard.GetUpdatedEntityId(u));

				var pathInfo = TrafficRoute.TrafficPathInfo.Create(
					m_startTargetInfo.worldPosition,
					m_endTargetInfo.worldPosition,
					false,
					m_roadMask,
					m_startTargetInfo.targetLane, m_endTargetInfo.targetLane
					);

				// The seeker is needed only while the trip is built and is released right after.
				var seeker = Seeker.Create();
				var trip = trafficSystem.BuildTrip(seeker, pathInfo);
				seeker.Release();

				m_trip = trip.trip;
			}

			var agentGo = DependencyResolver.Get<TrafficSystemManagerSystem>()
				.SpawnAgent(m_agentPrefab, m_agentSettingsId, agentName, m_trip);

			// Only airliner agents get airplane settings, looked up by the same settings id used
			// to spawn the agent.
			if (agentGo.TryGetComponent(out Airliner airliner))
			{
				airliner.airplaneSettings = DependencyResolver.Get<AirplanesManager>().airplanesSettings[m_agentSettingsId];
			}         
		}

		/// <summary>
		/// Remaps the actor ids behind both targets; the trip data is not remapped here.
		/// </summary>
		public void UpdateData(IBlackBoard commandBoard)
		{
			m_startTargetInfo.m_actorQuery?.Update(u => commandBoard.GetUpdatedEntityId(u));
			m_endTargetInfo.m_actorQuery?.Update(u => commandBoard.GetUpdatedEntityId(u));
		}
	}
}
