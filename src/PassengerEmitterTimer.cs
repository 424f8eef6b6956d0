/*
 * Drives the emitter on the same object at a fixed period: Start schedules a first spawn at time
 * zero, and each spawn schedules the next. An empty type name spawns random types, otherwise the
 * named type; a period of zero or less schedules nothing.
 */
using UnityEngine;
using DrateLix;
using DrateLix.Time;

[RequireComponent(typeof(PassengerEmitter))]
public class PassengerEmitterTimer : MonoBehaviour
{
    [SerializeField]
    private int m_periodInSeconds;

    [SerializeField]
    private string m_type;

    PassengerEmitter m_emitter;

    enum Mode
    {
        defaultPax, randomPax
    }

    private float m_currentTime;

    void Start()
    {
        m_emitter = GetComponent<PassengerEmitter>();

        if (m_periodInSeconds > 0)
        {
            TimeManager.AddTimeEvent(0, GenerateHuman);
            return;
        }
        else
        {

            print("no period for emitter");
        }
    }

    void GenerateHuman(TimeEvent timeEvent)
    {
        // Once destroyed, the timer stops rescheduling itself.
        if (this == null)
        {
            return;
        }

        if (string.IsNullOrEmpty(m_type))
        {
            m_emitter.GenerateRandom();
        }
        else
        {
            m_emitter.GenerateType(m_type);
        }

        // The period is divided by 60 before scheduling, so a 90 second period is passed as 1.5.
        TimeManager.AddTimeEvent(m_periodInSeconds / 60f, GenerateHuman);
    }
}
