/*
 * Displays an ObjectInfoPanelData using fixed pools of service rows and group views that are
 * created once in Awake. UpdateView fills as many pooled entries as the data provides and
 * deactivates the rest. The panel is hidden by moving it off-screen rather than by deactivating
 * it, and Start records the laid-out position that Show restores. Show hides the panel when the
 * data is null, has no groups, or throws while being applied.
 */
using System;
using Classes.Game.UI.InfoPanel;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ObjectInfoPanel : MonoBehaviour
{
    /// <summary>
    /// The pool size caps what can be shown: at most eight services and eight groups appear, and
    /// any further entries are ignored.
    /// </summary>
    [NonSerialized] private ObjectInfoPanelServiceItem[] m_cachedServiceItems = new ObjectInfoPanelServiceItem[8];
    [SerializeField] private TMP_Text title;
    [SerializeField] private Image image;
    [SerializeField] private TMP_Text longDescription;
    [SerializeField] private TMP_Text year;
    [SerializeField] private Transform serviceContainer;
    [SerializeField] private ObjectInfoPanelServiceItem serviceItemPrefab;
    [SerializeField] private Transform groupsContainer;
    [SerializeField] private ObjectInfoPanelGroup m_infoPanelGroupPrefab;
    [NonSerialized] private ObjectInfoPanelGroup[] m_cachedGroups = new ObjectInfoPanelGroup[8];

    private Vector3 m_initialPosition;
    private RectTransform m_rectTransform;
    public bool isHidden;

    public bool IsOverUI( Vector3 position )
    {
        return m_rectTransform.GetWorldRect().Contains(position);
    }

    private void Awake()
    {
        m_rectTransform = GetComponent<RectTransform>();
        InitializeCache();
    }

    private void Start()
    {
        // Runs after Awake and before Hide moves the panel, so the recorded position is the real
        // on-screen one.
        m_initialPosition = m_rectTransform.anchoredPosition;
        Hide();
    }

    private void InitializeCache()
    {
        for ( int index = 0; index < m_cachedServiceItems.Length; index++ )
        {
            m_cachedServiceItems[ index ] = Instantiate( serviceItemPrefab, serviceContainer );
        }

        for ( int index = 0; index < m_cachedGroups.Length; index++ )
        {
            m_cachedGroups[ index ] = Instantiate( m_infoPanelGroupPrefab, groupsContainer );
        }
    }

    private void UpdateView( ObjectInfoPanelData data )
    {
        title.text = data.title;
        image.sprite = data.sprite;
        longDescription.text = data.longDescription;
        year.text = data.year;
        for ( int serviceIndex = 0; serviceIndex < m_cachedServiceItems.Length; serviceIndex++ )
        {
            // A slot is shown only when its index is inside the list and its entry is non-null;
            // with 3 services, slots 0 to 2 are filled and slots 3 to 7 are deactivated.
            if ( data.services.Count > serviceIndex && data.services?[serviceIndex] != null)
            {
                // Checking activeSelf first avoids calling SetActive when the state would not
                // change.
                if ( !m_cachedServiceItems[serviceIndex].gameObject.activeSelf )
                {
                    m_cachedServiceItems[ serviceIndex ].gameObject.SetActive( true );
                }
                m_cachedServiceItems[ serviceIndex ].UpdateView( data.services[serviceIndex] );
            }
            else
            {
                if ( m_cachedServiceItems[ serviceIndex ].gameObject.activeSelf )
                {
                    m_cachedServiceItems[ serviceIndex ].gameObject.SetActive( false );
                }
            }
        }

        for ( int groupIndex = 0; groupIndex < m_cachedGroups.Length; groupIndex++ )
        {
            // Groups are not checked for null, unlike services.
            if ( data.groups.Count > groupIndex )
            {
                if ( !m_cachedGroups[groupIndex].gameObject.activeSelf )
                {
                    m_cachedGroups[ groupIndex ].gameObject.SetActive( true );
                }

                m_cachedGroups[ groupIndex ].UpdateView( data.groups[groupIndex] );
            }
            else
            {
                if ( m_cachedGroups[ groupIndex ].gameObject.activeSelf )
                {
                    m_cachedGroups[ groupIndex ].gameObject.SetActive( false );
                }
            }
        }
    }



    public void Show( ObjectInfoPanelData data )
    {
        // Having no groups hides the panel even if the data contains services.
        if ( data == null || data.groups.Count == 0)
        {
            Hide();
            return;
        }
        try
        {
            UpdateView( data );
            m_rectTransform.anchoredPosition = m_initialPosition;
            isHidden = false;
        }
        catch ( Exception )
        {
            Hide();
        }
    }

    public void Hide()
    {
        // Moving the panel far along x takes it out of view while keeping its GameObject and
        // children active.
        m_rectTransform.anchoredPosition = new Vector3(100000, 0, 0);
        isHidden = true;
    }
}
