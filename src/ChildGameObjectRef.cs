using System;
using System.Collections.Generic;
using UnityEngine;

public class ChildGameObjectRef : MonoBehaviour {
	public delegate void ObjectLinkDelegate(GameObject newObject);

	[System.AttributeUsageAttribute(System.AttributeTargets.Field, AllowMultiple = false)]
	public class GameObjectRef : System.Attribute {
	}

	/// <summary>
	/// Gameobject can be created in Awake, so the call list will not registered. This variable helps to eliminate this
	/// </summary>
	protected List<ObjectLinkDelegate> m_linkDelegates;
	private List<ObjectLinkDelegate> linkDelegates {
		get {
			if (m_linkDelegates == null) {
				m_linkDelegates = new List<ObjectLinkDelegate>();
			}
			return m_linkDelegates;
		}
	}

    protected GameObject m_gameObjectRef;

    private void Awake() {
    }

    public void RegisterLink(ObjectLinkDelegate linkDelegate) {
		if (linkDelegate == null) { return; }
		linkDelegates.Add(linkDelegate);
		// If the reference already exists, every registered delegate runs again and this object is
		// destroyed.
		if (m_gameObjectRef != null) {
			CallLinkDelegates();
		}
    }

    protected void CallLinkDelegates() {
	    if (m_linkDelegates == null) {
		    return;
	    }
		// Count is re-read on each pass, so delegates added during a call also run.
		for (int i = 0; i < linkDelegates.Count; ++i) {
			if (m_linkDelegates != null) {
				// delegate calls may result in new delegates being registered
				m_linkDelegates[i](m_gameObjectRef);
			}
		}
	    
		// The placeholder removes itself once the links are done.
		Destroy(gameObject);
    }

    protected virtual void ExecuteReplacement() {}

	public GameObject gameObjectRef {
		get {
			if (m_gameObjectRef == null) {
				// The first read with no reference yet triggers the replacement.
				ExecuteReplacement();
			}
			return m_gameObjectRef;
		}
	}
}
