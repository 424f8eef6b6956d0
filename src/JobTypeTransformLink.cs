/*
 * Serialized link between a Transform container and a RegularJobs value stored as a raw int.
 */
using NaughtyAttributes;
using UnityEngine;

[System.Serializable]
public class JobTypeTransformLink
{
    [SerializeField]
    private int m_value;
    [SerializeField]
    private Transform m_container;

    public JobTypeTransformLink()
    {
        m_value = 0;
    }

    public JobType GetJobType()
    {
        // A new JobType each call; the default m_value of 0 yields the combination isValid
        // rejects.
        return JobType.CreateJobType((RegularJobs)m_value);
    }

    public Transform container => m_container;
}
