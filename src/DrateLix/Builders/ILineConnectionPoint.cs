namespace DrateLix.Builders
{
    /// <summary>
    /// Both callbacks receive the LineConnectionPoint involved, so one implementer can track
    /// several connections.
    /// </summary>
    public interface ILineConnectionPoint
    {
        /// <summary>
        /// Callback, which calls then any roads has been connected
        /// </summary>
        /// <param name="roadConnectionPoint"></param>
        void LineHasBeenConnected( LineConnectionPoint roadConnectionPoint );

        /// <summary>
        /// Callback, which sends when some roads has been disconnected 
        /// </summary>
        /// <param name="roadConnectionPoint"></param>
        void LineHasBeenDisconnected( LineConnectionPoint roadConnectionPoint );
    }
}
