/*
 * Binds one main request to sub-requests built for each of its executors, and keeps both in a
 * serializable entity so the group can be saved and rebuilt. Building from an entity fetches the
 * requests back through the RequestsManager, restores the finish timer if the main request is
 * already executing, and subscribes to the main request's events. Each executor added to the main
 * request creates sub-requests whose Executing-state blockers are attached to the main request,
 * while removing an executor tears all sub-requests down. Main-request status changes then drive
 * Done or Stop, which cascade to the sub-requests and raise CompletionEvent with true or false.
 */
using System;
using System.Collections.Generic;

using DrateLix.Time;
using DrateLix.Requests;

using DrateLix.Utilities;

namespace DrateLix.Game
{
	public abstract class RequestGroup : SavableObject
	{
		#region internal classes
		[Serializable]
		public class RequestGroupEntity : SavableObjectEntity
		{
			public Request.RequestEntity mainRequestEntity;
			public DateTime startExecutionTime;
			public List<Request.RequestEntity> subRequestsEntities = new List<Request.RequestEntity>();
			/// <summary>
			/// Holds request type strings whose lack-of-executor notification was already shown, so
			/// each type is notified at most once per group, even across saves.
			/// </summary>
			public List<string> showedNotigications = new List<string>();	
		}
		#endregion

		#region delegates
		public delegate void StartExecutingDelegate(RequestGroup requestGroup);
		public delegate void CompletionDelegate(RequestGroup requestGroup, bool finished);
		#endregion

		#region public
		public StartExecutingDelegate StartExecutingEvent;
		public CompletionDelegate CompletionEvent;
		#endregion

		#region protected
		protected RequestsManager m_requestManager;
		private Request m_mainRequest;
		/// <summary>
		/// The single pending timer that finishes the main request; SetupFinishExecutionTimer
		/// removes any earlier one before adding a new one.
		/// </summary>
		protected TimeEvent m_finishEvent;
		#endregion

		#region properties
		public Request mainRequest { get { return m_mainRequest; } set { m_mainRequest = value; } }
		public RequestGroup.RequestGroupEntity entity { get { return GetEntity<RequestGroup.RequestGroupEntity>(); } }
		#endregion

		public List<Request> subRequests = new List<Request>();

		#region init
		public RequestGroup(RequestGroupEntity entity) : base(entity)
		{
			m_requestManager = DependencyResolver.Get<RequestsManager>(true);
			if (entity.mainRequestEntity != null)
			{
				mainRequest = m_requestManager.Get(entity.mainRequestEntity);
				// The status is checked here because a request saved while executing will not
				// raise the Executing change again, so its timer must be restored directly.
				if (mainRequest.status == Request.Status.Executing)
					SetupFinishExecutionTimer();
				SubscribeMainRequest();
			}
			if (entity.subRequestsEntities != null)
			{
				// Sub-requests are only looked up; their entities are already in the entity list,
				// so AddSubRequest is not used here.
				subRequests = new List<Request>(entity.subRequestsEntities.Count);
				for (int i = 0; i < entity.subRequestsEntities.Count; i++)
				{
					var subRequestEntity = entity.subRequestsEntities[i];
					var subRequest = m_requestManager.Get(subRequestEntity);
					subRequests.Add(subRequest);
				}
			}
		}
		/// <summary>
		/// Unsubscribing stops the main request from calling back into a destroyed group, and
		/// clearing both delegates drops all outside listeners.
		/// </summary>
		protected override void OnDestroy()
		{
			base.OnDestroy();
			if (mainRequest != null)
			{
				UnsubscribeMainRequest();
			}

			StartExecutingEvent = null;
			CompletionEvent = null;
		}
		#endregion

		#region MainRequest
		protected abstract Request CreateMainRequestInternal();
		protected abstract List<Request> CreateSubRequest(IExecutor executor);
		/// <summary>
		/// A group built from an entity without a main request needs this call before any method
		/// that uses mainRequest.
		/// </summary>
		public virtual void CreateMainRequest()
		{
			mainRequest = CreateMainRequestInternal();
			entity.mainRequestEntity = mainRequest.entity;
			SubscribeMainRequest();
		}
		public void RegisterMainRequest()
		{
			m_requestManager.Register(mainRequest);
		}
		public Blocker GetMainRequestStartBlocker(Request.Status status)
		{
			var blocker = mainRequest.GetBlockerForState(status);
			blocker.info = "Request Group main request blocker";
			return blocker;
		}
		#endregion

		#region Executor
		/// <summary>
		/// The local list shadows the subRequests field; AddSubRequest writes to the field and the
		/// entity. Each new sub-request is registered and gives the main request a blocker tied to
		/// its Executing state.
		/// </summary>
		private void AddExecutor(IExecutor executor)
		{
			List<Request> subRequests = CreateSubRequest(executor);
			for (int i = 0; i < subRequests.Count; i++)
			{
				var subRequest = subRequests[i];
				AddSubRequest(subRequest);
				m_requestManager.Register(subRequest);
				var blocker = subRequest.GetBlockerForState(Request.Status.Executing);
				mainRequest.AddRequestBlocker(blocker);
			}
		}
		protected virtual void MainRequestExecutorHasBeenAddedEvent(Request request, IExecutor executor)
		{
			AddExecutor(executor);
		}
		/// <summary>
		/// Any executor removal clears every sub-request, not only those created for the removed
		/// executor.
		/// </summary>
		protected virtual void MainRequestExecutorHasBeenRemovedEvent(Request request, IExecutor executor)
		{
			CleanUp();
		}
		protected virtual bool CanRemoveRequest(Request request)
		{
			return true;
		}
		protected void CleanUp()
		{
			if (subRequests != null)
			{
				// Blockers whose parent entity id is this group's id are removed first, so the
				// main request stops waiting on sub-requests that are about to be dropped.
				m_mainRequest.RemoveAllBlockersByParentEntityId(id);
				for (int i = 0; i < subRequests.Count; i++)
				{
					var request = subRequests[i];
					if (request.executors.Count == 0)
						ShowNotification(request);

					// A sub-request that CanRemoveRequest rejects is not stopped, but the Clear
					// below still removes it from both lists.
					if (CanRemoveRequest(request))
					{
						request.Stop();
						m_requestManager.Stop(request);
					}
				}
				subRequests.Clear();
			}
			if (entity.subRequestsEntities != null)
			{
				entity.subRequestsEntities.Clear();
			}
		}
		/// <summary>
		/// Example: two sub-requests of the same type with no executors give one notification,
		/// because the second finds its type string already recorded. A null description shows
		/// nothing and records nothing.
		/// </summary>
		protected void ShowNotification(Request request)
		{
			string description = request.LackOfExecutorsNotificationDescription();
			string requestId = request.type.ToString();
			if (description != null && !entity.showedNotigications.Contains(requestId))
			{
				entity.showedNotigications.Add(requestId);
				NotificationManager.ShowFail(NotificationData.Type.Business, LocalizationManager.GetLocalized("LACK_OF_WORKERS_MSG"), description, 0ul);
			}
		}
		#endregion

		#region execution
		/// <summary>
		/// Events from any request other than mainRequest are ignored, and statuses other than
		/// Executing, Done and Cancelled do nothing.
		/// </summary>
		protected virtual void MainRequestStatusHasBeenChangedEvent(Request request, Request.Status status)
		{
			if (request == mainRequest)
			{
				switch (status)
				{
					case Request.Status.Executing:
						RequestStartedExecuting(request);
						break;
					case Request.Status.Done:
						Done();
						break;
					case Request.Status.Cancelled:
						Stop();
						break;
					default:
						break;
				}
			}
		}
		/// <summary>
		/// The start time is stored in the entity so that SetupFinishExecutionTimer can compute the
		/// same finish time after the group is rebuilt.
		/// </summary>
		protected virtual void RequestStartedExecuting(Request request)
		{
			entity.startExecutionTime = TimeManager.Now;
			SetupFinishExecutionTimer();

			if (StartExecutingEvent != null)
			{
				StartExecutingEvent(this);
			}
		}
		/// <summary>
		/// With the default false, no timer is ever scheduled and the group finishes only when the
		/// main request's status changes.
		/// </summary>
		protected virtual bool NeedFinishRequest()
		{
			return false;
		}
		protected void SetupFinishExecutionTimer()
		{
			RemoveFinishRequestEvent();

			if(NeedFinishRequest())
			{
				// Example: a start at 10:00 with scheduledInterval.minutes of 30 gives a finish
				// event at 10:30.
				DateTime finishExecutionTime = entity.startExecutionTime.AddMinutes(mainRequest.entity.scheduledInterval.minutes);
				m_finishEvent = new TimeEvent(finishExecutionTime, null, FinishRequestCallback);
				TimeManager.AddTimeEvent(m_finishEvent);
			}
		}
		protected virtual void FinishRequestCallback(TimeEvent timeEvent)
		{
			m_finishEvent = null;
			mainRequest.Done();
		}
		protected virtual void RemoveFinishRequestEvent()
		{
			if (m_finishEvent != null)
			{
				TimeManager.RemoveTimeEvent(m_finishEvent);
				m_finishEvent = null;
			}
		}
		public virtual void Done()
		{
			// Unsubscribing first means any status change raised by mainRequest.Done below cannot
			// call back into this group.
			UnsubscribeMainRequest();
			RemoveFinishRequestEvent();

			mainRequest.Done();
			m_requestManager.Done(mainRequest);
			if (subRequests != null)
			{
				for (int i = 0; i < subRequests.Count; i++)
				{
					var subRequest = subRequests[i];
					subRequest.Done();
					m_requestManager.Done(subRequest);
				}
			}
			if (CompletionEvent != null)
			{
				CompletionEvent(this, true);
			}
		}
		/// <summary>
		/// Mirrors Done with Stop calls and reports false to CompletionEvent.
		/// </summary>
		public virtual void Stop()
		{
			UnsubscribeMainRequest();
			RemoveFinishRequestEvent();

			mainRequest.Stop();
			m_requestManager.Stop(mainRequest);
			if (subRequests != null)
			{
				for (int i = 0; i < subRequests.Count; i++)
				{
					var subRequest = subRequests[i];
					subRequest.Stop();
					m_requestManager.Stop(subRequest);
				}
			}
			if (CompletionEvent != null)
			{
				CompletionEvent(this, false);
			}
		}
		#endregion

		#region subrequests
		protected void SubscribeMainRequest()
		{
			mainRequest.StatusHasBeenChangedEvent += MainRequestStatusHasBeenChangedEvent;
			mainRequest.ExecutorHasBeenAddedEvent += MainRequestExecutorHasBeenAddedEvent;
			mainRequest.ExecutorHasBeenRemovedEvent += MainRequestExecutorHasBeenRemovedEvent;
		}
		protected void UnsubscribeMainRequest()
		{
			mainRequest.StatusHasBeenChangedEvent -= MainRequestStatusHasBeenChangedEvent;
			mainRequest.ExecutorHasBeenAddedEvent -= MainRequestExecutorHasBeenAddedEvent;
			mainRequest.ExecutorHasBeenRemovedEvent -= MainRequestExecutorHasBeenRemovedEvent;
		}
		/// <summary>
		/// The live list and the entity list are changed together so that the saved state matches
		/// the sub-requests in memory.
		/// </summary>
		protected virtual void AddSubRequest(Request request)
		{
			entity.subRequestsEntities.Add(request.entity);
			subRequests.Add(request);
		}
		protected virtual void RemoveSubRequest(Request request)
		{
			entity.subRequestsEntities.Remove(request.entity);
			subRequests.Remove(request);
		}
		#endregion
	}
}
