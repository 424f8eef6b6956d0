using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pool of list item views made from one prefab. Items given back are parked: moved under the
/// cache container and hidden, or, without one, left in place and moved out of sight to the cache
/// position.
/// </summary>
public class ListItemCache<T> where T : Component
{
    private readonly RectTransform m_cacheContainer;
    private readonly Vector2 m_cachePosition;
    private readonly RectTransform m_container;
    private readonly T m_prefab;
    private readonly List<T> m_items = new List<T>();
    private readonly List<T> m_cached = new List<T>();

    public ListItemCache(RectTransform cacheContainer, RectTransform container = null, T prefab = null)
    {
        m_cacheContainer = cacheContainer;
        m_container = container;
        m_prefab = prefab;
    }

    public ListItemCache(Vector2 cachePosition, RectTransform container, T prefab) : this(null, container, prefab)
    {
        m_cachePosition = cachePosition;
    }

    public T CreateListItem(RectTransform container = null)
    {
        container = container ?? m_container;
        T item;
        if (m_cached.Count > 0)
        {
            item = m_cached[m_cached.Count - 1];
            m_cached.RemoveAt(m_cached.Count - 1);
        }
        else
        {
            item = Object.Instantiate(m_prefab, container);
        }
        item.transform.SetParent(container, false);
        item.gameObject.SetActive(true);
        m_items.Add(item);
        return item;
    }

    public void DestroyItem(T item)
    {
        m_items.Remove(item);
        Park(item);
    }

    /// <summary>
    /// Parks the listed items and every other item in the target container, e.g. one dropped in
    /// from another list.
    /// </summary>
    public void ClearTargetList()
    {
        for (int i = m_container != null ? m_container.childCount - 1 : -1; i >= 0; i--)
        {
            T item = m_container.GetChild(i).GetComponent<T>();
            if (item != null && !m_items.Contains(item))
            {
                m_items.Add(item);
            }
        }
        m_items.ForEach(Park);
        m_items.Clear();
    }

    /// <summary>
    /// The item leaves the list without coming back to the pool, e.g. when dragged elsewhere.
    /// </summary>
    public void Forget(T item)
    {
        m_items.Remove(item);
    }

    private void Park(T item)
    {
        if (m_cached.Contains(item))
        {
            return;
        }
        if (m_cacheContainer != null)
        {
            item.transform.SetParent(m_cacheContainer, false);
            item.gameObject.SetActive(false);
        }
        else
        {
            (item.transform as RectTransform).anchoredPosition = m_cachePosition;
        }
        m_cached.Add(item);
    }
}
