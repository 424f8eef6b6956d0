/*
 * Shows services as a fixed row of images, each with a badge image and a tooltip. Setup assigns
 * services to image slots in list order, hides surplus slots, and records each service's image,
 * badge and tooltip in a dictionary; it acts only while that dictionary is empty.
 * ShowAcceptanceInfo works by slot index and reads acceptance.serviceStates at the same positions.
 * ShowSelectedServices works through the dictionary instead.
 */
using UI;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class ServiceListView : MonoBehaviour
{
    #region Serialized Fields

    [SerializeField]
    private Image[] m_serviceImages;
    [SerializeField]
    private Image[] m_serviceBadges;
    [SerializeField]
    private ToolTipDescription[] m_serviceDescriptions;
    [SerializeField]
    private EnumValuesSpriteListObject m_serviceIcons;
    [SerializeField]
    private EnumValuesSpriteListObject m_serviceIconsDisabled;
    [SerializeField]
    private Color m_normalColor = Color.white;
    [SerializeField]
    private Color m_transparentColor = new Color(1, 1, 1, 0.4f);

    #endregion

    #region Private Fields

    private Dictionary<CombinedServiceType, Item> m_serviceDict = new Dictionary<CombinedServiceType, Item>();

    #endregion

    private void Awake()
    {
        // Tooltip components are added to the images at runtime only when none were assigned.
        // Setup also creates them when the assigned array is empty.
        if (m_serviceDescriptions == null)
        {
            CreateDescriptions();
        }
    }

    private void CreateDescriptions()
    {
        m_serviceDescriptions = new ToolTipDescription[m_serviceImages.Length];

        for (int i = 0; i < m_serviceImages.Length; i++)
        {
            ToolTipDescription description = m_serviceImages[i].gameObject.AddComponent<ToolTipDescription>();
            m_serviceDescriptions[i] = description;
        }
    }

    public void Setup(List<CombinedServiceType> allServices)
    {
        if (m_serviceDescriptions == null || m_serviceDescriptions.Length == 0)
        {
            CreateDescriptions();
        }

        // A second Setup call keeps the first assignment. Running the loop again would call
        // Dictionary.Add with a key already present, which throws.
        if (m_serviceDict.Count == 0)
        {
            for (int i = 0; i < m_serviceImages.Length; i++)
            {
                if (i < allServices.Count)
                {
                    CombinedServiceType service = allServices[i];
                    Image image = m_serviceImages[i];
                    ToolTipDescription description = m_serviceDescriptions[i];

                    // The badge is taken from the same position, so m_serviceBadges needs at least
                    // as many entries as there are assigned slots.
                    m_serviceDict.Add(service, new Item
                    {
                        image = image,
                        badge = m_serviceBadges[i],
                        description = description,
                    });

                    image.sprite = m_serviceIcons.GetSpriteForEnumValue((int)service);
                    description.title = service.GetUIString();
                }
                else
                {
                    m_serviceImages[i].gameObject.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Expects one serviceStates entry per image slot, in slot order. If the ramp can accept right
    /// now, available services show their icon, opaque when requested and faded when not, while
    /// unavailable ones and all badges are hidden. Otherwise tooltips get the available or
    /// not-available suffix, and a service that is requested but unavailable shows its disabled
    /// icon and its badge.
    /// </summary>
    public void ShowAcceptanceInfo(AcceptanceInfo acceptance)
    {
        if (acceptance.canAcceptRightNow)
        {
            for (int i = 0; i < m_serviceImages.Length; i++)
            {
                Image serviceImage = m_serviceImages[i];
                Image badgeImage = m_serviceBadges[i];
                AcceptanceInfo.ServiceInfo serviceInfo = acceptance.serviceStates[i];

                m_serviceDescriptions[i].title = serviceInfo.service.GetUIString();

                if (serviceInfo.available)
                {
                    serviceImage.sprite = m_serviceIcons.GetSpriteForEnumValue((int)serviceInfo.service);
                    serviceImage.color = serviceInfo.requested ? m_normalColor : m_transparentColor;
                    serviceImage.gameObject.SetActive(true);
                    badgeImage.gameObject.SetActive(false);
                }
                else
                {
                    serviceImage.gameObject.SetActive(false);
                    badgeImage.gameObject.SetActive(false);
                }
            }
        }
        else
        {
            for (int i = 0; i < m_serviceImages.Length; i++)
            {
                Image serviceImage = m_serviceImages[i];
                Image badgeImage = m_serviceBadges[i];
                AcceptanceInfo.ServiceInfo serviceInfo = acceptance.serviceStates[i];

                if (serviceInfo.available)
                {
                    m_serviceDescriptions[i].title = serviceInfo.service.GetUIString() + LocalizationManager.GetLocalized("SERVICE_LIST_IS_AVAILABLE_STRING");
                    serviceImage.sprite = m_serviceIcons.GetSpriteForEnumValue((int)serviceInfo.service);
                    serviceImage.color = serviceInfo.requested ? m_normalColor : m_transparentColor;
                    serviceImage.gameObject.SetActive(true);
                    badgeImage.gameObject.SetActive(false);
                }
                else if (!serviceInfo.available && serviceInfo.requested)
                {
                    m_serviceDescriptions[i].title = serviceInfo.service.GetUIString() + LocalizationManager.GetLocalized("SERVICE_LIST_IS_NOT_AVAILABLE_FOR_THE_RAMP_YOU_HAVE_TO_BUILD_A_FACILITY_BUILDING_AND_CONNECT_IT_TO_THE_RAMP_STRING");
                    serviceImage.sprite = m_serviceIconsDisabled.GetSpriteForEnumValue((int)serviceInfo.service);
                    serviceImage.color = m_normalColor;
                    serviceImage.gameObject.SetActive(true);
                    badgeImage.gameObject.SetActive(true);
                }
                else
                {
                    serviceImage.gameObject.SetActive(false);
                    badgeImage.gameObject.SetActive(false);
                }
            }
        }
    }

    /// <summary>
    /// Only services assigned in Setup are touched. Selected services turn opaque and the rest fade
    /// to 0.4 alpha by default, while every badge is hidden and every tooltip is reset to the plain
    /// name.
    /// </summary>
    public void ShowSelectedServices(List<CombinedServiceType> selectedServices)
    {
        foreach (var pair in m_serviceDict)
        {
            Image serviceImage = pair.Value.image;
            Image badgeImage = pair.Value.badge;
            ToolTipDescription description = pair.Value.description;
            CombinedServiceType service = pair.Key;

            if (description != null)
            {
                description.title = service.GetUIString();
            }

            if (badgeImage != null)
            {
                badgeImage.gameObject.SetActive(false);
            }

            if (selectedServices.Contains(service))
            {
                serviceImage.color = m_normalColor;
            }
            else
            {
                serviceImage.color = m_transparentColor;
            }
        }
    }

    /// <summary>
    /// Holds the image, badge and tooltip recorded for one service in Setup.
    /// </summary>
    public class Item
    {
        public Image image;
        public Image badge;
        public ToolTipDescription description;
    }
}
