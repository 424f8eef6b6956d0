/*
 * Keeps named integer counters in one dictionary inside a serializable snapshot and reports each
 * change to IMetricsObserver instances through ObserversManager. The typed overloads build a key
 * from T's ToString plus an optional ".name" suffix, so metrics for different T values share that
 * one dictionary. Save hands out the live snapshot object and Load swaps in the given one, so
 * later changes act on whatever object was passed in. A name with no entry reads as zero.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine.Serialization;
using DrateLix.Utilities;
using System;

public class BaseStatiscticManager<T>
{
	[Serializable]
	public class StatisticSnapShot
	{
		[Obsolete]
		public Dictionary<string, int> staffTotalCount = new Dictionary<string, int>();
		[Obsolete]
		public Dictionary<string, int> buildingsTotalCount = new Dictionary<string, int>();

		public Dictionary<string, int> metrics = new Dictionary<string, int>();
	}

	/// <summary>
	/// Replaced wholesale by Load, so any snapshot passed in becomes the object all later reads and
	/// writes use.
	/// </summary>
	protected StatisticSnapShot m_statistic;

	public BaseStatiscticManager()
	{
		m_statistic = new StatisticSnapShot();
	}

	public StatisticSnapShot Save()
	{
		return m_statistic;
	}
	
	/// <summary>
	/// The snapshot must not be null, as every other member reads m_statistic.metrics directly.
	/// </summary>
	public void Load( StatisticSnapShot snapShot)
	{
		m_statistic = snapShot;
	}

	public int GetMetric(string name)
	{
		// A missing name reads as zero without adding an entry, so reading never changes IsEmpty.
		if (!m_statistic.metrics.TryGetValue(name, out var result))
		{
			result = 0;
		}
		return result;
	}

	/// <summary>
	/// Only metrics is counted; the obsolete dictionaries do not affect this result.
	/// </summary>
	public bool IsEmpty => m_statistic.metrics.Count == 0;

	public int GetMetric(T type, string name)
	{
		return GetMetric(FullMetricName(type, name));
	}

	public void IncreaseMetricBy(T type, string name, int count)
	{
		var fullName = FullMetricName(type, name);
		// Read, add, write: "Staff.Cleaner" holding 3 with count 2 stores 5, and a negative count
		// lowers the value.
		if (!m_statistic.metrics.TryGetValue(fullName, out var result))
		{
			result = 0;
		}

		m_statistic.metrics[fullName] = result + count;
		var newResult = m_statistic.metrics[fullName];

		// Observers are told after the write and receive the full key with the new total; this
		// path never sends MetricHasBeenReset, even when the total reaches zero.
		ObserversManager<IMetricsObserver>.ForEach(notifier => notifier.MetricChanged(fullName, newResult));
	}

	public void IncreaseMetricBy(string name, int count)
	{
		if (!m_statistic.metrics.TryGetValue(name, out var result))
		{
			result = 0;
		}

		m_statistic.metrics[name] = result + count;
		var newResult = m_statistic.metrics[name];

		ObserversManager<IMetricsObserver>.ForEach(notifier => notifier.MetricChanged(name, newResult));
	}

	/// <summary>
	/// Overwrites any existing value. MetricChanged is sent first, then MetricHasBeenReset as well,
	/// but only when count is zero.
	/// </summary>
	public void SetMetric(string name, int count)
	{
		m_statistic.metrics[name] = count;
		ObserversManager<IMetricsObserver>.ForEach(notifier => notifier.MetricChanged(name, count));

		if (count == 0)
		{
			ObserversManager<IMetricsObserver>.ForEach(notifier => notifier.MetricHasBeenReset(name));
		}
	}

    /// <summary>
    /// Splits on '.', so "A.B.C" gives type "A" and data "B", dropping later segments, and a name
    /// without a dot leaves data empty.
    /// </summary>
    public static bool SeparateMetricByType(string fullName, out string type, out string data )
	{
        type = string.Empty;
        data = string.Empty;

        var splitted = fullName.Split('.');
        if (splitted == null && splitted.Length == 0)
        {
            return false;
        }

        type = splitted[0];
        if (splitted.Length > 1)
        {
	        data = splitted[1];
        }

        return true;
    }

	/// <summary>
	/// For a type whose ToString is "Foo", name "Bar" gives "Foo.Bar", while a null or empty name
	/// gives just "Foo".
	/// </summary>
	public static string FullMetricName(T type, string name)
	{
		var fullName = type.ToString();
		if (!string.IsNullOrEmpty(name))
		{
			fullName += $".{name}";
		}

		return fullName;
	}

	public override string ToString()
	{
		var result = new StringBuilder();
		// One line per metric, with the key in quotes, in the dictionary's enumeration order.
		foreach (var metric in m_statistic.metrics)
		{
			result.AppendFormat("\"{0}\" = {1}\n", metric.Key, metric.Value);
		}

		return result.ToString();
	}

	public interface IMetricsObserver
	{
		void MetricChanged(string metricType, int currentCount);
		void MetricHasBeenReset(string metricType);
	}
}
