/*
 * Metric task that tracks the InboundPaxServed statistic, scoped by the settings info.
 */
using static StatisticsManager;

public class ServeInboundPaxTask : MetricTask
{
    protected override MetricType metricType { get { return MetricType.InboundPaxServed; } }
}
