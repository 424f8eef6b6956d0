/*
 * Shows an airline's current and next tier side by side: their numbers and descriptions, the
 * scheduled flight count, transition views for income, fleet and workflow, and one task row for
 * each top-level task of the next tier. Every call clears the task container and rebuilds the rows
 * from the prefab.
 */
using UnityEngine;
using UnityEngine.Extensions;
using System.Collections.Generic;
using TMPro;
	
public class TierInfoView : MonoBehaviour {
	[SerializeField]
	private TMP_Text m_tierNumberPrevious;
	[SerializeField]
	private TMP_Text m_descriptionPrevious;
	[SerializeField]
	private TMP_Text m_tierNumber;
	[SerializeField]
	private TMP_Text m_description;
	[SerializeField]
	private TMP_Text m_leftToSchedule;
	[SerializeField]
	private TaskView m_taskPrefab;
	[SerializeField]
	private RectTransform m_taskContainer;
	[SerializeField]
	private TierParametersTransitionView m_income;
	[SerializeField]
	private TierParametersTransitionView m_fleet;
	[SerializeField]
	private TierParametersTransitionView m_workflow;

	public  void ShowTier(Airline airline) {
		var current = airline.currentStats;
		var next = airline.nextStats;
		// Without a next tier an empty list is used, so no task rows are built.
		var list = airline.nextTierState.HasFlag(Airline.NextTierState.Exists) ? airline.nextTier.tasks : new List<ITask>();

		// The previous-tier labels show only for a current number of 1 or more.
		bool currentTierExists = (current.number > 0);
		m_tierNumberPrevious.gameObject.SetActive(currentTierExists);
		m_descriptionPrevious.gameObject.SetActive(currentTierExists);
		m_tierNumberPrevious.text = current.number.ToString();
		m_descriptionPrevious.text = current.description;		
		// When nothing can be scheduled the counter reads -/-. Otherwise 3 scheduled of 8 shows
		// 3/8.
		if (airline.flightsCanBeScheduled == 0) {
			m_leftToSchedule.text = "-/-";
		} else {
			m_leftToSchedule.text = $"{airline.flightsScheduled}/{airline.flightsCanBeScheduled}";
		}
		m_taskContainer.Clear();

		// The next-tier labels show for a number of 0 or more, while the current tier needs at
		// least 1.
		bool nextTierExists = (next.number >= 0);
		m_tierNumber.gameObject.SetActive(nextTierExists);
		m_description.gameObject.SetActive(nextTierExists);
		m_tierNumber.text = next.number.ToString();
		m_description.text = next.description;
		// With no current tier the transition views show only the next values, without a starting
		// value.
		if (airline.currentTierNumber == 0) {
			m_income.ShowTo(next.possibleIncomePerDay);
			m_fleet.ShowTo(next.accFlightsCount);
			m_workflow.ShowTo(next.workflow);
		} else {
			m_income.ShowFromTo(current.possibleIncomePerDay, next.possibleIncomePerDay);
			m_fleet.ShowFromTo(current.accFlightsCount, next.accFlightsCount);
			m_workflow.ShowFromTo(current.workflow, next.workflow);
		}
		// Setup's second argument is true for odd indexes in the full list, and skipped subtasks
		// still count toward that index.
		for (int i = 0; i < list.Count; i++) {
			var task = list[i];
			if (task.isSubTask)
				continue;

			var taskView = Instantiate(m_taskPrefab, m_taskContainer);
			taskView.Setup(task, ((i % 2) == 1), 360f);
			taskView.gameObject.SetActive(true);
		}
	}
}
