/*
 * Asset that stores serialized regular job entries and builds runtime JobType objects from them
 * lazily, once per loaded asset instance.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "Resources/Create Job Type Config")]
public class JobTypeConfig : ScriptableObject
{
    [SerializeField] private List<RegularJobs> m_regularJobs;
    /// <summary>
    /// Not serialized, so the list is rebuilt from m_regularJobs on first access after each load.
    /// </summary>
    [System.NonSerialized] private List<JobType> m_jobTypes;

    public List<JobType> jobTypes
    {
        get
        {
            if (m_jobTypes != null)
            {
                return m_jobTypes;
            }

            m_jobTypes = new List<JobType>(m_regularJobs.Count);

            foreach (RegularJobs jobData in m_regularJobs)
            {
                m_jobTypes.Add(JobType.CreateJobType(jobData));
            }

            return m_jobTypes;
        }
    }
}
