/*
 * Two timed cinematic steps built on CinematicAction. One sends a group of navigation agents
 * toward a target and puts them back where they started when the work ends. The other moves the
 * camera on this GameObject along a path, or with a CameraFollow, for the action's duration.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using UnityEngine.AI;

public class CinematicQueueAction : CinematicAction
{
    [SerializeField]
    NavMeshAgent[] m_agents;
    [SerializeField]
    Transform m_target;

    List<Vector3> m_startPositions;

    protected override void WaitingStarted()
    {
        base.WaitingStarted();
    }
    protected override void WorkProgress(float progress)
    {
    }
    protected override void WorkStarted()
    {
        base.WorkStarted();
        // Start positions are stored in agent order, so WorkFinished restores each agent from the
        // same index.
        m_startPositions = new List<Vector3>();
        foreach (var agent in m_agents)
        {
            m_startPositions.Add(agent.transform.position);
            agent.isStopped = false;
            agent.SetDestination(m_target.position);
        }
    }
    protected override void WorkFinished()
    {
        for (int i = 0; i < m_agents.Length; i++)
        {
            var agent = m_agents[i];
            agent.transform.position = m_startPositions[i];
            agent.isStopped = true;
            // Setting nextPosition as well as the transform moves the agent's simulated position
            // to the restored spot.
            agent.nextPosition = m_startPositions[i];
        }
        base.WorkFinished();
    }
}

public class CinematicCameraTrajectoryAction : CinematicAction
{
    [SerializeField]
    CPC_CameraPath m_trajectory;

    [SerializeField]
    Transform m_follow;

    [SerializeField]
    Transform m_lookAt;

    protected override void WorkStarted()
    {
        base.WorkStarted();
        // Without a trajectory, the CameraFollow on this object does the work; otherwise the path
        // drives this object's Camera. Both run for duration.
        if(m_trajectory == null)
        {
            var cameraFollow = GetComponent<CameraFollow>();
            cameraFollow.Setup(m_follow, m_lookAt);
            cameraFollow.Play(duration);
        }
        else
        {
            m_trajectory.SetupPath(gameObject.GetComponent<Camera>(), m_follow, m_lookAt, false);
            m_trajectory.PlayPath(duration);
        }
    }
    protected override void WorkFinished()
    {
        base.WorkFinished();
        (GetComponent<CameraFollow>()).Reset();
        m_trajectory?.StopPath();

    }
}
