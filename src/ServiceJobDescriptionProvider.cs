/*
 * Maps a configured service type to a single job type, which answers support checks, fills
 * jobTypes and serves as the description.
 */
using System.Collections.Generic;
using DrateLix.Game.Buildings;
using DrateLix.Game.Staff;
using UnityEngine;

[System.Serializable]
public class ServiceJobDescriptionProvider : IJobDescriptionProvider<ServiceJobConfig>
{
    [SerializeField]
    private ServiceType m_serviceType = ServiceType.Catering;

    /// <summary>
    /// Recomputed from the service type on each read, so it follows m_serviceType, which starts as
    /// Catering.
    /// </summary>
    private JobType jobType => GetJobType(m_serviceType);

    public string jobDescriptionInfo => jobType.ToString();

    public List<JobType> jobTypes { get; } = new List<JobType>(1);

    public void SetupWithConfig(ServiceJobConfig config)
    {
        m_serviceType = config.serviceType;
        // Each setup call appends, so setting up twice leaves two entries in jobTypes.
        jobTypes.Add(jobType);
    }

    public void SetupWithConfig(ScriptableObject config)
    {
        SetupWithConfig((ServiceJobConfig)config);
    }

    public bool IsSupportingJobType(JobType jobType)
    {
        return this.jobType == jobType;
    }

	public static JobType GetJobType(ServiceType serviceType)
    {
        switch (serviceType)
        {
            case ServiceType.Catering:
                return JobType.CreateJobType(RegularJobs.TransferCatering);
            case ServiceType.Fueling:
                return JobType.CreateJobType(RegularJobs.TransferFuel);
            // Both flight checks share the ramp service job, so either service type gives the same
            // job type; service types not listed give JobType.Invalid.
            case ServiceType.AfterflightCheck:
            case ServiceType.PreflightCheck:
                return JobType.CreateJobType(RegularJobs.RampService);
            case ServiceType.WaterCartage:
                return JobType.CreateJobType(RegularJobs.TransferWater);
            case ServiceType.LavatoryDrainage:
                return JobType.CreateJobType(RegularJobs.TransferWaste);
            case ServiceType.Cleaning:
                return JobType.CreateJobType(RegularJobs.CleaningService);
            default:
                return JobType.Invalid;
        }
    }
}
