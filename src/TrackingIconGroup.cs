/*
 * Holds the icons attached to one tracked transform, keyed by id and kept in insertion order. Add
 * instantiates a prefab, registers it, raises addedTrackingItem and leaves the icon inactive;
 * Remove and Clear destroy icons. Each UpdateIcons call, made by TrackingIconManager, shows one
 * icon at a time and cycles through them on a timer. It places that icon on screen and scales it
 * from the camera's distance to the tracked point.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class TrackingIconGroup : MonoBehaviour
{
    /// <summary>
    /// Must be set before UpdateIcons runs with any icons, since that method reads its position and
    /// active state on every call.
    /// </summary>
    [NonSerialized] public Transform trackingObject;

    public Vector3 offset = defaultOffset;
    /// <summary>
    /// Roughly the number of seconds each icon stays on screen when the group holds several.
    /// </summary>
    public float interval = 1;

    [NonSerialized] Dictionary<string, TrackingIcon> m_trackingIconsById = new Dictionary<string, TrackingIcon>();
    [NonSerialized] List<TrackingIcon> m_trackingIcons = new List<TrackingIcon>();

    public System.Action<TrackingIconGroup, TrackingIcon> addedTrackingItem;
    public System.Action<TrackingIconGroup, TrackingIcon> removedTrackingItem;
    public System.Action<TrackingIconGroup> goToAction;

    /// <summary>
    /// Counts down from 1 at a rate of 1 / interval per second.
    /// </summary>
    [NonSerialized] float m_timeToNextIcon;
    [NonSerialized] int m_currentIndex;

    /// <summary>
    /// The icon placed by the latest UpdateIcons call; the manager reads its tooltip handler for
    /// hover checks.
    /// </summary>
    [HideInInspector] public TrackingIcon current;

    int m_count;
    public int Count
    {
        get { return m_count; }
    }

    static Vector3 defaultOffset = new Vector3(0, 5, 0);

    /// <summary>
    /// The prefab path doubles as the id, so a second call returns the existing icon without
    /// loading the prefab again.
    /// </summary>
    public TrackingIcon Add(string prefabPath)
    {
        TrackingIcon trackingIcon;
        if (m_trackingIconsById.TryGetValue(prefabPath, out trackingIcon))
        {
            return trackingIcon;
        }

        var prefab = ResourceLoader.Load<TrackingIcon>(prefabPath);
        return Add(prefabPath, prefab);
    }

    public TrackingIcon Add(string id, TrackingIcon prefab)
    {
        TrackingIcon trackingIcon;
        if (m_trackingIconsById.TryGetValue(id, out trackingIcon))
        {
            Debug.LogWarning($"Tracking icon {id} has been already added");
            return trackingIcon;
        }

        trackingIcon = UnityEngine.Object.Instantiate(prefab);
        m_trackingIconsById.Add(id, trackingIcon);
        m_trackingIcons.Add(trackingIcon);
        m_count++;

        trackingIcon.goToAction += GoToAction;
        addedTrackingItem?.Invoke(this, trackingIcon);

        // The new icon stays inactive until UpdateIcons picks it for display.
        trackingIcon.gameObject.SetActive(false);

        return trackingIcon;
    }

    public void Remove(string id)
    {
        TrackingIcon trackingIcon;
        if (TryGet(id, out trackingIcon))
        {
            trackingIcon.gameObject.SetActive(true);
            m_trackingIconsById.Remove(id);
            m_trackingIcons.Remove(trackingIcon);
            // Count drops before removedTrackingItem fires, so listeners see the updated Count.
            // Rotation restarts at the first icon because the list indices have shifted.
            m_count--;
            trackingIcon.goToAction -= GoToAction;

            removedTrackingItem?.Invoke(this, trackingIcon);
            m_currentIndex = 0;
            m_timeToNextIcon = 0f;

            GameObject.Destroy(trackingIcon.gameObject);
        }
    }

    /// <summary>
    /// Destroys every icon without raising removedTrackingItem and without unsubscribing their
    /// goToAction.
    /// </summary>
    public void Clear()
    {
        foreach (var trackingIcon in m_trackingIcons)
        {
            GameObject.Destroy(trackingIcon.gameObject);
        }

        m_count = 0;
        m_trackingIcons.Clear();
        m_trackingIconsById.Clear();
        m_currentIndex = 0;
        m_timeToNextIcon = 0f;
    }

    public bool Contains(string id)
    {
        return m_trackingIconsById.ContainsKey(id);
    }

    public bool TryGet(string id, out TrackingIcon trackingIcon)
    {
        return m_trackingIconsById.TryGetValue(id, out trackingIcon);
    }

    void GoToAction(TrackingIcon trackingIcon)
    {
        goToAction?.Invoke(this);
    }

    public void UpdateIcons(SHCamera camera, AnimationCurve scaleCurve)
    {
        if (m_count == 0)
        {
            return;
        }

        if (m_count > 1)
        {
            // With interval 2 the timer falls by 0.5 per second, so it drops below 0 about 2 s
            // after being reset to 1. The timer starts at 0, so the first update with two or more
            // icons advances to the next icon at once.
            m_timeToNextIcon -= (1f / interval) * Time.deltaTime;
            if (m_timeToNextIcon < 0)
            {
                m_timeToNextIcon = 1f;
                m_trackingIcons[m_currentIndex].gameObject.SetActive(false);
                m_currentIndex++;
                if (m_currentIndex == m_count)
                {
                    m_currentIndex = 0;
                }
            }
        }

        TrackingIcon trackingIcon = m_trackingIcons[m_currentIndex];
        // The displayed icon is active only while the tracked object is active in the hierarchy.
        trackingIcon.gameObject.SetActive(trackingObject.gameObject.activeInHierarchy);

        Vector3 worldPos = trackingObject.position + offset;
        float distance = Vector3.Distance(worldPos, camera.activeCamera.transform.position);
        // InverseLerp clamps to the range 0–1. For example, a zoom range of 10–110 and a distance
        // of 60 give 0.5, and a curve value of 0.3 at that point scales the image to 0.7.
        float distanceRate = Mathf.InverseLerp(camera.minZoomDistance, camera.maxZoomDistance, distance);
        float scaleRate = scaleCurve.Evaluate(distanceRate);
        float inverseScaleRate = (1 - scaleRate);

        trackingIcon.image.transform.localScale = Vector3.one * inverseScaleRate;
        // The cast to Vector2 drops the depth, so the icon sits at the screen x and y with z = 0.
        Vector3 screenPos = (Vector2)camera.activeCamera.WorldToScreenPoint(worldPos);
        trackingIcon.transform.position = screenPos;

        current = trackingIcon;
    }
}
