/*
 * Keeps the Animator on the same GameObject playing at the game's time scale. It reads
 * TimeManager.timeScale in Awake and applies each later time-speed notification it receives as a
 * registered ITime observer.
 */
using UnityEngine;
using DrateLix.Time;
using DrateLix.Utilities;

public class AnimatorController : MonoBehaviour, ITime
{
    protected Animator m_animator;

    public Animator animator
    {
        get => m_animator;
        set => m_animator = value;
    }

    private void Awake()
    {
        m_animator = GetComponent<Animator>();
        ObserversManager<ITime>.Add(this);
        SetAnimationSpeed(TimeManager.timeScale);
    }

    private void OnDestroy()
    {
        ObserversManager<ITime>.Remove(this);
    }

    protected virtual void SetAnimationSpeed(float speed)
    {
        // The field is null when the GameObject has no Animator or the property was set to null;
        // speed changes are then ignored.
        if (m_animator != null)
        {
            m_animator.speed = speed;
        }
    }

    public virtual void OnPause()
    {
        
    }

    public virtual void OnResume()
    {
        
    }

    public virtual void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed)
    {
        SetAnimationSpeed(timeSpeed);
    }
}
