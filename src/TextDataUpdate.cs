/*
 * Change-tracked UI updaters that register with a BatchUIUpdater and call SetAsActive only when
 * new data differs from the last applied value. An m_isActive flag makes sure the parent is told
 * at most once between TryUpdate calls, however many values arrive in between. TryUpdate then
 * applies the newest values to TMP text or an image and marks them as applied. Values are compared
 * with Equals, and the applied values start at the type's default, so passing that default first
 * does not trigger an update.
 */
using UnityEngine;
using System;
using TMPro;

/// <summary>
/// Holds the last applied value and the pending one; Commit makes the pending value the applied
/// one.
/// </summary>
public class ValueChange<X> where X : IComparable
{
    public X oldValue;
    public X newValue;

    public void UpdateWith(X newValue) { this.newValue = newValue; }
    public bool NeedUpdate() { return !oldValue.Equals(newValue); }
    public void Commit() { oldValue = newValue; }

}

public abstract class BaseDataUpdate<T, U> : ITextUpdate where T : IComparable where U : IComparable
{
    /// <summary>
    /// Each value is tracked separately so either one can be updated on its own.
    /// </summary>
    ValueChange<T> m_first = new ValueChange<T>();
    ValueChange<U> m_second = new ValueChange<U>();

    private bool m_isActive = false;

    private BatchUIUpdater m_parent;

    /// <summary>
    /// Hidden so that every instance is registered with a parent.
    /// </summary>
    private BaseDataUpdate() {}

    public BaseDataUpdate(BatchUIUpdater parent)
    {
        m_parent = parent;
        m_parent.Add(this);
    }

    public void SetNewData(T newData, U newData2)
    {
        m_first.UpdateWith(newData);
        m_second.UpdateWith(newData2);

        // Values arriving while active overwrite each other and only the latest reaches OnUpdate.
        // For example, 1, then 2, then 1 again still updates once, with 1.
        if (!m_isActive && (m_first.NeedUpdate() || m_second.NeedUpdate()))
        {
            m_isActive = true;
            m_parent.SetAsActive(this);
        }
    }

    public void SetNewDataFirst(T newData)
    {
        m_first.UpdateWith(newData);

        if (!m_isActive && m_first.NeedUpdate())
        {
            m_isActive = true;
            m_parent.SetAsActive(this);
        }
    }

    public void SetNewDataSecond(U newData2)
    {
        m_second.UpdateWith(newData2);
        if (!m_isActive && m_second.NeedUpdate())
        {
            m_isActive = true;
            m_parent.SetAsActive(this);
        }
    }

    protected abstract void OnUpdate(T oldData, T newData, U oldData2, U newData2);

    public void TryUpdate()
    {
        // Old values are passed before Commit, so subclasses can compare them with the new ones.
        OnUpdate(m_first.oldValue, m_first.newValue, m_second.oldValue, m_second.newValue);

        m_first.Commit();
        m_second.Commit();

        m_isActive = false;
    }
}

public class TextDataUpdate<T> : ITextUpdate where T : IComparable
{
    private T m_oldData;
    private T m_newData;

    private TMP_Text m_textLabel;
    private Func<T, string> m_format;

    private bool m_isActive = false;

    BatchUIUpdater m_parent;

    public TextDataUpdate(BatchUIUpdater parent, TMP_Text textLabel, Func<T, string> format)
    {
        m_parent = parent;
        m_parent.Add(this);

        m_textLabel = textLabel;
        m_format = format;
    }

    public void SetNewData(T newData)
    {
        m_newData = newData;
        if (!m_isActive && !m_newData.Equals(m_oldData))
        {
            m_isActive = true;

            m_parent.SetAsActive(this);
        }
    }

    public void TryUpdate()
    {
        // The old value is replaced before formatting, and the label always shows the newest data.
        m_oldData = m_newData;

        m_textLabel.text = m_format.Invoke(m_newData);

        m_isActive = false;
    }
}

public class TextImageDataUpdate<T, U> : BaseDataUpdate<T, U> where T : IComparable where U : IComparable
{
    private TMP_Text m_textLabel;
    private UnityEngine.UI.Image m_image;

    private Action<T, U, TMP_Text> m_textUpdate;
    private Action<T, U, UnityEngine.UI.Image> m_imageUpdate;

    public TextImageDataUpdate(BatchUIUpdater parent, TMP_Text textLabel, UnityEngine.UI.Image image, Action<T, U, TMP_Text> textUpdateDlg, Action<T, U, UnityEngine.UI.Image> imageUpdateDlg) : base(parent)
    {
        m_textLabel = textLabel;
        m_image = image;

        m_textUpdate = textUpdateDlg;
        m_imageUpdate = imageUpdateDlg;
    }

    protected override void OnUpdate(T oldData, T newData, U oldData2, U newData2)
    {
        // Only the new values are used; the text delegate runs before the image delegate.
        m_textUpdate(newData, newData2, m_textLabel);
        m_imageUpdate(newData, newData2, m_image);
    }
}

/// <summary>
/// Same flow as the single-value version, but formats two values into one label. U has no
/// IComparable constraint because only Equals is called on it.
/// </summary>
public class TextDataUpdate<T, U> : ITextUpdate where T : IComparable
{
    private T m_oldData;
    private T m_newData;

    private U m_oldData2;
    private U m_newData2;

    private TMP_Text m_textLabel;
    private Func<T, U, string> m_format;

    private bool m_isActive = false;

    BatchUIUpdater m_parent;

    public TextDataUpdate(BatchUIUpdater parent, TMP_Text textLabel, Func<T, U, string> format)
    {
        m_parent = parent;
        m_parent.Add(this);

        m_textLabel = textLabel;
        m_format = format;
    }

    public void SetNewData(T newData, U newData2)
    {
        m_newData = newData;
        m_newData2 = newData2;

        // A change in either value activates the update.
        if (!m_isActive && (!m_newData.Equals(m_oldData) || !m_newData2.Equals(m_oldData2)))
        {
            m_isActive = true;
            m_parent.SetAsActive(this);
        }
    }

    public void SetNewDataFirst(T newData)
    {
        m_newData = newData;
        if (!m_isActive && !m_newData.Equals(m_oldData))
        {
            m_isActive = true;
            m_parent.SetAsActive(this);
        }
    }

    public void SetNewDataSecond(U newData2)
    {
        m_newData2 = newData2;
        if (!m_isActive && !m_newData2.Equals(m_oldData2))
        {
            m_isActive = true;
            m_parent.SetAsActive(this);
        }
    }

    public void TryUpdate()
    {
        m_oldData = m_newData;
        m_oldData2 = m_newData2;

        m_textLabel.text = m_format.Invoke(m_newData, m_newData2);

        m_isActive = false;
    }
}
