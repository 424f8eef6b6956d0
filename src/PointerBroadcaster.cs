/*
 * Relays Unity pointer enter and exit events to one delegate, passing true on enter and false on
 * exit; nothing is raised while no handler is assigned.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class PointerBroadcaster : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Action<bool> pointerUpdated;

    public void OnPointerEnter(PointerEventData eventData)
    {
        pointerUpdated?.Invoke(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        pointerUpdated?.Invoke(false);
    }
}
