/*
 * Collects session statistics objects under names and appends them as semicolon-separated rows to
 * one CSV file per name. SaveSessionStatistics first gathers the data: each registered object goes
 * under its own name, and its AddSubDataToList callback can add more objects under other names.
 * Each name is then written to its file, with one new Guid shared by every row of that save. A
 * header row is written only when the file does not exist yet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Profiling;

public class SessionStatisticManager
{
    /// <summary>
    /// The name is appended directly to this path, so it needs a trailing separator: "Stats/" with
    /// "Flights" gives "Stats/Flights.csv".
    /// </summary>
    private string m_pathToStatisticsFolder;

    private Dictionary<string, List<ISessionStatistics>> m_sessionStatistics = new Dictionary<string, List<ISessionStatistics>>();

    public SessionStatisticManager(string pathToFolder)
    {
        m_pathToStatisticsFolder = pathToFolder;
    }
    
    /// <summary>
    /// A repeated name adds to the existing list instead of replacing it.
    /// </summary>
    public void Add(string name,ISessionStatistics stats)
	{
        ListAdder(m_sessionStatistics, name, stats);
    }

    public void SaveSessionStatistics()
    {
        var guid=Guid.NewGuid();
        // A separate dictionary keeps sub-data out of m_sessionStatistics, and that sub-data is
        // collected again on each save.
        var statisticToSave = new Dictionary<string, List<ISessionStatistics>>();
        foreach( var keyValue in m_sessionStatistics)
        {
	        var key = keyValue.Key;
	        foreach (var value in keyValue.Value)
	        {
		        ListAdder(statisticToSave, key, value);
		        value.AddSubDataToList((string name, ISessionStatistics data) =>
		        {
			        ListAdder(statisticToSave, name, data);
		        });
	        }
        }

        foreach( var keyValue in statisticToSave)
        {
            string name = keyValue.Key;
            var path = $"{m_pathToStatisticsFolder}{name}.csv";

            SaveStatsIntoAFile(path, guid, keyValue.Value);
        }
    }

    private void SaveStatsIntoAFile(string fileName, Guid sessionId, List<ISessionStatistics> statistics)
    {
	    try
	    {
	        if (statistics.Count==0)
		    {
                Debug.Log($"No statistics in {fileName}");
                return;
		    }
	    
			var info = new FileInfo(fileName);
	    
	        if (!info.Directory.Exists)
			{
				info.Directory.Create();
			}
	    
			// Checked before AppendText, because AppendText creates the file.
			var needLegend= !info.Exists;
			using (var writer = info.AppendText())
			{
				if (needLegend)
				{
					// The header comes from the first object, so the columns match only when every
					// object in the list has the same CSV fields.
					statistics[0].SaveLegend(writer, ";");
				}
	        
				foreach (var statistic in statistics)
				{
					statistic.Save(sessionId,writer, ";");
				}
			}
		}
		catch (Exception e)
		{
			// The exception is caught per file, so a failure on one name does not stop the files
			// that follow.
			Debug.LogWarning($"Couldn't save the statistic. Exception -> {e}");
		}
    }

    private static void ListAdder(Dictionary<string, List<ISessionStatistics>> container, string name
	    , ISessionStatistics statistics)
    {
	    if (!container.TryGetValue(name, out var outList))
	    {
		    outList = new List<ISessionStatistics>();
			container.Add(name, outList);
	    }
	    
        outList.Add(statistics);
    }

    /// <summary>
    /// Drops all registrations without touching files already written.
    /// </summary>
    public void Clear()
	{
        m_sessionStatistics.Clear();
	}

    /// <summary>
    /// Sees only top-level registrations, not sub-data. Items that are not of type T become null
    /// entries, and an unknown name returns false with an empty list.
    /// </summary>
    public bool TryGet<T>(string name, out List<T> stats) where T : class, ISessionStatistics
    {
        if(m_sessionStatistics.TryGetValue(name,out var container))
		{
            stats = container.ConvertAll(x => x as T);
            return true;
        }
        else
		{
            stats = new List<T>();
            return false;
        }

    }
}
