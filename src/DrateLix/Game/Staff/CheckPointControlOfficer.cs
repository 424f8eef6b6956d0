/*
 * Drives a checkpoint officer through a small state machine kept in entity.actionType. When the
 * request receiver hands over a request, the officer walks to the checkpoint's work node, turns to
 * face the checkpoint and is added as a worker there. In free time he walks to the nearest staff
 * room and holds a place in it. Each finished or stopped move or wait arrives in ActionHasBeenDone
 * or ActionHasBeenStopped, which picks the next step from the current state, and a stopped move
 * becomes a two-minute wait followed by a retry. The state, the staff-room id and the receiver
 * entity are saved, and SetupFromSave and LoadAction rebuild the room place and the running action
 * from them.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using DrateLix.Utilities;
using DrateLix.Time;
using DrateLix.Requests;
using DrateLix.Game.Actions;
using DrateLix.Game.Buildings;
using Action = DrateLix.Game.Actions.Action;


namespace DrateLix.Game.Staff
{

	/// <summary>
	/// Subclasses supply the request types to subscribe to and may override the work node, the look
	/// direction and ReleaseOfficer.
	/// </summary>
	public abstract class CheckPointControlOfficer : TerminalStaff
	{

		[Serializable]
		public class CheckPointControlOfficerEntity : TerminalStaffEntity
		{
			
			/// <summary>
			/// Current state, saved so that LoadAction knows which kind of action entity to
			/// rebuild.
			/// </summary>
			public ActionType 							actionType;
			/// <summary>
			/// Init replaces this with the receiver's own entity, so the receiver state is saved
			/// along with the officer.
			/// </summary>
			public RequestReceiver.RequestReceiverEntity 	recieverEntity;
			/// <summary>
			/// Id of the staff room whose place this officer holds; 0 means none.
			/// </summary>
			public ulong								staffRoomId;

			public CheckPointControlOfficerEntity(string prefabName, string staffName) : base(prefabName, staffName) {}

		}


		/// <summary>
		/// Unknow is the zero default. Free and BusyOnWorkPoint are resting states, WalkToStaffRoom
		/// and GoToWorkPoint run a move action, and the two LookFor states run a two-minute wait
		/// before retrying.
		/// </summary>
		public enum ActionType
		{
			Unknow = 0,
			Free,
			WalkToStaffRoom,
			GoToWorkPoint,
			BusyOnWorkPoint,
			LookForWorkPoint,
			LookForStaffRoom
		}


		/// <summary>
		/// Room this officer walks to or rests in; after loading it stays null for an officer busy
		/// on his work point.
		/// </summary>
		StaffRoom m_currentStaffRoom;
		protected RequestReceiver m_requestReceiver;


	    public new CheckPointControlOfficerEntity entity => GetEntity<CheckPointControlOfficerEntity>();
	    /// <summary>
	    /// Resolved through DependencyResolver on first use and cached after that.
	    /// </summary>
	    CheckPointsManager   checkPointsManager =>  m_checkPointsManager ?? ( m_checkPointsManager = DependencyResolver.Get<CheckPointsManager>() );
	    CheckPointsManager m_checkPointsManager;

		public RequestOfficer request
		{
			get 
			{
				// Null while the receiver holds no request; otherwise the request read as
				// RequestOfficer.
				return (m_requestReceiver.request == null) ? null : m_requestReceiver.GetRequest<RequestOfficer>();
			}
		}
		

		protected override void Init()
		{
			base.Init();
			
			// The receiver is built from the saved receiver entity, and the officer's entity is
			// then pointed at the entity the receiver ended up with, so the two are saved
			// together.
			m_requestReceiver = RequestReceiver.Create(this, entity.recieverEntity, GetSubscribedRequestTypes());
			entity.recieverEntity = m_requestReceiver.entity;
		}


		protected override void Start()
		{
			base.Start();	
			// RegisterAndRun needs the receiver that Init created, so Init must run before Start.
			m_requestReceiver.RegisterAndRun();

			var objectLayersManager = DependencyResolver.Get<ObjectLayersManager>();
			objectLayersManager.DetermineLayerForOfficer(gameObject);
		}
		

		protected override void SetupAsNew()
		{
			base.SetupAsNew();
		}
		
		
		protected override void SetupFromSave()
		{
			base.SetupFromSave();

			// A busy officer already gave up his room in StartWithRequest, so no room is looked up
			// for him. In any other state, a stored room id means he was walking to or resting in
			// that room, and his place there is occupied again.
			if(entity.actionType == ActionType.BusyOnWorkPoint)
			{
				m_currentStaffRoom = null;
			}
			else
			if(entity.staffRoomId != 0)
			{
				m_currentStaffRoom = checkPointsManager.Get<StaffRoom>(entity.staffRoomId);
				m_currentStaffRoom.OccupyPosition(entity.id);
			}
		}


		protected override void PrepareToDestroy()
		{
			base.PrepareToDestroy();
			m_requestReceiver.Unregister();
			// A fired officer gives up his post and his request, so that another officer takes them.
			if (request != null)
			{
				ReleaseOfficer(request);
				m_requestReceiver.request = null;
			}
			// He gives up his staff-room place too, resting or on his way there.
			if (m_currentStaffRoom != null)
			{
				m_currentStaffRoom.FreePosition(entity.id);
			}
			StopCurrentAction();
		}


		protected override Action LoadAction(Action.ActionEntity actionEntity)
		{
			Action action = null;
			
			// The saved action entity must match the state: a move for GoToWorkPoint or
			// WalkToStaffRoom, a wait for the LookFor states. Free, BusyOnWorkPoint and Unknow
			// give null.
			switch(entity.actionType)
			{
				case ActionType.GoToWorkPoint:
				case ActionType.WalkToStaffRoom:
				{
					var routesManager = DependencyResolver.Get<Pathfinding.RoutesManager>();
					var humanRoute = routesManager.Get(Pathfinding.Route.Type.Human);

					action = ActionMoveAsync.Create(this, humanRoute, (ActionMoveAsync.ActionMoveAsyncEntity) entity.actionEntity);
				}
				break;

				case ActionType.LookForStaffRoom:
				case ActionType.LookForWorkPoint:
				{
					action = ActionWait.Create((ActionWait.ActionWaitEntity) entity.actionEntity);
				}
				break;
			}

			return action;
		}


		protected virtual Vector3 GetLookVector()
		{
			// Direction from the staff work node toward the verification node; ActionHasBeenDone
			// turns the officer along it.
			return request.checkPoint.verificationNode.transform.position - request.checkPoint.staffWorkNode.transform.position;
		}


		protected virtual Pathfinding.PathNode GetWorkNode()
		{
			return request.checkPoint.staffWorkNode.pathNode;
		}


		
		public override void ActionHasBeenStopped(Action action)
		{
			base.ActionHasBeenStopped(action);
			
			// A stopped action moves the state on differently from a finished one. A stopped wait
			// retries at once, while a stopped walk falls back to a two-minute wait.
			switch(entity.actionType)
			{
				case ActionType.LookForStaffRoom:
				{
					GoToStaffRoom();
				}
				break;

				case ActionType.WalkToStaffRoom:
				{
					// The place reserved in GoToStaffRoom is given back, so the next attempt picks
					// the nearest room afresh.
					if(m_currentStaffRoom != null)
					{
						m_currentStaffRoom.FreePosition(entity.id);
						entity.staffRoomId = 0;
					}

					SetControlOfficerState(ActionType.LookForStaffRoom);
					// AddMinutes(2) gives an in-game deadline. When this wait ends or is stopped,
					// the LookForStaffRoom case calls GoToStaffRoom again.
					RunAction(ActionWait.Create(TimeManager.Now.AddMinutes(2) ));					
				}
				break;
				
				case ActionType.LookForWorkPoint:
				{
					GoToWorkPoint();
				}
				break;

				case ActionType.GoToWorkPoint:
				{
					SetControlOfficerState(ActionType.LookForWorkPoint);
					RunAction(ActionWait.Create(TimeManager.Now.AddMinutes(2) ));
				}
				break;
			}
		}


		public override void ActionHasBeenDone(Action action)
		{
			base.ActionHasBeenDone(action);
			
			switch(entity.actionType)
			{				
				case ActionType.LookForStaffRoom:
				{
					GoToStaffRoom();
				}
				break;

				case ActionType.WalkToStaffRoom:
					// staffRoomId is kept, so the officer keeps his room place while resting and
					// SetupFromSave can reclaim it.
					SetControlOfficerState(ActionType.Free);
				break;
				
				case ActionType.LookForWorkPoint:
				{
					GoToWorkPoint();
				}
				break;

				case ActionType.GoToWorkPoint:
				{	
					// The state is set before AddWorker, so that ReleaseOfficer later sees
					// BusyOnWorkPoint and removes him from the checkpoint.
					SetControlOfficerState(ActionType.BusyOnWorkPoint);
					
					var lookRotation = Quaternion.LookRotation(GetLookVector());
					transform.rotation = lookRotation;	
					request.checkPoint.AddWorker(this);						
				}
				break;
			}
		}


		protected void GoToWorkPoint()
		{
			// Any running action is stopped before the new move starts; the staff-room place is
			// freed by StartWithRequest, not here.
			StopCurrentAction();

			SetControlOfficerState(ActionType.GoToWorkPoint);

			var routesManager = DependencyResolver.Get<Pathfinding.RoutesManager>();
			var humanRoute = routesManager.Get(Pathfinding.Route.Type.Human);

	        var workNode = GetWorkNode();
			// The move uses the human route with the TerminalStaff node mask. If it is stopped,
			// the state becomes LookForWorkPoint and the officer retries after the wait.
			var action = MoveHelper.GoToPointAction(this, humanRoute, workNode.position, Pathfinding.PathNode.Mask.TerminalStaff, needFullPath:true);
	       RunAction(action);
		}


	    protected void GoToStaffRoom()
		{	        
			// Nearest room to the current position; with no room at all the officer just turns
			// Free where he stands.
			m_currentStaffRoom = checkPointsManager.GetNearestStaffRoom(transform.position);

			if (m_currentStaffRoom != null)
			{	
				var routesManager = DependencyResolver.Get<Pathfinding.RoutesManager>();
				var humanRoute = routesManager.Get(Pathfinding.Route.Type.Human);

				SetControlOfficerState(ActionType.WalkToStaffRoom);
				entity.staffRoomId = m_currentStaffRoom.entity.id;

				// OccupyPosition reserves a place for this officer id and returns where to walk
				// to. The room id is stored first, so a save taken mid-walk can reclaim the place.
				var targetPosition = m_currentStaffRoom.OccupyPosition(entity.id);
	        	var action = MoveHelper.GoToPointAction(this, humanRoute, targetPosition, Pathfinding.PathNode.Mask.TerminalStaff, needFullPath:true);

	        	RunAction(action);                
			}
			else
			{
				SetControlOfficerState(ActionType.Free);
			}	                             
		}


		protected virtual void SetControlOfficerState(ActionType state)
		{
			entity.actionType = state;
		}


	    /// <summary>
	    /// Resumes a move on the human route from a saved move entity.
	    /// </summary>
	    protected void LoadGoToPoint(ActionMoveAsync.ActionMoveAsyncEntity actionMoveEntity = null)
		{
			var routesManager = DependencyResolver.Get<Pathfinding.RoutesManager>();
			var humanRoute = routesManager.Get(Pathfinding.Route.Type.Human);

	        var action = MoveHelper.GoToPointAction(this, humanRoute, actionMoveEntity);
	        RunAction(action);
		}


		protected virtual void ReleaseOfficer(RequestOfficer request)
		{
			// Only an officer who arrived and was added as a worker is removed; one still walking
			// or waiting was never added.
			if(entity.actionType == ActionType.BusyOnWorkPoint)
			{
				request.checkPoint.RemoveWorker(this);
			}
		}


		public override void StartWithRequest(Request request)
		{
			// A resting or walking officer frees his room place before heading to work.
			if(m_currentStaffRoom != null)
			{
				m_currentStaffRoom.FreePosition(entity.id);
				entity.staffRoomId = 0;
			}

			base.StartWithRequest(request);
			GoToWorkPoint();
		}
		

		public override void RequestHasBeenFinished(Request request)
		{
			base.RequestHasBeenFinished(request);
			// The base class handles the request first; the cast assumes every subscribed request
			// is a RequestOfficer.
			ReleaseOfficer((RequestOfficer)request);
		}


		public override void RequestHasBeenCancelled(Request request)
		{
			base.RequestHasBeenCancelled(request);
			ReleaseOfficer((RequestOfficer)request);
		}


		public override void FreeTime()
		{
			base.FreeTime();

			// Free and WalkToStaffRoom already mean resting or heading to rest, so only the other
			// states, busy and LookFor included, send the officer to a room.
			if(entity.actionType != ActionType.Free && entity.actionType != ActionType.WalkToStaffRoom)
			{
				GoToStaffRoom();
			}
		}


	    /// <summary>
	    /// Request types that the receiver created in Init subscribes to.
	    /// </summary>
	    public abstract List<Type> GetSubscribedRequestTypes();
	}
}
