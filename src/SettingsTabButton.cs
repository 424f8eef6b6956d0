/*
 * Pairs a tab's button with the settings panel it opens.
 */
using Classes.Game.UI.PauseMenu.Settings;
using UnityEngine;
using UnityEngine.UI;

public class SettingsTabButton : MonoBehaviour
{
	public AGameSettings settings;
	public Button button;
}
