/*
 * Runs a menu scene's traffic. It spawns random vehicle prefabs on a timed schedule with their
 * actor and lights turned off. Each vehicle gets start and end points that differ from the
 * previous spawn's indices, and the traffic system is asked to build and start a trip between
 * them. Spawned agents are tracked until their trip-finished event removes and destroys them. When
 * the last one goes, the spawn timeline is restarted.
 */
using System.Collections.Generic;
using DG.Tweening;
using TrafficSystem;
using UnityEngine;

public class MenuVehiclesManager : MonoBehaviour
{
    [SerializeField]
    List<Vector3> m_startPoints;
    [SerializeField]
    List<Vector3> m_endPoints;
    [SerializeField]
    List<GameObject> m_agentPrefabs;
    [SerializeField]
    [InspectorButton(nameof(SpawnAgent))]
    bool spawnAgent;

    List<VehicleAgentProxy> m_spawnedAgents = new List<VehicleAgentProxy>();
    Sequence m_mainSequence;

    int m_prevStartPointIndex = -1;
    int m_prevEndPointIndex = -1;
    /// <summary>
    /// Spawns happen at 0.5 s, 5.5 s and 10.5 s, followed by 20 s of idle time. The sequence does
    /// not loop by itself; AgentTripFinished restarts it, or its completion does when no agent is left.
    /// </summary>
    void Start()
    {
        m_mainSequence = DOTween.Sequence().SetEase(Ease.Linear);

        m_mainSequence.AppendInterval(0.5f);
        m_mainSequence.AppendCallback(SpawnAgent);
        m_mainSequence.AppendInterval(5f);
        m_mainSequence.AppendCallback(SpawnAgent);
        m_mainSequence.AppendInterval(5f);
        m_mainSequence.AppendCallback(SpawnAgent);
        m_mainSequence.AppendInterval(20f);
        m_mainSequence.OnComplete(() =>
        {
            if (m_spawnedAgents.Count == 0)
            {
                Start();
            }
        });

        m_mainSequence.Play();
    }

    void OnDestroy()
    {
        Stop();
    }

    /// <summary>
    /// Returns a random value in [fromNr, exclusiveToNr) other than exceptNr. It draws plainly when
    /// exceptNr is out of range or the range has at most one value. For example, (0, 3, 1) redraws
    /// until it gets 0 or 2. The initial -1 indices take the plain branch.
    /// </summary>
    public static int RandomExcept(int fromNr, int exclusiveToNr, int exceptNr)
    {
        if (exceptNr < fromNr || exceptNr > exclusiveToNr || Mathf.Abs(fromNr - exclusiveToNr) <= 1)
        {
            return UnityEngine.Random.Range(fromNr, exclusiveToNr);
        }
        var result = exceptNr;
        for (; result == exceptNr; result = UnityEngine.Random.Range(fromNr, exclusiveToNr)) ;
        return result;
    }

    void SpawnAgent()
    {

        var trafficSystemManager = DrateLix.Utilities.DependencyResolver.Get<TrafficSystemManagerSystem>();

        var randomPrefabIndex = UnityEngine.Random.Range(0, m_agentPrefabs.Count);
        var agentGameObject = GameObject.Instantiate(m_agentPrefabs[randomPrefabIndex]);

        if (agentGameObject.TryGetComponent(out Actor actor)) 
        {
            actor.enabled = false;
        }

        if (agentGameObject.TryGetComponent(out LightsController lightsController))
        {
            lightsController.enabled = false;
            lightsController.DisableLights();
        }

        var agent = agentGameObject.GetComponent<VehicleAgentProxy>();
        int startPointIndex, endPointIndex;
        Vector3 start, end;
        var inverseDiff = new Vector3();
        // Redraws both indices until start and end are at least 1 unit apart, since the squared
        // distance is compared with 1.
        do
        {

            startPointIndex = RandomExcept(0, m_startPoints.Count, m_prevStartPointIndex);
            endPointIndex = RandomExcept(0, m_endPoints.Count, m_prevEndPointIndex);
            start = m_startPoints[startPointIndex];
            end = m_endPoints[endPointIndex];
            inverseDiff = start - end;
        } while (inverseDiff.sqrMagnitude < 1);
        m_prevStartPointIndex = startPointIndex;
        m_prevEndPointIndex = endPointIndex;
        // The start is written to both the transform and the traffic agent's position before the
        // trip is built.
        agent.transform.position = start;
        agent.trafficAgent.worldPosition = start;
        var tripInfo = trafficSystemManager.BuildTrip(agent.trafficAgent, end);
        // Agents without a trip are destroyed before being added to the list, so they never count
        // toward m_spawnedAgents.
        if (tripInfo.trip == null)
        {
            Debug.Log($"No trip found for start and end points({m_prevStartPointIndex}, {m_prevEndPointIndex})");
            Destroy(agentGameObject);
            return;
        }
        trafficSystemManager.trafficSystem.StartTripForAgent(agent.trafficAgent, tripInfo.trip);
        // The lambda captures this agent, so the finish event removes exactly the vehicle that
        // raised it.
        agent.trafficAgent.tripFinishedEvent += finishedTrip =>
        {
            AgentTripFinished(agent);
        };

        m_spawnedAgents.Add(agent);
    }

    void AgentTripFinished(VehicleAgentProxy agent)
    {
        m_spawnedAgents.Remove(agent);
        agent.trafficAgent.StopCurrentTrip();
        Destroy(agent.gameObject);
        // Finishing the last agent kills the running timeline and starts a new one immediately,
        // without waiting for the remaining idle time.
        if (m_spawnedAgents.Count == 0)
        {
            m_mainSequence.Kill();
            Start();
        }
    }

    /// <summary>
    /// Stops trips and clears the list without destroying the agent objects.
    /// </summary>
    public void Stop()
    {
        m_mainSequence.Kill();
        foreach (var agent in m_spawnedAgents)
        {
            agent.trafficAgent.StopCurrentTrip();
        }
        m_spawnedAgents.Clear();
    }
}
