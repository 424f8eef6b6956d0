/*
 * Shows one research in a detail window with its texts, icon, progress, visible rewards, cost and
 * time estimates. ShowResearch stores the research and a start callback, subscribes to that
 * research and to finance notifications, and redraws. UpdateResearch fills the views, then stacks
 * the reward, progress and button blocks downward and stretches the border rects by the stacked
 * height. Balance and workflow notifications also redraw the whole view. Subscriptions are dropped
 * on disable and on close, so the window only updates again after another ShowResearch.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DrateLix.Utilities;


public class ResearchDescriptionWindow : Window, FinanceManager.IFinancesObserver
{
    [SerializeField]
    private TMP_Text m_name;
    [SerializeField]
    private TMP_Text m_description;
    [SerializeField]
    private TMP_Text m_cost;
    [SerializeField]
    private TMP_Text m_time;
    [SerializeField]
    private TMP_Text m_remaining;
    [SerializeField]
    private Image m_icon;
    [SerializeField]
    private Image m_progress;
    [SerializeField]
    private TMP_Text m_progressText;
    [SerializeField]
    private Button m_startButton;
    [SerializeField]
    private Button m_closeButton;
    [SerializeField]
    private Image m_buttonBlocked;

    [SerializeField]
    private RectTransform m_progressBlock;
    [SerializeField]
    private RectTransform m_buttonBlock;
    [SerializeField]
    private RectTransform m_rewardBlock;

    [SerializeField]
    private SpriteListObject m_iconsList;
    [SerializeField]
    private List<RewardItemView> m_rewardsViews;
    [SerializeField]
    private List<RectTransform> m_borders;

    [SerializeField]
    private bool shortFormatForRemainingTime;
    [SerializeField]
    private bool shortFormatForTotalTime;


    private Research m_research;
    private Research.Manager m_researchManager;
    private Reward.Manager m_rewardManager;
    private FinanceManager m_financeManager;

    private Action<Research> m_startCallback;

    private void Awake()
    {
        // The managers are resolved once here and used by every redraw and cost update.
        m_researchManager = DependencyResolver.Get<Research.Manager>(true);
        m_rewardManager = DependencyResolver.Get<Reward.Manager>(true);
        m_financeManager = DependencyResolver.Get<FinanceManager>(true);

        m_startButton?.onClick.AddListener(OnStartClicked);
        m_closeButton?.onClick.AddListener(OnCloseClicked);
    }

    /// <summary>
    /// OnEnable does not subscribe again, so a window that was hidden and shown gets no research or
    /// finance updates until ShowResearch runs.
    /// </summary>
    protected override void OnDisable()
    {
        base.OnDisable();
        Unsubscribe();
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        SoundManager.mainAudio.PlaySound("Play_WindowOpen");
    }

    public override bool ShouldCloseWindow()
    {
        return true;
    }

    public override void WindowStatusChanged(bool isActive)
    {}

    public override void WindowWillBeClosed()
    {}

    public void ShowResearch(Research research, Action<Research> startResearch)
    {
        // Removing before adding drops the listener of the research shown before, and keeps
        // repeated calls for the same research, and the finance observer, registered only once.
        Unsubscribe();
        m_research = research;
        m_startCallback = startResearch;

        Subscriber();

        UpdateResearch(m_research);
    }

    private void UpdateResearch(Research research)
    {
        m_name.text = research.settings.name;
        m_description.text = research.settings.description;
        m_icon.sprite = m_iconsList.GetSpriteForName(research.settings.id);

        // allowed sets the start button state and the blocked overlay. Reason code 1, the code
        // ResearchItemView shows as locked, also shows the progress text.
        var start = m_researchManager.CanStartResearch(research.settings.id);

        m_startButton.interactable = start.allowed;
        m_progressText.gameObject.SetActive(start.readonCode == 1);
        m_progress.fillAmount = research.relativeProgress;

        UpdateCost();

        // idx keeps going across all view slots, so each slot takes the next reward that exists
        // and is not hidden. With rewards [A hidden, B, C] and two views, view 0 shows B and view
        // 1 shows C.
        int idx = 0;
        float height = 0;
        bool empty = true;
        

        for(int i = 0; i < m_rewardsViews.Count; ++i)
        {
            Reward reward = null;
            // When the list runs out, reward stays null and the slot is hidden, so any extra views
            // are turned off.
            while(research.settings.rewards.Count > idx)
            {
                Reward rewardToShow = m_rewardManager.GetReward(research.settings.rewards[idx]);
                ++idx;
                if (rewardToShow != null && !rewardToShow.m_settings.isHidden)
                {
                    reward = rewardToShow;
                    break;
                }
            }
            if (reward != null)
            {
                m_rewardsViews[i].ShowReward(reward);
                m_rewardsViews[i].gameObject.SetActive(true);
                empty = false;
            }
            else
            {
                m_rewardsViews[i].gameObject.SetActive(false);
            }
        }

        // The reward block goes at offset 0, and its height becomes the offset for the blocks
        // below it. empty is still true only if no reward view was turned on.
        height = 0;
        if(!empty)
        {
            ShowBlock(m_rewardBlock, height, out float blockHeight);
            height += blockHeight;
        }
        else
        {
            HideBlock(m_rewardBlock);
        }

        // Example: a 100-high reward block in the Paused state, with a 40-high progress block and
        // a 60-high button block, puts progress at -100 and buttons at -140 and returns 200.
        SetupState(research.state, start.allowed, height, out var middleHeigth);

        // Only the borders grow. For a 300-high window and a 200 stack, each border is set to 500
        // on the vertical axis.
        var windowHeigth = (transform as RectTransform).rect.height;
        var totalIHeight = windowHeigth + middleHeigth;

        m_borders.ForEach(x => x.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, totalIHeight));

        m_buttonBlocked.gameObject.SetActive(!start.allowed);
    }

    /// <summary>
    /// This returns early before any ShowResearch. An Available research shows UpdatedCost for its
    /// real cost and year. Every other state shows the floor of its fixed cost.
    /// </summary>
    public void UpdateCost()
    {
        if (m_research == null)
        {
            return;
        }
        var research = m_research;

        int cost = research.state == Research.State.Available ? m_researchManager.UpdatedCost(research.settings.realCost, research.settings.year) : Mathf.FloorToInt(research.fixedCost);

        m_cost.text = Mathf.FloorToInt(cost).ToString();
        m_progressText.text = $"{Mathf.FloorToInt(research.progress)}/{cost}";

        // A negative free workflow is clamped to 0, so it takes the no-progress branch.
        float income = Mathf.Max(0f, m_financeManager.freeWorkflow);

        if (income > 0)
        {

            // Example: cost 500 and income 50 give 10 for the total. With relativeProgress 0.4 the
            // remaining value is 500 × 0.6 / 50 = 6. Both values go to FormatDays.
            float total = cost / income;
            m_time.text = StringFormatHelper.FormatDays(total, 2, shortFormatForTotalTime, FormatPeriod.All);

            var remaining = cost * (1f - research.relativeProgress) / income;
            m_remaining.text = StringFormatHelper.FormatDays(remaining, 2, shortFormatForRemainingTime, FormatPeriod.All);
        }
        else
        {
            m_time.text = LocalizationManager.GetLocalized("NONE_PROGRESS_TEXT");
            m_remaining.text = LocalizationManager.GetLocalized("NONE_PROGRESS_TEXT");
        }
    }

    /// <summary>
    /// y is where stacking starts. Each shown block is placed at minus the running height and adds
    /// its own height. Done, and any state not listed, return y unchanged.
    /// </summary>
    private void SetupState(Research.State state, bool canStart, float y, out float height)
    {
        height = y;
        float added = 0f;
        switch (state)
        {
            case Research.State.Available:
                HideBlock(m_progressBlock);
                ShowBlock(m_buttonBlock, -height, out added);
                height += added;
                break;
            case Research.State.InProgress:
                ShowBlock(m_progressBlock, -height, out added);
                height += added;
                HideBlock(m_buttonBlock);
                break;
            case Research.State.Paused:
                ShowBlock(m_progressBlock, -height, out added);
                height += added;
                ShowBlock(m_buttonBlock, -height, out added);
                height += added;
                break;
            case Research.State.Done:
                HideBlock(m_progressBlock);
                HideBlock(m_buttonBlock);
                break;
        }
    }

    private void ShowBlock(RectTransform block, float position, out float height)
    {
        block.gameObject.SetActive(true);
        block.anchoredPosition = new Vector2(0f, position);
        // The height is read after the block is turned on, and it is returned so the caller can
        // place the next block.
        height = block.rect.height;
    }

    private void HideBlock(RectTransform block)
    {
        block.gameObject.SetActive(false);
    }

    /// <summary>
    /// This deactivates the GameObject directly, and OnDisable then runs Unsubscribe again.
    /// </summary>
    private void OnCloseClicked()
    {
        SoundManager.mainAudio.PlaySound("Play_WindowClose");
        Unsubscribe();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// The window neither starts the research nor closes. It only passes the stored research to the
    /// callback given to ShowResearch.
    /// </summary>
    private void OnStartClicked()
    {
        SoundManager.mainAudio.PlaySound("Play_UI_Scribble");
        m_startCallback?.Invoke(m_research);
    }

    /// <summary>
    /// This is paired with Unsubscribe, which removes the same research listener and finance
    /// observer.
    /// </summary>
    private void Subscriber()
    {
        m_research.AddListener(UpdateResearch);
        ObserversManager<FinanceManager.IFinancesObserver>.Add(this);
    }

    private void Unsubscribe()
    {
        // ?. covers the first ShowResearch, when no research has been stored yet.
        m_research?.RemoveListener(UpdateResearch);
        ObserversManager<FinanceManager.IFinancesObserver>.Remove(this);
    }

    #region IFinancesObserver

    /// <summary>
    /// The observer is only added after a research is stored, so m_research is set here. The whole
    /// view is redrawn, including start permission and time estimates.
    /// </summary>
    public void PlayerBalanceChanged(float newBalance)
    {
        UpdateResearch(m_research);
    }

    /// <summary>
    /// Rating changes and single payments do not affect this view.
    /// </summary>
    public void PlayerRatingChanged(float newRating)
    {}

    public void WorkflowChanged(int workFlowCost, int currentWorkFlow)
    {
        UpdateResearch(m_research);
    }

    public void NewPaymentOrIncome(float value, string category, bool silent)
    {}

    #endregion // IFinancesObserver
}
