/*
 * Marks a tracked object with an icon on screen. Awake finds the tooltip handler among its
 * children, and GoToTarget passes the request to whoever subscribed to goToAction, such as the
 * owning TrackingIconGroup.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class TrackingIcon : MonoBehaviour, IPointerClickHandler
{
    public Image image;
    [HideInInspector]
    public TooltipPointerHandler tooltipPointerHandler;

    public Action<TrackingIcon> goToAction;

    private void Awake()
    {
        tooltipPointerHandler = gameObject.GetComponentInChildren<TooltipPointerHandler>();
    }

    public void GoToTarget()
    {
        goToAction?.Invoke(this);
    }

    #region IPointerClickHandler implementation

    public void OnPointerClick(PointerEventData eventData)
    {
    }

    #endregion
}
