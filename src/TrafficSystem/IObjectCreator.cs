namespace TrafficSystem
{
    /// <summary>
    /// Used to hook into the Traffic Agents Parent System to spawn dynamic traffic system objects
    /// </summary>
    public interface IObjectCreator
    {
        /// <summary>
        /// Resetting ids and creating objects are separate calls, so the caller decides when ids
        /// restart.
        /// </summary>
        void ResetObjectId();
        TrafficAgentsParent CreateObject(TrafficSystemManager tsm);
    }
}
