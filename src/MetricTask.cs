/*
 * Base for tasks whose progress mirrors a statistics metric. The metric's full name is built from
 * the subclass's metric type and the settings info, then cached. The task is registered as a
 * metrics observer and receives change and reset callbacks for all metrics. Only callbacks whose
 * name matches the cached one update progress or reset the task.
 */
using static StatisticsManager;
using System.Collections.Generic;
using DrateLix.Utilities;

public abstract class MetricTask : Task, BaseStatiscticManager<MetricType>.IMetricsObserver
{
    private string m_metricName;
    protected abstract MetricType metricType { get; }
    private string metricName
    {
        get
        {
            // Lazy cache. An empty built name is rebuilt on every access.
            if (string.IsNullOrEmpty(m_metricName))
            {
                m_metricName = BaseStatiscticManager<MetricType>.FullMetricName(metricType, settings.info);
            }
            return m_metricName;
        }
    }

    public void MetricChanged(string metricType, int currentCount)
    {
        if (metricType.Equals(metricName))
        {
            // Progress is set to the reported total rather than incremented.
            progress = currentCount;
        }
    }

    public void MetricHasBeenReset(string metricType)
    {
        // Resets only when this task's metric was reset.
        if (metricType.Equals(metricName))
        {
            Reset();
        }
    }

    protected override float GetUpdatedProgress() 
    {
        // A recompute reads the accumulated total for the same full metric name.
        return DependencyResolver.Get<StatisticsManager>(true).GetMetric(metricName);
    }

    protected override void Subscribe()
    {
        ObserversManager<BaseStatiscticManager<MetricType>.IMetricsObserver>.Add(this);
    }

    protected override void Unsubscribe()
    {
        ObserversManager<BaseStatiscticManager<MetricType>.IMetricsObserver>.Remove(this);
    }
}
