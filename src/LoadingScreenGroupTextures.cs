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
	/// No work is done per step here.
	/// </summary>
	public override void PreloadNext()
	{
		return;
	}
}
