/*
 * Abstract base for window content. Subclasses decide whether a close is allowed and react to
 * selection and closing. Windows marked pauseGame pause TimeManager while enabled and resume it
 * when disabled.
 */
using System;
using DrateLix.Time;
using UnityEngine;

public abstract class Window : MonoBehaviour
{
    public Action m_closeDelegate;
    public bool pauseGame;
    private SpeedType m_speedType;

    public abstract bool ShouldCloseWindow();

    public abstract void WindowStatusChanged(bool isActive);

    public abstract void WindowWillBeClosed();

    protected virtual void OnEnable()
    {
        if (pauseGame)
        {
            TimeManager.Pause();
        }
    }

    protected virtual void OnDisable()
    {
        if (pauseGame)
        {
            TimeManager.Resume(true);
        }
    }

    /// <summary>
    /// Runs the subclass cleanup before notifying m_closeDelegate, the same order
    /// SimpleWindow.TryClose uses.
    /// </summary>
    public void CloseWindow()
    {
        WindowWillBeClosed();
        m_closeDelegate?.Invoke();
    }
}
