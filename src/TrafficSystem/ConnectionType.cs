namespace TrafficSystem
{
    /// <summary>
    /// The two types of connection that exist
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// Traditional spline / lane class connection for typical driving behaviour
        /// </summary>
        Lane,
        /// <summary>
        /// Connection maneuver class used for typical driving behaviour
        /// </summary>
        Maneuver
    }
}
