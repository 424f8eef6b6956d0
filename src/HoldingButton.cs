/*
 * Reports press state through holdingEvent: true on pointer down over this object, false on
 * pointer up.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

/// <summary>
/// A serializable subclass, so a bool event shows in the Inspector.
/// </summary>
[System.Serializable]
public class UnityBoolEvent : UnityEvent<bool>{};

public class HoldingButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler {

    public UnityBoolEvent holdingEvent = new UnityBoolEvent();

    public void OnPointerDown(PointerEventData eventData)
    {
        holdingEvent.Invoke(true);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        holdingEvent.Invoke(false);
    }
}
