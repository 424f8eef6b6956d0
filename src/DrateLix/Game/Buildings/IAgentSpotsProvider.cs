using System.Collections.Generic;

namespace DrateLix.Game.Buildings
{
    /// <summary>
    /// Provides a list of spots for garbage collla agents.
    /// </summary>
    public interface IAgentSpotsProvider
    {
        /// <summary>
        /// The property is read-only, but the returned list itself can still be modified.
        /// </summary>
        List<AgentWorkSpots> routes { get; }
    }
}
