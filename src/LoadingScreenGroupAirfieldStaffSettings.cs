/*
 * Each step takes one StaffSettings entry and loads all of its prefabs, so a single step may keep
 * several objects or none.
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

public class LoadingScreenGroupAirfieldStaffSettings : LoadingScreenGroupSettings<StaffSettings>
{
	public override void PreloadNext()
	{
		foreach(var prefabPath in preloadList[currentIndex++].prefabs)
		{
			// Staff prefab names are relative to the Prefabs/Airfield/Staff/ resource folder.
			var prefab = ResourceLoader.Load<GameObject>("Prefabs/Airfield/Staff/" + prefabPath);
			if (prefab != null)
			{
				m_loadedObjects.Add(prefab);
			}
		}
	}
}
