/*
 * Shows the current quest's top-level tasks and its rewards in a panel that slides between two
 * widths. UpdateData rebuilds everything: it destroys old task views and hides the window when no
 * quest is active. The QuestManager listener calls UpdateData on each main quest change.
 * showProgress, from 0 to 1, sets the panel width and every task view's horizontal expansion.
 * Update sizes the scroll area to its content, capped at the parent height.
 */
using DG.Tweening;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using static QuestManager;

public class ObjectivesWindow : Window, Listener
{
	[SerializeField] private ScrollRect m_scrollView = null;
	[SerializeField] private RectTransform m_scrollGradient = null;
	[SerializeField] private float m_scrollOffset = 10;

	[SerializeField] private RectTransform[] m_rewards;
	[SerializeField] private RectTransform m_rewardContainer;

	[SerializeField] TaskView m_taskViewPrefab;

	/// <summary>
	/// When m_useVisualProgress is set, Update copies this into showProgress whenever they differ,
	/// overriding any running tween.
	/// </summary>
	[SerializeField, Range(0, 1)] private float m_showVisualProgress = 1f;
	private float m_showCurrentProgress = 1f;

	private List<TaskView> m_taskViews = new List<TaskView>();
	#region fields inspector
	[Header("Show hide")]
	[SerializeField] RectTransform m_expandableTransform;
	[SerializeField] private float m_minSize;
	[SerializeField] private float m_maxSize;
	[SerializeField] private AnimationCurve m_easeShow;
	[SerializeField] private float m_showDuration;
	[SerializeField] private Button m_showButton;
	[SerializeField] private RectTransform m_arrow;
	[SerializeField] private bool m_useVisualProgress = false;
	#endregion
	private bool m_isOpen = false;

	/// <summary>
	/// Width comes from Lerp(m_minSize, m_maxSize, value). For example, min 100, max 400 and value
	/// 0.5 give 250.
	/// </summary>
	private float showProgress
	{
		set
		{
			m_showCurrentProgress = value;
			foreach (var taskView in m_taskViews)
				taskView.expandHorizontally = value;
			m_expandableTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Lerp(m_minSize, m_maxSize, value));
		}
		get { return m_showCurrentProgress; }
	}

	QuestManager m_questManager = null;
	bool m_wasPaused = false;

	RectTransform m_scrollTransform = null;
	float m_maxScrollSize;
	SimpleWindow m_window;

	private void Awake()
	{
		m_scrollTransform = m_scrollView.transform as RectTransform;

		// The cap on scroll height is read once, from the parent's height at Awake.
		m_maxScrollSize = (m_scrollTransform.parent as RectTransform).rect.height;
		m_window = GetComponent<SimpleWindow>();
		m_showButton.onClick.AddListener(OnSwitchMode);
	}

	void OnSwitchMode()
	{
		// The tween runs toward 0 when open and 1 when closed. m_isOpen flips at once, not when
		// the tween ends.
		DOTween.To(() => showProgress, x => showProgress = x, (m_isOpen) ? 0 : 1, m_showDuration)
			.SetEase(m_easeShow);
		m_arrow.localScale = new Vector2((m_isOpen) ? 1 : -1, 1);
		m_isOpen = !m_isOpen;
	}

	void Update()
	{
		// Example: content 300 + offset 10 = 310, capped at a max of 250, gives 250; the gradient
		// shows because 300 > 250. The resize only runs when the height changes.
		float curSize = Mathf.Min(m_scrollView.content.rect.height + m_scrollOffset, m_maxScrollSize);
		if (m_scrollTransform.rect.height != curSize)
		{
			m_scrollTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0, curSize);
			m_scrollView.viewport.anchorMin = new Vector2(0, 0);
			m_scrollView.viewport.anchorMax = new Vector2(1, 1);

			m_scrollGradient.gameObject.SetActive(m_scrollView.content.rect.height > m_maxScrollSize);
		}

		if (m_useVisualProgress && showProgress != m_showVisualProgress)
		{
			showProgress = m_showVisualProgress;
		}
	}

	protected void Start()
	{
		// Registers as a listener before drawing the first state, so later quest changes reach
		// UpdateData.
		m_questManager = DependencyResolver.Get<QuestManager>(true);
		m_questManager.AddListener(this);
		UpdateData();
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		m_window.enabled = true;
	}

	void OnClosed()
	{
		DestroyTaskViews();
	}

	void UpdateQuest(Quest quest)
	{
		UpdateTasks(quest.tasks);

		// With showRewards false an empty list is passed, which hides the reward container.
		List<IReward> curRewards = quest.settings.showRewards ? quest.rewards : new List<IReward>();
		UpdateRewards(curRewards);
	}

	void UpdateTasks(List<ITask> tasks)
	{
		for (int i = 0; i < tasks.Count; i++)
		{
			ITask task = tasks[i];
			if (!task.isSubTask)
			{
				TaskView taskView = Instantiate(m_taskViewPrefab, m_scrollView.content);
				// The parity uses the index in the full task list, subtasks included, not the
				// count of views made.
				taskView.Setup(task, i % 2 == 1, m_maxSize);
				taskView.gameObject.SetActive(true);
				// New views take the panel's current open state.
				taskView.expandHorizontally = (m_isOpen) ? 1 : 0;
				m_taskViews.Add(taskView);
			}
		}
	}

	void UpdateRewards(List<IReward> rewardsInfo)
	{
		if (rewardsInfo.Count == 0)
			m_rewardContainer.gameObject.SetActive(false);
		else
			m_rewardContainer.gameObject.SetActive(true);

		for (int i = 0; i < m_rewards.Length; i++)
		{
			// Reward slots beyond the reward count are hidden; rewards beyond the slot count
			// aren't shown.
			if (rewardsInfo.Count > i)
			{
				m_rewards[i].gameObject.SetActive(true);
				string icon = rewardsInfo[i].iconName;
				Sprite sprite = ResourceLoader.Load<Sprite>(icon);
				if (sprite != null)
					m_rewards[i].GetComponentInChildren<Image>().sprite = sprite;
				else
					Debug.LogError("rewards icon could not be found " + icon);

				m_rewards[i].GetComponentInChildren<TMPro.TextMeshProUGUI>().text = rewardsInfo[i].text;
			}
			else
				m_rewards[i].gameObject.SetActive(false);
		}
	}

	public void UpdateData()
	{
		Quest currentQuest = m_questManager.GetCurrentQuest();

		// Old views are removed even when no quest follows, so a hidden window keeps no stale
		// tasks.
		DestroyTaskViews();

		if (currentQuest == null)
		{
			gameObject.SetActive(false);
			return;
		}
		else
		{
			gameObject.SetActive(true);
		}

		UpdateQuest(currentQuest);
	}

	void DestroyTaskViews()
	{
		// PrepareToDestroy runs on each child's TaskView before Destroy; Unity defers the destroy,
		// so the loop over children is unaffected.
		foreach (Transform child in m_scrollView.content)
		{
			var ui = child.GetComponent<TaskView>();
			ui.PrepareToDestroy();
			Destroy(ui.gameObject);
		}

		m_taskViews.Clear();
	}
	#region Window
	public override bool ShouldCloseWindow()
	{
		// Always false, so the window manager never closes this window through this check.
		return false;
	}

	public override void WindowWillBeClosed()
	{
		// Turns off the SimpleWindow and clears the views; OnEnable turns it back on.
		m_window.enabled = false;
		OnClosed();
	}

	public override void WindowStatusChanged(bool isActive)
	{
	}
	#endregion
	#region Listener
	public void MainQuestUpdated(bool newQuestTree)
	{
		UpdateData();

		//anim
		if (newQuestTree && m_taskViews.Count > 0)
		{
			// With a new quest tree and at least one view, the panel snaps fully open without a
			// tween. Each view expands, and only the first also expands vertically.
			showProgress = 1;
			m_isOpen = true;
			m_arrow.localScale = new Vector2((m_isOpen) ? 1 : -1, 1);

			for (int i = 0; i < m_taskViews.Count; i++)
			{
				TaskView taskview = m_taskViews[i];
				taskview.ExpandVertically(i == 0);
				taskview.Expand(true);
			}
		}
	}
	#endregion
}
