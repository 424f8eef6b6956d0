/*
 * Tags a button with a top panel category and caches its Button component on Awake.
 */
using UnityEngine;
using UnityEngine.UI;

public class BuildingPanelButton : MonoBehaviour {
	public UIController.TopPanelCategory category;
	[HideInInspector]
	public Button button;

	void Awake() {
		button = GetComponent<Button>();
	}

}
