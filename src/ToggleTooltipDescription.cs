/*
 * Shows a tooltip while the pointer is over a Toggle, taking the enabled or disabled text
 * according to whether the toggle is interactable. On exit it hides the tooltip. Both callbacks go
 * through the UIController resolved in Start.
 */
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[RequireComponent(typeof(Toggle))]
public class ToggleTooltipDescription : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [TextArea(3, 10)] public string enabledDescription;
    [TextArea(3, 10)] public string disabledDescription;
    Toggle m_button;
    UIController m_controller;
    void Awake()
    {
        m_button = GetComponent<Toggle>();
    }
    
    void Start()
    {
        m_controller = DependencyResolver.Get<UIController>(true);
    }
    
    string GetDescription()
    {
        // The text is read again at every pointer event, so a change to interactable between enter
        // and exit changes which string is checked on exit.
        return m_button.interactable ? enabledDescription : disabledDescription;
    }
    
    public void OnPointerEnter(PointerEventData eventData)
    {
        var description = GetDescription();
        if (!string.IsNullOrEmpty(description))
        {
            m_controller.ShowToolTip(description, 0f);
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        // Hiding is skipped when the current text is empty, matching enter, which shows nothing
        // for an empty text.
        if (!string.IsNullOrEmpty(GetDescription()))
        {
            m_controller.HideToolTip();
        }
    }
}
