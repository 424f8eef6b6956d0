/*
 * Switches a list of GameObjects with the cinematic phases: with m_inverse false they are hidden
 * while waiting, shown during the work and hidden again when it ends, and m_inverse true flips
 * each of these states. With no delay the waiting step never runs, so the targets are not set
 * before the work starts.
 */
using UnityEngine;

public class OnOffAction : CinematicAction
{
    [SerializeField]
    GameObject[] m_targetList;

    [SerializeField]
    bool m_inverse;

    protected override void WaitingStarted()
    {
        base.WaitingStarted();
        foreach (var target in m_targetList)
        {
            target.SetActive(m_inverse);
        }
    }
    protected override void WorkStarted()
    {
        base.WorkStarted();
        foreach (var target in m_targetList)
        {
            target.SetActive(!m_inverse);
        }
    }
    protected override void WorkFinished()
    {
        base.WorkFinished();
        foreach (var target in m_targetList)
        {
            target.SetActive(m_inverse);
        }
    }

}
