/*
 * Forwards pointer enter and exit on this UI object to one callback. It passes itself, plus true
 * on enter or false on exit.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class LinkingHoveringButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public Action<LinkingHoveringButton, bool> PointerHandler;

    public void OnPointerEnter(PointerEventData eventData)
    {
        PointerHandler?.Invoke(this, true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        PointerHandler?.Invoke(this, false);
    }
}
