/*
 * Shows a window for an ObjectEditor that is clicked directly or reached through an
 * ObjectEditorLink. The editor's IContentLayoutProvider returns a list of layout infos, and one
 * NewObjectWindowLayout is cloned from a hidden template for each entry. ShowInfoFor builds these
 * layouts and then subscribes them. WindowWillBeClosed unsubscribes them, destroys them and clears
 * the list, so the next ShowInfoFor after a close starts with an empty container. Changes in the
 * window's active state are forwarded to every layout.
 */
using System.Collections.Generic;
using DrateLix.Utilities;
using UnityEngine;

public class FacilityWindow : Window, IObjectInfoWindow
{
    [System.Serializable]
    public class ContentLayoutInfo
    {
        public List<string> layoutPrefabs;
    }

    public interface IContentLayoutProvider
    {
        List<ContentLayoutInfo> GetContentLayoutPrefabs();
    }

    public interface IFacilityInfoPanel
    {
        string headerTitle { get; }
        Sprite headerSprite { get; }

        void ShowInfoForActor(Actor actor, int facilityIndex);
        void SubscribeForUpdate();
        void UnsubscribeFromUpdate();
        void ParentWindowActiveStatusChanged(bool active);
    }

    public bool isClosed { get { return !gameObject.activeSelf; } }

    [SerializeField] private ObjectWindowHeader   m_windowHeader  = default;
    [SerializeField] private RectTransform         m_itemsContainer = default;
    [SerializeField] private NewObjectWindowLayout    m_prefab          = default;
    protected            ObjectEditor              m_objectEditor  = null;
    private              ObjectStatus              m_objectStatus  = ObjectStatus.Open;

    private              IContentLayoutProvider    m_actor         = null;
    private List<NewObjectWindowLayout> m_items = new List<NewObjectWindowLayout>();
    private List<ContentLayoutInfo> m_prefabsInfo = default;

    private void Awake()
    {
        // The template stays inactive so it never shows as a row; each clone is activated in
        // ShowPanel.
        m_prefab.gameObject.SetActive(false);
    }

    public void ChangedActiveStatus(bool active)
    {
        foreach (NewObjectWindowLayout item in m_items)
        {
            item.ParentWindowActiveStatusChanged(active);
        }
    }

    public bool IsShowingInfoFor(IClickableObject obj)
    {
        // Resolves the clicked object to an editor the same way ShowInfoFor does and compares by
        // reference. An object that resolves to null matches only while no editor is stored.
        ObjectEditorLink editorLink = obj as ObjectEditorLink;
        return (editorLink == null ? obj as ObjectEditor : editorLink.objectEditor) == m_objectEditor;
    }

    /// <summary>
    /// Returns false when the editor has no layout provider. The header is still shown and
    /// SubscribeForUpdate still runs in that case.
    /// </summary>
    public virtual bool ShowInfoFor(IClickableObject obj)
    {
        ObjectEditorLink editorLink     = obj as ObjectEditorLink;
        ObjectEditor     objectEditor   = editorLink == null ? obj as ObjectEditor : editorLink.objectEditor;
        m_objectEditor                  = objectEditor;
        IContentLayoutProvider provider = objectEditor.gameObject.GetComponent<IContentLayoutProvider>();
        m_actor                         = provider;
        
        m_windowHeader.ShowInfoFor(obj);

        bool shown = ShowPanel(m_actor, objectEditor);

        CheckPointStaff checkpoint = m_actor as CheckPointStaff; // it is to work with old check point. it is not universal
        // CloseWindow is subscribed to the checkpoint's DestroyedInfo event so the window closes
        // with that actor. WindowWillBeClosed removes this handler.
        if(checkpoint != null)
        {
            checkpoint.DestroyedInfo += CloseWindow;
        }

        SubscribeForUpdate();
        return shown;
    }

    protected virtual void SubscribeForUpdate()
    {
        foreach(NewObjectWindowLayout item in m_items)
        {
            item.SubscribeForUpdate();
        }
    }

    protected virtual void UnsubscribeFromUpdate()
    {
        foreach (NewObjectWindowLayout item in m_items)
        {
            item.UnsubscribeFromUpdate();
        }
    }

    private bool ShowPanel(IContentLayoutProvider layoutProvider, ObjectEditor objectEditor)
    {
        if (layoutProvider == null)
        {
            Debug.LogWarning("content layout is null");
            return false;
        }
        m_prefabsInfo = layoutProvider.GetContentLayoutPrefabs();
        for(int i = 0; i < m_prefabsInfo.Count; i++)
        {
            ContentLayoutInfo contentLayoutInfo = m_prefabsInfo[i];
            NewObjectWindowLayout child = Instantiate(m_prefab, m_itemsContainer);
            child.gameObject.SetActive(true);
            // The provider is passed on as an Actor, so a provider that is not an Actor reaches
            // Setup as null.
            child.Setup(contentLayoutInfo, m_actor as Actor, i, objectEditor);
            m_items.Add(child);
        }

        return true;
    }

    public override bool ShouldCloseWindow()
    {
        // Whether the window closes is left entirely to the header's TryClose result.
        return m_windowHeader.TryClose();
    }

    public override void WindowWillBeClosed()
    {
        UnsubscribeFromUpdate();
        CheckPointStaff checkpoint = m_actor as CheckPointStaff; // it is to work with old check point. it is not universal
        if (checkpoint != null)
        {
            checkpoint.DestroyedInfo -= CloseWindow;
        }

        m_windowHeader.Hide();

        foreach (NewObjectWindowLayout item in m_items)
        {
            Destroy(item.gameObject);
        }

        // Clearing the list after destroying the rows keeps later subscribe and status loops from
        // touching destroyed objects.
        m_items.Clear();

        DependencyResolver.Get<UIController>().HideToolTip();
    }

    public override void WindowStatusChanged(bool isActive)
    {
        foreach (NewObjectWindowLayout item in m_items)
        {
            item.ParentWindowActiveStatusChanged(isActive);
        }
    }
}
