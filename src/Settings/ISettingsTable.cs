using System.Collections.Generic;

namespace Settings
{
    /// <summary>
    /// Settings Table class definition
    /// </summary>
    public interface ISettingsTable
    {
        /// <summary>
        /// Loads data from deleralizated JSON object
        /// </summary>
        /// <param name="list">List that represents JSON object</param>
        void LoadFromJson(List<object> list);
    }
}
