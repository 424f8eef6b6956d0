namespace DrateLix.Builders
{
    /// <summary>
    /// States of the construction stencil
    /// available: building is available, player can place building now
    /// unavailable: building is not available, player can't place the building
    /// neutral: stencil is not active at the moment and can be changed to some state in future
    /// continue: building is available but player can't place it because of snapping
    /// </summary>
    public enum ConstructionStencilState
    {
        Available,
        Unavailable,
        /// <summary>
        /// The default value is Available (0), not Neutral, so an inactive stencil has to be set to
        /// Neutral explicitly.
        /// </summary>
        Neutral,
        Continue
    }
}
