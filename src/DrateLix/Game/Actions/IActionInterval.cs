namespace DrateLix.Game.Actions
{
    /// <summary>
    /// Provides methods which used by ActionsModel for determine actions 
    /// </summary>
    public interface IActionInterval
    {
        /// <summary>
        /// Provides action after delay, which used in mechanics
        /// </summary>
        /// <param name="actionInterval">Action that is completed</param>
        void DelayFinished(ActionInterval actionInterval);

        /// <summary>
        /// Provides action after completion of one tick
        /// </summary>
        /// <param name="actionInterval">Action that is completed</param>
        void IterationFinished(ActionInterval actionInterval);
    }
}
