/*
 * Contract for objects that report the job types they support and are configured from a
 * ScriptableObject.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DrateLix.Game.Staff
{
    public interface IJobDescriptionProvider
    {
        /// <summary>
        /// Techincal job info for watching in LiveData
        /// </summary>
        string jobDescriptionInfo { get; }

        bool IsSupportingJobType(JobType jobType);

        void SetupWithConfig(ScriptableObject configObject);

        List<JobType> jobTypes { get; }
    }

    /// <summary>
    /// This generic variant adds a strongly typed config overload. Because T is contravariant, a
    /// provider for a base config type can stand in where a derived config type is expected.
    /// </summary>
    public interface IJobDescriptionProvider<in T> : IJobDescriptionProvider
    {
        void SetupWithConfig(T config);
    }
}
