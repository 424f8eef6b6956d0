/*
 * Fires up to a requested number of terminal staff of one settings id, with
 * TerminalStaffManager.FireRandomStaff picking each one. CanBeDone never blocks.
 */
using DrateLix.Utilities;
using System;
using UnityEngine.UI;

namespace DrateLix.Commands
{
	[System.Serializable]
	public class FireTerminalStaffCommand : AgentStaffRemoveCommand
	{
		private string m_settingsId;
		private int m_fireAmount = 1;
		public FireTerminalStaffCommand(string settingsId, int fireAmount = 1)
		{
			m_settingsId = settingsId;
			m_fireAmount = fireAmount;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			reason = CommandBlocker.NoBlockers;
			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			Game.Staff.TerminalStaffManager manager = DependencyResolver.Get<Game.Staff.TerminalStaffManager>();
			var settings = DependencyResolver.Get<StatisticsManager>();
			int currentStaffCount = settings.StaffCount(m_settingsId);
			// The count is capped by the current staff count. For example, asking for 5 with 3
			// employed fires 3, and a zero or negative amount fires none.
			for (int fireCount = Math.Min(m_fireAmount, currentStaffCount), i = 0; i < fireCount; i++)
			{
				manager.FireRandomStaff(m_settingsId);
			}
		}

		public void UpdateData(IBlackBoard commandBoard) { }
	}
}
