/*
 * In Awake it swaps itself for a copy of the prefab with the same position, rotation, parent and
 * name, then runs the link delegates.
 */
using UnityEngine;

public class ChildPrefab : ChildGameObjectRef {
    [SerializeField]
    private GameObject m_prefab;

    protected override void ExecuteReplacement() {
	    if (m_prefab == null) return;
	    GameObject go = Instantiate(m_prefab, transform.position, transform.rotation, transform.parent);
	    go.name = gameObject.name;
	    m_gameObjectRef = go;
    }

    private void Awake() {
	    ExecuteReplacement();
	    CallLinkDelegates();
    }
}
