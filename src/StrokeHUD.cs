/*
 * Shows a stroke image while game time is paused and hides it again on resume, by registering as
 * an ITime observer for the lifetime of the component.
 */
using UnityEngine;
using UnityEngine.UI;
using DrateLix.Utilities;
using DrateLix.Time;
using DrateLix;

public class StrokeHUD : MonoBehaviour, ITime
{
    [SerializeField]
    private Image m_strokeImage;

    private void Awake()
    {
        // Registration in Awake is paired with removal in OnDestroy, so the manager stops
        // notifying this component once it is destroyed.
        ObserversManager<ITime>.Add(this);
    }

    private void OnDestroy()
    {
        ObserversManager<ITime>.Remove(this);
    }

    public void OnPause()
    {
        m_strokeImage.gameObject.SetActive(true);
    }

    public void OnResume()
    {
        m_strokeImage.gameObject.SetActive(false);
    }

    /// <summary>
    /// Speed changes do not affect the stroke; only pause and resume do.
    /// </summary>
    public void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed)
    {
    }
}
