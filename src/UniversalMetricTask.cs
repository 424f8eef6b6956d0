/*
 * Mirrors the StatisticsManager metric named by settings.info as progress. Change notifications
 * for that name set progress to the new count, and reset notifications for it call Reset.
 */
using DrateLix.Utilities;


public class UniversalMetricTask : Task, BaseStatiscticManager<MetricType>.IMetricsObserver
{
    protected override void Subscribe() => ObserversManager<BaseStatiscticManager<MetricType>.IMetricsObserver>.Add(this);

    protected override void Unsubscribe() => ObserversManager<BaseStatiscticManager<MetricType>.IMetricsObserver>.Remove(this);

    protected override float GetUpdatedProgress() => DependencyResolver.Get<StatisticsManager>().GetMetric(settings.info);

    public void MetricChanged(string metricType, int currentCount)
    {
        // Notifications for other metrics are ignored; the comparison is an exact, case-sensitive
        // string match.
        if (metricType.Equals(settings.info))
        {
            progress = currentCount;
        }
    }

    public void MetricHasBeenReset(string metricType)
    {
        // Resets only when this task's metric was reset.
        if (metricType.Equals(settings.info))
        {
            Reset();
        }
    }
}
