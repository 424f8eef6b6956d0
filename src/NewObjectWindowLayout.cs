/*
 * Builds the body of a facility window from a list of content layout prefab paths. Setup resolves
 * the facility, fills the header, then for each path adds a separator, a titled item and the
 * loaded panel. It keeps the created panels so that activation, subscribe and unsubscribe calls
 * can be forwarded to all of them, always together with the linking panel.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DependencyResolver = DrateLix.Utilities.DependencyResolver;

//Class that controls window layout. Instantiates layout prefabs and calls FacilityWindow.IFacilityInfoPanel.ShowInfoForActor method to adjust content
public class NewObjectWindowLayout : MonoBehaviour
{
    [SerializeField]
    private RectTransform m_layoutsContainer;
    [SerializeField]
    private RectTransform m_separationLinePrefab;

    [SerializeField]
    private ObjectIconPanel m_objectIconPanel;
    [SerializeField]
    private FacilityLinkingPanel m_facilityLinkingPanel;
    [SerializeField]
    private NewObjectWindowLayoutItem m_layoutItemPrefab;

    [SerializeField]
    private TMP_Text m_headerTitle;
    [SerializeField]
    private Image m_headerServiceIcon;
    [SerializeField]
    private EnumValuesSpriteListObject m_serviceIcons;
    [SerializeField]
    private Transform m_headerContainer;
    
    /// <summary>
    /// Filled only by Setup; every forwarding method below walks this list, so a panel left out
    /// here gets no update or visibility notifications.
    /// </summary>
    private List<FacilityWindow.IFacilityInfoPanel> m_layouts = new List<FacilityWindow.IFacilityInfoPanel>();

    private FacilityWithSlots m_facility;

    public void Setup(FacilityWindow.ContentLayoutInfo info, Actor actor, int facilityIndex, ObjectEditor objectEditor)
    {
        m_facility = FacilitiesManager.GetFacility(actor, facilityIndex);

        // With no facility, nothing is built and m_layouts stays empty, so the later forwarding
        // calls reach only the linking and icon panels.
        if(m_facility == null)
        {
            return;
        }
            
        
        m_headerTitle.text = LocalizationManager.GetLocalized(m_facility.name);
        
        if(m_facility.jobDescriptionProvider.jobTypes.Count > 0)
        {
            m_headerServiceIcon.gameObject.SetActive(true);
            // The icon is chosen from the first job type alone, mapped to its combined service
            // type and used as an integer sprite key.
            m_headerServiceIcon.sprite = m_serviceIcons.GetSpriteForEnumValue(
                (int)ServicesManager.GetCombinedType(m_facility.jobDescriptionProvider.jobTypes[0]));
        }
        else
        {
            m_headerServiceIcon.gameObject.SetActive(false);
        }
        
        // A blank localized title hides the whole header, including the service icon.
        m_headerContainer.gameObject.SetActive(!string.IsNullOrWhiteSpace(m_headerTitle.text));
        
        m_objectIconPanel.InitAndSubscribe(objectEditor);
        
        // The template is switched off so it is not shown itself; each clone is switched back on
        // right after it is instantiated.
        m_layoutItemPrefab.gameObject.SetActive(false);

        foreach (var contentLayout in info.layoutPrefabs)
        {
            //separator must be added before the instantiate calls
            Instantiate(m_separationLinePrefab, m_layoutsContainer);
            
            var layoutItem = Instantiate(m_layoutItemPrefab, m_layoutsContainer);
            layoutItem.gameObject.SetActive(true);
            
            var panel = GetContentLayout(contentLayout,layoutItem.transform);
            layoutItem.Setup(panel);
            panel.ShowInfoForActor(actor, facilityIndex);
            // This runs once per layout with the same facility, so the linking panel is refreshed
            // repeatedly rather than once.
            m_facilityLinkingPanel.ShowInfoForFacility(m_facility);
            m_layouts.Add(panel);
        }
    }
    
    private FacilityWindow.IFacilityInfoPanel GetContentLayout(string contentLayoutPrefabPath, Transform parent)
    {
        // An empty path, a missing resource or a prefab without an IFacilityInfoPanel component
        // all give null.
        if (contentLayoutPrefabPath != string.Empty)
        {
            var prefab = ResourceLoader.Load<GameObject>(Global.ObjectContentLayouts + contentLayoutPrefabPath);
            if (prefab == null)
            {
                Debug.LogError("Content layout not found at path - " + Global.ObjectContentLayouts + contentLayoutPrefabPath);
                return null;
            }

            var instance = Instantiate(prefab, parent);
            // Resets the offset so the content sits at the origin of its item instead of keeping
            // the prefab's saved position.
            instance.transform.localPosition = Vector3.zero;
            return instance.GetComponent<FacilityWindow.IFacilityInfoPanel>();
        }

        return null;
    }

    public void ParentWindowActiveStatusChanged(bool active)
    {
        m_facilityLinkingPanel.ParentWindowActiveStatusChanged(active);
        foreach (var panel in m_layouts)
        {
            panel.ParentWindowActiveStatusChanged(active);
        }
    }

    public void SubscribeForUpdate()
    {
        m_facilityLinkingPanel.SubscribeForUpdate();
        
        foreach (var panel in m_layouts)
        {
            panel.SubscribeForUpdate();
        }
    }

    public void UnsubscribeFromUpdate()
    {
        m_facilityLinkingPanel.UnsubscribeFromUpdate();
        // Paired with InitAndSubscribe in Setup; only the unsubscribe path tears down the icon
        // panel.
        m_objectIconPanel.ClearAndUnsubscribe();
        
        foreach (var panel in m_layouts)
        {
            panel.UnsubscribeFromUpdate();
        }
    }
    
}
