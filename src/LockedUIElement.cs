/*
 * Unity component with a serialized locker name that toggles whether the Button on the same object
 * is interactable; it does nothing without a Button.
 */
using UnityEngine;
using UnityEngine.UI;

public class LockedUIElement : MonoBehaviour, ILockedUIElement
{
    [SerializeField]
    private string m_lockerName;

    public string lockerName => m_lockerName;
    Button m_button;
    void Awake()
    {
        m_button = GetComponent<Button>();
    }

    public void SetActive(bool interactable)
    {
        if (m_button != null)
            m_button.interactable = interactable;
    }
}
