/*
 * Draws one row of the passenger needs list: the need name and icon, an importance badge,
 * high-quality decorations and a fill bar for the need level. ShowDemand drives all of it from a
 * need and its settings.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

#pragma warning disable 0649

public class PaxDemandView: MonoBehaviour, IScrollItem {
    [SerializeField] Image m_icon;
    [SerializeField] TMP_Text m_name;
    [SerializeField] RectTransform[] m_highQualityObjects;
    [SerializeField] float m_qualityThreshold = 0.5f;

    [SerializeField] Image m_demandLevel;
    [SerializeField] Image m_importanceIcon;
    [SerializeField] TMP_Text m_importanceText;
    public int demandLevel = 0;

    [SerializeField] SpriteListObject m_needIcons;
    [SerializeField] SpriteListObject m_importanceList; 

    public void ShowDemand(PassengerNeed need, PassengerNeedSettings settings) {
        m_name.text = need.type.ToString();
        // The icon is looked up by the name of the need type. If there is no match, the icon is
        // hidden and a warning is logged.
        var sprite = m_needIcons.GetSpriteForName(need.type.ToString());
        if (sprite != null) {
            m_icon.sprite = sprite;
            m_icon.enabled = true;
        } else {
            Debug.LogWarning("no image for need" + need.type.ToString());
            m_icon.enabled = false;
        }

        ShowLevelOfImportance(settings.sensitivity);
        ShowLevelOfQuality(settings.qualitySensitivity);
        SetDemandLevel(Mathf.RoundToInt(need.value));
    }

    /// <summary>
    /// Sensitivity picks a badge from the importance list, highest tier first. A value of 5 or more
    /// uses item 2, 3 up to 5 uses item 1, and 2 up to 3 uses item 0; below 2, both badge and text
    /// are hidden. For example, 4.5 gives item 1. The list needs at least three items.
    /// </summary>
    void ShowLevelOfImportance(float sensitivity) {
        if (sensitivity >= 5) {
            m_importanceText.gameObject.SetActive(true);
            m_importanceIcon.gameObject.SetActive(true);
            m_importanceText.text = m_importanceList.m_items[2].name;
            m_importanceIcon.sprite = m_importanceList.m_items[2].sprite;
        } else if (sensitivity >= 3) {
                    m_importanceText.gameObject.SetActive(true);
            m_importanceIcon.gameObject.SetActive(true);
            m_importanceText.text = m_importanceList.m_items[1].name;
            m_importanceIcon.sprite = m_importanceList.m_items[1].sprite;
        } else if (sensitivity >= 2) {
                    m_importanceText.gameObject.SetActive(true);
            m_importanceIcon.gameObject.SetActive(true);
            m_importanceText.text = m_importanceList.m_items[0].name;
            m_importanceIcon.sprite = m_importanceList.m_items[0].sprite;
        } else {
            m_importanceText.gameObject.SetActive(false);
            m_importanceIcon.gameObject.SetActive(false);
        }
    }    


    void ShowLevelOfQuality(float quality) {
        // The comparison is strictly above the threshold, so a quality equal to it (0.5 by
        // default) does not count as high.
        var isHighQuality = quality > m_qualityThreshold;
        foreach (var rect in m_highQualityObjects) {
            rect.gameObject.SetActive(isHighQuality);
        }
    }

    /// <summary>
    /// The level is read on a scale of ten: a level of 7 fills 0.7 of the bar.
    /// </summary>
    public void SetDemandLevel(int v) {
        m_demandLevel.fillAmount = v / 10.0f;
    }

    public void WillBeHidden() {

    }
}
