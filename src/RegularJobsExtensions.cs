/*
 * Converts a RegularJobs value to a JobType through JobType.CreateJobType.
 */
using UnityEngine;

public static class RegularJobsExtensions
{
    public static JobType AsJobType(this RegularJobs regularJobs)
    {
        return JobType.CreateJobType(regularJobs);
    }
}
