/*
 * Draws one research entry in a list and reports presses through a callback. UpdateInfo passes in
 * the managers and the callback and then binds a research. ShowResearch moves the change listener
 * from the old research to the new one and redraws. UpdateResearch picks state sprites, background
 * colour and alpha from the start check's reason code, fills the reward slots and calls
 * UpdateCost. The managers must be supplied through UpdateInfo before any redraw, since drawing
 * uses them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ResearchItemView : MonoBehaviour
{
    [SerializeField]
    private TMP_Text m_name;
    [SerializeField]
    private TMP_Text m_description;
    [SerializeField]
    private TMP_Text m_cost;
    [SerializeField]
    private Image m_icon;
    [SerializeField]
    private SpriteAnimator m_state;
    [SerializeField]
    private Image m_background;
    [SerializeField]
    private CanvasGroup m_group;
    [SerializeField]
    private Button m_button;
    [SerializeField]
    private Image m_progress;
    [SerializeField]
    private TMP_Text m_progressText;
    [SerializeField]
    private List<RewardItemView> m_rewardsViews;
    [SerializeField]
    private SpriteListObject m_iconsList;

    [SerializeField]
    private Color m_lockedColor;
    [SerializeField]
    private Color m_normalColor;
    [SerializeField]
    private Color m_inProgressColor;
    [SerializeField]
    private Color m_doneColor;

    [SerializeField]
    private Sprite[] m_lockedIcon;
    [SerializeField]
    private Sprite[] m_normalIcon;
    [SerializeField]
    private Sprite[] m_inProgressIcon;
    [SerializeField]
    private Sprite[] m_doneIcon;

    [SerializeField]
    private float m_transparency = 0.6f;

    private Action<Research> m_pressCallback;
    private Reward.Manager m_rewardManager;
    private Research.Manager m_researchManager;
    private Research m_research;

    /// <summary>
    /// This is empty while no research is bound, for example after Clear.
    /// </summary>
    public string id { get { return m_research == null ? string.Empty : m_research.settings.id; } }

    private void Awake()
    {
        m_button.onClick.AddListener(OnPressed);
    }

    private void OnPressed()
    {
        m_pressCallback?.Invoke(m_research);
    }

    /// <summary>
    /// The managers and callback are stored even when research is null. In that case the current
    /// binding stays.
    /// </summary>
    public void UpdateInfo(Research research, Research.Manager researchManager, Reward.Manager rewardManager, Action<Research> onStart)
    {
        m_rewardManager = rewardManager;
        m_researchManager = researchManager;
        m_pressCallback = onStart;
        if(research != null)
        {
            ShowResearch(research);
        }
    }

    public void ShowResearch(Research research)
    {
        // The listener only moves when a different research arrives. Showing the same research
        // again redraws it without adding a second listener.
        if(m_research != research)
        {
            if (m_research != null)
            {
                m_research.RemoveListener(UpdateResearch);
            }
            m_research = research;
            m_research.AddListener(UpdateResearch);
        }
        UpdateResearch(m_research);
    }

    /// <summary>
    /// Nothing removes the listener on disable, so re-enabling only redraws the bound research.
    /// </summary>
    void OnEnable()
    {
        if (m_research != null)
        {
            ShowResearch(m_research);
        }
    }

    /// <summary>
    /// This unbinds the research but leaves the texts and images as they were drawn.
    /// </summary>
    public void Clear()
    {
        if (m_research != null)
        {
            m_research.RemoveListener(UpdateResearch);
            m_research = null;
        }
    }

    public void UpdateResearch(Research research)
    {
        m_name.text = research.settings.name;
        m_description.text = research.settings.description;
        m_icon.sprite = m_iconsList.GetSpriteForName(research.settings.id);

        var startInfo = m_researchManager.CanStartResearch(research.settings.id);

        // Code 1 lowers alpha to m_transparency (0.6 by default) and uses the locked look. Code 2
        // uses the in-progress look, 3 the done look, and any other code the normal look.
        m_group.alpha = startInfo.readonCode == 1 ? m_transparency : 1f;

        if(startInfo.readonCode == 1)
        {
            SetupState(m_lockedIcon, m_lockedColor);
        }
        else if (startInfo.readonCode == 2)
        {
            SetupState(m_inProgressIcon, m_inProgressColor);
        }
        else if (startInfo.readonCode == 3)
        {
            SetupState(m_doneIcon, m_doneColor);
        }
        else
        {
            SetupState(m_normalIcon, m_normalColor);
        }

        m_progressText.gameObject.SetActive(startInfo.readonCode == 1);

        UpdateCost();

        // This is the same slot walk as the detail window. idx runs across slots and skips hidden
        // rewards, and slots left over are turned off.
        int idx = 0;

        for (int i = 0; i < m_rewardsViews.Count; ++i)
        {
            Reward reward = null;
            while (research.settings.rewards.Count > idx)
            {
                Reward rewardToShow = m_rewardManager.GetReward(research.settings.rewards[idx]);
                ++idx;
                if (!rewardToShow.m_settings.isHidden)
                {
                    reward = rewardToShow;
                    break;
                }
            }
            if (reward != null)
            {
                m_rewardsViews[i].ShowReward(reward);
                m_rewardsViews[i].gameObject.SetActive(true);
            }
            else
            {
                m_rewardsViews[i].gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// A research must be bound. Example: progress 120.7 with cost 300 gives the text "120/300".
    /// </summary>
    public void UpdateCost()
    {
        int cost = m_research.state == Research.State.Available ? m_researchManager.UpdatedCost(m_research.settings.realCost, m_research.settings.year) : Mathf.FloorToInt(m_research.fixedCost);
        m_cost.text = cost.ToString();
        m_progress.fillAmount = m_research.relativeProgress;
        m_progressText.text = $"{Mathf.FloorToInt(m_research.progress)}/{cost}";

    }

    private void SetupState(Sprite[] sprites, Color color)
    {
        // The state animator is hidden for a null or empty sprite array, but the array is still
        // handed to SetSprites.
        bool valid = sprites != null && sprites.Length > 0;
        m_state.gameObject.SetActive(valid);

        m_state.SetSprites(sprites);

        m_background.color = color;
    }

}
