/*
 * Hires up to a requested number of terminal staff of one settings id into habitats. CanBeDone and
 * Execute compute the same limit: the requested amount, cut to the free habitat capacity, then cut
 * to how many the balance can pay for. Execute hires that many one at a time. For each, it takes
 * the first habitat with room, pays, and buys the officer. Only when both the officer and the
 * habitat exist does it record the hire, link the staff and habitat, and apply rewards.
 */
using DrateLix.Game;
using DrateLix.Game.Staff;
using DrateLix.Utilities;
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Commands
{
	[System.Serializable]
	public class HireTerminalStaffCommand : AgentStaffInstantiateCommand
	{
		private string m_settingsId;
		private int m_hireAmount = 1;

		public HireTerminalStaffCommand(string settingsId, int hireAmount = 1)
		{
			m_settingsId = settingsId;
			m_hireAmount = hireAmount;
		}

		public bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason)
		{
			// On success reason stays null rather than NoBlockers.
			reason = null;
			var statisticsManager = DependencyResolver.Get<StatisticsManager>();

			int currentStaffCount = statisticsManager.StaffCount(m_settingsId);
			// Total capacity is the sum over every habitat for this settings id. With no habitats
			// it is 0, so hiring is blocked with code 2.
			int maxCapacity = DependencyResolver.Get<ParkingsManager>().GetHabitatsFor(m_settingsId).Aggregate(0, (a, x) => a + x.capacity);

			var terminalManager = DependencyResolver.Get<TerminalStaffManager>();
			var newStaffSettings = terminalManager.staffSettings[m_settingsId];

			// Check for the habitat capacity
			if (currentStaffCount >= maxCapacity)
			{
				reason = new CommandBlocker(2, "You have to build a staff room before hiring staff.");
				return false;
			}

			// Define the actual maximum amount you can hire
			int spaceForStaff = maxCapacity - currentStaffCount;
			int maximumCanBeHired = Math.Min(m_hireAmount, spaceForStaff);
			
			// Define the actual maximum amount you can hire based on remaining money
			var financeManager = DependencyResolver.Get<FinanceManager>();
			float staffCost = terminalManager.GetCost(newStaffSettings.keyValue);
			// The balance divided by the cost is truncated to an int. For example, a balance of
			// 250 and a cost of 100 allow 2, and the smaller of that and the free space wins.
			maximumCanBeHired = Math.Min((int)(financeManager.playerBalance / staffCost), maximumCanBeHired);
			
			// Check that you have money for at least one staff
			if (!financeManager.CanBuyItemWithCost(staffCost * Math.Max(1, maximumCanBeHired)))
			{
				reason = new CommandBlocker(1, $"Not enough money to hire staff.");
				return false;
			}

			return true;
		}

		public void Execute(IBlackBoard commandBoard)
		{
			var manager = DependencyResolver.Get<Game.Staff.TerminalStaffManager>();
			var settings = manager.staffSettings[m_settingsId];

			Debug.Log("Executing Hire command : " + settings.keyValue);

			var statisticsManager = DependencyResolver.Get<StatisticsManager>();
			int currentStaffCount = statisticsManager.StaffCount(m_settingsId);
			int maxCapacity = DependencyResolver.Get<ParkingsManager>().GetHabitatsFor(m_settingsId)
				.Aggregate(0, (a, x) => a + x.capacity);

			int spaceForStaff = maxCapacity - currentStaffCount;
			int maximumCanBeHired = Math.Min(m_hireAmount, spaceForStaff);

			// Define the actual maximum amount you can hire based on remaining money
			var financeManager = DependencyResolver.Get<FinanceManager>();
			float staffCost = manager.GetCost(settings.keyValue);
			maximumCanBeHired = Math.Min((int)(financeManager.playerBalance / staffCost), maximumCanBeHired);

			// A zero or negative limit leaves this loop without hiring anyone.
			for (int i = 0; i < maximumCanBeHired; i++)
			{
				List<IHabitat> habitatsForSettings = DependencyResolver.Get<ParkingsManager>().GetHabitatsFor(m_settingsId);

				IHabitat freeHabitat = GetFirstFree(habitatsForSettings);

				financeManager.WithdrawFunds(manager.GetCost(settings.keyValue), FinanceManager.ExpenceCategory.Staff);
				TerminalStaff hiredStaff = manager.BuyOfficer(settings);

				if (hiredStaff != null && freeHabitat != null)
				{
					DependencyResolver.Get<StatisticsManager>().HireStaff(m_settingsId);
					freeHabitat.Add(hiredStaff);
					hiredStaff.habitat = freeHabitat;
					DependencyResolver.Get<Reward.Manager>().ApplyRewardList(settings.rewardsCreate);
					// Staff are counted here by settings.name. When the count is exactly 1 after
					// this hire, the settings' lockers change state with true.
					if (DependencyResolver.Get<StatisticsManager>().StaffCount(settings.name) == 1)
					{
						LockManager lockManager = DependencyResolver.Get<LockManager>();
						lockManager.ChangeLockersState(settings.lockers, true);
					}
				}
			}
		}

		public void UpdateData(IBlackBoard commandBoard) { }

		private IHabitat GetFirstFree(List<IHabitat> listHabitats)
		{
			foreach (var habitat in listHabitats)
			{
				if (habitat.capacity - habitat.spaceOccupied > 0)
				{
					return habitat;
				}
			}

			return null;
		}
	}
}
