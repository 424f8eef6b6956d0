/*
 * Moves and turns the attached object for a set time, then snaps it back to where it started.
 * Setup supplies the targets, and Play starts a coroutine that runs once per frame until the time
 * runs out or Stop sets the shared m_stop flag. With ignorInitialTransform true, Stop first
 * overwrites the saved start, so the object stays where it is.
 */
using UnityEngine;
using System.Collections;

public class CameraFollow : MonoBehaviour
{
    private Transform m_follow;
    private Transform m_lookAt;

    private Vector3 m_initialPosition;
    private Quaternion m_initialRotation;

    private bool m_stop;

    public void Reset()
    {
        m_follow = null;
        m_lookAt = null;
    }


    public void Setup(Transform follow, Transform lookAt)
    {
        m_follow = follow;
        m_lookAt = lookAt;
    }

    public void Play(float duration)
    {
        if (m_follow != null || m_lookAt != null)
            StartCoroutine(InternalPlay(duration));
    }

    IEnumerator InternalPlay(float time)
    {
        float currentTime = 0;
        m_initialPosition = transform.position;
        // The offset is taken once at the start. For example, a follow target at (10,0,0) and a
        // camera at (10,5,-8) give diff (0,-5,8), so the camera keeps 5 above and 8 behind as the
        // target moves.
        Vector3 diff = m_follow != null ? m_follow.position - transform.position : Vector3.zero;
        m_initialRotation = transform.rotation;
        m_stop = false;

        while (currentTime < time)
        {
            currentTime += Time.deltaTime;

            if (m_follow != null)
                transform.position = m_follow.position - diff;
            if (m_lookAt != null)
                transform.rotation = Quaternion.LookRotation((m_lookAt.position - transform.position).normalized);

            if (m_stop)
                break;

            yield return null;
        }

        transform.position = m_initialPosition;
        transform.rotation = m_initialRotation;
    }

    public void Stop(bool ignorInitialTransform = false)
    {
        if (ignorInitialTransform)
        {
            m_initialPosition = transform.position;
            m_initialRotation = transform.rotation;
        }
        m_stop = true;
    }
}
