namespace DrateLix.Core
{
    /// <summary>
    /// Provides methods which allows to reset memory container behaviour when memory container calls GetAvailableObject method.
    /// </summary>
    public interface IReusableObject
    {
        /// <summary>
        /// Clear all per-use state here, so that a reused object starts fresh.
        /// </summary>
        void Reset();
    }
}
