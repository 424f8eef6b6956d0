/*
 * Registers itself with DependencyResolver and drives the tracking icons of every registered
 * group. Each group sits in the active or the inactive set depending on whether it holds icons,
 * and moves between them on the group's add and remove events. Each frame the active groups place
 * their current icons. A hover test over those icons then shows or hides a single tooltip and sets
 * Global.tooltipBlocked to match. Removed icons are parked under the hidden cache transform, and a
 * group's go-to request moves the camera to its tracked object.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using DrateLix.Utilities;
using UI;

public class TrackingIconManager : MonoBehaviour
{
    [SerializeField] AnimationCurve m_scaleCurve;
    /// <summary>
    /// Made inactive in Awake, so any icon parented here is hidden.
    /// </summary>
    [SerializeField] RectTransform m_cache;

    private HashSet<TrackingIconGroup> m_activeGroups = new HashSet<TrackingIconGroup>();
    private HashSet<TrackingIconGroup> m_inactiveGroups = new HashSet<TrackingIconGroup>();

    private TooltipPointerHandler m_currentTooltipPointerHandler;

    private void Awake()
    {
        DependencyResolver.Add<TrackingIconManager>(this);
        m_cache.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        DependencyResolver.Remove<TrackingIconManager>(this);
    }

    public void Add(TrackingIconGroup trackingIconGroup)
    {
        if (trackingIconGroup.Count == 0)
        {
            m_inactiveGroups.Add(trackingIconGroup);
        }
        else
        {
            m_activeGroups.Add(trackingIconGroup);
        }

        trackingIconGroup.addedTrackingItem += AddedTrackingIcon;
        trackingIconGroup.removedTrackingItem += RemovedTrackingIcon;
        trackingIconGroup.goToAction += GoTo;
        // Positions the new group's icons at once if it already holds any.
        UpdatePosition();
    }

    public void Remove(TrackingIconGroup trackingIconGroup)
    {
        m_inactiveGroups.Remove(trackingIconGroup);
        m_activeGroups.Remove(trackingIconGroup);

        trackingIconGroup.addedTrackingItem -= AddedTrackingIcon;
        trackingIconGroup.removedTrackingItem -= RemovedTrackingIcon;
        trackingIconGroup.goToAction -= GoTo;
        // Clear runs after the handlers are unsubscribed, so this manager receives no removal
        // events for the destroyed icons.
        trackingIconGroup.Clear();
    }

    void AddedTrackingIcon(TrackingIconGroup group, TrackingIcon trackingIcon)
    {
        // New icons are drawn under this transform at unit scale, and their group joins the active
        // set.
        trackingIcon.transform.SetParent(transform);
        trackingIcon.transform.localScale = Vector3.one;

        m_inactiveGroups.Remove(group);
        m_activeGroups.Add(group);
    }

    void RemovedTrackingIcon(TrackingIconGroup trackingIconGroup, TrackingIcon trackingIcon)
    {
        trackingIcon.transform.SetParent(m_cache);

        // Depends on the group lowering Count before it raises the event, so the last removal
        // moves the group to the inactive set.
        if (trackingIconGroup.Count == 0)
        {
            m_inactiveGroups.Add(trackingIconGroup);
            m_activeGroups.Remove(trackingIconGroup);
        }
    }

    public void GoTo(TrackingIconGroup trackingIconGroup)
    {
        SHCamera.instance.GoTo(trackingIconGroup.trackingObject.position);
    }

    public void Update()
    {
        // Positions are updated first so that the hover test below uses this frame's icon
        // positions.
        UpdatePosition();

        UpdateTooltip();
    }

    void UpdateTooltip()
    {
        if (!InputManager.IsOverUI())
        {
            TooltipPointerHandler candidateTooltipPointerHandler = null;

            // The first active group whose current icon's tooltip area holds the mouse wins;
            // HashSet enumeration order decides between overlapping icons.
            foreach (var activeGroup in m_activeGroups)
            {
                if (activeGroup.Count == 0 || activeGroup.current == null)
                {
                    continue;
                }

                TooltipPointerHandler pointerHandler = activeGroup.current.tooltipPointerHandler;
                if (pointerHandler != null && Contains(pointerHandler))
                {
                    candidateTooltipPointerHandler = pointerHandler;
                    break;
                }
            }

            // While a tooltip is shown, a different candidate doesn't replace it; the tooltip
            // changes only after the pointer has left all icons. ReferenceEquals bypasses Unity's
            // destroyed-object equality, so a handler whose object was destroyed still takes the
            // hide path.
            if (candidateTooltipPointerHandler != null && m_currentTooltipPointerHandler == null)
            {
                m_currentTooltipPointerHandler = candidateTooltipPointerHandler;
                candidateTooltipPointerHandler.toolTipDescription?.OnPointerEnter(null);

                Global.tooltipBlocked = true;

                Debug.Log("show tooltip");
            }
            else if (candidateTooltipPointerHandler == null && !ReferenceEquals(m_currentTooltipPointerHandler, null)) 
            {
                m_currentTooltipPointerHandler.toolTipDescription.OnPointerExit(null);
                m_currentTooltipPointerHandler = null;

                Global.tooltipBlocked = false;

                Debug.Log("hide tooltip");
            }
        }
        else if (!ReferenceEquals(m_currentTooltipPointerHandler, null))
        {
            // When the pointer is over other UI, any tooltip that is shown gets hidden.
            m_currentTooltipPointerHandler.toolTipDescription.OnPointerExit(null);
            m_currentTooltipPointerHandler = null;
            Global.tooltipBlocked = false;

            Debug.Log("hide tooltip");
        }
    }

    bool Contains(TooltipPointerHandler pointerHandler)
    {
        // Builds a rect centred on the handler's position. For example, size (40, 20) at scale 1.5
        // and centre (100, 100) gives x 70–130 and y 85–115 in mouse pixel coordinates.
        var size = pointerHandler.size * pointerHandler.scale;
        var rect = new Rect((Vector2)pointerHandler.transform.position - size / 2, size);

        return rect.Contains(Input.mousePosition);
    }

    void UpdatePosition()
    {
        foreach (var group in m_activeGroups)
        {
            group.UpdateIcons(SHCamera.instance, m_scaleCurve);
        }
    }
}
