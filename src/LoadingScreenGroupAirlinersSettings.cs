/*
 * Loads one airliner prefab per step, found under Prefabs/Airliners/ by the settings' prefab name.
 */
using System;
using DrateLix;
using Settings;
using DrateLix.Structures;
using UnityEngine;
using DG.Tweening;
using Pathfinding;
using UnityEngine.Events;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

public class LoadingScreenGroupAirlinersSettings : LoadingScreenGroupSettings<AirplaneSettings>
{
	public override void PreloadNext()
	{
		AirplaneSettings settings = preloadList[currentIndex++];
		var prefab = ResourceLoader.Load<GameObject>("Prefabs/Airliners/" + settings.prefab);
		if (prefab != null)
		{
			m_loadedObjects.Add(prefab);
		}
	}
}
