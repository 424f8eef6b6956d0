/*
 * A selectable list row that shows a garage's name and used/total capacity, and switches sprites,
 * caption colour and a frame to show whether it is selected. Every setter that changes a value
 * rebuilds the caption, and an assigned parking building's figures take precedence over the row's
 * own capacity fields. A click goes through PointerClicked, which lets the optional delegate
 * refuse the toggle, and each selection change that is applied is reported to that delegate.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using DrateLix.Game.Buildings;

public class GarageListItem : MonoBehaviour
{
    [SerializeField]
    private TextMeshProUGUI m_caption;

    [SerializeField]
    private Image m_filler;

    [SerializeField]
    private Image m_selectionFrame;

    [SerializeField]
    private Image m_background;

    [SerializeField]
    private Sprite m_unsellectedFillerImage;

    [SerializeField]
    private Sprite m_unsellectedBackgroundImage;

    /// <summary>
    /// Caption colour while selected; the unselected colour is plain white.
    /// </summary>
    private Color m_selectedColor = new Color(0.58823529f, 0.972549f, 1f, 1f);

    private Color m_unselectedColor = Color.white;

    public interface IGarageListItemDelegate
    {
        bool CanChangeSelectedState(GarageListItem garageListItem, bool newSelectedState);
        void SelectedStateChanged(GarageListItem garageListItem);
    }
    public IGarageListItemDelegate garageListItemDelegate { get; set; }

    private int m_usedCapacity;
    public int usedCapacity
    {
        get { return m_usedCapacity; }
        set
        {
            if (m_usedCapacity == value)
            {
                return;
            }
            m_usedCapacity = value;
            UpdateCaption();
        }
    }

    private int m_capacity;
    public int capacity
    {
        get { return m_capacity; }
        set
        {
            if (m_capacity == value)
            {
                return;
            }
            m_capacity = value;
            UpdateCaption();
        }
    }

    private string m_garageName;
    public string garageName
    {
        get { return m_garageName; }
        set
        {
            if (m_garageName == value)
            {
                return;
            }
            m_garageName = value;
            UpdateCaption();
        }
    }

    private AirfieldVehiclesParking m_garageBuilding;
    /// <summary>
    /// Unlike the other setters there is no equality check, so assigning the same building again
    /// still refreshes the caption.
    /// </summary>
    public AirfieldVehiclesParking garageBuilding
    {
        get { return m_garageBuilding; }
        set
        {
            m_garageBuilding = value;
            UpdateCaption();
        }
    }
    
    /// <summary>
    /// Starts true so that Awake's assignment of false gets past the equality check and applies the
    /// unselected sprites, colour and hidden frame.
    /// </summary>
    private bool m_selected = true;
    public bool selected
    {
        get
        {
            return m_selected;
        }
        set
        {
            if (m_selected == value)
            {
                return;
            }

            m_selected = value;
            if (m_selected)
            {
                // A null override makes each Image fall back to its own assigned sprite, which
                // serves as the selected look.
                m_filler.overrideSprite = null;
                m_background.overrideSprite = null;
                m_caption.color = m_selectedColor;
            }
            else
            {
                m_filler.overrideSprite = m_unsellectedFillerImage;
                m_background.overrideSprite = m_unsellectedBackgroundImage;
                m_caption.color = m_unselectedColor;
            }
            m_selectionFrame.enabled = m_selected;

            // The delegate is told only after the visuals have been updated, and only if one is
            // set.
            if (garageListItemDelegate != null)
                garageListItemDelegate.SelectedStateChanged(this);
        }
    }

        private void Awake()
        {
            selected = false;
    }

    private void UpdateCaption()
    {
        int currentUsedCapacity = usedCapacity;
        int currentCapacity = capacity;

        if (garageBuilding != null)
        {
            // The building's numbers replace the row's own fields, so fields of 0/0 with a
            // building holding 3 of 5 give the caption "name\n3/5".
            currentUsedCapacity = garageBuilding.usedCapacity;
            currentCapacity = garageBuilding.capacity;
        }

        m_caption.text = m_garageName + "\n" + currentUsedCapacity.ToString() + "/" + currentCapacity.ToString();
    }

    public void PointerClicked()
    {
        bool newSelected = !selected;
        // With a delegate present, a false answer leaves the selection and visuals untouched; with
        // none, every click toggles.
        if (garageListItemDelegate != null && !garageListItemDelegate.CanChangeSelectedState(this, newSelected))
        {
            return;
        }
        selected = newSelected;
    }
}
