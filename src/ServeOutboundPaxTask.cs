/*
 * Metric task that tracks the OutboundPaxServed statistic, scoped by the settings info.
 */
using static StatisticsManager;

public class ServeOutboundPaxTask : MetricTask
{
    protected override MetricType metricType { get { return MetricType.OutboundPaxServed; } }
}
