/*
 * Stops or resumes a traffic agent found by object name or by actor id. CanBeDone resolves the
 * agent and caches its proxy for Execute, so Execute must follow a successful CanBeDone.
 */
using System;
using JetBrains.Annotations;
using Newtonsoft.Json;
using DrateLix.Utilities;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DrateLix.Commands
{
	[Serializable]
	public class StopAgentCommand: ICommand
	{
		private string m_agentName;
		private ulong m_agentId;
		[NonSerialized]
		private VehicleAgentProxy m_vehicleAgentProxy;
		/// <summary>
		/// True stops the agent; false clears its stopped flag.
		/// </summary>
		private bool m_stopAction = true;
		
		[JsonConstructor]
		private StopAgentCommand()
		{
			
		}

		public StopAgentCommand(string agentName, bool stopAction = true)
		{
			m_agentName = agentName;
			m_stopAction = stopAction;
		}
		
		public StopAgentCommand(ulong agentId, bool stopAction = true)
		{
			m_agentId = agentId;
			m_stopAction = stopAction;
		}

		private bool ResolveAgent()
		{
			m_vehicleAgentProxy = null;
			// A name takes precedence over an id; an id of zero counts as no id, so with neither
			// set the proxy stays null.
			if (m_agentName != null)
			{
				m_vehicleAgentProxy = GameObject.Find(m_agentName)?.GetComponent<VehicleAgentProxy>();
			}
			else if (m_agentId != 0)
			{
				var actor = ActorsManager.Get(m_agentId);
				m_vehicleAgentProxy = actor?.GetComponent<VehicleAgentProxy>();
			}

			return m_vehicleAgentProxy != null;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = ResolveAgent() ? CommandBlocker.NoBlockers : new CommandBlocker(CommandBlocker.Reason.ObjectNotFound, "Agent can't be found");
			return reason == CommandBlocker.NoBlockers;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			m_vehicleAgentProxy.trafficAgent.stopped = m_stopAction;
		}

		public void UpdateData(IBlackBoard commandBoard)
		{
			// Zero marks a name-based command, which has no id to remap.
			if (m_agentId == 0) 
				return;
			
			m_agentId = commandBoard.GetUpdatedEntityId(m_agentId);
		}
	}
}
