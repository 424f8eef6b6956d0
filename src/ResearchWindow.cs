/*
 * Research window built as a per-category tree of research nodes, with hire and fire controls for
 * one staff type. OnEnable rebuilds every node view from the research manager and places it by its
 * settings coordinates on the page matching its category. It then draws prerequisite lines,
 * positions the year marker and blocker, and registers for research events and the finance and
 * game-update observer lists. WindowWillBeClosed undoes those registrations. Finance notifications
 * and hire or fire clicks refresh the counters and button states, and GameUpdate moves the
 * current-year marker every tick.
 */
using DrateLix.Commands;
using DrateLix.Game.Staff;
using DrateLix.Time;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UI;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

public class ResearchWindow : Window, FinanceManager.IFinancesObserver, IGameUpdate
{
	[SerializeField] private ResearchItemView m_prefab;
	[SerializeField] private TMP_Text        m_researchAvailable;
	[SerializeField] private TMP_Text        m_capacity;
	[SerializeField] private TMP_Text        m_numberOfOfficers;
	[SerializeField] private Button          m_hireButton;
	[SerializeField] private Button          m_fireButton;
	/// <summary>
	/// Staff settings key used for the tooltip lookup, hire and fire commands, the staff count and
	/// the cost check.
	/// </summary>
	[SerializeField] private string          m_settingsId = "Clerk";

	[SerializeField] private ResearchDescriptionWindow m_researchInfo;

	[Serializable]
	public class ResearchPage
	{
		public Toggle                  toggle;
		public Image                   badge;
		public RectTransform           container;
		public UILineRenderer          lines;
		/// <summary>
		/// Not serialized because it is rebuilt from the research manager on each OnEnable.
		/// </summary>
		[NonSerialized] public List<ResearchItemView> researchList = new List<ResearchItemView>();
	}

	[SerializeField] private List<ResearchPage> m_pages;

	[Header("Marker")] 
	[SerializeField] private RectTransform m_currentTimeMark;
	/// <summary>
	/// Marker x is m_markOffset plus years since the epoch times m_yearLength (see
	/// SetCurrentAtTime).
	/// </summary>
	[SerializeField] private float         m_markOffset;
	[SerializeField] private float         m_yearLength;
	[SerializeField] private RectTransform m_researchBlocker;
	[SerializeField] private TMP_Text      m_blockerCaption;

	[Header("Lines")] 
	[SerializeField] private int m_fromOffset = 180;
	[SerializeField] private int m_toOffset   = 180;

	[Header("Misc")] 
	[SerializeField] private RectTransform m_cacheContainer;
	/// <summary>
	/// Reference year for the time marker and blocker; their positions count years from this.
	/// </summary>
	private static           int                m_defaultYear => Global.Epoch.Year;

	private Research.Manager m_researchManager;
	private Reward.Manager m_rewardManager;
	private FinanceManager m_financeManager;
	private CommandManager m_commandManager;

	private ListItemCache<ResearchItemView> m_listCache;
	private ButtonTooltipDescription m_hireDescription;

	/// <summary>
	/// Every node view created by OnEnable; it is cleared in WindowWillBeClosed.
	/// </summary>
	private List<ResearchItemView> m_items = new List<ResearchItemView>();

	/// <summary>
	/// Maps a research category to its index in m_pages, so m_pages needs at least five entries in
	/// this order. Researches with other categories are skipped with an error.
	/// </summary>
	private readonly Dictionary<string, int> m_categoryIndex = new Dictionary<string, int>()
	{
		{ "Services", 0 },
		{ "Passenger_Services", 1 },
		{ "PersonnelOptimization", 2 },
		{ "Construction", 3 },
		{ "Office", 4 },
	};

	/// <summary>
	/// returns hotkey text with color formatting
	/// </summary>
	[SerializeField]private string hotKeyColor = "#30FF30";
	/// <summary>
	/// For example, KeyCode.LeftAlt gives "&lt;color=#30FF30&gt;LeftAlt&lt;/color&gt;" with the
	/// default color, as TextMeshPro rich text.
	/// </summary>
	private string GetReachTextForKey(KeyCode keyCode) =>
		"<color=" + hotKeyColor + ">" + keyCode.ToString() + "</color>";

	private void Awake()
	{
		// The prefab is hidden after being handed to the cache, and each view is re-activated
		// after creation in OnEnable.
		m_listCache = new ListItemCache<ResearchItemView>(m_cacheContainer, prefab: m_prefab);
		m_prefab.gameObject.SetActive(false);
		
		m_researchManager = DependencyResolver.Get<Research.Manager>();
		m_rewardManager  = DependencyResolver.Get<Reward.Manager>();
		m_financeManager = DependencyResolver.Get<FinanceManager>();
		m_commandManager = DependencyResolver.Get<CommandManager>();

		var terminal = DependencyResolver.Get<TerminalStaffManager>();
		var rewards = DependencyResolver.Get<Reward.Manager>();

		m_hireButton?.onClick.AddListener(OnHireWorker);
		
		
		// The tooltip arguments are staff cost, adjusted salary times 24, and the amount of the
		// first create reward. settings.rewardsCreate must therefore hold at least one entry.
		if (terminal.staffSettings.TryGetValue(m_settingsId, out var settings))
		{

			var description = m_hireButton.gameObject.AddComponent<ButtonTooltipDescription>();
			description.enabledDescription = string.Format(
				LocalizationManager.GetLocalized("HIRE_DESCRIPTION_STRING"),
				StringFormatHelper.ConvertToMoneyFormat(settings.cost, 2),
				StringFormatHelper.ConvertToMoneyFormat(terminal.GetAdjustedSalary(settings) * 24, 2),
				rewards.GetReward(settings.rewardsCreate[0]).m_settings.amount);
			// These modifier lines describe the same key priority that OnHireWorker and
			// OnFireWorker read.
			description.enabledDescription += "\n" + GetReachTextForKey(KeyCode.LeftAlt) + " - 5" +
                                              "\n" + GetReachTextForKey(KeyCode.LeftControl) + " - 10" +
                                              "\n" + GetReachTextForKey(KeyCode.LeftShift) + " - MAX";
			
			description.disabledDescription = string.Format(
				LocalizationManager.GetLocalized("NOT_ENOUGH_MONEY_HIRE_DESCRIPTION_STRING"),
				StringFormatHelper.ConvertToMoneyFormat(settings.cost, 2),
				StringFormatHelper.ConvertToMoneyFormat(terminal.GetAdjustedSalary(settings) * 24, 2),
				rewards.GetReward(settings.rewardsCreate[0]).m_settings.amount);

			// The fire listener and tooltip are attached only when the staff settings are found.
			m_fireButton?.onClick.AddListener(OnFireWorker);

			if (m_fireButton != null)
			{
				var fireDescription = m_fireButton.gameObject.AddComponent<ButtonTooltipDescription>();
				var fireDescription_str = GetReachTextForKey(KeyCode.LeftAlt) + " - 5" +
				                          "\n" + GetReachTextForKey(KeyCode.LeftControl) + " - 10" +
				                          "\n" + GetReachTextForKey(KeyCode.LeftShift) + " - MAX";
				fireDescription.enabledDescription = fireDescription_str;
			}
			
			if (string.IsNullOrEmpty(m_settingsId))
			{
				m_settingsId = "Clerk";
			}
		}
		else
		{
			// With no staff settings, neither button gets a tooltip and the fire button gets no
			// click listener.
			Debug.LogError("no staff settings for " + m_settingsId);
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();

		var globalSettings = DependencyResolver.Get<GlobalSettingsManager>();
		int finalYear = globalSettings.finalYear;
		string blockerCaption = globalSettings.researchBlockerCaption;

		// Example: epoch year 2000, final year 2030, m_markOffset 10 and m_yearLength 50 put the
		// blocker at x = 10 + 30 * 50 = 1510.
		SetCurrentAtTime(m_researchBlocker, finalYear - m_defaultYear);
		m_blockerCaption.text = blockerCaption;

		// Views and line points from a previous opening are returned or cleared first, so
		// reopening does not duplicate nodes or lines.
		foreach (var p in m_pages)
		{
			p.researchList.ForEach(x => m_listCache.DestroyItem(x));
			
			p.lines.Points.Clear();
			p.researchList.Clear();
		}
		
		foreach (var r in m_researchManager.researches)
		{
			if (!m_categoryIndex.TryGetValue(r.settings.category, out var pageIndex))
			{
				Debug.LogError("invalid category " + r.settings.category + " in research " + r.settings.id);
				continue;
			}
			var page  = m_pages[pageIndex];

			var pos = new Vector2(r.settings.x, r.settings.y);

			var itemView = m_listCache.CreateListItem(page.container);
			
			(itemView.transform as RectTransform).anchoredPosition = pos;
			itemView.UpdateInfo(r, m_researchManager, m_rewardManager, x => OpenResearchInfo(x));
			itemView.gameObject.name = r.settings.id;
			
			m_items.Add(itemView);
			itemView.gameObject.SetActive(true);
			
			page.researchList.Add(itemView);
		}

		// Prerequisite ids carry the "Research." prefix, whose nine characters are stripped before
		// lookup. For example, "Research.Foo" becomes "Foo".
		var prefixLenght = "Research.".Count();
		foreach (var r in m_researchManager.researches)
		{
			if (!m_categoryIndex.TryGetValue(r.settings.category, out var pageIndex))
			{
				Debug.LogError("invalid category " + r.settings.category + " in research " + r.settings.id);
				continue;
			}
			var page  = m_pages[pageIndex];
			float dy = page.container.rect.height;
			var pos = new Vector2(r.settings.x, dy + r.settings.y);
			
			foreach (var prereq in r.settings.prerequisites)
			{
				var prereqRese = m_researchManager.GetResearch(prereq.Remove(0, prefixLenght));
				// Lines are drawn only within one page. Missing or cross-category prerequisites
				// are logged and skipped.
				if (prereqRese == null || r.settings.category != prereqRese.settings.category)
				{
					Debug.LogError("prereq for " + r.settings.id + " doesn't exist " + prereq + " or not in the " +
					               r.settings.category +
					               " category");
					continue;
				}

				// A prerequisite placed to the right of its dependent is logged but still drawn.
				if (prereqRese.settings.x > r.settings.x)
				{
					Debug.LogError("wrong dependency " + r.settings.id + " -> " + prereqRese.settings.id);
				}

				var pos2 = new Vector2(prereqRese.settings.x, dy + prereqRese.settings.y);
				AddLine(page.lines, pos2, pos);
			}
		}

		// Forces layout so the line renderers pick up the points added above in this frame.
		foreach(var p in m_pages)
			(p.lines.transform as RectTransform).ForceUpdateRectTransforms();

		SetCurrentAtTime(m_currentTimeMark, TimeManager.CurrentYear - m_defaultYear);
		m_researchInfo.gameObject.SetActive(false);

		// Both handlers are removed in WindowWillBeClosed. Without that, reopening would subscribe
		// them twice.
		m_researchManager.currentResearchChanged += UpdateCurrentResearch;
		m_researchManager.globalInfoHasChanged   += UpdateEverything;

		ObserversManager<FinanceManager.IFinancesObserver>.Add(this);
		ObserversManager<IGameUpdate>.Add(this);

		// Passing nulls makes UpdateCurrentResearch fall back to the manager's current research.
		UpdateCurrentResearch(null, null);
		UpdateData();

		DependencyResolver.Get<UIController>().ShowHelper(UIController.UIHelperWindow.Research, true);
	}

	/// <summary>
	/// Adds three segments as point pairs: from→m1, m1→m2 and m2→to. Example: from (0,100) to
	/// (600,300) with both offsets 180 gives m1 (180,100) and m2 (420,300).
	/// </summary>
	private void AddLine(UILineRenderer line, Vector2 from, Vector2 to)
	{
		var m1 = from;
		m1.x += m_fromOffset;
		var m2 = to;
		m2.x -= m_toOffset;

		line.Points.Add(from);
		line.Points.Add(m1);
		line.Points.Add(m1);
		line.Points.Add(m2);
		line.Points.Add(m2);
		line.Points.Add(to);
	}

	/// <summary>
	/// Only x moves; y keeps its current anchored value.
	/// </summary>
	private void SetCurrentAtTime(RectTransform transformToSet, float v)
	{
		transformToSet.anchoredPosition = new Vector2(m_markOffset + v * m_yearLength, transformToSet.anchoredPosition.y);
	}

	/// <summary>
	/// Only costs are refreshed here; node positions and lines stay as built in OnEnable.
	/// </summary>
	private void UpdateEverything()
	{
		foreach (var itemView in m_items)
		{
			itemView.UpdateCost();
		}
		
		m_researchInfo.UpdateCost();
	}

	/// <summary>
	/// oldResearch is ignored. A badge shows on each page whose list holds a view with the current
	/// research id, and all badges hide when there is none.
	/// </summary>
	private void UpdateCurrentResearch(Research oldResearch, Research newResearch)
	{
		newResearch = newResearch != null ? newResearch : m_researchManager.currentResearch;
		
		foreach (var page in m_pages)
		{
			var hasCurrentResearch = newResearch != null &&
			                         page.researchList.Exists(x => x.id == newResearch.settings.id);
			page.badge.gameObject.SetActive(hasCurrentResearch);
		}
	}

	private void UpdateData()
	{
		// Available research is current workflow minus workflow cost.
		m_researchAvailable.text = (m_financeManager.currentWorkFlow - m_financeManager.workFlowCost).ToString();

		var habitats = DependencyResolver.Get<ParkingsManager>().GetHabitatsFor(JobType.CreateJobType(RegularJobs.Office));

		// Capacity is the summed capacity of all office habitats, so with none it is 0 and hiring
		// is disabled.
		var maxNumberOfOfficers = habitats.Aggregate(0, (a, x) => a + x.capacity);
		var currentOfficers = DependencyResolver.Get<StatisticsManager>().StaffCount(m_settingsId);
		var cost = DependencyResolver.Get<TerminalStaffManager>().GetCost(m_settingsId);
		
		m_capacity.text = $"/{maxNumberOfOfficers}";
		m_numberOfOfficers.text = currentOfficers.ToString();
		
		// Hiring needs both free capacity and a balance at least equal to the staff cost. Firing
		// needs at least one staff member.
		m_hireButton.interactable = currentOfficers < maxNumberOfOfficers && m_financeManager.entity.playerBalance >= cost;
		m_fireButton.interactable = currentOfficers > 0;
	}

	public void OpenResearchInfo(Research research)
	{
		m_researchInfo.gameObject.SetActive(true);
		// The description window's confirm callback starts the shown research by its id.
		m_researchInfo.ShowResearch(research, x => { m_researchManager.StartResearch(x.settings.id); });
	}

	/// <summary>
	/// Turns on the toggle of every page holding a view with that id. An unknown id changes
	/// nothing.
	/// </summary>
	public void GoToTheResearch(string name)
	{
		foreach (var page in m_pages)
		{
			if (page.researchList.Exists(x => x.id == name))
			{
				page.toggle.isOn = true;
			}
		}
	}

	/// <summary>
	/// A close request first hides an open description panel and keeps the window. Only a second
	/// request lets it close.
	/// </summary>
	public override bool ShouldCloseWindow()
	{
		if (m_researchInfo.isActiveAndEnabled)
		{
			m_researchInfo.gameObject.SetActive(false);
			return false;
		}

		return true;
	}

	public override void WindowStatusChanged(bool isActive)
	{
	}

	/// <summary>
	/// Views are cleared and dropped from m_items but stay in each page's researchList. The next
	/// OnEnable returns them to the cache.
	/// </summary>
	public override void WindowWillBeClosed()
	{
		foreach (var item in m_items)
		{
			item.Clear();
		}

		m_items.Clear();

		ObserversManager<FinanceManager.IFinancesObserver>.Remove(this);
		ObserversManager<IGameUpdate>.Remove(this);

		m_researchManager.currentResearchChanged -= UpdateCurrentResearch;
		m_researchManager.globalInfoHasChanged -= UpdateEverything;

		DependencyResolver.Get<UIController>().ShowHelper(UIController.UIHelperWindow.Research, false);
	}

	public void PlayerBalanceChanged(float newBalance)
	{
		UpdateData();
	}

	public void PlayerRatingChanged(float newRating)
	{
	}

	public void WorkflowChanged(int workFlowCost, int currentWorkFlow)
	{
		UpdateData();
	}

	public void NewPaymentOrIncome(float value, string category, bool silent)
	{
		
	}

	/// <summary>
	/// Alt wins over Control, and Control over Shift. Shift passes int.MaxValue for the "MAX"
	/// option, and the command decides how many are actually hired.
	/// </summary>
	private void OnHireWorker()
	{
		int value = 1;
		if (Input.GetKey(KeyCode.LeftAlt)) value = 5;
		else if (Input.GetKey(KeyCode.LeftControl)) value = 10;
		else if (Input.GetKey(KeyCode.LeftShift)) value = int.MaxValue;
		var command = new HireTerminalStaffCommand(m_settingsId, value);

		m_commandManager.CheckAndExecute(command);
		UpdateData();
	}

	private void OnFireWorker()
	{
		int value = 1;
		if (Input.GetKey(KeyCode.LeftAlt)) value = 5;
		else if (Input.GetKey(KeyCode.LeftControl)) value = 10;
		else if (Input.GetKey(KeyCode.LeftShift)) value = int.MaxValue;
		
		// The sound plays before the command runs, whether or not it succeeds.
		SoundManager.mainAudio.PlaySound("Play_WindowClose");
		
		var command = new FireTerminalStaffCommand(m_settingsId, value);
		m_commandManager.CheckAndExecute(command);
		UpdateData();
	}

	/// <summary>
	/// Called every game tick through the IGameUpdate observer list, so the marker follows the
	/// current year.
	/// </summary>
	public void GameUpdate()
	{
		SetCurrentAtTime(m_currentTimeMark, TimeManager.CurrentYear - m_defaultYear);
	}
}
