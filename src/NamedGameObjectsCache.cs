/*
 * Pools GameObjects under string keys. AddGameObjectWithName registers an object as in use, and
 * HideGameObject pushes it onto that name's stack of cached objects and parks it according to the
 * mode. GetGameObjectByName pops the most recently hidden object back out. Reused objects are not
 * reactivated or reparented here, so callers must do that. Forget destroys every object in the
 * named lists.
 */
using UnityEngine;
using System.Collections.Generic;
public class NamedGameObjectsCache : MonoBehaviour {

	public enum Mode{
		MoveToCache,
		MoveToNull,
		Disable
	}
	[SerializeField] Transform m_cache;
 	[SerializeField] Mode m_mode = Mode.MoveToCache;
	/// <summary>
	/// Copied into each list when it is created, so changing it through Setup only affects names
	/// added afterwards.
	/// </summary>
	[SerializeField] bool m_trackActive = true;

	public void Setup(bool trackActive, bool move){
		m_trackActive = trackActive;
	}
	

	Dictionary<string, ObjectsList> m_allObjects = new Dictionary<string, ObjectsList>();
	List<GameObject> m_emptyList = new List<GameObject>();

	/// <summary>
	/// Returns the live list, or a shared empty list for an unknown name; with tracking off the
	/// list stays empty.
	/// </summary>
	public List<GameObject> GetAllActive(string name){
		ObjectsList list;
		m_allObjects.TryGetValue(name, out list);
		if(list == null) return m_emptyList;
		return list.active;
	}

	/// <summary>
	/// Whenever the name is known, the object is parked according to the mode, even if it was not
	/// in the active list. With tracking off, it is always pushed to the cache.
	/// </summary>
	public bool HideGameObject(string name, GameObject go){
		bool found = false;
		ObjectsList list;
		if(m_allObjects.TryGetValue(name, out list))
		{
			found = list.TryHideObject(go);
			if(m_mode == Mode.MoveToCache)
			{
				go.transform.SetParent(m_cache);
			}
			else if(m_mode == Mode.Disable)
			{
				go.SetActive(false);
			}
			else
			{
				go.transform.parent = null;
			}
		}
		return found;
	}

	public bool HideGameObject(GameObject go){
		bool found = false;
		// Searches the lists in dictionary order and stops at the first one that accepts the
		// object; a list with tracking off accepts anything.
		foreach (var kvp in m_allObjects) {
			found = kvp.Value.TryHideObject(go);
			if(m_mode == Mode.MoveToCache)
			{
				go.transform.SetParent(m_cache);
			}
			else if(m_mode == Mode.Disable)
			{
				go.SetActive(false);
			}
			else
			{
				go.transform.parent = null;
			}

			if(found)
			{
				break;
			}
		}
		return found;
	}

	public void SetupCache ()
	{
		m_cache = transform;
	}

	public void AddGameObjectWithName(string name, GameObject go)
	{
		ObjectsList list;
		if(!m_allObjects.TryGetValue(name, out list))
		{
			list = new ObjectsList(){
				trackActive = m_trackActive
			};
			m_allObjects.Add(name, list);
		}

		list.AddActive(go);   
	}

	public GameObject GetGameObjectByName(string name){
		ObjectsList list;
		if(!m_allObjects.TryGetValue(name, out list)){
	    	return null;
	    }
	    // Returns null when nothing is cached for the name.
	    return list.GetCached();
	}

	class ObjectsList {
		public bool trackActive;

		public List<GameObject> active = new List<GameObject>();
		public Stack<GameObject> cached = new Stack<GameObject>();

		public GameObject GetCached()
		{
			GameObject activeInstanceGo = null;
			if(cached.Count > 0)
			{
				activeInstanceGo = cached.Pop();
				if(trackActive)
				{
					active.Add(activeInstanceGo);
				}
			}
			return activeInstanceGo;
		}
		
		public void AddActive(GameObject go){
			if(trackActive) {
				active.Add(go);
			}
		}

		/// <summary>
		/// With tracking on, only objects currently in the active list are cached, so hiding one
		/// twice does not push a duplicate.
		/// </summary>
		public bool TryHideObject(GameObject go){
			bool isActive;
			if(trackActive)
			{
				isActive = active.Remove(go);
			}
			else
			{
				isActive = true;
			}
			if(isActive)
			{
				cached.Push(go);
			}
			return isActive;
		}

		public void Clear(){
			foreach (var go in cached)
			{
				Destroy(go);
			}
			foreach (var go in active)
			{
				Destroy(go);
			}
			active.Clear();
			cached.Clear();
		}
	}

	/// <summary>
	/// Empties each named list and destroys its objects, but the names stay registered.
	/// </summary>
	public void Forget(List<string> lists)
	{
		lists.ForEach(x => {
			ObjectsList list;
			if(m_allObjects.TryGetValue(x, out list)){
				list.Clear();
			}
		});
	}
}
