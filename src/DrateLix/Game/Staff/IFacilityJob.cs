using DrateLix.Game.Actions;

namespace DrateLix.Game.Staff
{
    /// <summary>
    /// Action here resolves to DrateLix.Game.Actions.Action, since System is not imported in this
    /// file.
    /// </summary>
    public interface IFacilityJob
    {
        /// <summary>
        /// Facility job needs the facility to work with
        /// </summary>
        FacilityWithSlots facility { get; set; }

        float GetLoadingTime(JobPart part);

        /// <summary>
        /// Method for getting amount of something by employee per job.
        /// </summary>
        /// <param name="vehicle">Employee.</param>
        /// <param name="jobDescription">Job description.</param>
        /// <param name="addedValue">It's the value for calculating remaining capacity.</param>
        /// <returns>Count of something</returns>
        int GetAmountForVehicle(ILoadingVehicle vehicle, JobDescription jobDescription, out int addedValue);

        /// <summary>
        /// Method for cleaning job
        /// Removes job from facility
        /// Removes cargo from vehicle
        /// </summary>
        /// <param name="jobDescription"></param>
        void Cancel(JobDescription jobDescription);

        bool IsCargoEndLoading(JobPart part);

        /// <summary>
        /// The PreparationResult from PrepareToLoad or PrepareToUnload is what GetWorkAction
        /// expects as its preparationData argument.
        /// </summary>
        PreparationResult PrepareToLoad(JobPart part);
        
        PreparationResult PrepareToUnload(JobPart part);

        void FinishPart(JobPart part);

        /// <summary>
        /// Returns action for facility with slots job
        /// </summary>
        /// <param name="vehicle">Action's owner</param>
        /// <param name="jobPart">Job part for work</param>
        /// <param name="preparationData">Preparation data from PrepareToLoad/PrepareToUnload</param>
        /// <returns></returns>
        Action GetWorkAction(ILoadingVehicle vehicle, JobPart jobPart, PreparationResult preparationData);

        /// <summary>
        /// Returns action for loading job
        /// </summary>
        /// <param name="vehicle">Action's owner</param>
        /// <param name="entity">Action entity</param>
        /// <returns></returns>
        Action LoadWorkAction(ILoadingVehicle vehicle, Action.ActionEntity entity);
    }
}
