/*
 * Adds click-driven selection to a recycling scroll list. It stores chosen item indexes rather
 * than item views, so the selection survives views being reused. Each created view has its click
 * callback wired to ItemClicked, which routes to a single- or multi-select handler and then raises
 * itemSelected with the index and its new state. SetCount must succeed once before any clicks or
 * item preparation, because it allocates the selection list. In single-select mode the list holds
 * exactly one slot, and kNoSelection in that slot means nothing is chosen; PrepareItemForUsage
 * reapplies each view's selected flag from the list whenever a view is reused.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class SmartSelectableScrollList<T> : SmartScrollList<T> where T : MonoBehaviour, SmartSelectableScrollList<T>.ISelectableItem
{
    protected enum ItemSelectionResult
    {
        Selected,
        Deselected,
        Ignored
    }

    public interface ISelectableItem : IScrollItem
    {
        Action<T, int> itemClicked { get; set; }
        int index { get; }
        bool selected { get; set; }
    }


    /// <summary>
    /// Selected item indexes in click order; stays null until the first successful SetCount.
    /// </summary>
    private List<int> m_selectedItems;
    public bool allowEmptySelection { get; } = true;
    public bool allowMultipleSelection { get; } = true;
    public Action<int, bool> itemSelected;

    private const int kNoSelection = -1;
    /// <summary>
    /// The getter reads slot 0, or returns kNoSelection when the list is empty. The setter writes
    /// slot 0 and adds it if the list is empty, so PrepareItemForUsage can also use it to force a
    /// first selection in multi-select mode.
    /// </summary>
    private int selectedItemIndex
    {
        get
        {
            if (m_selectedItems != null && m_selectedItems.Count > 0)
                return m_selectedItems[0];
            return kNoSelection;
        }
        set
        {
            if (m_selectedItems.Count == 0)
                m_selectedItems.Add(value);
            else
                m_selectedItems[0] = value;
        }
    }
    /// <summary>
    /// False when there is no list, when it is empty, or when the single-select slot holds
    /// kNoSelection.
    /// </summary>
    internal bool hasSelected
    {
        get
        {
            return m_selectedItems != null && m_selectedItems.Count > 0 && m_selectedItems[0] != kNoSelection;
        }
    }
    public SmartSelectableScrollList(ScrollRect targetScrollRect, T prefab, DataProvider dataProvider, bool allowMultipleSelection, bool allowEmptySelection, Setup setup = Setup.Vertical) : base(targetScrollRect, prefab, dataProvider, setup)
    {
        this.allowEmptySelection = allowEmptySelection;
        this.allowMultipleSelection = allowMultipleSelection;
    }

    public override bool SetCount(int count)
    {
        if (!base.SetCount(count))
            return false;

        // The list is created only once, so later SetCount calls keep the current selection. Its
        // capacity is the item count for multi-select and one otherwise.
        if (m_selectedItems == null)
        {
            m_selectedItems = new List<int>(allowMultipleSelection ? count : 1);
            if (!allowMultipleSelection)
                m_selectedItems.Add(kNoSelection);
        }
        return true;
    }
    protected override T InstantiateItemPrefab()
    {
        var item = base.InstantiateItemPrefab();
        // Wired once per instantiated view, so recycled views keep reporting their clicks to this
        // list.
        item.itemClicked += ItemClicked;
        return item;
    }

    void ItemClicked(T item, int clickedItemIndex)
    {
        ItemSelectionResult result;
        if (allowMultipleSelection)
            result = ItemClicked_MultiSelect(item, clickedItemIndex);
        else
            result = ItemClicked_SingleSelect(item, clickedItemIndex);

        // Every result other than Deselected, including Ignored, is reported to listeners as
        // selected.
        if (result == ItemSelectionResult.Deselected)
        {
            if(itemSelected != null)
                itemSelected(clickedItemIndex, false);
        }
        else
        {
            if (itemSelected != null)
                itemSelected(clickedItemIndex, true);
        }
    }

    protected virtual ItemSelectionResult ItemClicked_MultiSelect(T item, int clickedItemIndex)
    {
        ItemSelectionResult result = ItemSelectionResult.Ignored;
        var existingIndex = m_selectedItems.IndexOf(clickedItemIndex);
        if (existingIndex < 0)
        {
            m_selectedItems.Add(clickedItemIndex);
            result = ItemSelectionResult.Selected;
        }
        else
        {
            // When empty selection is forbidden, clicking the last remaining selected item is
            // ignored and its visual state is left as it is.
            if (!allowEmptySelection && m_selectedItems.Count == 1)
                return result;

            m_selectedItems.RemoveAt(existingIndex);
            result = ItemSelectionResult.Deselected;
        }
        // True only on the add path, because the early return above skips this line when the click
        // is ignored.
        item.selected = existingIndex < 0;

        return result;
    }

    /// <summary>
    /// Keeps a single index. Clicking the selected item again clears it, unless empty selection is
    /// forbidden. Clicking another item first turns off the previous view if GetItemForIndex still
    /// returns one; for example, with index 3 selected and index 5 clicked, view 3 is unselected
    /// and the slot becomes 5.
    /// </summary>
    protected virtual ItemSelectionResult ItemClicked_SingleSelect(T item, int clickedItemIndex)
    {
        //Same item
        if (selectedItemIndex == clickedItemIndex)
        {
            //No dessected when not allowed
            if (item.selected && !allowEmptySelection)
                return ItemSelectionResult.Ignored;

            selectedItemIndex = kNoSelection;
            item.selected = false;

            return ItemSelectionResult.Deselected;
        }

        //Other item
        if (selectedItemIndex != kNoSelection)
        {
            // If this returns null, only the index changes here; when that view is prepared later,
            // PrepareItemForUsage finds its index is no longer in the list.
            var prevSelected = GetItemForIndex(selectedItemIndex);
            if (prevSelected != null)
                prevSelected.selected = false;
        }
        selectedItemIndex = clickedItemIndex;
        item.selected = true;

        return ItemSelectionResult.Selected;
    }

    /// <summary>
    /// Does nothing unless empty selection is allowed, and raises callbacks only when quiet is
    /// false.
    /// </summary>
    public virtual void DeselectAll(bool quiet = true)
    {
        if (m_selectedItems == null)
            return;

        if (allowEmptySelection)
        {
            // The copy is taken before clearing so the loop can walk the old indexes, and
            // listeners called from the loop already see the cleared selection.
            var indexes = new List<int>(m_selectedItems);
            m_selectedItems.Clear();
            // Puts back the single slot that the single-select code expects.
            if (!allowMultipleSelection)
                m_selectedItems.Add(kNoSelection);

            foreach (var index in indexes)
            {
                if (index != kNoSelection)
                {
                    var existingItem = GetItemForIndex(index);
                    if (existingItem != null)
                    {
                        existingItem.selected = false;
                    }
                    if(!quiet && itemSelected != null)
                        itemSelected(index, false);
                }
            }
        }
    }

    protected override void PrepareItemForUsage(int index, T item)
    {
        bool wasInited = false;
        // When a selection is required but none exists yet, index 0 is chosen the first time any
        // view is prepared, and listeners are told once.
        if (selectedItemIndex == kNoSelection && !allowEmptySelection)
        {
            selectedItemIndex = 0;
            wasInited = true;
        }

        // Set on every preparation so a reused view drops the selected state of the index it
        // showed before.
        item.selected = m_selectedItems.Contains(index);
        if (wasInited && itemSelected != null)
            itemSelected(selectedItemIndex, true);
    }
}
