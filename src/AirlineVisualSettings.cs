/*
 * Holds a designer-edited list of per-airline visual entries and looks one up by name. Each entry
 * holds sprites and colors for logos, contracts and flight labels.
 */
using System;
using System.Collections.Generic;
using UI;
using UnityEngine;
using UnityEngine.Assertions;

[CreateAssetMenu( menuName = "Resources/Airlines Visuals List")]
public class AirlineVisualSettings : ScriptableObject
{
	[Serializable]
	public struct Item
	{
		public string          name;
		public Sprite          logo;
		public Sprite          logoRegular;
		public Sprite          logoSmall;
		public Sprite          ContractBG;
		public Sprite          contractWindowLogo;
		public Color flightNumberColor;
		public Color rewardColor;
		public Color contractBackground;
	}

	[SerializeField] public Item[] m_items;


	/// <summary>
	/// Array.Find returns default(Item) when no name matches, with null name and sprites and
	/// all-zero colors, and that converts to a non-null Item?. Because of that, callers cannot
	/// detect a miss with HasValue. A null m_items array throws instead.
	/// </summary>
	public static Item? GetVisualsFor(AirlineVisualSettings settings, string airlineName)
	{
		return Array.Find(settings.m_items, x => x.name == airlineName);
	}	
}
