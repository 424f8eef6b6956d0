/*
 * Drives an Animator's playback speed from a traffic agent's velocity and the game's time scale.
 * It is registered as an ITime observer from Awake until OnDestroy. The speed is recomputed in
 * Start, in every Update and on each time-speed notification.
 */
using DrateLix.Time;
using DrateLix.Utilities;
using TrafficSystem;
using UnityEngine;

public class AgentAnimationController : MonoBehaviour, ITime
{
    [SerializeField]
    private Actor m_actor;
    [SerializeField]
    private Animator m_animator;
    [SerializeField]
    private VehicleAgentProxy m_agentProxy;
    [SerializeField] 
    private float m_speedFactor = 1f;

    private void Awake()
    {
        ObserversManager<ITime>.Add(this);
    }
    
    private void OnDestroy()
    {
        ObserversManager<ITime>.Remove(this);
    }

    private void Start()
    {
        UpdateSpeed(TimeManager.timeScale);
    }

    private void UpdateSpeed(float timeSpeed)
    {
        // Velocities below 0.1 count as zero, so a nearly stopped agent freezes its animation.
        // Example: velocity 5, max velocity 10, time scale 2 and factor 1 give an animator speed
        // of 1.0.
        float current = m_agentProxy.trafficAgent.velocity < 0.1 ? 0.0f : m_agentProxy.trafficAgent.velocity;
        var velocity = current / m_agentProxy.trafficAgent.maxVehicleVelocity;
        m_animator.speed = timeSpeed * velocity * m_speedFactor;
    }

    private void Update()
    {
        UpdateSpeed(TimeManager.timeScale);
    }
    
    public void OnPause()
    {
        
    }

    public void OnResume()
    {
        
    }

    public void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed)
    {
        UpdateSpeed(timeSpeed);
    }
}
