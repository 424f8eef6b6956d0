/*
 * Builds a window that lists the unlocked unit types of a data provider, one UnitWindowItem per
 * entry. Assigning unitsWindow sets the caption and type labels, then rebuilds the list and
 * resizes both the window and its scroll content to fit the rows that were created.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using TMPro;
using DrateLix.Utilities;

public class UnitsWindow : MonoBehaviour
{
    [SerializeField]
    private GameObject m_unitWindowItem;
    [SerializeField]
    private TMP_Text m_headerLabel;
    [SerializeField]
    private TMP_Text m_unitTypeLabel;

    [SerializeField]
    private GameObject m_contentView;

    private UIController.IUnitsWindowDataProvider m_unitsWindow;

    public UIController.IUnitsWindowDataProvider unitsWindow
    {
        get { return m_unitsWindow; }
        set
        {
            m_unitsWindow = value;
            m_headerLabel.text = m_unitsWindow.caption;
            m_unitTypeLabel.text = m_unitsWindow.itemName;
            
            PopulateItems();
        }
    }

    /// <summary>
    /// Rows come from the provider's items, filtered by the LockManager under the provider's
    /// blocker category.
    /// </summary>
    private void PopulateItems()
    {
        // completely empty scroll view's content
        for (int i = 0; i < m_contentView.transform.childCount; i++)
        {
            // Destroy is deferred to the end of the frame, so childCount stays the same during
            // this loop and every old row is reached.
            Destroy(m_contentView.transform.GetChild(i).gameObject);
        }
            
        if (m_contentView.GetComponent<VerticalLayoutGroup>() == null)
        {
            // Added only once; later rebuilds reuse it with the same 5-unit side padding.
            var list = m_contentView.AddComponent<VerticalLayoutGroup>();
            list.padding = new RectOffset(5, 5, 0, 0);
        }

        float elementHeight = 0;

        var lockManager = DependencyResolver.Get<LockManager>();
        int count = 0;
        for (int i = 0; i < m_unitsWindow.items.Count; i++)
        {
            if (lockManager.IsItemAvailable(m_unitsWindow.blockerCategory, m_unitsWindow.items[i].id))
            {
                count++;
                var item = Instantiate(m_unitWindowItem, Vector3.zero, Quaternion.identity, m_contentView.transform);
                
                item.GetComponent<UnitWindowItem>().itemInfo = m_unitsWindow.items[i];
                // calcuate height of container
                elementHeight = (item.transform as RectTransform).sizeDelta.y;
            }
        }
        var rect = (transform as RectTransform).sizeDelta;
        // Fixed 59-unit margin plus all rows; for example, 4 rows of height 40 give 59 + 160 =
        // 219, and no rows give 59.
        rect.y = 59 + count * elementHeight;
            
        (transform as RectTransform).sizeDelta = rect;

        rect = (m_contentView.transform as RectTransform).sizeDelta;
        rect.y = count * elementHeight;

        (m_contentView.transform as RectTransform).sizeDelta = rect;
    }

    public void HideWindow()
    {
        gameObject.SetActive(false);
    }
}
