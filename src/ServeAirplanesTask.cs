/*
 * Metric task that tracks the AirplanesServed statistic, scoped by the settings info.
 */
using static StatisticsManager;

public class ServeAirplanesTask : MetricTask
{
    protected override MetricType metricType { get { return MetricType.AirplanesServed; } }
}
