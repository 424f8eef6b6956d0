/*
 * Shows one vehicle type as a selectable row in a shop scroll list, with its name, a container
 * sprite and a size indicator based on the space it occupies. Setup binds the settings and row
 * index, and clicking passes this item and its index to itemClicked. The selected setter changes
 * the row background: unselected rows show it only on even indices, and a selected row always
 * shows it in a brighter color.
 */
using System;
using System.Collections.Generic;
using Settings;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

public class VehiclesShopItem : MonoBehaviour, SmartSelectableScrollList<VehiclesShopItem>.ISelectableItem, IScrollItem
{
    [SerializeField]
    private List<Sprite> m_vehicleContainerSprites;

    [SerializeField]
    private TextMeshProUGUI m_vehicleName;
    [SerializeField]
    private Image m_vehicleIconContainer;
    [SerializeField]
    private Image m_vehicleIcon;
    [SerializeField]
    private Transform m_vehicleSize;
    [SerializeField]
    private RectTransform m_backgroundImage;

    public StaffSettings airfieldStaffSettings { get; private set; }
    public int index { get; private set; }

    public Action<VehiclesShopItem, int> itemClicked { get; set; }

    private bool m_selected;
    public bool selected
    {
        get
        {
            return m_selected;
        }
        set
        {
            m_selected = value;

            // Unselected rows alternate: even indices show the background and odd indices hide it.
            bool effectiveShow = index % 2 == 0;

            var primaryColor = new Color(0.07f, 0.4f, 0.56f, 1.0f);
            
            var backgroundOffset = m_backgroundImage.offsetMin;
            
            if (m_selected)
            {
                // Selected rows get a zero left offset; deselecting keeps whatever offset is
                // currently set.
                backgroundOffset.x = 0;
                primaryColor = new Color(0.17f, 0.55f, 0.73f, 1.0f);
                effectiveShow = true;
            }
            
            m_backgroundImage.GetComponent<Image>().color = primaryColor;
            m_backgroundImage.offsetMin = backgroundOffset;
            m_backgroundImage.gameObject.SetActive(effectiveShow);
        }
    }

    public void Setup(StaffSettings airfieldStaffSettings, int index)
    {
        this.airfieldStaffSettings = airfieldStaffSettings;
        this.index = index;
        m_vehicleName.text = airfieldStaffSettings.name;
        
        var occupied = airfieldStaffSettings.spaceOccupied;
        // spaceOccupied is a 1-based index into the sprite list, so it must be at least 1 and no
        // more than the list's length.
        m_vehicleIconContainer.sprite = m_vehicleContainerSprites[occupied - 1];
        m_vehicleIconContainer.SetNativeSize();
        m_vehicleIcon.sprite = SpriteCache.GetSprite(airfieldStaffSettings.smallIconFileName);

        // Turns on the first spaceOccupied of three indicator children; for example, 2 turns on
        // children 0 and 1. The container needs at least three children.
        for (int i = 0; i < 3; i++)
            m_vehicleSize.GetChild(i).gameObject.SetActive(i <= occupied - 1);
        
        // Sets the initial alternating background directly, without going through the selected
        // setter.
        m_backgroundImage.gameObject.SetActive(index % 2 == 0);
    }

    public void ItemClicked()
    {
        itemClicked?.Invoke(this, index);
    }

    public void WillBeHidden()
    {
    }
}
