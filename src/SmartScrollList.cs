/*
 * Virtualizes a ScrollRect list by keeping only enough item instances to cover the viewport plus
 * one. Scrolling rotates these instances and rebinds, through the DataProvider, only the ones
 * whose index changed. m_items holds the active pool in display order, starting at index
 * m_firstVisibleNumber, and spare instances wait in m_cachedItems under an off-screen holder.
 * SetCount sizes the content along the scroll axis and resizes the pool without binding anything;
 * binding happens on scroll, on viewport resize, in UpdateVisibleItems and in ResetScroll.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SmartScrollList<T> where T : MonoBehaviour, IScrollItem
{
    public delegate void DataProvider(int index, T t);

    /// <summary>
    /// Only the Vertical flag sets the scroll direction; without it the list scrolls horizontally.
    /// </summary>
    [Flags]
    public enum Setup
    {
        Horizontal = 1,
        Vertical = 2,
        Inverse = 4,
        Centered = 8
    }

    struct Item
    {
        public RectTransform transform;
        public T dataHolder;

        public Item(T dataHolder, RectTransform transform)
        {
            this.dataHolder = dataHolder;
            this.transform = transform;
        }
    }

    private ScrollRect m_targetScrollRect;
    private RectTransform m_container;
    private T m_prefab;
    private float m_itemSize;
    List<Item> m_items = new List<Item>();
    List<Item> m_cachedItems = new List<Item>();
    /// <summary>
    /// -1 means no scroll position has been applied yet, which makes the next SetScrollPosition
    /// bind the whole pool.
    /// </summary>
    private int m_firstVisibleNumber = -1;
    private DataProvider m_dataProvider;
    private RectTransform m_cache;
    protected int m_realItemCount;
    /// <summary>
    /// Off-screen position used to park the cache holder and any items that have no data.
    /// </summary>
    private Vector2 m_farAway;
    private Setup m_setup;
    /// <summary>
    /// Last viewport size used to size the pool. SetCount reuses it, and while it is still 0 the
    /// pool holds one item.
    /// </summary>
    private float m_oldViewPortSize;
    /// <summary>
    /// When nonzero, SetCount limits the ScrollRect's own rect to this size along the scroll axis.
    /// </summary>
    private float m_maxSize;

    private bool isVertical
    {
        get
        {
            return (m_setup & Setup.Vertical) != 0;
        }
    }

    private bool isCentered
    {
        get
        {
            return (m_setup & Setup.Centered) != 0;
        }
    }

    /// <summary>
    /// Reading this also resizes the pool if the viewport changed since the last read. With a
    /// viewport 350 high and items 100 high, the pool becomes ceil(3.5) + 1 = 5 items.
    /// </summary>
    private float viewPortSize
    {
        get
        {
            var rect = m_targetScrollRect.viewport.rect;
            var size = isVertical ? rect.height : rect.width;
            if (m_oldViewPortSize != size)
            {
                SetViewPortDimenstion(size);
                m_oldViewPortSize = size;
            }
            return size;
        }
    }

    public bool needSlider
    {
        get
        {
            if (isVertical)
            {
                return m_targetScrollRect.viewport.rect.height < m_targetScrollRect.content.rect.height;
            }
            return m_targetScrollRect.viewport.rect.width < m_targetScrollRect.content.rect.width;
        }
    }

    public SmartScrollList(ScrollRect targetScrollRect, T prefab, DataProvider dataProvider, Setup setup = Setup.Vertical, float maxSize = 0)
    {
        m_targetScrollRect = targetScrollRect;
        m_farAway = new Vector2(2000, 2000);
        m_container = targetScrollRect.content;
        m_maxSize = maxSize;

        m_prefab = prefab;
        // A prefab that lives in a scene is hidden so the template itself never shows; project
        // assets have no valid scene.
        if (m_prefab.gameObject.scene.IsValid())
        {
            m_prefab.gameObject.SetActive(false);
        }
        var cache = new GameObject();
        m_cache = cache.AddComponent<RectTransform>();
        m_cache.SetParent(targetScrollRect.transform);
        m_cache.anchoredPosition = m_farAway;
        targetScrollRect.onValueChanged.AddListener(ScrollChanged);
        targetScrollRect.viewport.gameObject.AddComponent<ResizeListener>().onSizeChanged += ViewPortHasChanged;
        // m_setup must be set before isVertical is read a few lines below, or the item size would
        // come from the wrong axis.
        m_setup = setup;
        var prefabRect = m_prefab.GetComponent<RectTransform>();
        // sizeDelta matches the item's width or height only when the prefab's anchors do not
        // stretch along that axis.
        var size = prefabRect.sizeDelta;
        m_itemSize = isVertical ? size.y : size.x;

        m_dataProvider = dataProvider;
    }

    public void UpdateVisibleItems()
    {
        UpdateVisibleItemsInternal(0, m_items.Count);
    }

    public void ResetScroll(bool bottom = true)
    {
        if (bottom)
        {
            // A normalized position of 0 is the bottom for vertical lists and the left end for
            // horizontal ones. SetScrollPosition is called directly so items are bound right away.
            m_targetScrollRect.normalizedPosition = Vector2.zero;
            SetScrollPosition(0f);
        }
        else
        {
            m_targetScrollRect.normalizedPosition = new Vector2(0, 1);
            SetScrollPosition(1f);
        }
    }

    public virtual bool SetCount(int count)
    {
        if (m_realItemCount != count)
        {
            // For example, 20 items of size 100 make the content 2000 long.
            var size = count * m_itemSize;
            m_container.SetSizeWithCurrentAnchors(isVertical ? RectTransform.Axis.Vertical : RectTransform.Axis.Horizontal, size);
            m_realItemCount = count;
            if (m_maxSize != 0)
            {
                var newSize = Mathf.Min(m_maxSize, size);
                var rect = m_targetScrollRect.transform as RectTransform;
                rect.sizeDelta = isVertical? new Vector2(rect.sizeDelta.x, newSize) : new Vector2(newSize, rect.sizeDelta.y);
            }
            // Rebuilds the pool from the last measured viewport size. Items are not rebound here,
            // so callers follow up with UpdateVisibleItems or ResetScroll.
            SetViewPortDimenstion(m_oldViewPortSize);
            return true;
        }

        return false;
    }

    private void ScrollChanged(Vector2 arg0)
    {
        var normalized = m_targetScrollRect.normalizedPosition;
        SetScrollPosition(isVertical ? normalized.y : normalized.x);
    }

    private void SetScrollPosition(float scroll)
    {
        // The number of items that do not fit in the viewport. With 20 items, a viewport of 350
        // and items 100 high, that is 16.5.
        var range = m_realItemCount - viewPortSize / m_itemSize;
        // Vertical normalized y is 1 at the top, so it is inverted. A vertical scroll of 0.5 gives
        // 8.25, which floors to a first visible index of 8; a horizontal scroll of 0.5 gives the
        // same index counted from the left.
        range *= isVertical ? 1 - scroll : scroll;
        var startIndex = Math.Max(0, Mathf.FloorToInt(range));
        if (m_firstVisibleNumber == -1)
        {
            m_firstVisibleNumber = startIndex;
            UpdateVisibleItems();
            return;
        }
        if (m_firstVisibleNumber > startIndex)
        {
            var diff = m_firstVisibleNumber - startIndex;
            m_firstVisibleNumber = startIndex;
            // Rotating first keeps m_items in display order, so only the diff slots that wrapped
            // around need new data.
            MoveEndToStart(diff);
            UpdateFirst(diff);
        }
        else if(m_firstVisibleNumber < startIndex)
        {
            var diff = startIndex - m_firstVisibleNumber;
            m_firstVisibleNumber = startIndex;
            MoveStartToEnd(diff);
            UpdateLast(diff);
        }
    }

    private void UpdateLast(int diff)
    {
        // A jump larger than the pool rebinds every item once.
        var count = Math.Min(diff, m_items.Count);
        UpdateVisibleItemsInternal(m_items.Count - count, count);
    }

    private void MoveStartToEnd(int diff)
    {
        for (int i = 0; i < diff; i++)
        {
            var start = m_items[0];
            m_items.RemoveAt(0);
            m_items.Add(start);
        }
    }

    private void UpdateFirst(int diff)
    {
        var count = Math.Min(diff, m_items.Count);
        UpdateVisibleItemsInternal(0, count);
    }

    private void MoveEndToStart(int diff)
    {
        for (int i = 0; i < diff; i++)
        {
            var end = m_items[m_items.Count - 1];
            m_items.RemoveAt(m_items.Count - 1);
            m_items.Insert(0, end);
        }
    }

    private void SetViewPortDimenstion(float newSize)
    {
        // The extra item covers partly visible items at both edges while scrolling. Negative sizes
        // count as 0.
        var visibleItemCount = Mathf.CeilToInt(Mathf.Max(0, newSize) / m_itemSize) + 1;
        var countDiff = visibleItemCount - m_items.Count;
        if (countDiff > 0)
        {
            //add
            AddNewItems(countDiff);
        }
        else if(countDiff < 0)
        {
            //remove
            MoveToCache(-countDiff);
        }
    }

    public T GetItemForIndex(int index)
    {
        // Returns null for any index outside the pooled range, including before the first scroll
        // position has been applied.
        var itemsIndex = index - m_firstVisibleNumber;
        if (itemsIndex < 0 || itemsIndex >= m_items.Count)
        {
            return null;
        }
        return m_items[itemsIndex].dataHolder;
    }

    private void UpdateVisibleItemsInternal(int start, int length)
    {
        // Slot positions are absolute within the content. In a vertical list with items 100 high,
        // the slot for index 8 sits at y -800, and later slots go further down.
        var position = isVertical ? new Vector2(0, -(m_firstVisibleNumber + start) * m_itemSize) : new Vector2((m_firstVisibleNumber + start) * m_itemSize, 0);
        var end = start + length;
        for (int i = start; i < end; i++)
        {
            var realIndex = m_firstVisibleNumber + i;
            // Slots before index 0 or past the last item are parked at m_farAway instead of being
            // bound.
            if (realIndex < m_realItemCount && realIndex >= 0)
            {
                var item = m_items[i].dataHolder;
                m_dataProvider(realIndex, item);
                PrepareItemForUsage(realIndex, item);
                m_items[i].transform.anchoredPosition = position;
                position = isVertical ? new Vector2(position.x, position.y - m_itemSize) : new Vector2(position.x + m_itemSize, position.y);
            }
            else
            {
                m_items[i].transform.anchoredPosition = m_farAway;
            }
        }
    }

    /// <summary>
    /// Hook for subclasses, called right after the data provider binds each visible item.
    /// </summary>
    protected virtual void PrepareItemForUsage(int index, T item)
    {

    }

    private void ViewPortHasChanged(Vector2 newSize)
    {
        var rect = m_targetScrollRect.viewport.rect;
        var size = isVertical ? rect.height : rect.width;
        var oldCount = m_items.Count;
        SetViewPortDimenstion(size);
        var normalized = m_targetScrollRect.normalizedPosition;
        var scroll = isVertical ? normalized.y : normalized.x;
        SetScrollPosition(scroll);
        // A pool that grew has unbound items, so everything is rebound. A shrink only removes
        // items from the end.
        if (m_items.Count > oldCount)
        {
            UpdateVisibleItems();
        }
    }

    /// <summary>
    /// Each new item is activated, even though a scene-based prefab was deactivated in the
    /// constructor.
    /// </summary>
    protected virtual T InstantiateItemPrefab()
    {
        T item = UnityEngine.Object.Instantiate(m_prefab, m_container);
        item.transform.position = m_farAway;
        item.gameObject.SetActive(true);
        return item;
    }

    private void AddNewItems(int countDiff)
    {
        for (int i = 0; i < countDiff; i++)
        {
            // Cached instances are reused before new ones are created, and they are moved back
            // under the content.
            if (m_cachedItems.Count > 0)
            {
                var cachedItem = m_cachedItems[0];
                m_cachedItems.RemoveAt(0);
                m_items.Add(cachedItem);
                cachedItem.transform.SetParent(m_container);
            }
            else
            {
                var item = InstantiateItemPrefab();

                var rectTransform = item.GetComponent<RectTransform>();
                m_items.Add(new Item(item, rectTransform));
            }
        }
    }

    private void MoveToCache(int countDiff)
    {
        // i stays fixed while the list shrinks, so the last countDiff items are removed in order
        // and the loop ends when i reaches the new Count. Each item gets WillBeHidden before it
        // moves under the off-screen holder.
        for (int i = m_items.Count - countDiff; i < m_items.Count;)
        {
            var item = m_items[i];
            item.dataHolder.WillBeHidden();
            m_cachedItems.Add(item);
            item.transform.SetParent(m_cache);
            item.transform.position = m_farAway;
            m_items.RemoveAt(i);
        }
    }
}
