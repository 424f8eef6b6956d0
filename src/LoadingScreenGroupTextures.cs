using System;
using DrateLix;
using Settings;
using DrateLix.Structures;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class LoadingScreenGroupTextures : LoadingScreenGroup<Texture>
{
	/// <summary>
	/// The textures are loaded with the list itself, so a step only moves on to the next one.
	/// </summary>
	public override void PreloadNext()
	{
		currentIndex++;
	}
}
