/*
 * Shows the details of one clicked passenger and keeps them current while the window is open.
 * ShowInfoFor moves listener registration to the new passenger, then fills in the name, a needs
 * list, a contentment icon and percentage, the ticket-state slider and two boarding passes. The
 * Passenger.IListener callbacks later refresh single parts. The needs list is a SmartScrollList
 * built in Awake, which pulls its rows through DemandDataProvider from the passenger's
 * visibleNeeds. OnClose and WindowWillBeClosed both unregister and clear the passenger, so m_pax
 * must be set when either runs.
 */
using System;
using DrateLix.Utilities;
using DrateLix.Game;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

#pragma warning disable 0649

public class PassengerWindow : Window, IObjectInfoWindow, Passenger.IListener {
    [SerializeField] BoardingPassView m_leftBoardingPass;
    [SerializeField] BoardingPassView m_rightBoardingPass;
    [SerializeField] TMPro.TMP_Text m_name;

    [SerializeField] Image m_paxContentIcon;
    [SerializeField] TMPro.TMP_Text m_paxContentText;

    [SerializeField] RectTransform m_needAndLogPanel;


    [SerializeField] Button m_logsButton;
    [SerializeField] Button m_needsButton;

    [SerializeField] RectTransform m_logsPanel;
    [SerializeField] RectTransform m_needsPanel;


    [SerializeField] CanvasGroup m_shadowRight;
    [SerializeField] CanvasGroup m_shadowLeft;

    [SerializeField] ScrollRect m_needScroll;
    [SerializeField] ScrollRect m_logScroll;


    [SerializeField] PaxDemandView m_needsPrefab;
    [SerializeField] PaxLogEntryView m_logsPrefab;

    [SerializeField] SpriteListObject m_contentSprites;

    SmartScrollList<PaxDemandView> m_needScrollHelper;

    void Awake() {
        m_needScrollHelper = new SmartScrollList<PaxDemandView>(m_needScroll, m_needsPrefab, DemandDataProvider, SmartScrollList<PaxDemandView>.Setup.Vertical);
    }

    /// <summary>
    /// The row index maps straight into visibleNeeds, whose count UpdateNeeds gave to the list. The
    /// need type also keys the passenger's demand settings.
    /// </summary>
    void DemandDataProvider(int index, PaxDemandView t) {
        var demand = m_pax.entity.visibleNeeds[index];
        var demandSettings = m_pax.settings.demands[demand.type];
        t.ShowDemand(demand, demandSettings);
    }

    Passenger m_pax;

    public bool isClosed {
        get { return !gameObject.activeSelf; }
    }

    public void OnClose(bool force = false) {
        m_pax.RemoveListener(this);
        m_pax = null;
    }

    public bool IsShowingInfoFor(IClickableObject obj) {
        // True only for the same passenger while m_pax itself tests as true, so with no passenger
        // bound the result is false.
        return obj as Passenger == m_pax && m_pax;
    }

    public bool ShowInfoFor(IClickableObject obj) {
        // The previous passenger is unregistered first so its events stop updating this window.
        if (m_pax != null) {
            m_pax.RemoveListener(this);
        }
        m_pax = obj as Passenger;

        m_name.text = m_pax.name;
        m_pax.AddListener(this);
        UpdateNeeds(m_pax);
        UpdateState(m_pax.hasTicket);
        SetContent(m_pax.paxContent);

        m_leftBoardingPass.SetupPassenger(m_pax);
        m_rightBoardingPass.SetupPassenger(m_pax);

        // Selecting the needs tab last also refreshes the needs list once more.
        OnShowNeeds();
        return true;
    }

    /// <summary>
    /// A passenger with a ticket slides the panel to the left end (pos 0); one without a ticket
    /// slides it to the right end (pos 1).
    /// </summary>
    void UpdateState(bool hasTicket) {
        if (hasTicket) {
            SwitchToLeft();
        } else {
            SwitchToRight();
        }
    }

    void UpdateNeeds(Passenger pax, bool fullUpdate = true) {
        // The count always comes from m_pax. Every caller here uses fullUpdate true, which resets
        // the count and the scroll position before the visible rows are redrawn.
        UpdateScrollHelper(m_needScrollHelper, m_pax.entity.visibleNeeds.Count, fullUpdate);
    }

    void UpdateScrollHelper<T>(SmartScrollList<T> scrollHelper, int count, bool fullUpdate) where T : MonoBehaviour, IScrollItem{
        if (fullUpdate) {
            scrollHelper.SetCount(count);
            scrollHelper.ResetScroll();
        }
        scrollHelper.UpdateVisibleItems();
    }

    void SwitchToRight() {
        SetSwitcher(1f);
    }

    void SwitchToLeft() {
        SetSwitcher(0f);
    }

    /// <summary>
    /// pos picks an end. For example, with parent width 800 and panel width 1000, x is
    /// (800-1000)*(0-0.5)=100 at pos 0 and -100 at pos 1. The shadow alphas follow: the left alpha
    /// equals pos and the right alpha is its complement.
    /// </summary>
    void SetSwitcher(float pos) {
        var parentSize = (m_needAndLogPanel.parent as RectTransform).sizeDelta.x;
        var mySize = m_needAndLogPanel.sizeDelta.x;
        m_needAndLogPanel.localPosition = new Vector3((parentSize - mySize) * (pos - 0.5f), m_needAndLogPanel.localPosition.y, 0);
        m_shadowLeft.alpha = pos;
        m_shadowRight.alpha = 1f - pos;
    }

    void SetContent(float paxContent) {


        // Example with 5 sprites: content 0.42 gives index 2 and the text 42%. Content 1.0 gives
        // index 5, and any index past the end or below zero falls back to the last sprite with a
        // warning.
        var index = Mathf.FloorToInt(m_contentSprites.m_items.Length * paxContent);

        m_paxContentText.text = string.Format("{0}%", (Mathf.RoundToInt(paxContent * 100)));

        if (index >= m_contentSprites.m_items.Length || index < 0)
        {
            index = m_contentSprites.m_items.Length - 1;
            Debug.LogWarning("index can't be more length of items pax happiness and less than zero = " + paxContent);
        }

        m_paxContentIcon.sprite = m_contentSprites.m_items[index].sprite;
    }

    public void OnShowLogs() {
        Debug.LogWarning("ShowLogs");
        m_needsButton.interactable = true;
        m_logsButton.interactable = false;
        m_logsPanel.gameObject.SetActive(true);
        m_needsPanel.gameObject.SetActive(false);
    }

    public void OnShowNeeds() {
        Debug.LogWarning("ShowNeeds");
        m_needsButton.interactable = false;
        m_logsButton.interactable = true;
        m_logsPanel.gameObject.SetActive(false);
        m_needsPanel.gameObject.SetActive(true);
        UpdateNeeds(m_pax);
    }

    public void OnLocate() {
        DependencyResolver.Get<SHCamera>().GoTo(m_pax.gameObject.transform.position);
    }

    public void OnNeedChanged(PassengerNeed needType, PassengerNeedSettings settings) {
        UpdateNeeds(m_pax);
    }

    public void OnUpdateNeeds() {
        UpdateNeeds(m_pax);
    }

    public void OnHappinessChanged(float newHappiness) {
        SetContent(newHappiness);
    }

    public void OnDestroyed() {
        CloseWindow();
    }

    public void OnStatusChanged(bool hasTicket) {
        UpdateState(hasTicket);
    }

    public void UpdateScrollDebug()
    {
        UpdateNeeds(m_pax);
    }

    public override bool ShouldCloseWindow()
    {
        return true;
    }

    public override void WindowWillBeClosed() {
        m_pax.RemoveListener(this);
        m_pax = null;
    }

    public override void WindowStatusChanged(bool isActive) {
    }
}
