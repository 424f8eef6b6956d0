using System;
using System.IO;

/// <summary>
/// Provides data for the session recorder
/// </summary>
public interface ISessionStatistics
{
    /// <summary>
    /// Called when there is a request to get a set of data about the properties of this instance
    /// The set of data is used by the session recorder to store and display information
    /// See the <see cref="Vehicle"/> for example implementation
    /// </summary>
    /// <param name="adder"> Adder of property with the property name and the manager of sub properties </param>
    void AddSubDataToList(Action<string, ISessionStatistics> adder);

    /// <summary>
    /// Called from <see cref="SessionStatisticsSaver"/> when is saver writing down the data for this instance
    /// </summary>
    /// <param name="sessionId"> The id of the current session  </param>
    /// <param name="writer"> where to write the data </param>
    /// <param name="separator"> which character should separate the name and the value in a row </param>
    void Save(Guid sessionId, StreamWriter writer, string separator);

    /// <summary>
    /// Prepares the first line of each file starting with "WATCH" followed by property names ordered in a column.
    /// It is the saver who is calling this function, and thanks to the prefix, only it is written into the file once.
    /// </summary>
    /// <param name="writer"> waiting writer </param>
    /// <param name="separator">which character should separate the name and the value in a row</param>
    void SaveLegend(StreamWriter writer, string separator);
}
