/*
 * Drives the game speed buttons. Each child object carries a TimePanelItem, and clicking one sends
 * a set-speed command through the command manager. The panel registers itself for time and
 * speed-lock notifications from Awake to OnDestroy, and it refreshes the buttons when the speed
 * changes or a lock changes. A button can be pressed only if its speed is not the current one and
 * is not locked.
 */
using System.Collections.Generic;
using DrateLix.Utilities;
using DrateLix.Time;
using UnityEngine;
using UnityEngine.UI;

public class TimePanel : GameComponent, ITime, ITimeSpeedLocker
{
    /// <summary>
    /// Maps each speed to its child button, filled lazily by SetupIfNeeded.
    /// </summary>
    private Dictionary<SpeedType, TimePanelItem> m_buttons = new Dictionary<SpeedType, TimePanelItem>();

    protected override void Awake()
    {
        base.Awake();
        ObserversManager<ITime>.Add(this);
        ObserversManager<ITimeSpeedLocker>.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        ObserversManager<ITime>.Remove(this);
        ObserversManager<ITimeSpeedLocker>.Remove(this);
    }

    protected override void Start()
    {
        base.Start();
        UpdateSpeedButtons(TimeManager.speedType);
    }

    private void SetupIfNeeded()
    {
        // Built on first use, so whichever of Start or TimeSpeedLocked runs first sets it up.
        // Every child must have a TimePanelItem, and two children with the same speed make
        // Dictionary.Add throw.
        if (m_buttons.Count == 0)
        {
            foreach (Transform button in transform)
            {
                var item = button.GetComponent<TimePanelItem>();
                item.button.onClick.AddListener(() =>
                {
                    ChangeGameSpeed(item.speedType);
                });

                m_buttons.Add(item.speedType, item);
            }
        }
    }

    private void UpdateSpeedButtons(SpeedType speedType)
    {
        SetupIfNeeded();
        foreach (var time in m_buttons)
        {
            var button = time.Value;
            // For example, at the current speed that button is disabled, and a locked speed stays
            // disabled even when it is not current.
            var interactable = button.speedType != speedType && !TimeManager.IsSpeedLocked(time.Key);

            button.button.interactable = interactable;
        }
    }

    public void ChangeGameSpeed(SpeedType speedType)
    {
        // Plays the sound named "Set_" plus the speed before sending the command.
        SoundManager.mainAudio.PlaySound("Set_" + speedType);

        var command = new TimeManager.SetSpeedCommand(speedType);
        // The command goes through CheckAndExecute instead of changing the speed here. The buttons
        // update later, in TimeSpeedHasBeenChanged.
        DependencyResolver.Get<DrateLix.Commands.CommandManager>().CheckAndExecute(command);
    }

    public void OnPause()
    {
    }

    public void OnResume()
    {
    }

    public void TimeSpeedHasBeenChanged(SpeedType speedType, float timeSpeed)
    {
        UpdateSpeedButtons(speedType);
        SoundManager.mainAudio.PlaySound("Set_" + speedType);
    }

    public void TimeSpeedLocked(SpeedType type, bool locked)
    {
        SetupIfNeeded();
        m_buttons[type].button.interactable = !locked;
        // Re-evaluates every button against the current speed and all locks.
        UpdateSpeedButtons(TimeManager.speedType);
    }
}
