/*
 * Binds one service to a toggle with an icon, a lock overlay and a tooltip. ShowService resets it
 * for a service and shows locked services as on and non-interactive. User changes reach the
 * onChange callback through ChangeState, while the isEnabled setter changes the toggle from code.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

using UI;

namespace UI {
public class ServiceToggle : MonoBehaviour
{
    [SerializeField] Image m_serviceIcon;
    [SerializeField] Toggle m_serviceToggle;
    [SerializeField] Image m_blocked;
    [SerializeField] EnumValuesSpriteListObject m_serviceIcons;
    [SerializeField] ToolTipDescription m_toolTip;

    bool m_isEnabled;
    Action m_onChange;
    bool m_isLocked;

    public bool isEnabled {
        get => m_isEnabled;
        // Ignored while locked. The field is set before isOn, so the ChangeState call this
        // triggers finds no change and onChange is not invoked for changes made from code.
        set {
            if (m_isLocked) {
                return;
            }

            m_isEnabled = value;
            m_serviceToggle.isOn = value;
        }
    }

    public void SetAvailability(bool isAvailable, string hint) {
        var color = m_serviceIcon.color;
        // Unavailable services are dimmed to 40% alpha but stay clickable; the hint replaces the
        // tooltip title in both cases.
        color.a = isAvailable ? 1f : 0.4f;
        m_serviceIcon.color = color;

        m_toolTip.title = hint;
    }

    public bool isLocked => m_isLocked;

    public void ShowService(CombinedServiceType service, bool locked, Action onChange) {
        m_isLocked = locked;
        m_serviceToggle.interactable = !m_isLocked;

        // Listeners are cleared before isOn is set, so the reset cannot call the previous
        // service's callback.
        m_serviceToggle.onValueChanged.RemoveAllListeners();
        m_serviceToggle.isOn = m_isLocked;
        m_blocked.gameObject.SetActive(m_isLocked);
        m_serviceToggle.isOn = m_isLocked;
        m_isEnabled = locked;

        m_serviceToggle.onValueChanged.RemoveAllListeners();
        m_onChange = onChange;
        m_serviceToggle.onValueChanged.AddListener(ChangeState);
        m_serviceIcon.sprite = m_serviceIcons.GetSpriteForEnumValue((int)service);
    }

    void ChangeState(bool newState) {
        if (m_isEnabled != newState) {
            m_isEnabled = newState;
            m_onChange();
        }
    }
}
}
