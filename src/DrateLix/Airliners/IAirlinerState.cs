namespace DrateLix.Airliners
{
    /// <summary>
    /// Notified of the airliner's departure outcome, either delayed or on time.
    /// </summary>
    public interface IAirlinerState
    {
        /// <summary>
        /// Airliner's method has been changed airliner's state to delayed
        /// </summary>
        void AirlinerDelayed();

        /// <summary>
        /// Airliner deparatured on time
        /// </summary>
        void AirlinerDeparturedOnTime();
    }
}
