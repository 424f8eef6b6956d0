/*
 * Renders one service in a scrolled list: description, icons, a localized state caption, progress,
 * and cancel and locate buttons. ShowService binds a service and subscribes to its updateEvent.
 * The row then refreshes on that event, after a cancel click, and from Update whenever one game
 * minute has passed since the last refresh. Locate moves the camera through the service's
 * executors in turn. The caption is only re-localized when the blocked flag or the state changes.
 */
using DG.Tweening;
using DrateLix.Game.Buildings;
using DrateLix.Requests;
using DrateLix.Time;
using DrateLix.Utilities;
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ServiceViewItem : MonoBehaviour, IScrollItem
{
	[SerializeField] private Image m_icon1;
	[SerializeField] private Image m_arrow;
	[SerializeField] private Image m_icon2;
	[SerializeField] private Image m_progressIcon;

	[SerializeField] private TMP_Text m_serviceText;
	[SerializeField] private TMPro.TMP_Text m_progressText;
	[SerializeField] private TMPro.TMP_Text m_stateText;
	[SerializeField] private Image m_progress;
	[SerializeField] private Image m_progressBackground;
	[SerializeField] private UI.ToolTipDescription m_toolTipDescription;

	[SerializeField] private ServiceVisuals m_serviceVisuals;
	[SerializeField] private ServiceStateItemVisualSettings m_states;
	[SerializeField] private UnityEngine.UI.Button m_cancelServiceButton;
	[SerializeField] private UnityEngine.UI.Button m_locateButton;
	
	private IAirlinerService m_serviceData;
	/// <summary>
	/// Game time of the next polled refresh. MinValue makes the first Update after binding refresh
	/// at once.
	/// </summary>
	private DateTime m_nextDataUpdate = DateTime.MinValue;

	/// <summary>
	/// Index of the executor the next Locate click focuses.
	/// </summary>
	private	int m_currentExecutor = 0;
	
	private SHCamera m_camera;
	private Image m_iconBadge;
	
	public Action<IAirlinerService> cancelledEvent;
	
	private ServiceStateItemVisualSettings.VisibleServiceState m_currentVisibleState = ServiceStateItemVisualSettings.VisibleServiceState.Done;
	
	/// <summary>
	/// Last blocked flag and state used for the caption. UpdateDataFor compares against them to
	/// skip re-localizing.
	/// </summary>
	private bool m_isBlocked;
	private BaseAirlinerService.State m_serviceState;
	
	/// <summary>
	/// A reused row first detaches from its previous service, so that service's events no longer
	/// redraw this row.
	/// </summary>
	public void ShowService(IAirlinerService info)
	{
		if(m_serviceData != null) {
			m_serviceData.updateEvent -= Updated;
		}

		m_isBlocked = false;
		m_serviceState = BaseAirlinerService.State.NotReady;
		
		m_serviceData = info;
		m_serviceData.updateEvent += Updated;

		ServiceVisuals.Item? visuals = ServiceVisuals.GetVisualsFor(m_serviceVisuals, info.name);
		if(visuals != null) {
			string description = LocalizationManager.GetLocalized(visuals.Value.description);
			m_serviceText.text = description;
			// The two-logo layout needs all three sprites. With only logo1, a single icon is
			// shown. With no logo1, the icons keep whatever they showed for the previous service.
			if (visuals.Value.logo1 != null && visuals.Value.logo2 != null && visuals.Value.arrow != null) {
				m_icon1.gameObject.SetActive(true);
				m_icon2.gameObject.SetActive(true);
				m_arrow.gameObject.SetActive(true);
				
				m_icon1.sprite = visuals.Value.logo1;
				m_arrow.sprite = visuals.Value.arrow;
				m_icon2.sprite = visuals.Value.logo2;
			} else if(visuals.Value.logo1 != null) {
				m_icon1.gameObject.SetActive(true);
				m_icon2.gameObject.SetActive(false);
				m_arrow.gameObject.SetActive(false);
				m_icon1.sprite = visuals.Value.logo1;
			}
			m_toolTipDescription.title = description;
			m_progressIcon.gameObject.SetActive(!visuals.Value.hideProgress);
		}
		// Forced, so the caption is written even when the state matches the reset values.
		UpdateDataFor(info, true);
	}

	/// <summary>
	/// A Done service shows a full bar whatever its progress value. Counts such as "3/8" appear
	/// only when neither is -1.
	/// </summary>
	private void UpdateProgress(IAirlinerService info)
	{
		if (info.GetState() == BaseAirlinerService.State.Done) {
			m_progress.fillAmount = 1.0f;
		} else {
			m_progress.fillAmount = info.progress;
		}

		if (info.progressInt != -1 && info.totalInt != -1) {
			m_progressText.text = $"{info.progressInt}/{info.totalInt}";
		} else {
			m_progressText.text = string.Empty;
		}
	}
	
	/// <summary>
	/// Refreshes the caption only when forced or when the blocked flag or state changed. A
	/// cancelled service always gets the cancelled caption. Progress, the next poll time and both
	/// buttons are refreshed on every call.
	/// </summary>
	private void UpdateDataFor(IAirlinerService info, bool forceUpdate = false)
	{
		ICancellableService cancellableService = m_serviceData as ICancellableService;
		
		BaseAirlinerService.State state = info.GetState();
		
		bool blocked = CheckIfBlocked(info, info.GetState());
		if(forceUpdate || m_isBlocked != blocked || m_serviceState != state) {
			
			m_isBlocked = blocked;
			m_serviceState = state;
			
			string stateKey;
			if(info.cancelled == true) {
				stateKey = "SERVICE_STATE_DESCRIPTION_CANCELLED";
			} else {
				stateKey = GetCaption(m_serviceState ,blocked);
			}
			m_stateText.text = LocalizationManager.GetLocalized(stateKey);
		}

		UpdateProgress(info);

		m_nextDataUpdate = TimeManager.Now.AddMinutes(1.0);
		
		// Hidden when the service is an ICancellableService already cancelled or done; other
		// services depend only on canBeCancelledVisual.
		bool isCancellable = m_serviceData != null && !(cancellableService != null && (cancellableService.cancelled || cancellableService.done)) && info.canBeCancelledVisual;
		m_cancelServiceButton.gameObject.SetActive(isCancellable);
		
		bool hasExecutors = m_serviceData != null && m_serviceData.executors != null && m_serviceData.executors.Count > 0;

		m_locateButton.gameObject.SetActive(hasExecutors);
	}

	/// <summary>
	/// The non-short-circuit | makes both lookups run into the same list. The result is true if
	/// either the FindExecutors or the Starting stage reports external blockers, whatever state is
	/// passed.
	/// </summary>
	public bool CheckIfBlocked(IAirlinerService info, BaseAirlinerService.State state)
	{
		List<Blocker> externalBlockers = new List<Blocker>();
		return info.TryFetchExternalBlockersFor(BaseAirlinerService.State.FindExecutors, externalBlockers) |
		       info.TryFetchExternalBlockersFor(BaseAirlinerService.State.Starting, externalBlockers);
	}

	/// <summary>
	/// Returns a localization key, not display text; states not listed give "N/A".
	/// </summary>
	public string GetCaption(BaseAirlinerService.State state, bool isBlocked)
	{
		var result = "N/A";
		switch(state) {
			case BaseAirlinerService.State.NotReady:
				result = isBlocked ? "NOT_READY_STATE_BLOCKED" : "NOT_READY_STATE";
				break;;
			case BaseAirlinerService.State.FindExecutors:
				result = isBlocked ? "FIND_EXECUTORS_STATE_BLOCKED" : "FIND_EXECUTORS_STATE";
				break;;
			case BaseAirlinerService.State.ExecutorsAssigned:
				result =  isBlocked ? "EXEC_ASSIGN_STATE_BLOCKED" : "EXEC_ASSIGN_STATE";
				break;;
			case BaseAirlinerService.State.ExecutorsReady:
				result = isBlocked ? "EXEC_READY_STATE_BLOCKED" : "EXEC_READY_STATE";
				break;;
			case BaseAirlinerService.State.Starting:
				result = isBlocked ? "START_STATE_BLOCKED" : "START_STATE";
				break;;
			case BaseAirlinerService.State.Working:
				result = isBlocked ? "WORKING_STATE_BLOCKED" : "WORKING_STATE";
				break;;
			case BaseAirlinerService.State.Finishing:
				result = isBlocked ? "FINISHING_STATE_BLOCKED" : "FINISHING_STATE";
				break;;
			case BaseAirlinerService.State.Done:
				result = isBlocked ? "DONE_STATE_BLOCKED" : "DONE_STATE";
				break;;
			
		}

		return result;
	}

	/// <summary>
	/// Checks run in order: Done, then Cancelled, then Blocked, then NoPerformer, then Progressing,
	/// otherwise WaitingForPerformer. A service counts as blocked only if readyForNext is set and
	/// it has unresolved blockers; a service named "Parking" never does. Example: FindExecutors
	/// while blocked gives BlockedButReady, and ExecutorsReady while unblocked gives
	/// WaitingForPerformer.
	/// </summary>
	private ServiceStateItemVisualSettings.VisibleServiceState GetVisibleState(IAirlinerService info)
	{
		bool isDone = false;
		ICancellableService cancellableService = m_serviceData as ICancellableService;
		bool isCancelled = cancellableService != null && cancellableService.cancelled;
		
		bool hasExecutorsBlocker = info.name != "Parking" && info.unresolvedBlockers != null && info.unresolvedBlockers.Count > 0;
		bool isBlocked = info.readyForNext && hasExecutorsBlocker;
		bool executorAssigned = false;
		bool isWorking = false;
		
		switch(info.GetState()) {
			
			case BaseAirlinerService.State.ExecutorsAssigned:
				executorAssigned = true;
				break;
			case BaseAirlinerService.State.ExecutorsReady:
				executorAssigned = true;
				
				break;
			case BaseAirlinerService.State.Starting:
				executorAssigned = true;
				isWorking = true;
				break;
			case BaseAirlinerService.State.Working:
				executorAssigned = true;
				isWorking = true;
				break;
			case BaseAirlinerService.State.Finishing:
				executorAssigned = true;
				isWorking = true;
				break;

			case BaseAirlinerService.State.Done:
				executorAssigned = true;
				isDone = true;
				break;
			case BaseAirlinerService.State.NotReady:
				break;
			case BaseAirlinerService.State.FindExecutors:
				break;
			// States not listed are treated as having an executor, so they never show NoPerformer.
			default:
				executorAssigned = true;
				break;;
		}
		
		ServiceStateItemVisualSettings.VisibleServiceState newServerState = ServiceStateItemVisualSettings.VisibleServiceState.Invalid;
		if(isDone == true) {
			newServerState = ServiceStateItemVisualSettings.VisibleServiceState.Done;
		} else if(isCancelled == true) {
			newServerState = ServiceStateItemVisualSettings.VisibleServiceState.Cancelled;     
		} else if(isBlocked == true){
			if(executorAssigned == true) {
				newServerState = ServiceStateItemVisualSettings.VisibleServiceState.Blocked;
			} else {
				newServerState = ServiceStateItemVisualSettings.VisibleServiceState.BlockedButReady;   
			}
		} else if(executorAssigned == false) {
			newServerState = ServiceStateItemVisualSettings.VisibleServiceState.NoPerformer;
		} else if(isWorking == true) {
			newServerState = ServiceStateItemVisualSettings.VisibleServiceState.Progressing;
		} else {
			newServerState = ServiceStateItemVisualSettings.VisibleServiceState.WaitingForPerformer;
		}

		return newServerState;
	}
	
	/// <summary>
	/// Buttons are wired once here; they act on whichever service is bound at click time.
	/// </summary>
	private void Start()
	{
		m_camera = DependencyResolver.Get<SHCamera>();
		m_cancelServiceButton.onClick.AddListener(OnCancelService);
		m_locateButton.onClick.AddListener(Locate);
	}

	private void Update()
	{
		if(m_serviceData == null)
			return;
		
		// Polls only once the scheduled game time has passed; UpdateDataFor moves it one minute
		// ahead.
		if (m_nextDataUpdate < TimeManager.Now)
		{
			UpdateDataFor(m_serviceData);
		}
	}

	private void Updated()
	{
		UpdateDataFor(m_serviceData);
	}

	/// <summary>
	/// Raises cancelledEvent for its listener, then refreshes at once so the caption and cancel
	/// button show any change the listener made.
	/// </summary>
	public void OnCancelService()
	{
		cancelledEvent?.Invoke(m_serviceData);
		UpdateDataFor(m_serviceData);
	}
	
	/// <summary>
	/// Clamps the index in case the executor list shrank, focuses that executor, then advances and
	/// wraps. With 3 executors, clicks go 0, 1, 2, 0. If the list drops to 2 while the index is 2,
	/// it is clamped to 1.
	/// </summary>
	public void Locate()
	{
		if (m_serviceData != null)
		{
			if (m_serviceData.executors != null && m_serviceData.executors.Count > 0)
			{
				m_currentExecutor = Mathf.Min(m_serviceData.executors.Count - 1, m_currentExecutor);
				m_camera.GoTo(m_serviceData.executors[m_currentExecutor].transform.position);
				
				m_currentExecutor++;
				if(m_currentExecutor >= m_serviceData.executors.Count)
					m_currentExecutor = 0;
			}
			else
			{
				Debug.LogWarning("no executors");
			}
		}
	}

	/// <summary>
	/// Detaches from the bound service's event when the row is destroyed.
	/// </summary>
	private void OnDestroy()
	{
		if(m_serviceData != null) {
			m_serviceData.updateEvent -= Updated;
		}
	}

	public void WillBeHidden()
	{
	}
}
