/*
 * Drives one selectable top-panel item. SetItemInfo stores its index, controller and item data,
 * sets the icon and flashes a highlight for new items. UpdatePrice then fills in the price,
 * tooltip title and info-panel data, and colours and enables the button according to
 * affordability. Clicks report this button and its index through itemClicked, and selected maps to
 * pushed, which swaps in the pushed sprite. The tooltip appear and disappear callbacks show and
 * hide the controller's object info panel, and Update reopens that panel while the pointer stays
 * over the item.
 */
using DG.Tweening;
using System;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

public class TopPanelButton : MonoBehaviour, IPushButton, SmartSelectableScrollList<TopPanelButton>.ISelectableItem, IScrollItem
{
    [SerializeField]
    private TMP_Text m_priceLabel;

    [SerializeField]
    private Image m_icon;

    [SerializeField]
    private Button m_button;

    [SerializeField]
    private Image m_highlightImage;

    [SerializeField]
    private UI.ToolTipDescription m_toolTip;

    [SerializeField]
    private Color m_enableColorPrice = Color.green;
    [SerializeField]
    private Color m_enableColorIcon = Color.green;
    [SerializeField]
    private Color m_disableColorPrice = Color.red;
    [SerializeField]
    private Color m_disableColorIcon = Color.red;

    private UIController m_uiController;

    public UIController.TopPanelItemInfo itemInfo { get; private set; }

    private void Awake()
    {
        m_button.onClick.AddListener(ButtonPressed);
        m_toolTip.willAppearDelegate += WillAppearDelegate;
        m_toolTip.willDisappearDelegate += WillDisappearDelegate;
    }

    private void OnDestroy()
    {
        m_toolTip.willAppearDelegate -= WillAppearDelegate;
        m_toolTip.willDisappearDelegate -= WillDisappearDelegate;
    }

    /// <summary>
    /// Set only by UpdatePrice when prices are defined, and passed to the info panel on hover.
    /// </summary>
    private ObjectInfoPanelData m_objectInfoPanelData;
    private bool m_isPointing;

    private void Update()
    {
        // If the panel was hidden while the pointer is still over this item, it is shown again on
        // the next frame.
        if (m_isPointing && m_uiController.IsObjectPanelHidden())
        {
            m_uiController.ShowObjectInfoPanel(m_objectInfoPanelData);
        }
    }

    private void WillAppearDelegate(ToolTipDescription obj)
    {
        m_isPointing = true;

        m_uiController.ShowObjectInfoPanel(m_objectInfoPanelData);
    }

    private void WillDisappearDelegate(ToolTipDescription obj)
    {
        m_isPointing = false;

        m_uiController.HideObjectInfoPanel();
    }


    private void ButtonPressed()
    {
        itemClicked(this, index);
    }

    /// <summary>
    /// Supplies the controller and item data that UpdatePrice, the hover callbacks and the pushed
    /// setter read, so it has to come first. The override sprite is set again here because it
    /// depends on the new item's pushed sprite.
    /// </summary>
    public void SetItemInfo(int index, UIController uiController, UIController.TopPanelItemInfo val)
    {
        this.index = index;

        m_uiController = uiController;

        itemInfo = val;
        m_icon.sprite = itemInfo.defaultSprite;

        if (pushed)
        {
            m_icon.overrideSprite = itemInfo.pushedSprite;
        }
        else
        {
            m_icon.overrideSprite = null;
        }

        if (itemInfo.justAppeared)
        {
            SetupHighlightEffectForImage(m_highlightImage);
        }

        UpdatePrice();
    }

    public void UpdatePrice()
    {
        // Any exception is caught and logged, which leaves the label, tooltip and colours as they
        // were.
        try
        {
            if (itemInfo.pricesDefined)
            {
                m_priceLabel.text = StringFormatHelper.ConvertToMoneyFormat(itemInfo.purchasePrice);

                m_toolTip.title = itemInfo.toolTipDescription;
                m_objectInfoPanelData = itemInfo.objectInfoPanelData;

                var canBuy = DrateLix.Utilities.DependencyResolver.Get<FinanceManager>().CanBuyItemWithCost(itemInfo.purchasePrice);

                m_icon.color = canBuy ? m_enableColorIcon : m_disableColorIcon;
                // Disabling the Button component stops its onClick, so the player can't click an
                // item they can't afford.
                m_button.enabled = canBuy;

                m_priceLabel.color = canBuy ? m_enableColorPrice : m_disableColorPrice;
            }
        }
        catch (System.Exception)
        {
            Debug.LogError("Something went wrong in TopPanelButton.UpdatePrice");
        }
    }

    /// <summary>
    /// On a UI Image, overrideSprite takes precedence over sprite, so null falls back to the
    /// default sprite set in SetItemInfo.
    /// </summary>
    public bool pushed
    {
        get
        {
            return m_pushed;
        }
        set
        {
            m_pushed = value;

            if (m_pushed)
            {
                m_icon.overrideSprite = itemInfo.pushedSprite;
            }
            else
            {
                m_icon.overrideSprite = null;
            }
        }
    }

    private bool m_pushed;

    public Action<TopPanelButton, int> itemClicked { get; set; }
    public int index { get; set; }
    /// <summary>
    /// For the scroll list, the selection state is simply the pushed state.
    /// </summary>
    public bool selected
    {
        get
        {
            return pushed;
        }
        set
        {
            pushed = value;
        }
    }

    /// <summary>
    /// Reapplies the sprite that matches the pushed state whenever the application gains or loses
    /// focus.
    /// </summary>
    private void OnApplicationFocus(bool focus)
    {
        if (m_pushed)
        {
            m_icon.overrideSprite = itemInfo.pushedSprite;
        }
        else
        {
            m_icon.overrideSprite = null;
        }
    }

    #region Tooltip implementation

    public void OnPointerEnter(PointerEventData eventData)
    {
    }

    public void OnPointerExit(PointerEventData eventData)
    {

    }

    #endregion

    /// <summary>
    /// Shows the image and tweens its colour toward a partly transparent white over 0.65 s. The
    /// tween runs as 10 yoyo passes, about 6.5 s in all, and then hides the image again.
    /// </summary>
    private void SetupHighlightEffectForImage(Image image)
    {
        image.gameObject.SetActive(true);

        image
            .DOColor(new Color(1f, 1f, 1f, 0.50980395f), 0.65f)
            .SetEase(Ease.Linear)
            .SetLoops(10, LoopType.Yoyo)
            .OnComplete(() => { image.gameObject.SetActive(false); });
    }

    public void WillBeHidden()
    {
    }
}
