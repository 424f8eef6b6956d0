/*
 * Holds named livery textures and the material that uses them.
 */
using System.Collections.Generic;
using UnityEngine;

public class AirlinerLiveries : MonoBehaviour
{
	[System.Serializable]
	public class EditorDictionaryItem
	{
		public string key;
		public Texture texture;
	}

	public Material liveryMaterial;
	public List<EditorDictionaryItem> liveries;

	/// <summary>
	/// Linear search that returns the first entry whose key equals liveryName. Returns null when
	/// nothing matches.
	/// </summary>
	public Texture GetLiveryTexture(string liveryName)
	{
		foreach (var livery in liveries)
		{
			if (liveryName == livery.key)
				return livery.texture;
		}

		return null;
	}
}
