/*
 * Picks which staff road skin is active and maps any of the three staff road ids to it, leaving
 * other ids unchanged. Static members work through m_instance, which is set in Awake, and through
 * the lock manager. The choice is recomputed when a road locker in the category changes.
 */
using System;
using System.Collections.Generic;
using DrateLix.Utilities;
using UnityEngine;
using PathNode = Pathfinding.PathNode;

public class RoadSkins : MonoBehaviour {
	public static Action<TypeId> ActiveStaffRoadHasBeenChanged;
	private static LockManager m_questManager;
	public static LockManager lockManager {
		get {
			if (m_questManager == null) {
				m_questManager = DrateLix.Utilities.DependencyResolver.Get<LockManager>();
			}
			return m_questManager;
		}
	}

	private static TypeId m_currentRoad = null;
	/// <summary>
	/// Computed on first read; if no road is available it stays null and every read retries.
	/// </summary>
	public static TypeId currentRoad {
		get {
			if (m_currentRoad == null) {
				UpdateActive();
			}
			return m_currentRoad;
		}
	}

	[SerializeField]
	private TypeId m_category = "Road";
	private List<TypeId> m_roads = new List<TypeId> { "StaffRoadGrass", "StaffRoadTarmack", "StaffRoadAsphalt" };
	private static RoadSkins m_instance = null;

	public static void Reset() {
		m_currentRoad = null;
	}

	/// <summary>
	/// Sets the instance and forces the first road without consulting the lock manager.
	/// </summary>
	public void AAwake() {
		Awake();
		m_currentRoad = m_roads[0];
	}

	private void Awake() {
		m_instance = this;
	}

	private void OnDestroy() {
		m_currentRoad = null;
		m_questManager = null;
	}

	public void Start() {
		m_questManager = DrateLix.Utilities.DependencyResolver.Get<LockManager>();
		m_questManager.AddLockerListener(m_category, Listener);
	}

	private static void Listener(string lockername, bool unlocked) {
		if (m_instance.m_roads.Contains(lockername)) {
			UpdateActive();
		}
	}

	public static TypeId GetRoadTypeId(TypeId realTypeId) {
		if (!m_instance.m_roads.Contains(realTypeId)) {
			return realTypeId;
		}
		return currentRoad;
	}

	public static bool IsTheSameGroup(TypeId typeId) {
		return m_instance.m_roads.Contains(typeId);
	}

	/// <summary>
	/// Scans from the last road to the first. For example, with grass and tarmack available but
	/// asphalt not, index 2 fails and tarmack becomes current.
	/// </summary>
	private static void UpdateActive() {
		for (int i = m_instance.m_roads.Count - 1; i >= 0; i--) {
			string lockerItemId = m_instance.m_roads[i];
			if (lockManager.IsItemAvailable(m_instance.m_category, lockerItemId)) {
				m_currentRoad = lockerItemId;
				ActiveStaffRoadHasBeenChanged?.Invoke(lockerItemId);
				return;
			}
		}
	}
}
