/*
 * Indexes every BuildingPanelButton among its children by category and returns the Button for a
 * category.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;

public class BuildingPanelCategories : MonoBehaviour {

	private Dictionary<UIController.TopPanelCategory, BuildingPanelButton> m_buttonByCategory = new Dictionary<UIController.TopPanelCategory, BuildingPanelButton>();

	void Awake() {
		// Inactive children are included. Add throws if two buttons share a category, and
		// GetButton throws for a category that has no button.
		foreach (BuildingPanelButton but in GetComponentsInChildren<BuildingPanelButton>(true)) {
			m_buttonByCategory.Add(but.category, but);
		}
	}

	public Button GetButton(UIController.TopPanelCategory category) {
		return m_buttonByCategory[category].button;
	}

}
