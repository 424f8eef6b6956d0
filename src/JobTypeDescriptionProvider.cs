/*
 * Answers job support from a JobTypeConfig: its job list decides support checks, is exposed as
 * jobTypes and is joined into a parenthesized description.
 */
using System.Collections.Generic;
using DrateLix.Game.Staff;
using UnityEngine;

[System.Serializable]
public class JobTypeDescriptionProvider : IJobDescriptionProvider<JobTypeConfig>
{
    private JobTypeConfig m_jobTypeConfig;
    
    /// <summary>
    /// Two types A and B give "(A, B)"; SetupWithConfig must run first, as every member reads the
    /// config.
    /// </summary>
    public string jobDescriptionInfo => "(" + string.Join(", ", m_jobTypeConfig.jobTypes) + ")";
    
    public void SetupWithConfig(JobTypeConfig config)
    {
        m_jobTypeConfig = config;
    }
    
    public bool IsSupportingJobType(JobType jobType)
    {
        return m_jobTypeConfig.jobTypes.Contains(jobType);
    }

    public void SetupWithConfig(ScriptableObject configObject)
    {
        SetupWithConfig((JobTypeConfig)configObject);
    }

    public List<JobType> jobTypes
    {
        get
        {
            return m_jobTypeConfig.jobTypes;
        }
    }
}
