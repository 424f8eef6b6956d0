namespace Geometry
{
    /// <summary>
    /// Passed to ArePolygonsIntersects to have every edge walked instead of stopping at the first
    /// crossing.
    /// </summary>
    public class IntersectionData
    {
    }
}
