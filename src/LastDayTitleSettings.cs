/*
 * Asset holding a designer-edited array of last-day states, each with a title, display name and
 * header, text and background colors.
 */
using System;
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/Last Day Time Slot Settings")]
public class LastDayTitleSettings : ScriptableObject
{
	[Serializable]
	public class LastDayState
	{
		public string title = "Title";
		public string displayName = "";
		public Color  headerColor     = Color.yellow;
		public Color textColor       = Color.white;
		public Color  backgroundColor = Color.green;
	}

	public LastDayState[] items;
}
