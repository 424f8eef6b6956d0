/*
 * Walks a Passenger to a target point with a NavMeshAgent. The agent plans the path but does not
 * move the transform; each Update copies the agent's next position onto the transform, sets the
 * Walk animator values, and completes once within three stopping distances of the destination.
 * While running, the action is registered as a time observer, so pausing disables the agent,
 * resuming re-enables it and a time-speed change rescales agent speed. Stop and Done both
 * unregister it.
 */
using System;
using DrateLix.Game.Actions;
using DrateLix.Structures;
using DrateLix.Utilities;
using UnityEngine;
using Action = DrateLix.Game.Actions.Action;

public class ActionMoveNavMesh : Action, ITime
{
    private UnityEngine.AI.NavMeshAgent m_agent;
    private Animator m_animator;
    private Transform m_transform;

    #region Entity
    [Serializable]
    public class ActionMoveNavMeshEntity : Action.ActionEntity
    {
        public SerializableVector3 target;

        public ActionMoveNavMeshEntity(Vector3 target)
        {
            this.target = target;
        }
    }
    public ActionMoveNavMeshEntity m_entity;
    #endregion

    #region Constructors
    public static Action Create(IMover mover, ActionMoveNavMeshEntity entity)
    {
        // The mover must be a Passenger; any other type leaves obj null and the component lookup
        // fails. An existing agent is reused before a new one is added.
        var obj = mover as Passenger;
        var a = obj.GetComponent<UnityEngine.AI.NavMeshAgent>();
        if (a == null) {
            a = obj.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
        }

        return new ActionMoveNavMesh(a, entity);
    }

    public static Action Create(IMover mover, Vector3 target)
    {
        var obj = mover as Passenger;
        var agent = obj.GetComponent<UnityEngine.AI.NavMeshAgent>();
        if (agent == null) {
            agent = obj.gameObject.AddComponent<UnityEngine.AI.NavMeshAgent>();
        }

        ActionMoveNavMeshEntity entity = new ActionMoveNavMeshEntity(target);
        return new ActionMoveNavMesh(agent, entity);
    }
    #endregion
    private ActionMoveNavMesh(UnityEngine.AI.NavMeshAgent agent, ActionMoveNavMeshEntity entity) : base(entity)
    {
        m_agent = agent;
        m_agent.stoppingDistance = 0.3f;
        m_agent.radius = 1.75f;

        // Integer Range excludes its upper bound, so priority is 0 to 99, varying avoidance
        // between agents.
        m_agent.avoidancePriority = UnityEngine.Random.Range(0, 100);
        m_agent.acceleration = 1000;
        m_agent.angularSpeed = 10;
        // With updatePosition off, the agent only simulates; Update writes nextPosition to the
        // transform itself.
        m_agent.updatePosition = false;
        m_agent.autoBraking = false;
        m_agent.obstacleAvoidanceType = UnityEngine.AI.ObstacleAvoidanceType.MedQualityObstacleAvoidance;
        // Speed is actor speed × 2 × timeScale × 3; for example, speed 1 at time scale 1 gives 6.
        // TimeSpeedHasBeenChanged uses the same formula with the new speed.
        m_agent.speed = (m_agent.GetComponent<MovableActor>().speed * (2 * DrateLix.Time.TimeManager.timeScale)) * 3;


        m_animator = agent.GetComponent<Animator>();
        m_transform = m_agent.transform;
        m_entity = entity;
    }

    public override void Run()
    {
        // The destination is set before registering for time events and entering the running
        // state.
        m_agent.SetDestination(m_entity.target);
        ObserversManager<ITime>.Add(this);
        base.Run();
    }

    public override void Stop(bool quiet = false)
    {
        // ResetPath is only called while the agent is on a NavMesh.
        if (m_agent.isOnNavMesh) {
            m_agent.ResetPath();
        }
        m_animator.SetBool("Walk", false);
        ObserversManager<ITime>.Remove(this);
        base.Stop(quiet);
    }


    protected override void Done()
    {
        ObserversManager<ITime>.Remove(this);
        m_animator.SetBool("Walk", false);
        base.Done();
    }
    bool hasStopped {
        get {
            // With a stopping distance of 0.3, the action counts as arrived within 0.9 units of
            // the destination.
            if (Vector3.Distance(m_agent.destination, m_agent.transform.position) <= 3 * m_agent.stoppingDistance) {
                return true;
            }
            return false;
        }
    }
    UnityEngine.Vector2 smoothDeltaPosition = Vector2.zero;
    UnityEngine.Vector2 velocity = Vector2.zero;

    public override void Update()
    {
        if (hasStopped) {
            Done();
            return;
        }

        Vector3 worldDeltaPosition = m_agent.nextPosition - m_transform.position;

        // Projects this frame's world-space step onto the transform's right and forward axes,
        // giving a local sideways and forward step.
        float dx = Vector3.Dot(m_transform.right, worldDeltaPosition);
        float dy = Vector3.Dot(m_transform.forward, worldDeltaPosition);
        Vector2 deltaPosition = new Vector2(dx, dy);

        // Turns one frame's step into a per-second velocity.
        velocity = deltaPosition / Time.deltaTime;

        // Walks only when moving faster than 0.1 per second and still farther from the goal than
        // the 1.75 agent radius.
        bool shouldMove = velocity.magnitude > 0.1f && m_agent.remainingDistance > m_agent.radius;
        m_animator.SetBool("Walk", shouldMove);
        // Divides by the same 2 × timeScale factor that scales agent speed.
        m_animator.SetFloat("WalkSpeed", velocity.magnitude / (2 * DrateLix.Time.TimeManager.timeScale));

        m_transform.position = m_agent.nextPosition;
    }

    public void OnPause()
    {
        m_agent.enabled = false;
    }

    public void OnResume()
    {
        m_agent.enabled = true;
    }

    public void TimeSpeedHasBeenChanged(DrateLix.Time.SpeedType speedType, float timeSpeed)
    {
        // Uses the passed time speed rather than reading TimeManager.timeScale.
        m_agent.speed = (m_agent.GetComponent<MovableActor>().speed * (2 * timeSpeed)) * 3;
    }
}
