/*
 * Empty base class that LineData derives from; SnappingHelper passes it to TryToSnap.
 */
namespace DrateLix.Builders
{
    public class Data
    {
    }
}
