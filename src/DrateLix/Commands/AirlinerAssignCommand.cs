/*
 * Assigns an airliner agent to a ramp for a flight contract and sends it to park there. CanBeDone
 * does the lookups: it finds the airliner by object name and the contract by flight id, signs the
 * contract if it is unsigned, and caches both in non-serialized fields. Execute reads those cached
 * values, so it must follow a successful CanBeDone. The ramp comes from a query by ramp number,
 * and UpdateData remaps nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Newtonsoft.Json;
using DrateLix.Airliners;
using DrateLix.Game;
using DrateLix.Game.Buildings;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DrateLix.Commands
{
	[Serializable]
	public class AirlinerAssignCommand : ICommand
	{
		private readonly AgentSpawnTool.RampActorQuery m_rampActorQuery;
		private readonly string m_airlinerGameObject;
		private readonly string m_flightName;
		/// <summary>
		/// Filled in by CanBeDone and read by Execute; not serialized.
		/// </summary>
		[NonSerialized]
		private Airliner m_airliner;
		[NonSerialized]
		private Contract m_contract;
		
		[JsonConstructor]
		private AirlinerAssignCommand()
		{
			
		}

		public AirlinerAssignCommand(int rampNumber, string airlinerGameObject, string flightName)
		{
			m_rampActorQuery = new AgentSpawnTool.RampActorQuery(rampNumber);
			m_airlinerGameObject = airlinerGameObject;
			m_flightName = flightName;
		}
		

		private GameObject FindPlaneGameObject(string name)
		{
			// Airliners live under the airliners' container, so every agent of the scene is searched;
			// null when none has that name.
			return UnityEngine.Object.FindObjectsOfType<VehicleAgentProxy>().FirstOrDefault(o => o.name == name)?.gameObject;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = CommandBlocker.NoBlockers;

			var airlinerGameObject = m_airlinerGameObject != null ? FindPlaneGameObject(m_airlinerGameObject) : null;

			m_airliner = airlinerGameObject?.GetComponent<Airliner>();

			var contractManager = DependencyResolver.Get<ContractsManager>();

			// A found but unsigned contract is signed here, even when the command is then blocked
			// by a missing ramp or airliner.
			m_contract = m_flightName != null ? contractManager.FindContractByFlightId(m_flightName) : null;
			if (m_contract != null && m_contract.state != Contract.State.signed)
			{
				contractManager.SignContract(m_contract);
			}
			
			if (m_rampActorQuery.actor == null || m_airliner == null || m_contract == null)
			{
				// The message names the first missing object in this order: airliner, contract,
				// ramp. E.g. an airliner found with no contract gives "Contract not found"; both
				// found with no ramp actor gives the message with the ramp number.
				reason = new CommandBlocker(CommandBlocker.Reason.ObjectNotFound, $"{(m_airliner == null || m_contract == null ? (m_airliner == null ? "Airliner" : "Contract") + " not found": $"Ramp with number {m_rampActorQuery.rampNumber}")}");
				return false;
			}
			
			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			var flightDispatcherManager = DependencyResolver.Get<FlightDispatcherManager>();

			var airlinerParking = m_rampActorQuery.actor.GetComponent<AirlinerParking>();

			// The flight's interval starts at the current game time and spans the contract's
			// negotiated turnaround time.
			flightDispatcherManager.TryAddNewFlightDebug(m_flightName, airlinerParking, 
				new Interval(Time.TimeManager.Now, m_contract.negotiatedSettings.turnAroundTime), m_airliner);

			// Sends the airliner to its parking point along the trip its traffic agent already
			// holds.
			m_airliner.GotoParkingPoint(m_airliner.trafficAgent.trip);
		}

		public void UpdateData(IBlackBoard commandBoard)
		{
			
		}
	}
}
