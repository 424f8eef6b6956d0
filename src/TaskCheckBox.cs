/*
 * Swaps an Image's sprite between the active and inactive checkbox sprites as the active flag is
 * set; the Image is looked up again on every set.
 */
using UnityEngine;
using UnityEngine.UI;

public class TaskCheckBox : MonoBehaviour {
    [SerializeField]
    Sprite m_checkboxInactive;

    [SerializeField]
    Sprite m_checkboxActive;

    Image m_image;

    bool m_active = false;

    public bool active {
        get {
            return m_active;
        } 
        set {
            m_active = value;

            GetComponent<Image> ().sprite = value? m_checkboxActive: m_checkboxInactive;
        }
    }



}
