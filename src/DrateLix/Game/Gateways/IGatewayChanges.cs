namespace DrateLix.Game.Gateways
{
    /// <summary>
    /// Provides methods for observe gateways
    /// </summary>
    public interface IGatewayChanges
    {
        /// <summary>
        /// Event if gateway has been added
        /// </summary>
        /// <param name="gateway"> Added gateway</param>
        void GatewayHasBeenAdded(IGateway gateway);

        /// <summary>
        /// Event if gateway has been removed
        /// </summary>
        /// <param name="gateway"> Removed gateway</param>
        void GatewayHasBeenRemoved(IGateway gateway);
    }
}
