/*
 * Flag helper producing a list of flag names and a uint flags value from string lists.
 */
using System.Collections.Generic;

namespace DrateLix.Utilities
{
    public interface IFlagWrapper
    {
        List<string> GetFlagsList(List<string> list);
        uint GetUIntFlagsValue(List<string> list);
    }
}
