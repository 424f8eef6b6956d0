using System.Collections.Generic;

namespace Settings
{
    /// <summary>
    /// Settings class definition
    /// </summary>
    public interface ISettings
    {
        /// <summary>
        /// Loads data from deleralizated JSON object
        /// </summary>
        /// <param name="dict">Dictionary that represents JSON object</param>
        void LoadFromJson(Dictionary<string, object> dict);

        /// <summary>
        /// Saves data into dictionary
        /// </summary>
        /// <returns>Dictionary that represents JSON object</returns>
        Dictionary<string, object> SaveToJson();

        /// <summary>
        /// JSON key name
        /// </summary>
        string keyName { get; }
    }
}
