/*
 * Loads the building prefab named by one BuildingsSettingsCommon entry per step and keeps it when
 * the load succeeds.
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

public class LoadingScreenGroupAirfieldBuildingsSettings : LoadingScreenGroupSettings<BuildingsSettingsCommon>
{
	public override void PreloadNext()
	{
		BuildingsSettingsCommon currentBuilding = preloadList[currentIndex++];
		
		// The prefab field is used as the full resource path, without any folder prefix.
		var prefab = ResourceLoader.Load<GameObject>(currentBuilding.prefab);
		if (prefab != null)
		{
			m_loadedObjects.Add(prefab);
		}
	}
}
