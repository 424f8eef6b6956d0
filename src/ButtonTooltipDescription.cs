/*
 * Shows a tooltip through the UIController while the pointer is over a button. The text depends on
 * whether the button is interactable, and an optional callback's text is appended to it.
 * appearDelegate is told true on enter and false on exit.
 */
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;


[RequireComponent(typeof(Button))]
public class ButtonTooltipDescription : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
    
    [TextArea(3, 10)]
    public string enabledDescription;
    [TextArea(3, 10)]
    public string disabledDescription;

    public System.Func<string> additionalTextFunc;

    public System.Action<bool>           appearDelegate;

    void Awake() {
        m_button = GetComponent<Button>();
    }

    private void Start() {
        // The controller is resolved in Start, so a pointer event arriving before Start would find
        // it null.
        m_controller = DependencyResolver.Get<UIController>(true);
    }

    string GetDescription() {
        // Evaluated on each pointer event, so the text follows the button's current interactable
        // state.
        var description = m_button.interactable ? enabledDescription : disabledDescription;
        if(additionalTextFunc != null) {
            description += additionalTextFunc();
        }
        return description;
    }

    public void OnPointerEnter(PointerEventData eventData) {
        appearDelegate?.Invoke(true);
        var description = GetDescription();
        if(!string.IsNullOrEmpty(description)) {
            m_controller.ShowToolTip(description, 0f);
        }
    }

    public void OnPointerExit(PointerEventData eventData) {
        appearDelegate?.Invoke(false);
        // The text is recomputed so hiding mirrors the show condition; appearDelegate still fires
        // when there is no text.
        if(!string.IsNullOrEmpty(GetDescription())) {
            m_controller.HideToolTip();
        }
    }

    private Button          m_button;
    private UIController    m_controller;
}
