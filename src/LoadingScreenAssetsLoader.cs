/*
 * Loads one resource path from preloadList per step through ResourceLoader; null results are
 * skipped without a log.
 */
using System;
using DrateLix;
using Settings;
using UnityEngine;
using DG.Tweening;
using Pathfinding;
using UnityEngine.Events;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class LoadingScreenAssetsLoader : LoadingScreenGroup<string>
{
    public override void PreloadNext()
	{
		var asset = ResourceLoader.Load(preloadList[currentIndex++]);
		if (asset != null)
		{
			m_loadedObjects.Add(asset);
		}
	}
}
