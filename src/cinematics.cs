/*
 * Base for timed cinematic steps. Action enters a delay phase only when delay is positive, and
 * Update moves the current phase forward each frame by Time.deltaTime. Subclasses hook into the
 * start of waiting, the start of work, progress and finish through overrides, and Cut ends the
 * work at once through WorkFinished.
 */
using UnityEngine;
using DG.Tweening;
using System;
using UnityEngine.AI;

public class CinematicAction : MonoBehaviour, ICinematic
{
    /// <summary>
    /// True in both Delay and Started; the default Unknown means idle.
    /// </summary>
    public bool isInProgress => m_state != State.Unknown;
    public float delay;
    public float duration;
    private float m_startProgressTime;
    private float m_finishProgressTime;
    private State m_state;

    public virtual void Action()
    {
        if(delay > 0)
        {
            WaitingStarted();
        }
        else
        {
            WorkStarted();
        }
    }

    enum State
    {
        Unknown,
        Delay,
        Started
    }
    private void Update()
    {
        float dt;
        switch (m_state)
        {
            case State.Delay:
                m_startProgressTime += Time.deltaTime;
                // Math.Min returns exactly 1.0f once the ratio reaches 1, so the equality test
                // holds. With delay 2 and 0.5 s frames, the fourth frame starts the work.
                dt = Math.Min(m_startProgressTime / delay, 1.0f);
                if (dt == 1.0f)
                {
                    WorkStarted();
                }
                break;
            case State.Started:
                m_finishProgressTime += Time.deltaTime;
                // WorkProgress receives a value from 0 to 1 and gets exactly 1 on the frame where
                // WorkFinished runs.
                dt = Math.Min(m_finishProgressTime / duration, 1.0f);
                WorkProgress(dt);
                if (dt == 1.0f)
                {
                    WorkFinished();
                }
                break;
        }
    }
    protected virtual void WaitingStarted()
    {
        Debug.Log("waiting started");
        m_state = State.Delay;
        m_startProgressTime = 0;
    }
    protected virtual void WorkProgress(float progress)
    {
    }
    protected virtual void WorkStarted()
    {
        Debug.Log("work started");
        m_state = State.Started;
        m_finishProgressTime = 0;
    }
    protected virtual void WorkFinished()
    {
        Debug.Log("work finished");
        m_state = State.Unknown;
    }
    public virtual void Cut()
    {
        WorkFinished();
    }
}
