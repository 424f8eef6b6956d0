/*
 * Moves the airplane along its right axis by m_distance over m_duration, with an optional delay
 * before and an optional pause after. When the sequence completes, the airplane is put back at the
 * position captured in Awake and the sequence is rebuilt, so the flight repeats. Awake must run
 * before Start so the initial position is the pre-movement one.
 */
using DG.Tweening;
using UnityEngine;

public class MenuAirplaneMover : MonoBehaviour
{
    [SerializeField]
    GameObject m_airplane;

    [SerializeField]
    float m_distance;
    [SerializeField]
    float m_duration;
    [SerializeField]
    float m_startDelay;
    [SerializeField]
    float m_loopInterval;

    [SerializeField]
    [InspectorButton(nameof(RestartMovement))]
    bool m_restartMovement;

    Vector3 m_initialPosition;

    Sequence m_sequence;

    void Awake()
    {
        m_initialPosition = m_airplane.transform.position;
    }

    void Start()
    {
        m_sequence = DOTween.Sequence()
            .SetEase(Ease.Linear)
            .OnComplete(TweenCompleted);
        // The target is taken from the current position, which is why RestartMovement resets the
        // position before calling Start again.
        var targetPos = m_airplane.transform.position + m_airplane.transform.right * m_distance;
        var tween = m_airplane.transform.DOMove(targetPos, m_duration);
        if (m_startDelay > 0)
        {
            m_sequence.AppendInterval(m_startDelay);
        }
        m_sequence.Append(tween);
        if (m_loopInterval > 0)
        {
            m_sequence.AppendInterval(m_loopInterval);
        }
        m_sequence.Play();
        MeshClipper.DrawCross(targetPos, 10, Color.red, 20);


    }

    void OnDestroy()
    {
        // The null check covers destruction before Start has created the sequence.
        m_sequence?.Kill();
    }

    void RestartMovement()
    {
        m_sequence.Kill();
        m_airplane.transform.position = m_initialPosition;
        Start();
    }

    void TweenCompleted()
    {
        Debug.Log("TweenCompleted" + name);
        RestartMovement();
    }
}
