/*
 * Runs a checkpoint session for a flight as a sequence of states, with a StateHandler that calls a
 * handler for three of them: FindExecutors, StartWorking and CleanUp. The FindExecutors handler
 * takes a checkpoint id from the supplied delegate and asks CheckPointsManager to assign it. The
 * StartWorking handler asks the manager to start the session, and the CleanUp handler stops and
 * unassigns. A refused request yields a blocker, and the service does not advance while the
 * handler reports the current state as blocked. Abort and cancellation withdraw pending manager
 * requests, and the nested entity saves the id, the session and the handler progress.
 */
#region

using System;
using System.Text;
using DrateLix.Requests;
using DrateLix.Utilities;
using UnityEngine;

#endregion

public class CheckPointService : StatesWithBlockers<CheckPointService.State>
{
	/// <summary>
	/// The declared order matters because Cancelled compares states with &lt;=, so reordering
	/// changes which states release checkpoint resources.
	/// </summary>
	public enum State
	{
		NotReady, //created object
		FindExecutors, //assign executors
		ExecutorsReady,
		StartWorking,
		StartTimer,
		Working,
		FinishWorking,
		CleanUp,
		Done
	}

	/// <summary>
	/// The delegate is called on every run of the FindExecutors handler, so a retry after a blocker
	/// can receive a different id.
	/// </summary>
	public delegate ulong CheckPointIdProvider();

	public ulong m_checkPointId;

	private SessionData session;

	private StateHandler<State> m_handlers;
	private CheckPointsManager m_checkPointManager;
	/// <summary>
	/// The handler for FindExecutors asks this delegate for the checkpoint id.
	/// </summary>
	private readonly CheckPointIdProvider m_idDelegate;

	public CheckPointService(ulong flightId, int requestedAmount, int duration, CheckPointIdProvider dlg,
		BlockersManager blockersManager) : base(blockersManager)
	{
		session = new SessionData(flightId, duration, requestedAmount);
		m_idDelegate = dlg;
		InitManagers();
		InitHandlers();
	}

	/// <summary>
	/// The handlers and the delegate must exist before Load, because Apply calls m_handlers.Load.
	/// Here the session comes from the saved entity instead of constructor arguments.
	/// </summary>
	public CheckPointService(GlobalEntity e, CheckPointIdProvider dlg, BlockersManager blockersManager) : base(
		blockersManager)
	{
		InitManagers();
		InitHandlers();
		m_idDelegate = dlg;
		Load(e);
	}

	void InitManagers()
	{
		m_checkPointManager = DependencyResolver.Get<CheckPointsManager>();
	}

	void InitHandlers()
	{
		m_handlers = new StateHandler<State>(TryNextState, m_blockersManager);
		m_handlers.Add(State.FindExecutors, AssignCheckPoint);
		m_handlers.Add(State.StartWorking, StartCheckPoint);
		m_handlers.Add(State.CleanUp, StopCheckPoint);
	}

	/// <summary>
	/// The session's process id identifies this request to the manager, and on refusal the
	/// manager's blocker is returned so that this state waits on it.
	/// </summary>
	StateHandler<State>.Result AssignCheckPoint()
	{
		m_checkPointId = m_idDelegate();
		Blocker blocker;
		if (m_checkPointManager.TryAssignCheckPoint(m_checkPointId, session.processId, out blocker))
			return StateHandler<State>.Result.Done();
		return StateHandler<State>.Result.Blocked(blocker);
	}

	StateHandler<State>.Result StartCheckPoint()
	{
		Blocker blocker;
		if (m_checkPointManager.TryStartCheckPoint(m_checkPointId, session, out blocker))
			return StateHandler<State>.Result.Done();
		return StateHandler<State>.Result.Blocked(blocker);
	}

	/// <summary>
	/// The checkpoint is stopped before it is unassigned, and the result is always Done, so CleanUp
	/// never blocks.
	/// </summary>
	StateHandler<State>.Result StopCheckPoint()
	{
		m_checkPointManager.StopCheckPoint(m_checkPointId, session.processId);
		m_checkPointManager.UnassignCheckPoint(m_checkPointId, session.processId);
		return StateHandler<State>.Result.Done();
	}

	/// <summary>
	/// On abort, only the pending assign and start requests are dropped, and no stop or unassign is
	/// issued here.
	/// </summary>
	protected override void Aborted()
	{
		m_checkPointManager.ForgetAssignRequest(m_checkPointId, session.processId);
		m_checkPointManager.ForgetStartRequest(m_checkPointId, session.processId);
	}

	public override string GetBlockerInfoForState(State state)
	{
		return string.Format("Checkpoint [{0}] {1}", m_checkPointId, state);
	}

	/// <summary>
	/// States from CleanUp onward skip the release, since the CleanUp handler has already stopped
	/// and unassigned. A checkpoint is stopped only if the manager reports it still working with
	/// this process.
	/// </summary>
	protected override void Cancelled()
	{
		m_handlers.Revoke();
		if (GetState() <= State.FinishWorking)
		{
			m_checkPointManager.ForgetAssignRequest(m_checkPointId, session.processId);
			m_checkPointManager.ForgetStartRequest(m_checkPointId, session.processId);
			if (m_checkPointManager.IsWorkingWith(m_checkPointId, session.processId))
				m_checkPointManager.StopCheckPoint(m_checkPointId, session.processId);
			if (GlobalEntity.IsValidId(m_checkPointId))
				//assigned successfuly
				m_checkPointManager.UnassignCheckPoint(m_checkPointId, session.processId);
		}
	}

	protected override void ChangeState(State state)
	{
		var result = m_handlers.TryChangeState(state);
		m_handlers.ApplyResultOfChanging(result, state);
	}

	protected override bool ShouldSwitchState()
	{
		// The service moves on only while the handler holds no blocker for the current state.
		return !m_handlers.IsBlocked(GetState());
	}

	public override string ToString()
	{
		var s = new StringBuilder();
		s.Append("blockers state = ");
		s.Append(base.ToString());

		return s.ToString();
	}

	public override string savableName
	{
		get { return "CheckPointService"; }
	}

	public override GlobalEntity Save()
	{
		return new CheckPointServiveEntity(this, base.Save());
	}

	public override void Load(GlobalEntity savedEntity)
	{
		// The base states are restored before Apply sets the session, the id and the handler data.
		var entity = savedEntity as CheckPointServiveEntity;
		base.Load(entity.m_states);
		entity.Apply(this);
	}

	public override void Loaded(GlobalEntity savedEntity)
	{
		var entity = savedEntity as CheckPointServiveEntity;
		base.Loaded(entity.m_states);
		entity.ApplyLoaded(this);
	}

	/// <summary>
	/// The obsolete flight id and duration fields are kept so that older saves can still rebuild a
	/// session.
	/// </summary>
	[Serializable]
	public class CheckPointServiveEntity : GlobalEntity
	{
		private ulong m_checkPointId;
		[Obsolete] private ulong m_flightId;
		[Obsolete] private int m_duration;
		private SessionData m_session;
		private GlobalEntity m_handlers;
		public GlobalEntity m_states;

		public CheckPointServiveEntity(CheckPointService parent, GlobalEntity baseEntity)
		{
			m_checkPointId = parent.m_checkPointId;
			m_session = parent.session;
			m_handlers = parent.m_handlers.Save();
			m_states = baseEntity;
		}

		public void Apply(CheckPointService parent)
		{
			// Saves older than this version carry no SessionData, so one is built from the
			// obsolete fields with 30 as the requested amount.
			if (Global.saveVersion.LessThan(0, 7, 1, 216))
				parent.session = new SessionData(m_flightId, m_duration, 30);
			else
				parent.session = m_session;
			parent.m_checkPointId = m_checkPointId;
			parent.m_handlers.Load(m_handlers);
		}

		public void ApplyLoaded(CheckPointService parent)
		{
			// This second loading pass for the handlers runs from Loaded, after Load has already
			// restored them through Apply.
			parent.m_handlers.Loaded(m_handlers);
		}
	}
}
