/*
 * Runs a set of draggable Unity IMGUI debug windows, one per inspected game object, and fills each
 * one by dispatching on the object's runtime type. Show gives an object a window id and queues it
 * in m_toAdd. Update moves queued ids into m_windowList and carries out the closes queued in
 * m_toRemove, so OnGUI's loop over m_windowList never sees the list change mid-iteration. OnGUI
 * draws every listed window through ShowWindow, which calls the DrawerForType method matching the
 * target and adds a close button, a tooltip line and a drag area. Many drawers have buttons that
 * open further windows through UIController.ShowDebugWindowFor, so objects can be followed from
 * one to the next.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Pathfinding;
using DrateLix;
using DrateLix.Game;
using DrateLix.Game.Actions;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using DrateLix.Requests;
using DrateLix.Utilities;
using UnityEngine;
using UnityEngine.UI;

public class DebugIMGUI : MonoBehaviour
{
	/// <summary>
	/// Per-window state kept in m_windowData. Drawers run on every repaint, so anything that must
	/// outlive a single frame, such as toggles, scroll offsets and the caption, lives here.
	/// </summary>
	private class CommonWindowData
	{
		/// <summary>
		/// The inspected object; its runtime type picks the drawer, and it is also the key in
		/// m_objectToWindow.
		/// </summary>
		public object target;

		/// <summary>
		/// Written back from GUILayout.Window on every OnGUI call, so a window keeps its drag
		/// position and laid-out size between frames.
		/// </summary>
		public Rect rect;

		public string caption;

		public string tooltip;

		/// <summary>
		/// Free-form flag bits for the drawer's own filters; ShowBus stores its BusFilterOptions
		/// here as a uint.
		/// </summary>
		public uint filterData;

		/// <summary>
		/// Scroll offsets for drawers with scroll views; ShowPassengerList uses slot 0.
		/// </summary>
		public Vector2[] scrollPosition = new Vector2[2];
	}

	/// <summary>
	/// Flag values kept in CommonWindowData.filterData for bus windows.
	/// </summary>
	private enum BusFilterOptions
	{
		None = 0,
		ShowPaxes = 1
	}

	private CustomStyles m_customStyles = new CustomStyles();

	/// <summary>
	/// Window id to window state. An id is present from Show until Hide, even while it is still
	/// waiting in m_toAdd.
	/// </summary>
	private Dictionary<int, CommonWindowData> m_windowData = new Dictionary<int, CommonWindowData>();

	/// <summary>
	/// Ids whose close was requested during GUI drawing; Update hides them on the next frame.
	/// </summary>
	private List<int> m_toRemove = new List<int>();

	/// <summary>
	/// Ids opened by Show that OnGUI will not draw until Update has appended them to m_windowList.
	/// </summary>
	private List<int> m_toAdd = new List<int>();

	/// <summary>
	/// Draw order for OnGUI and the order CloseTopMost uses: Update appends new windows at the end,
	/// and Show moves an already open window to index 0.
	/// </summary>
	private List<int> m_windowList = new List<int>();

	/// <summary>
	/// Ids released by Hide; Show pops from here before taking a fresh id, so closed ids are reused
	/// last-in first-out.
	/// </summary>
	private Stack<int> m_freedIdList = new Stack<int>();

	/// <summary>
	/// Reverse map that keeps each object down to one window; Show on an object that is already
	/// open only refocuses its window.
	/// </summary>
	private Dictionary<object, int> m_objectToWindow = new Dictionary<object, int>();

	/// <summary>
	/// Collects the methods of this class marked DrawerForType; ShowWindow asks it for the drawer
	/// matching a target's runtime type and invokes it with the target and its CommonWindowData.
	/// </summary>
	private AttributeCollector<DrawerForTypeAttribute> m_drawerCollection = new AttributeCollector<DrawerForTypeAttribute>(typeof(DebugIMGUI), typeof(void), typeof(CommonWindowData));

	[SerializeField]
	private GUISkin m_skin;

	[SerializeField]
	private CanvasScaler m_canvasScaler;

	/// <summary>
	/// Next fresh id, starting at kFirstWindowId; Clear resets it to that value.
	/// </summary>
	private int m_nextWindow = kFirstWindowId;

	private const int kFirstWindowId = 100;

	private SHCamera m_camera;

	private void Awake()
	{
		m_customStyles.InitFrom(m_skin);
		// The camera is resolved once here and used by the "go to" buttons to jump to positions in
		// the world.
		m_camera = DependencyResolver.Get<SHCamera>(true);
	}

	public void Show(object obj)
	{
		// An object that already has a window is not opened twice: its window is brought to front
		// and moved to the head of m_windowList.
		if (m_objectToWindow.TryGetValue(obj, out var openWindowId))
		{
			GUI.BringWindowToFront(openWindowId);
			m_windowList.Remove(openWindowId);
			m_windowList.Insert(0, openWindowId);
			return;
		}
		// A freed id is reused when one exists. For example, after windows 100 and 101 are open
		// and 100 is hidden, the next Show gets 100 again.
		int windowId = ((m_freedIdList.Count > 0) ? m_freedIdList.Pop() : m_nextWindow);
		// Deferred: the window appears in m_windowList only after the next Update, though its data
		// is registered at once.
		m_toAdd.Add(windowId);
		m_objectToWindow.Add(obj, windowId);
		CommonWindowData windowData = new CommonWindowData
		{
			caption = "Window #" + windowId,
			tooltip = string.Empty,
			target = obj,
			rect = new Rect(0f, 0f, 300f, 300f)
		};
		m_windowData.Add(windowId, windowData);
		m_nextWindow++;
	}

	public void Hide(object obj)
	{
		// Logs an error and does nothing when the object has no window.
		if (!m_objectToWindow.TryGetValue(obj, out var value))
		{
			Debug.LogError($"no window was opened for {obj}");
			return;
		}
		Hide(obj, value);
	}

	/// <summary>
	/// Hides the window at the end of m_windowList and reports whether one existed to close.
	/// </summary>
	public bool CloseTopMost()
	{
		if (m_windowList.Count > 0)
		{
			Hide(m_windowList.Last());
			return true;
		}
		return false;
	}

	/// <summary>
	/// Looks up the target through the window data so both maps can be cleaned; an unknown id only
	/// logs an error.
	/// </summary>
	public void Hide(int windowId)
	{
		if (m_windowData.TryGetValue(windowId, out var value))
		{
			Hide(value.target, windowId);
		}
		else
		{
			Debug.LogError($"window {windowId} isn't open");
		}
	}

	/// <summary>
	/// Drops every window and pending add or remove, and restarts id allocation at kFirstWindowId.
	/// </summary>
	public void Clear()
	{
		m_toAdd.Clear();
		m_toRemove.Clear();
		m_objectToWindow.Clear();
		m_windowList.Clear();
		m_windowData.Clear();
		m_freedIdList.Clear();
		m_nextWindow = kFirstWindowId;
	}

	/// <summary>
	/// Removes the id from every structure and returns it to the free stack for the next Show.
	/// </summary>
	private void Hide(object obj, int windowId)
	{
		m_windowList.Remove(windowId);
		m_objectToWindow.Remove(obj);
		m_windowData.Remove(windowId);
		m_freedIdList.Push(windowId);
	}

	private void Update()
	{
		// Runs outside OnGUI, so changing m_windowList here cannot break the foreach in OnGUI.
		foreach (int item in m_toAdd)
		{
			m_windowList.Add(item);
		}
		m_toAdd.Clear();
		foreach (int toRemove in m_toRemove)
		{
			// Goes through Hide(int), which logs an error if the window is already gone.
			Hide(toRemove);
		}
		m_toRemove.Clear();
	}

	private void OnGUI()
	{
		// The previous skin is saved and restored after drawing, so the debug skin does not leak
		// into other IMGUI code.
		GUISkin skin = GUI.skin;
		GUI.skin = m_skin;
		foreach (int window in m_windowList)
		{
			CommonWindowData commonWindowData = m_windowData[window];
			// GUILayout.Window calls ShowWindow with this id and returns the rect after dragging
			// and layout, which is stored back for the next frame.
			commonWindowData.rect = GUILayout.Window(window, commonWindowData.rect, ShowWindow, new GUIContent(commonWindowData.caption, commonWindowData.tooltip));
		}
		GUI.skin = skin;
	}

	private void ShowWindow(int id)
	{
		CommonWindowData windowData = m_windowData[id];
		// A 20x20 close button in the top-right corner, computed from the current window width.
		Rect position = new Rect(windowData.rect.width - 20f, 0f, 20f, 20f);
		// The drawer is invoked by reflection with the target and its window data, matching the
		// (object, CommonWindowData) signature of the DrawerForType methods.
		m_drawerCollection.GetDrawer(windowData.target.GetType()).Invoke(this, new object[] { windowData.target, windowData });
		if (GUI.Button(position, string.Empty, m_customStyles.kCloseWindowButton))
		{
			// Queued rather than hidden here, because OnGUI is still iterating m_windowList.
			m_toRemove.Add(id);
		}
		// Shows the tooltip of whatever GUIContent the mouse is over in this window, for example
		// the blocker info on the "block" buttons.
		GUILayout.Label(GUI.tooltip);
		// The drag area covers the title bar; its height is the skin's top window border, and the
		// 10000 width reaches across any window.
		GUI.DragWindow(new Rect(0f, 0f, 10000f, m_skin.window.border.top));
	}

	private void SetServiceHeader(IAirlinerService service, CommonWindowData data)
	{
	}

	/// <summary>
	/// Accepts any object and draws only a placeholder label.
	/// </summary>
	[DrawerForType]
	private void DefaultDrawer(object a, CommonWindowData d)
	{
		GUILayout.Label("Not implemented", m_customStyles.kLabelStyle);
	}

	[DrawerForType]
	private void ShowStats(StatisticsManager manager, CommonWindowData d)
	{
		GUILayout.Label($"created in version: {Global.createdInVersion}");
		GUILayout.Label($"save version: {Global.saveVersion}");
	}

	[DrawerForType]
	private void ShowBus(AirfieldBus bus, CommonWindowData d)
	{
		GUILayout.BeginVertical();
		BusFilterOptions busFilterOptions = BusFilterOptions.None;
		// The filter flags are read from the window's stored bits, updated by the toggle, and
		// written back, so the checkbox survives across frames.
		EnumUtils.SetEnum(ref busFilterOptions, d.filterData);
		EnumUtils.SetIf(ref busFilterOptions, BusFilterOptions.ShowPaxes, GUILayout.Toggle(busFilterOptions.HasFlag(BusFilterOptions.ShowPaxes), "Show paxes"));
		d.filterData = EnumUtils.ToUInt(busFilterOptions);
		if (busFilterOptions.HasFlag(BusFilterOptions.ShowPaxes))
		{
			foreach (MovableActor.MovableActorEntity movableEntity in bus.entity.movableEntities)
			{
				// Each movable entity is cast to a passenger entity to get its name and id for the
				// button.
				Passenger.PassengersEntity passengersEntity = movableEntity as Passenger.PassengersEntity;
				if (GUILayout.Button(new GUIContent(passengersEntity.name, passengersEntity.id.ToString())))
				{
					UIController.ShowDebugWindowFor(movableEntity);
				}
			}
		}
		GUILayout.EndVertical();
		// The bus is also drawn as strategy staff, which adds its strategy and current action
		// columns next to the passenger list.
		ShowStaff(bus, d);
	}

	[DrawerForType]
	private void ShowStaff(AirfieldStrategyStaff staff, CommonWindowData d)
	{
		// Two fixed 300-wide columns: the strategy on the left and the current action tree on the
		// right.
		int width = 300;
		GUILayout.BeginHorizontal();
		GUILayout.BeginVertical(GUILayout.Width(width));
		GUILayout.Label($"{staff.name} ({staff.GetEntityId()})", m_customStyles.kLabelStyle);
		if (staff.strategy != null)
		{
			GUILayout.Label($"{staff.strategy.GetType()}");
			AirfieldStrategyStaff.Strategy strategy = staff.strategy;
			PAXSupplyStrategy paxSupplyStrategy;
			TransferStrategy transferStrategy;
			DefaultStrategy defaultStrategy;
			AttachingStrategy attachingStrategy;
			// The first matching cast wins, so a type must be tested before any of its base types.
			if ((paxSupplyStrategy = strategy as PAXSupplyStrategy) != null)
			{
				ShowStrategy(paxSupplyStrategy);
			}
			else if ((transferStrategy = strategy as TransferStrategy) != null)
			{
				ShowStrategy(transferStrategy);
			}
			else if ((defaultStrategy = strategy as DefaultStrategy) != null)
			{
				ShowStrategy(defaultStrategy);
			}
			else if ((attachingStrategy = strategy as AttachingStrategy) != null)
			{
				ShowStrategy(attachingStrategy);
			}
			else
			{
				GUILayout.Label("unknown strategy", m_customStyles.kLabelStyle);
			}
		}
		else
		{
			GUILayout.Label("no strategy", m_customStyles.kLabelStyle);
		}
		GUILayout.EndVertical();
		GUILayout.BeginVertical(GUILayout.Width(width));
		ShowActionGeneral(staff.currentAction);
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();
	}

	[DrawerForType]
	private void ShowJobPart(JobPart part, CommonWindowData d)
	{
		GUILayout.Label($" finished? {part.isFinished} ");
		if (GUILayout.Button("cancel"))
		{
			// Cancels the job part directly from the debug window.
			part.Cancelled();
		}
	}

	[DrawerForType]
	private void ShowPassenger(Passenger.PassengersEntity passenger, CommonWindowData d)
	{
		// A passenger's strategy and action live on its view, so nothing more can be shown until
		// the view exists.
		if (passenger.view == null)
		{
			GUILayout.Label("view wasn't created yet", m_customStyles.kLabelStyle);
			return;
		}
		GUILayout.BeginHorizontal();
		GUILayout.BeginVertical(GUILayout.Width(150f));
		Passenger.IStrategy currentStrategy = passenger.view.currentStrategy;
		if (currentStrategy is Passenger.PaxTransferStrategy transferStrategy)
		{
			ShowStrategy(transferStrategy);
		}
		else if (currentStrategy is Passenger.SingleCheckPointStrategy checkPointStrategy)
		{
			ShowStrategy(checkPointStrategy);
		}
		else if (currentStrategy is Passenger.ShopAndExitStrategy)
		{
			GUILayout.Label("Shopping");
		}
		else if (currentStrategy is Passenger.ProximityWaitingExitStrategy)
		{
			GUILayout.Label("Waiting");
		}
		else
		{
			GUILayout.Label("no strategy", m_customStyles.kLabelStyle);
		}
		GUILayout.EndVertical();
		GUILayout.BeginVertical(GUILayout.Width(200f));
		ShowActionGeneral(passenger.view.currentAction);
		GUILayout.EndVertical();
		GUILayout.EndHorizontal();
	}

	private void ShowStrategy(Passenger.SingleCheckPointStrategy casted)
	{
		GUILayout.Label("checking required checkpoint");
		// The id is checked before the lookup, so an invalid id shows a label instead of querying
		// CheckPointsManager.
		if (GlobalEntity.IsValidId(casted.m_checkPointId))
		{
			CheckPoint checkPoint = DependencyResolver.Get<CheckPointsManager>(true).Get(casted.m_checkPointId);
			GUILayout.Label(checkPoint.name);
			if (GUILayout.Button("go to", m_customStyles.kSmallButtonStyle))
			{
				m_camera.GoTo(checkPoint.transform.position);
			}
		}
		else
		{
			GUILayout.Label("invalid checkpoint");
		}
	}

	private void ShowStrategy(Passenger.PaxTransferStrategy casted)
	{
		GUILayout.Label(casted.m_flightDataId.ToString());
		ShowData("from", casted.m_facility1Id);
		ShowData("to", casted.m_facility2Id);
		ShowData("in", casted.m_transferId);
		GUILayout.Label("moving in the bus");
		// One row per referenced actor id. The Show button is disabled when ActorsManager has no
		// actor for the id, so it is only clickable with a found actor.
		void ShowData(string prefix, ulong id)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Label($"{prefix} {id}");
			if (!ActorsManager.TryGet(id, out var actor))
			{
				GUI.enabled = false;
			}
			if (GUILayout.Button("Show"))
			{
				UIController.ShowDebugWindowFor(actor);
			}
			// Re-enables the GUI unconditionally after each row.
			GUI.enabled = true;
			GUILayout.EndHorizontal();
		}
	}

	/// <summary>
	/// Recursive entry point for action trees: action lists and actions with nested actions call
	/// back here, so a chain such as list, then loading, then nested move is drawn top to bottom.
	/// </summary>
	private void ShowActionGeneral(DrateLix.Game.Actions.Action currentAction)
	{
		if (currentAction != null)
		{
			GUILayout.Label($"{currentAction.GetType().Name} {currentAction.entity.id}");
			// Case order matters: ActionMoveInsideAirplane, ActionJobProgress and ActionLoading
			// are handled as ActionWithAction too, so they must come before the general
			// ActionWithAction case, which C# will not allow to shadow them.
			switch (currentAction)
			{
			case ActionList<ILoadingVehicle> loadingList:
				ShowAction(loadingList);
				break;
			case ActionList<IMover> moverList:
				ShowAction(moverList);
				break;
			case ActionMove move:
				ShowAction(move);
				break;
			case ActionBlocker blocker:
				ShowAction(blocker);
				break;
			case ActionJobProgress jobProgress:
				ShowAction(jobProgress);
				break;
			case ActionMoveTS moveTS:
				ShowAction(moveTS);
				break;
			case ActionLoading loading:
				ShowAction(loading);
				break;
			case ActionMoveInsideAirplane moveInsideAirplane:
				ShowActionWithAction(moveInsideAirplane);
				break;
			case ActionWithAction withAction:
				ShowActionWithAction(withAction);
				break;
			default:
				GUILayout.Label("unknown action", m_customStyles.kLabelStyle);
				break;
			}
		}
		else
		{
			GUILayout.Label("no action", m_customStyles.kLabelStyle);
		}
	}

	private void ShowAction(ActionBlocker casted)
	{
		// Shows the info text of the blocker this action waits on, fetched from BlockersManager by
		// id.
		GUILayout.Label(DependencyResolver.Get<BlockersManager>(true).Get(casted.blockerId).info);
	}

	private void ShowActionWithAction(ActionMoveInsideAirplane action)
	{
		GUILayout.Label(action.GetEntity<ActionMoveInsideAirplane.ActionMoveInsideAirplaneEntity>().state.ToString());
		// The cast selects the ActionWithAction overload; without it this method would call
		// itself.
		ShowActionWithAction((ActionWithAction)action);
	}

	private void ShowActionWithAction(ActionWithAction actionWithAction)
	{
		if (actionWithAction.nestedAction != null)
		{
			GUILayout.Label("-- Nested --");
			ShowActionGeneral(actionWithAction.nestedAction);
		}
		else
		{
			GUILayout.Label("No nested action");
		}
	}

	private void ShowAction(ActionJobProgress casted)
	{
		// The count is shown as remaining over total. For example, 3 / 10 means 3 of 10 items are
		// still left.
		JobPart jobPart = casted.GetEntity<ActionJobProgress.ActionJobProgressEntity>().jobPart;
		GUILayout.Label($"Job {jobPart.remainingItemsCount} / {jobPart.itemsCount}", m_customStyles.kLabelStyle);
		ShowActionWithAction(casted);
	}

	private void ShowAction(ActionMove move)
	{
		ActionMove.ActionMoveEntity actionMoveEntity = move.GetEntity<ActionMove.ActionMoveEntity>();
		// pathInfo must hold at least one node, because First and Last throw on an empty sequence;
		// only the x and z of the endpoints are printed.
		NodeInfo nodeInfo = actionMoveEntity.pathInfo.First();
		NodeInfo nodeInfo2 = actionMoveEntity.pathInfo.Last();
		GUILayout.Label($"Move from {nodeInfo.position.x},{nodeInfo.position.z} to {nodeInfo2.position.x},{nodeInfo2.position.z}", m_customStyles.kLabelStyle);
		foreach (NodeInfo item in actionMoveEntity.pathInfo)
		{
			// One button per path node moves the camera to that node.
			if (GUILayout.Button(item.position.ToString()))
			{
				m_camera.GoTo((Vector3)item.position);
			}
		}
	}

	private void ShowAction<T>(ActionList<T> casted)
	{
		GUILayout.BeginVertical();
		ActionList<T>.ActionListEntity actionListEntity = casted.GetEntity<ActionList<T>.ActionListEntity>();
		// Only the action at currentActionIndex is expanded recursively; the others show just
		// their type name. With three actions and index 1, entries 0 and 2 are names and entry 1
		// is a full subtree.
		for (int i = 0; i < casted.actions.Count; i++)
		{
			if (i == actionListEntity.currentActionIndex)
			{
				ShowActionGeneral(casted.actions[i]);
			}
			else
			{
				GUILayout.Label(casted.actions[i].GetType().Name, m_customStyles.kLabelStyle);
			}
		}
		GUILayout.EndVertical();
	}

	private void ShowAction(ActionLoading casted)
	{
		ActionLoading.ActionLoadingEntity actionLoadingEntity = casted.GetEntity<ActionLoading.ActionLoadingEntity>();
		JobPart jobPart = actionLoadingEntity.jobPart;
		// isLoaded selects the direction: a loaded job part is shown as unloading and otherwise as
		// loading, both as processed over total items.
		if (jobPart.isLoaded)
		{
			GUILayout.Label($"Unloading {jobPart.processedItemsCount} / {jobPart.itemsCount}", m_customStyles.kLabelStyle);
		}
		else
		{
			GUILayout.Label($"Loading {jobPart.processedItemsCount} / {jobPart.itemsCount}", m_customStyles.kLabelStyle);
		}
		GUILayout.BeginHorizontal();
		GUILayout.Label($"State: {actionLoadingEntity.actorState}", m_customStyles.kLabelStyle);
		if (GUILayout.Button("job part"))
		{
			// Opens the job part in its own window, where ShowJobPart offers a cancel button.
			UIController.ShowDebugWindowFor(jobPart);
		}
		GUILayout.EndHorizontal();
		ShowActionWithAction(casted);
	}

	private void ShowAction(ActionMoveTS casted)
	{
		TrafficSystem.TrafficRoute.TrafficPathInfo pathInfo = casted.entity.pathInfo;
		GUILayout.Label($"status {casted.status}");
		// Route endpoints are shown only when a path has been assigned.
		if (pathInfo != null)
		{
			GUILayout.Label($"from {pathInfo.startLane}", m_customStyles.kLabelStyle);
			GUILayout.Label($"to {pathInfo.endLane}", m_customStyles.kLabelStyle);
		}
		else
		{
			GUILayout.Label("No path info");
		}
	}

	private void ShowStrategy(AttachingStrategy casted)
	{
		if (GUILayout.Button("skip step"))
		{
			// Lets the debugger force the strategy past its current step.
			casted.SkipStep();
		}
		GUILayout.Label("Attaching strategy", m_customStyles.kLongLabelStyle);
		GUILayout.Label($"{casted.state}");
	}

	private void ShowStrategy(DefaultStrategy strategy)
	{
		GUILayout.Label("Default strategy", m_customStyles.kLongLabelStyle);
	}

	private void ShowStrategy(PAXSupplyStrategy strategy)
	{
		// Shows processed over remaining, not over total.
		GUILayout.Label($"{strategy.jobPart.processedItemsCount}/{strategy.jobPart.remainingItemsCount}");
		if (GUILayout.Button(new GUIContent("cancel", "cancel strategy"), m_customStyles.kSmallButtonStyle))
		{
			strategy.Cancel();
		}
		// Lists every TransferStrategy.State value and highlights the one equal to strategy.state.
		Array values = Enum.GetValues(typeof(TransferStrategy.State));
		foreach (TransferStrategy.State item in values)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Label($"{item}", (item == strategy.state) ? m_customStyles.kLabelSelectedStyle : m_customStyles.kLongLabelStyle);
			// A state that has a registered blocker gets a button; the blocker info is its
			// tooltip, and clicking completes the blocker through BlockersManager.
			if (strategy.m_blockers.TryGetValue(item, out var value))
			{
				string info = value.info;
				if (GUILayout.Button(new GUIContent("block", info), m_customStyles.kSmallButtonStyle))
				{
					DependencyResolver.Get<BlockersManager>(true).Complete(value);
				}
			}
			GUILayout.EndHorizontal();
		}
	}

	private void ShowStrategy(TransferStrategy strategy)
	{
		// A transfer strategy may have no job part yet, in which case "N/A" is shown instead of
		// counts.
		if (strategy.jobPart != null)
		{
			GUILayout.Label($"{strategy.jobPart.processedItemsCount}/{strategy.jobPart.remainingItemsCount}");
		}
		else
		{
			GUILayout.Label("N/A");
		}
		Array values = Enum.GetValues(typeof(TransferStrategy.State));
		foreach (TransferStrategy.State item in values)
		{
			GUILayout.Label($"{item}", (item == strategy.state) ? m_customStyles.kLabelSelectedStyle : m_customStyles.kLongLabelStyle);
		}
	}

	[DrawerForType]
	private void ShowDispatcher(FlightDispatcher fd, CommonWindowData winData)
	{
		// One row per airliner service: an open button with the service type as tooltip, and the
		// service's current state.
		void ShowServiceButton(IAirlinerService service)
		{
			GUILayout.BeginHorizontal();
			if (GUILayout.Button(new GUIContent("open", service.serviceType.ToString()), m_customStyles.kSmallButtonStyle))
			{
				UIController.ShowDebugWindowFor(service);
			}
			GUILayout.Label(service.GetState().ToString(), GUILayout.Width(200f));
			GUILayout.EndHorizontal();
		}
		GUILayout.BeginVertical();
		GUILayout.Label(fd.timeSlot.outboundFlightData.flightName, m_customStyles.kLabelStyle);
		GUILayout.Label(fd.timeSlot.outboundFlightData.id.ToString(), m_customStyles.kLabelStyle);
		GUILayout.Label(fd.timeSlot.inboundFlightData.id.ToString(), m_customStyles.kLabelStyle);
		AirlinerParking ramp = fd.ramp;
		if (ramp != null)
		{
			if (GUILayout.Button($"ramp {ramp.number}"))
			{
				UIController.ShowDebugWindowFor(ramp);
			}
		}
		else
		{
			// With no ramp the button is drawn disabled, so it can't be clicked, and the previous
			// GUI.enabled value is restored afterwards.
			bool enabled = GUI.enabled;
			GUI.enabled = false;
			if (GUILayout.Button("no ramp"))
			{
				UIController.ShowDebugWindowFor(ramp);
			}
			GUI.enabled = enabled;
		}
		List<CombinedServiceType> visibleServicesList = ServicesManager.GetVisibleServicesList();
		// Parking is listed first and on its own, separate from the visible combined services
		// below.
		if (fd.services.TryGetValue(ServiceType.Parking, out var value))
		{
			GUILayout.BeginHorizontal();
			GUILayout.Label("Parking");
			GUILayout.BeginVertical();
			ShowServiceButton(value);
			GUILayout.EndVertical();
			GUILayout.EndHorizontal();
		}
		foreach (CombinedServiceType item in visibleServicesList)
		{
			List<ServiceType> servicesFromCombined = ServicesManager.GetServicesFromCombined(item);
			GUILayout.BeginHorizontal();
			GUILayout.Label($"{item}", GUILayout.Width(200f));
			GUILayout.BeginVertical();
			// At most the first two services making up a combined type are shown, and each one
			// only if this dispatcher actually has it.
			if (servicesFromCombined.Count > 0 && fd.services.TryGetValue(servicesFromCombined[0], out value))
			{
				ShowServiceButton(value);
			}
			if (servicesFromCombined.Count > 1 && fd.services.TryGetValue(servicesFromCombined[1], out value))
			{
				ShowServiceButton(value);
			}
			GUILayout.EndVertical();
			GUILayout.EndHorizontal();
		}
		// Each terminal service gets a button labelled In or Out according to the flight direction
		// it belongs to.
		foreach (var (terminalService, type) in fd.terminalServices)
		{
			if (GUILayout.Button((type == FlightData.Type.Inbound) ? "In" : "Out"))
			{
				UIController.ShowDebugWindowFor(terminalService);
			}
		}
		GUILayout.EndVertical();
	}

	[DrawerForType]
	private void ShowStates<T>(StatesWithBlockers<T> service, CommonWindowData data) where T : struct, IComparable, IConvertible
	{
		// State drawing is left to the service itself, which is given the debug skin and the
		// custom styles.
		service.ShowStates(m_skin, m_customStyles);
	}

	[DrawerForType]
	private void ShowParkingService(ParkingService parking, CommonWindowData data)
	{
		SetServiceHeader(parking, data);
		GUILayout.BeginHorizontal();
		// The timeout shows the time event's short time string, or "no timer" when none is set.
		string text = ((parking.timeEvent == null) ? "no timer" : parking.timeEvent.time.ToShortTimeString());
		GUILayout.Label("timeout: " + text + " soft deadline ? " + (parking.passedSoftDeadline ? "true" : "false"));
		GUILayout.EndHorizontal();
		// ParkingService is drawn through the generic ShowStates, so its state list follows the
		// timer line.
		ShowStates(parking, data);
	}

	[DrawerForType]
	private void ShowHostingService(HostingService hosting, CommonWindowData data)
	{
		SetServiceHeader(hosting, data);
		GUILayout.BeginHorizontal();
		GUILayout.Label("Execs:", m_customStyles.kLabelStyle);
		foreach (Actor executor in hosting.executors)
		{
			// A null executor name is shown as an empty label.
			if (GUILayout.Button(executor.name ?? "", m_customStyles.kButtonStyle))
			{
				UIController.ShowDebugWindowFor(executor);
			}
		}
		GUILayout.EndHorizontal();
		ShowStates(hosting, data);
	}

	[DrawerForType]
	private void ShowTransferService(TransferService transfer, CommonWindowData data)
	{
		SetServiceHeader(transfer, data);
		GUILayout.BeginHorizontal();
		GUILayout.BeginVertical();
		// The two buttons ask the service to recheck its state and its executors.
		if (GUILayout.Button("recheck state:"))
		{
			transfer.DebugRecheckState();
		}
		if (GUILayout.Button(":"))
		{
			transfer.DebugRecheckExecutors();
		}
		GUILayout.Label("Execs:", m_customStyles.kLabelStyle);
		foreach (Actor executor in transfer.executors)
		{
			if (GUILayout.Button(executor.name ?? "", m_customStyles.kButtonStyle))
			{
				UIController.ShowDebugWindowFor(executor);
			}
		}
		GUILayout.Label(transfer.cancelled ? "cancelled" : "not cancelled", m_customStyles.kLabelStyle);
		// The job counters show how many items were requested, assigned, loaded, unloaded and
		// aborted.
		JobDescription jobDescription = transfer.m_jobDescription;
		GUILayout.Label($"requested {jobDescription.requested}", m_customStyles.kLabelStyle);
		GUILayout.Label($"assigned {jobDescription.assigned}", m_customStyles.kLabelStyle);
		GUILayout.Label($"loaded {jobDescription.loaded}", m_customStyles.kLabelStyle);
		GUILayout.Label($"unloaded {jobDescription.unloaded}", m_customStyles.kLabelStyle);
		GUILayout.Label($"aborted {jobDescription.aborted}", m_customStyles.kLabelStyle);
		GUILayout.EndVertical();
		ShowStates(transfer, data);
		GUILayout.EndHorizontal();
	}

	[DrawerForType]
	private void ShowOutboundService(OutboundTerminalService service, CommonWindowData windowData)
	{
		// Once the flight data is gone the service can't be shown, so the window queues its own
		// close; the Contains check stops the same id being queued again on each repaint before
		// Update runs.
		if (!DependencyResolver.Get<FlightsDataManager>(true).TryGet(service.m_data.flightId, out var flightData))
		{
			GUILayout.Label("flight has gone");
			if (m_objectToWindow.TryGetValue(service, out var windowId) && !m_toRemove.Contains(windowId))
			{
				m_toRemove.Add(windowId);
			}
			return;
		}
		GUILayout.BeginHorizontal();
		GUILayout.BeginVertical();
		// The caption is rebuilt each frame from the flight id and name.
		windowData.caption = $"Outbound terminal service ({service.m_data.flightId}) {flightData.flightName}";
		TerminalServiceData sdata = service.m_data;
		List<Passenger.PassengersEntity> entitiesForFlight = DependencyResolver.Get<PassengersManager>(true).GetEntitiesForFlight(service.m_data.flightId);
		if (GUILayout.Button("Reapply", m_customStyles.kButtonStyle))
		{
			// Reapply re-initialises every passenger of the flight with its current settings.
			foreach (Passenger.PassengersEntity item in entitiesForFlight)
			{
				item.InitWithSettings(item.settings);
			}
		}
		if (GUILayout.Button("Entrance"))
		{
			UIController.ShowDebugWindowFor(service.entranceService);
		}
		if (GUILayout.Button("Checkin"))
		{
			UIController.ShowDebugWindowFor(service.checkinService);
		}
		if (GUILayout.Button("Gate"))
		{
			UIController.ShowDebugWindowFor(service.gateService);
		}
		bool enabled = GUI.enabled;
		// The Bus button is enabled only while a bus is assigned, and the earlier GUI.enabled
		// value is restored after it.
		GUI.enabled = service.m_data.arrivingBus != null;
		if (GUILayout.Button("Bus"))
		{
			UIController.ShowDebugWindowFor(service.m_data.arrivingBus);
		}
		GUI.enabled = enabled;
		if (GUILayout.Button("Pax"))
		{
			// Opens a window whose target is the passenger list itself, which ShowPassengerList
			// draws.
			UIController.ShowDebugWindowFor(entitiesForFlight);
		}
		// The alignment of 180 right-pads "created" inside a 180-character field before the
		// created over total passenger count.
		GUILayout.Label($"{"created", 180} : {entitiesForFlight.Count}/{service.totalPassengers}");
		ShowCountersForState("checkin", OutboundTerminalService.PS.CheckIn);
		ShowCountersForState("gate", OutboundTerminalService.PS.Gate);
		ShowCountersForState("late", OutboundTerminalService.PS.Die);
		ShowCountersForState("bus", OutboundTerminalService.PS.ToThePlane);
		GUILayout.EndVertical();
		ShowStates(service, windowData);
		GUILayout.EndHorizontal();
		// Prints in-progress, started and finished counts for one passenger state. For example,
		// started 10 and finished 7 give a 3 in progress with "(10:7)" after it; a state missing
		// from either dictionary leaves that counter at its default.
		void ShowCountersForState(string prefix, OutboundTerminalService.PS paxState)
		{
			sdata.startedCounters.TryGetValue(paxState, out var started);
			sdata.finishedCounters.TryGetValue(paxState, out var finished);
			GUILayout.Label($"{prefix,7} : {started - finished,3} ({started,3}:{finished,-3})", GUILayout.Width(180f));
		}
	}

	[DrawerForType]
	private void ShowPassengerList(List<Passenger.PassengersEntity> list, CommonWindowData data)
	{
		// The scroll offset is kept in the window data so it survives between frames; the vertical
		// scrollbar is always shown.
		data.scrollPosition[0] = GUILayout.BeginScrollView(data.scrollPosition[0], false, true);
		GUILayout.BeginVertical();
		foreach (Passenger.PassengersEntity item in list)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Label(item.settings.typeName ?? "", m_customStyles.kLabelStyle);
			if (GUILayout.Button("info", m_customStyles.kSmallButtonStyle))
			{
				UIController.ShowDebugWindowFor(item);
			}
			if (GUILayout.Button("go to", m_customStyles.kSmallButtonStyle))
			{
				// Moves the camera to the passenger's view.
				m_camera.GoTo(item.view.transform.position);
			}
			GUILayout.EndHorizontal();
		}
		GUILayout.EndVertical();
		GUILayout.EndScrollView();
	}

	[DrawerForType]
	private void ShowInboundService(InboundTerminalService service, CommonWindowData data)
	{
		GUILayout.BeginHorizontal(GUILayout.ExpandHeight(expand: true));
		GUILayout.BeginVertical(GUILayout.ExpandWidth(expand: true));
		PassengersManager passengersManager = DependencyResolver.Get<PassengersManager>(true);
		// The lookup result is ignored; when the flight is gone the null-conditional leaves the
		// flight name out of the caption and the window stays open.
		DependencyResolver.Get<FlightsDataManager>(true).TryGet(service.m_data.flightId, out var flightData);
		data.caption = $"Inbound terminal service ({service.m_data.flightId}) {flightData?.flightName}";
		if (GUILayout.Button("Gate", m_customStyles.kButtonStyle))
		{
			UIController.ShowDebugWindowFor(service.gateService);
		}
		if (GUILayout.Button("Baggage Claim", m_customStyles.kButtonStyle))
		{
			UIController.ShowDebugWindowFor(service.baggageClaimService);
		}
		if (GUILayout.Button("Entrance"))
		{
			UIController.ShowDebugWindowFor(service.entranceService);
		}
		if (GUILayout.Button("Pax"))
		{
			UIController.ShowDebugWindowFor(passengersManager.GetEntitiesForFlight(service.m_data.flightId));
		}
		// The Depart bus button appears only when a departing bus is assigned.
		if (service.m_data.departuringBus != null)
		{
			if (GUILayout.Button("Depart bus", m_customStyles.kButtonStyle))
			{
				UIController.ShowDebugWindowFor(service.m_data.departuringBus);
			}
		}
		else
		{
			GUILayout.Label("no bus");
		}
		GUILayout.Label($"all: {service.m_data.all}", m_customStyles.kLabelStyle);
		GUILayout.Label($"dead: {service.m_data.dead}", m_customStyles.kLabelStyle);
		GUILayout.Label($"left bus: {service.m_data.leftBus}", m_customStyles.kLabelStyle);
		GUILayout.Label($"luggage: {service.m_data.luggageTaken}", m_customStyles.kLabelStyle);
		if (GUILayout.Button("Reapply", m_customStyles.kButtonStyle))
		{
			// Unlike the outbound Reapply, this goes through the flight's Passenger objects and
			// re-initialises each one's entity with that passenger's settings.
			foreach (Passenger item in passengersManager.GetPassengersForFlight(service.m_data.flightId))
			{
				item.entity.InitWithSettings(item.settings);
			}
		}
		GUILayout.EndVertical();
		ShowStates(service, data);
		GUILayout.EndHorizontal();
	}

	[DrawerForType]
	private void ShowCheckPointsService(CheckPointService service, CommonWindowData data)
	{
		// The caption is taken from the service's savableName.
		data.caption = service.savableName;
		GUILayout.BeginVertical();
		CheckPointsManager checkPointsManager = DependencyResolver.Get<CheckPointsManager>(true);
		FlightDispatcherManager flightDispatcherManager = DependencyResolver.Get<FlightDispatcherManager>(true);
		// Load and current work are read only for a valid checkpoint id; otherwise only the states
		// are drawn.
		if (GlobalEntity.IsValidId(service.m_checkPointId))
		{
			List<ulong> load = checkPointsManager.GetLoad(service.m_checkPointId);
			// The current work is put in a HashSet, so testing each loaded flight for highlighting
			// is a constant-time lookup.
			HashSet<ulong> hashSet = new HashSet<ulong>(checkPointsManager.GetCurrentWork(service.m_checkPointId));
			foreach (ulong item in load)
			{
				GUIStyle style = (hashSet.Contains(item) ? m_customStyles.kLabelSelectedStyle : m_customStyles.kLabelStyle);
				GUILayout.BeginHorizontal();
				// Flight ids without a dispatcher show as plain labels with a "can't open"
				// tooltip. Otherwise the label shows the inbound flight name with the id as
				// tooltip, plus an open button.
				if (!flightDispatcherManager.TryGetByFlightDataId(item, out var dispatcher))
				{
					GUILayout.Label(new GUIContent(item.ToString(), "can't open"), m_customStyles.kLabelStyle);
				}
				else
				{
					GUILayout.Label(new GUIContent(dispatcher.timeSlot.inboundFlightData.flightName, item.ToString()), style);
					if (GUILayout.Button("open", m_customStyles.kSmallButtonStyle))
					{
						UIController.ShowDebugWindowFor(dispatcher);
					}
				}
				GUILayout.EndHorizontal();
			}
		}
		GUILayout.EndVertical();
		ShowStates(service, data);
	}
}
