/*
 * Shows one reward's icon and text and, while the pointer is over it, the shared object info panel
 * for that reward. ShowReward must run first: hovering does nothing until it has set the
 * controller and the panel data.
 */
using DrateLix;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class RewardItemView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {

    [SerializeField] Image m_icon;
    [SerializeField] TMPro.TMP_Text m_description;

    ObjectInfoPanelData     m_objectInfoPanelData;
    UIController            m_uiController;

    /// <summary>
    /// True only while this view has the panel open, so exit and disable hide only a panel this
    /// view showed.
    /// </summary>
    bool                    m_shown;

    public void ShowReward(Reward reward)
    {
        m_icon.sprite           = SpriteCache.GetSprite(reward.iconName);
        m_description.text      = reward.text;

        m_uiController          = DependencyResolver.Get<UIController>(true);
        m_objectInfoPanelData   = ObjectInfoPanelDataCreator.CreateRewardData(reward);
    }

    public void OnPointerEnter(PointerEventData eventData) {
        if (gameObject.activeInHierarchy && m_uiController != null && m_objectInfoPanelData != null)
        {
            m_uiController.ShowObjectInfoPanel(m_objectInfoPanelData);
            m_shown = true;
        }
    }

    public void OnPointerExit(PointerEventData eventData) {
        if (m_shown)
        {
            m_shown = false;
            m_uiController.HideObjectInfoPanel(true);
        }
    }
    /// <summary>
    /// Hides the panel this view opened, so it does not stay up after the view is disabled while
    /// hovered.
    /// </summary>
    void OnDisable()
    {
        if (m_shown)
        {
            m_shown = false;
            m_uiController.HideObjectInfoPanel(true);
        }
    }
}
