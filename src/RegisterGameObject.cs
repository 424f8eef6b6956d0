/*
 * An obsolete registration component whose members do nothing: both create methods return null,
 * SetupWithObject returns false, the register, cancel and update methods are empty, and the
 * stencil is simply the component's own GameObject.
 */
using static CreationManager;
using UnityEngine;

[System.Obsolete]
public class RegisterGameObject : MonoBehaviour, IGameObjectRegistration {
    [SerializeField] GameObjectType m_gameObjectType;

    public GameObjectType gameObjectType { get { return m_gameObjectType; } }

    public GameObject CreateNewGameObject(Transform t) {
        return null;
    }

    public GameObject CreateNewGameObjectForEditor(Transform t, ObjectEditor objectEditor) {
        return null;
    }

	public bool SetupWithObject(GameObject oldObject) {
        return false;
    }

    public void RegisterObject(GameObject go) {

    }

    public void CancelObject() {

    }

    public void UpdateObject() {

    }

    public GameObject StencilObject { get { return gameObject; } }

    public enum GameObjectType {
        EntryDoor
    }
}
