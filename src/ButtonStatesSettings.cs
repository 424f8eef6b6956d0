/*
 * Stores per-state button looks, each a background color, text color and caption. Values
 * convertible to int, usually enum members, select an entry by list index, and ApplyToButton
 * writes that entry onto an image and a TextMeshPro caption.
 */
using System;
using System.Collections.Generic;
using UI;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;


[CreateAssetMenu(menuName = "Resources/Button State Settings")]
public class ButtonStatesSettings : ScriptableObject
{
	[Serializable]
	public struct Item
	{
		public Color backgroundColor;
		public Color textColor;
		public string   captionText;

		public void ApplyToButton(Image background, TMPro.TMP_Text caption)
		{
			caption.text = captionText;
			caption.color = textColor;
			background.color = backgroundColor;
		}
	}

	[SerializeField, FancyArray] private List<Item> m_items;

	/// <summary>
	/// The list order must match the numeric values of T. For example, a value converting to 2
	/// returns the third item, and a value at or beyond the list count throws.
	/// </summary>
	public static Item GetItem<T>(T t, ButtonStatesSettings settings) where T : IConvertible
	{
		int id = Convert.ToInt32(t);
		return settings.m_items[id];
	}
}
