/*
 * Stores LineData values in a list sorted by float key, ascending.
 */
using System.Collections.Generic;

namespace DrateLix.Builders
{
    public class IntersectionInfo : SortedList<float, LineData>
    {
    }
}
