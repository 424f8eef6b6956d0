namespace DrateLix.Commands
{
    /// <summary>
    /// Interface for blocks of the command recording.
    /// </summary>
    public interface ICommand
    {
        /// <summary>
        /// Checks if the command can be done in the way the command of a scenario is done.
        /// Implement this method to double check that all is done as it has been during recording.
        /// </summary>
        /// <param name="commandBoard">Blackboard keeping the results of the executed commands.</param>
        /// <param name="reason">Reason for refusing command execution.</param>
        /// <returns>True if the command can be currently done, false otherwise, providing a reason</returns>
        bool CanBeDone(IBlackBoard commandBoard, out CommandBlocker reason);

        /// <summary>
        /// Executes the given command. 
        /// </summary>
        /// <param name="commandBoard">Blackboard keeping the results of the executed commands.</param>
        void Execute(IBlackBoard commandBoard);

        /// <summary>
        /// Updates command with the data based on the blackboard if necessary. 
        /// </summary>
        /// <param name="commandBoard">Blackboard keeping the results of the executed commands.</param>
        void UpdateData(IBlackBoard commandBoard);
    }
}
