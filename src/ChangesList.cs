/*
 * Keeps an ordered history of changes to a receiver, with a cursor separating applied changes from
 * ones that can be redone. Undo and Do move the cursor one step, calling the change's Undo or Redo
 * on the receiver, and adding a change discards everything past the cursor. Apply commits the
 * applied prefix and Decline reverts it in reverse order; both then clear the history.
 * ListChangedEvent is raised after most cursor or list changes.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Allow us to add, remove or change anything in the built
/// Since it's easy to track each of the changes, we can also do and undo them
/// We can also apply them for saving our progress
/// We also allow batching of changes, for example when doing cut and paste
/// </summary>
public class ChangesList<T> : IChangeList
{
	public event EventHandler ListChangedEvent;


    private List<IChange<T>> m_list = new List<IChange<T>>(); 
    /// <summary>
    /// Number of applied changes: entries before this index are done, and entries from it up to
    /// total can be redone.
    /// </summary>
    private int m_currentCount;
    public int total { get { return m_list.Count; } }

    private T m_receiver;
    private Action<string> m_logger;
    private Action m_resetter;

    public ChangesList(T receiver, Action<string> logger, Action reset = null)
    {
        m_receiver = receiver;
        m_logger = logger;

        m_resetter = reset;
    }

    public void AddChange(IChange<T> change)
    {
        // Adding after undoing drops the redo tail: with 5 changes and the cursor at 3, the last 2
        // are removed, and the new change becomes the fourth entry with the cursor at 4.
        if (m_currentCount < m_list.Count)
        {
            int amountToRemove = m_list.Count - m_currentCount;
            m_list.RemoveRange(m_list.Count - amountToRemove, amountToRemove);
        }

        m_list.Add(change);

        m_currentCount++;

        ListChanged();
    }

    public bool RemoveAll(Func<IChange<T>, bool> filter)
    {
        bool anyRemoved = false;
        for (int i = 0; i < m_list.Count; )
        {
            var c = m_list[i];
            if (filter(c))
            {
                anyRemoved = true;
                m_list.RemoveAt(i);
                // Only removals before the cursor shift it back: with the cursor at 3, removing
                // index 1 moves it to 2, while removing index 4 leaves it at 3.
                if (m_currentCount > i)
                {
                    m_currentCount--;
                }
            }
            else
            {
                i++;
            }
        }
        return anyRemoved;
    }

    public void Undo()
    {
        if (m_currentCount > 0)
        {
            m_list[m_currentCount - 1].Undo(m_receiver);
            m_currentCount--;
            ListChanged();
            return;
        }

        m_logger(LocalizationManager.GetLocalized("NOTHING_TO_UNDO")); 
    }

    public void Do()
    {
        if (m_currentCount < m_list.Count)
        {
            m_list[m_currentCount].Redo(m_receiver);
            m_currentCount++;
            ListChanged();
            return;
        }

        m_logger(LocalizationManager.GetLocalized("NOTHING_TO_UNDO")); 
    }

    public void DoUntilCurrent()
    {
        // Re-runs Redo for every applied change from the start, which rebuilds the applied state
        // on a receiver that does not already hold it.
        for (int i = 0; i < m_currentCount; i++)
        {
            m_list[i].Redo(m_receiver);
        }
        ListChanged();
    }

    public void Apply()
    {
        for (int i = 0; i < m_currentCount; i++)
        {
            m_list[i].Apply(m_receiver);
        }

        // The resetter runs after every applied change is committed and before the history is
        // cleared.
        m_resetter?.Invoke();
        Clear();
    }

    public void Decline()
    {
        // Reverse order, so each change is undone against the state it produced.
        for (int i = m_currentCount - 1; i >= 0; i--)
        {
            m_list[i].Undo(m_receiver);
        }
        Clear();
    }

    public void UndoAll(bool silent)
    {
        // Non-silent mode undoes step by step, raising events; silent mode only moves the cursor
        // to zero, leaving the receiver untouched and raising no event.
        if (!silent)
        {
            while (m_currentCount > 0)
            {
                Undo();
            }
        }
        m_currentCount = 0;
    }

    public void Clear()
    {
        m_list.Clear();
        m_currentCount = 0;
        ListChanged();
    }

    public int active {  get { return m_currentCount; } }

    private void ListChanged()
    {
        ListChangedEvent?.Invoke(this, null);
    }

}
