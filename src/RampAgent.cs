/*
 * Drives a ramp staff agent through a route of spots as a state machine. StartWorking may first
 * hide the agent and wait spawnDelay. NextAction then leaves the car for the first spot, steps
 * along the spots in routeDirection, or heads back to the car at the route's end. Finished actions
 * come back through ActionHasBeenDone, where check spots start an animation. The animator's state
 * exit calls AnimationCompleteEvent, which advances the agent again. Entity fields persist this
 * progress, and SetupFromSave and LoadAction rebuild the timer and the current action.
 */
using System;
using UnityEngine;
using UnityEngine.Extensions;
using DrateLix.Game.Actions;
using Pathfinding;
using DrateLix.Structures;
using DrateLix.Time;
using Action = DrateLix.Game.Actions.Action;

public class RampAgent : MovableActor
{
  [HideInInspector] public RampAgentRoute spotsRoute;

  public override float speed => 0.5f;

  /// <summary>
  /// Saved state. index is the current spot and is -1 before leaving the car; routeDirection is +1
  /// or -1; finishCheckTime lets the check timer be restored; startPosition is where the agent
  /// begins and returns.
  /// </summary>
  [Serializable]
  public class RampAgentEntity : MovableActorEntity
  {
    public int index = -1;
    public int routeDirection = 1;
    public State state;
    public DateTime finishCheckTime;
    public SerializableVector3 startPosition;
  }
  private const float m_walkAnimCoeff = 3f;
  public RampAgentEntity entity { get { return GetEntity<RampAgentEntity>(); } set { m_entity = value; } }

  private HumanMover m_humanMover;
  protected override void Awake()
  {
    base.Awake();

    m_humanMover = new HumanMover(this);

    SetAnimationSpeed(TimeManager.timeScale);
  }

  protected override void OnDestroy()
  {
    base.OnDestroy();
    
    m_humanMover.Destroy();
  }

  protected override void Start()
  {
    base.Start();
    m_humanMover.SetupSpeed(m_walkAnimCoeff);
  }

  protected override void SetupFromSave()
  {
    base.SetupFromSave();

    // A check in progress is restored by registering its timer again from the saved
    // finishCheckTime.
    if (entity.state == State.Checking) {
      SetupTimer();
    }
  }

  TimeEvent m_timeEvent;
  protected override void PrepareToDestroy()
  {
    base.PrepareToDestroy();
    
    // Unregisters a pending check timer so the time manager no longer holds a reference to this
    // agent.
    if (m_timeEvent != null)
    {
      TimeManager.RemoveTimeEvent(m_timeEvent);
      m_timeEvent = null;
    }
  }

  public enum State
  {
    Unknown,
    WaitingForSpawn,
    Preparing,
    Moving,
    Checking,
    Finishing,
    Done
  }

  /// <summary>
  /// Rebuilds the saved action by state. Moving may be a move to a spot or a wait at a Wait spot,
  /// so both entity kinds are tried; Checking and the other states yield null.
  /// </summary>
  protected override Action LoadAction(Action.ActionEntity actionEntity)
  {
    switch (entity.state)
    {
      case State.WaitingForSpawn:
        {
          return ActionWait.Create(actionEntity as ActionWait.ActionWaitEntity);
        }
      case State.Moving:
        {
          var actionMoveEntity = actionEntity as ActionMove.ActionMoveEntity;
          if (actionMoveEntity != null)
            return ActionMove.Create(this, actionMoveEntity);

          var actionWaitEntity = actionEntity as ActionWait.ActionWaitEntity;
          if (actionWaitEntity != null)
            return ActionWait.Create(actionWaitEntity);
          break;
        }
      case State.Preparing:
      case State.Finishing:
        {
          return ActionMoveAsync.Create(this, route, actionEntity as ActionMoveAsync.ActionMoveAsyncEntity);
        }
    }
    return null;
  }
  public Route route;

  public void SetupSpeed(float speedCoeff)
  {
    m_animator.SetFloat("WalkSpeed", speed * speedCoeff);
    SetAnimationSpeed(TimeManager.timeScale);
  }

  /// <summary>
  /// Example with 4 spots and direction +1: index -1 becomes 0 and the agent leaves the car,
  /// indices 0 to 2 each step one spot forward, and at index 3 it heads to the car. Any spot
  /// flagged reverseRouteAfterSpot then flips the direction.
  /// </summary>
  private void NextAction()
  {
    if(entity.index == -1) {
      entity.index += entity.routeDirection;
      GoFromCar();
    } else if ((entity.routeDirection == -1 && entity.index == 0) || (entity.routeDirection == 1 && entity.index == spotsRoute.spots.Length - 1)) {
      GoToCar();
    } else {
      entity.index += entity.routeDirection;
      MoveToNextSpot();
    }

    if (GetSpot(entity.index).reverseRouteAfterSpot) {
      entity.routeDirection *= -1;
    }
  }

  private void GoToCar()
  {
    entity.state = State.Finishing;
    // Paths back to the start position with the agent's mask; arrival is handled as Finishing in
    // ActionHasBeenDone.
    PathInfo pathInfo = PathInfo.Create(transform.position, entity.startPosition, route, mask);
    var action = ActionMoveAsync.Create(this, route, ActionMoveAsync.ActionMoveAsyncEntity.Create(pathInfo));
    RunAction(action);
  }

  private void GoFromCar()
  {
    entity.state = State.Preparing;
    // Snaps to the start position so the agent and its path start at the same point.
    transform.position = entity.startPosition;
    PathInfo pathInfo = PathInfo.Create(entity.startPosition, GetSpot(entity.index).transform.position, route, mask);
    var action = ActionMoveAsync.Create(this, route, ActionMoveAsync.ActionMoveAsyncEntity.Create(pathInfo));
    RunAction(action);
  }

  public float duration;

  private RampAgentSpot GetSpot(int index) {
    return spotsRoute.spots[index];
  }

  private void MoveToNextSpot() {
    entity.state = State.Moving;
    Action action;
    // Non-Wait spots get a direct move to the spot's position; Wait spots just pass duration game
    // minutes in place.
    if (GetSpot(entity.index).type != RampAgentSpot.Type.Wait) {
      var nodeInfo = NodeInfo.Create(GetSpot(entity.index).transform.position, PathNode.Type.Regular);
      action = ActionMove.Create(this, ActionMove.ActionMoveEntity.Create(new System.Collections.Generic.List<NodeInfo> { nodeInfo }));
    }
    else {
      action = ActionWait.Create(TimeManager.Now.AddMinutes(duration));
    }
    
    RunAction(action);
  }

  private void Check() {
    entity.state = State.Checking;
    var spot = GetSpot(entity.index);

    // The trigger name is built from the spot type, for example CheckEngines gives
    // StartCheckEngines; FinishLoop sends the matching Stop trigger.
    string trigger = "Start" + spot.type;

    m_animator.SetTrigger(trigger);

    // Kept in the entity so SetupFromSave can recreate the timer.
    entity.finishCheckTime = TimeManager.Now.AddMinutes(duration);
    SetupTimer();
  }

  private void SetupTimer() {
    m_timeEvent = new TimeEvent(entity.finishCheckTime, null, FinishLoop);
    TimeManager.AddTimeEvent(m_timeEvent);
  }

  private void FinishLoop(TimeEvent timeEvent) {
    string trigger = "Stop" + GetSpot(entity.index).type;
    m_animator.SetTrigger(trigger);
    m_timeEvent = null;
  }

  public override void ActionHasBeenDone(Action action)
  {
    base.ActionHasBeenDone(action);

    switch (entity.state)
    {
      case State.WaitingForSpawn:
        NextAction();
        break;
      case State.Moving:
      case State.Preparing:
        var rampAgentSpot = GetSpot(entity.index);
        // Navigation and Wait spots need no animation, so arrival continues at once; other types
        // turn to the spot's facing and start a check.
        if (rampAgentSpot.type == RampAgentSpot.Type.Navigation || rampAgentSpot.type == RampAgentSpot.Type.Wait)
          NextAction();
        else {
          transform.rotation = rampAgentSpot.transform.rotation;
          Check();
        }
          
        break;
      case State.Finishing:
        // Done is the final state, and DoneCallback is told that this agent has finished.
        entity.state = State.Done;
        DoneCallback(this);
        break;
    }
  }

  public Action<RampAgent> DoneCallback;

  public override void AnimationCompleteEvent(string animationName)
  {
    base.AnimationCompleteEvent(animationName);
    NextAction();
  }
  public override PathNode.Mask mask
  {
    get
    {
      return PathNode.Mask.AirfieldStaff;
    }
  }

  public float spawnDelay;
  public void StartWorking()
  {
    // With a positive delay on a fresh agent, it moves to (10000, 10000, 10000) and waits
    // spawnDelay game minutes, after which the WaitingForSpawn case starts the route. Calling
    // again during that wait does nothing.
    if(spawnDelay > 0f && entity.state == State.Unknown)
    {
      transform.SetPosition(10000f, 10000f, 10000f);
      ActionWait wait = ActionWait.Create(TimeManager.Now.AddMinutes(spawnDelay));
      entity.state = State.WaitingForSpawn;
      RunAction(wait);
      return;
    }
    if(entity.state == State.WaitingForSpawn)
      return;
    NextAction();
  }

  public void StopWorking()
  {
    StopCurrentAction();
  }
}
